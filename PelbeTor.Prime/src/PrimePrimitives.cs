using System;

namespace PelbeTor.Prime.App;

// AcquiredYMode lives in PelbeTor.Core (PelbeTor.Continuum.Maps/src/Prime/App/AcquiredYMode.cs), with the scale types.

/// <summary>
/// Values combine bitwise; test membership with HasFlag or a mask, since Both equals Ppm | Q.
/// </summary>
[Flags]
internal enum PrimeZoomAxes
{
    None = 0,
    Ppm = 1 << 0,
    Q = 1 << 1,
    Both = Ppm | Q
}

internal enum PrimeReferencePreflightAction
{
    Cancel,
    Continue,
    ReviewPoints,
    TransferSuggested,
    TransferArchive,
    WithoutReference
}
