/*
 * Records one automatic D-range attempt (bounds, bin count, solver status, edge review, contrast
 * figures, decision), with options that accept only the current protocol.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace PelbeTor.Core;
/// <summary>
/// Validate throws InvalidDataException for any other Protocol string, including null or empty.
/// </summary>
public sealed record AdaptiveDiffusionSupportOptions{public const string CurrentProtocol="measured-D-adaptive-TRAIn-v1";public string Protocol{get;init;}=CurrentProtocol;public void Validate(){if(Protocol!=CurrentProtocol)throw new InvalidDataException("Unknown automatic D protocol.");}}
public sealed record AdaptiveDiffusionAttempt(double MinimumD,double MaximumD,int Bins,string SolverStatus,DistributionSupportReview Edge,double SlowestAttenuationContrast,double FastestSurvivalAtFirstPositiveB,string Decision)
{public int[]LowerClippedSampleColumns{get;init;}=[];public int[]UpperClippedSampleColumns{get;init;}=[];}
