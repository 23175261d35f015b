/*
 * Copies chosen byte ranges of a ROM array so that Restore can write them back into that same
 * array later.
 */
namespace DraleVel.Services;

public sealed class RomRegionSnapshot
{
    private readonly byte[] _rom;
    private readonly List<(int Offset, byte[] Bytes)> _regions = new();

    private RomRegionSnapshot(byte[] rom)
    {
        // The caller's array is kept by reference, so Restore writes straight into it.
        _rom = rom;
    }

    public static RomRegionSnapshot Capture(byte[] rom, params (int Offset, int Length)[] regions)
    {
        var snapshot = new RomRegionSnapshot(rom);
        foreach ((int offset, int length) in regions)
        {
            // Empty, negative or out-of-range regions are skipped rather than throwing.
            if (length <= 0 || offset < 0 || offset + length > rom.Length) continue;

            var bytes = new byte[length];
            Array.Copy(rom, offset, bytes, 0, length);
            snapshot._regions.Add((offset, bytes));
        }
        return snapshot;
    }

    public void Restore()
    {
        // Regions are written back in capture order, so where two overlap, the later one wins.
        foreach ((int offset, byte[] bytes) in _regions)
            Array.Copy(bytes, 0, _rom, offset, bytes.Length);
    }
}
