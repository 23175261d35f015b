/*
 * Declares three records for a signal's raw real and imaginary samples, the settings for
 * processing them, and the processed result.
 */
namespace PelbeTor.Core;

public sealed record RawFid(double[] Real, double[] Imaginary, double SpectralWidthHz, double ObserveMHz, double CarrierPpm, string SourceHash, string Evidence);
public sealed record ProcessingRecipe(int ZeroFill, double LineBroadeningHz, double GroupDelayPoints, double PhaseZeroDegrees, double PhaseFirstDegrees, bool Conjugate, int[] BaselineIndices, bool Reviewed);
/// <summary>
/// The result carries its input hash and recipe alongside the output arrays.
/// </summary>
public sealed record ProcessedFid(string InputHash, ProcessingRecipe Recipe, double[] Ppm, double[] Real, double[] Imaginary, double[] Baseline, string Notice);
