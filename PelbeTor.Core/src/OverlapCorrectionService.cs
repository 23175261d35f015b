/*
 * Positional records that carry the input and the result of an overlap correction: spectra with
 * their axes and anchor values go in; component spectra, predictions, residuals, area totals and
 * conditioning diagnostics come out.
 */
using System.Text.Json;
namespace PelbeTor.Core;
public sealed record OverlapInput(double[] BSi, double[] Ppm, double[][] Spectra, double[] AnchorD, string[] AnchorEvidence, string PreparationId, bool StationarySampleConfirmed);
public sealed record OverlapResult(string InputHash, double[] AnchorD, double[][] ComponentSpectraAtZeroB, double[][] Prediction, double[][] Residual, double[] ComponentAreasAtZeroB, double[] ObservedAreas, double[] PredictedAreas, double[] UnassignedAreas, double RelativeResidual, double KernelCondition, bool IllConditioned, string Notice);
