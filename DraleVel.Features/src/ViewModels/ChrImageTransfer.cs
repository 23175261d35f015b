using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>
/// One image transfer: how to turn an editor's in-memory bitmap into a standard
/// image, how to turn an edited image back into a bitmap, and how to put a bitmap
/// back in the editor.
/// </summary>
public sealed class ChrImageTransfer
{
    private readonly Func<string> suggestedName;
    private readonly Func<byte[]> getBitmap;
    private readonly Func<ChrImageLayout> getLayout;
    private readonly Func<ChrImagePalette> getPalette;
    private readonly Action<byte[]> apply;

    public ChrImageTransfer(
        Func<string> suggestedName,
        Func<byte[]> getBitmap,
        Func<ChrImageLayout> getLayout,
        Func<ChrImagePalette> getPalette,
        Action<byte[]> apply)
    {
        this.suggestedName = suggestedName;
        this.getBitmap = getBitmap;
        this.getLayout = getLayout;
        this.getPalette = getPalette;
        this.apply = apply;
    }

    public string SuggestedName => suggestedName();

    public string ExtensionPrefix { get; init; }

    public IndexedImage BuildImage()
        => ChrImageConverter.Export(getBitmap(), getLayout(), getPalette());

    /// <summary>
    /// Runs on the imported bitmap after a successful decode and returns a problem
    /// to report, or null.
    /// </summary>
    public Func<byte[], string> FixImport { get; init; }

    /// <summary>
    /// Decode now; write nothing. The caller shows the result, and calls Apply only
    /// when the user confirms.
    /// </summary>
    public ChrImageImportResult Analyze(DecodedImage image)
    {
        // The bitmap is captured before the import so the fixed-up result can be compared against
        // it.
        var original = getBitmap();
        var result = ChrImageConverter.Import(image, original, getLayout(), getPalette());
        // A failed decode, or a fix-up that reports nothing, returns the converter's result
        // unchanged.
        if (result.Error != null || FixImport?.Invoke(result.Bitmap) is not string problem)
            return result;
        // FixImport receives the bitmap array itself, so HasChanges is recomputed against the
        // pre-import bitmap whenever a problem is reported.
        return result with
        {
            Problems = [.. result.Problems, problem],
            HasChanges = !result.Bitmap.AsSpan().SequenceEqual(original),
        };
    }

    public void Apply(ChrImageImportResult result)
    {
        // An errored or unchanged result writes nothing.
        if (result.Error == null && result.HasChanges)
            apply(result.Bitmap);
    }

    /// <summary>
    /// Resolves NES palette indices to master palette colors. An index outside the
    /// master palette, or one the caller marks transparent, is transparent.
    /// </summary>
    public static ChrImagePalette ResolveNesPalette(
        ReadOnlySpan<byte> nesIndices,
        Func<int, bool> isTransparent = null)
    {
        var colors = new uint[nesIndices.Length];
        var transparent = new bool[nesIndices.Length];
        for (int i = 0; i < nesIndices.Length; i++)
        {
            // isTransparent is asked about the slot position i, not the NES index stored there. An
            // index past the end of the master palette is also transparent.
            transparent[i] = (isTransparent?.Invoke(i) ?? false) || nesIndices[i] >= NesPalette.Colors.Length;
            // Transparent slots get color 0.
            colors[i] = transparent[i] ? 0 : NesPalette.Colors[nesIndices[i]];
        }
        return new ChrImagePalette(colors, transparent);
    }
}
