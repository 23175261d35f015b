/*
 * Defines immutable record types for ultrafast CPMG data: a raw acquisition with its parameters,
 * file hashes and real and imaginary arrays, a recipe of preview settings, and a spatial preview
 * holding real, imaginary and magnitude arrays by echo.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Record equality compares the dictionary and the jagged arrays by reference, not by content, so
/// two instances with equal data are unequal unless they share the same objects.
/// </summary>
public sealed record UltrafastCpmgRaw(
    string SourceHash,
    Dictionary<string, string> FilesSha256,
    string PulseProgram,
    string Title,
    string Solvent,
    string Nucleus,
    double TemperatureK,
    double SpectralWidthHz,
    double EchoSpacingSeconds,
    double DigitalFilterDelay,
    double ReadGradientPercent,
    double EncodingGradientPercent,
    double DiffusionDelaySeconds,
    double ChirpDurationSeconds,
    string GradientCalibrationText,
    double[][] Real,
    double[][] Imaginary,
    string Notice);

/// <summary>
/// Only ZeroFill must be given; shift, phase and first echo time default to zero.
/// </summary>
public sealed record CpmgPreviewRecipe(int ZeroFill, double CircularShiftComplexPoints = 0, double PhaseDegrees = 0, double FirstEchoSeconds = 0);

/// <summary>
/// Keeps the recipe beside both hashes; its arrays are held by reference, so changing them changes
/// this preview.
/// </summary>
public sealed record CpmgSpatialPreview(
    string InputHash,
    string SourceHash,
    CpmgPreviewRecipe Recipe,
    double[] SpatialFrequencyHz,
    double[] EchoTimesSeconds,
    double[][] RealByEcho,
    double[][] ImaginaryByEcho,
    double[][] MagnitudeByEcho,
    string Notice);
