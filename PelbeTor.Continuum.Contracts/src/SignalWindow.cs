/*
 * Immutable record naming a window by its center and half-width in ppm.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record SignalWindow(string Id, double CenterPpm, double HalfWidthPpm);
