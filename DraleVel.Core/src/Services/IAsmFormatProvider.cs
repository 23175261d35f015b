using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Reads and writes the bytes an <see cref="AsmDataRecord"/> names. <see cref="LocateRecord"/> resolves the record to a
/// handle, which does the actual byte I/O.
/// </summary>
public interface IAsmFormatProvider
{
    /// <summary>
    /// Reads and writes go through the returned handle, so one located handle serves repeated
    /// access without locating again.
    /// </summary>
    IAsmDataHandle LocateRecord(AsmDataRecord record);
}

/// <summary>Reads and writes the bytes a located <see cref="AsmDataRecord"/> names.</summary>
public interface IAsmDataHandle
{
    /// <summary>Reads the located region's bytes.</summary>
    byte[] ReadBytes();

    /// <summary>Writes bytes into the located region.</summary>
    void WriteBytes(byte[] value);
}
