/*
 * Record holding one timed signal reading for a sample, with optional uncertainty.
 */
using MathNet.Numerics.LinearAlgebra;
namespace PelbeTor.Core;
public sealed record KineticPoint(string SampleId,double ElapsedSeconds,double AcquisitionDurationSeconds,double Signal,double? StandardUncertainty=null);
