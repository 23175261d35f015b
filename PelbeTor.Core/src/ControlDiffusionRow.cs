/*
 * Holds one ramp's delta, temperature and two diffusion values as an immutable record.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record ControlDiffusionRow(string Ramp, double DeltaMs, double TemperatureK, double DMeasured, double DAtReference);
