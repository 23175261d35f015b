/*
 * Keeps a user's support draft encrypted on disk for one product and installation, and loads a
 * tutorial video catalogue whose assets are checked before playback. SupportDraftStore fixes a
 * file path and entropy in its constructor. Save validates, encrypts for the current user, writes
 * a temporary file and moves it over the target; Load reverses this and applies the same
 * validation. TutorialVideoCatalog.Load checks declarations, paths and hash formats without
 * reading assets, then records the root. Verify later hashes the chosen narration's files against
 * the declared SHA-256 values, and every relative path goes through AssetPath.
 */
using System.Text.Json;

namespace PelbeTor.DesktopUi;

/// <summary>User-reviewed support request or suggestion.</summary>
public sealed record SupportDraft(string Email = "", string Subject = "", string Body = "", string Kind = "incident", string Reply = "", string ReplyTicket = "", string Diagnostics = "");

/// <summary>Atomic DPAPI protection for a support draft.</summary>
public sealed class SupportDraftStore
{
    /// <summary>
    /// Full draft location: the given directory or the user's local application data folder, then
    /// the product folder, then the installation id with a ".dpapi" extension.
    /// </summary>
    readonly string path;
    // Entropy scopes this encrypted draft to its product and installation, preventing
    // blob substitution. It is integrity/domain separation, not a OS protection boundary.
    readonly byte[] entropy;

    /// <summary>
    /// Product must be exactly "prime" or "resinatonce" (case-sensitive). The installation id must
    /// be exactly 32 hex characters; \A and \z also reject a trailing newline. Because the id is
    /// hex only, it cannot add separators or ".." to the file name.
    /// </summary>
    public SupportDraftStore(string product, string installationId, string? directory = null)
    {
        if (product is not ("prime" or "resinatonce") || !System.Text.RegularExpressions.Regex.IsMatch(installationId, "\\A[a-fA-F0-9]{32}\\z")) throw new ArgumentException("Invalid support draft identity.");
        path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "SupportDrafts"), product, installationId + ".dpapi");
        // Save and Load must use identical entropy, so a blob written for another product or
        // installation fails to unprotect here.
        entropy = System.Text.Encoding.UTF8.GetBytes("PelbeTor.support-draft.v1|" + product + "|" + installationId);
    }

    /// <summary>
    /// Returns null only when no file exists. Size is checked before reading, against 262,144
    /// bytes. Unprotect throws when the user, entropy or data do not match. The decrypted bytes are
    /// zeroed even when parsing or validation throws.
    /// </summary>
    public SupportDraft? Load()
    {
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 262_144) throw new InvalidDataException("Support draft exceeds its size limit.");
        byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            // A JSON literal null yields null and is rejected here. An explicit null property
            // passes deserialization and is caught by Validate.
            var draft = JsonSerializer.Deserialize<SupportDraft>(plain) ?? throw new InvalidDataException("Empty support draft.");
            Validate(draft);
            return draft;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Validation runs first, so an invalid draft never reaches disk. The plaintext is zeroed
    /// whether or not Protect succeeds.
    /// </summary>
    public void Save(SupportDraft draft)
    {
        Validate(draft);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(draft), protectedBytes;
        try { protectedBytes = System.Security.Cryptography.ProtectedData.Protect(plain, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        // The temporary file sits beside the target, so the move stays within one directory. The
        // GUID suffix keeps concurrent saves from sharing a temporary name.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flush(true) writes the bytes to disk before the move, so the target is replaced only by
        // a complete blob. After a successful move the temporary file no longer exists, so the
        // finally block deletes only leftovers from a failed write or move.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedBytes); stream.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Limits: Email, Subject and ReplyTicket up to 180 characters; Body and Reply up to 12,000;
    /// Diagnostics up to 3000. Empty strings pass. Kind must be one of three exact lowercase
    /// values. A null draft throws ArgumentNullException rather than InvalidDataException.
    /// </summary>
    static void Validate(SupportDraft d)
    {
        ArgumentNullException.ThrowIfNull(d);
        if (d.Email is null || d.Subject is null || d.Body is null || d.Reply is null || d.ReplyTicket is null || d.Diagnostics is null || d.Email.Length > 180 || d.Subject.Length > 180 || d.Body.Length > 12_000 || d.Reply.Length > 12_000 || d.ReplyTicket.Length > 180 || d.Diagnostics.Length > 3000 || d.Kind is not ("incident" or "suggestion" or "question")) throw new InvalidDataException("Invalid support draft.");
    }
}

/// <summary>Verified schema-1 and schema-2 tutorial catalogues.</summary>
public sealed class TutorialVideo
{
    public string Id { get; init; } = ""; public string Product { get; init; } = "";
    public double DurationSeconds { get; init; }
    public double EnglishDurationSeconds { get; init; }
    public TutorialNarration? EnglishNarration { get; init; }
    public Dictionary<string, string> Title { get; init; } = [];
    public Dictionary<string, string> Summary { get; init; } = [];
    public string File { get; init; } = ""; public string Sha256 { get; init; } = ""; public string Poster { get; init; } = ""; public string PosterSha256 { get; init; } = "";
    /// <summary>
    /// Unprefixed assets belong to the Spanish-narrated variant and English-prefixed ones to the
    /// English-narrated variant. Each dictionary is keyed by caption or transcript language ("es",
    /// "en"), independent of narration.
    /// </summary>
    public Dictionary<string, string> Captions { get; init; } = []; public Dictionary<string, string> CaptionSha256 { get; init; } = []; public Dictionary<string, string> Transcript { get; init; } = []; public Dictionary<string, string> TranscriptSha256 { get; init; } = [];
    public string EnglishVideoFile { get; init; } = ""; public string EnglishVideoSha256 { get; init; } = ""; public string EnglishPoster { get; init; } = ""; public string EnglishPosterSha256 { get; init; } = "";
    public Dictionary<string, string> EnglishCaptions { get; init; } = []; public Dictionary<string, string> EnglishCaptionSha256 { get; init; } = []; public Dictionary<string, string> EnglishTranscript { get; init; } = []; public Dictionary<string, string> EnglishTranscriptSha256 { get; init; } = [];
    public List<TutorialChapter> EnglishChapters { get; init; } = [];
}
/// <summary>
/// In schema 2, chapter starts must be strictly increasing and fall before the English duration.
/// </summary>
public sealed record TutorialChapter(double StartSeconds, Dictionary<string, string> Title);
public sealed class TutorialVideoCatalog
{
    public int Schema { get; init; }
    public List<TutorialVideo> Videos { get; init; } = [];
    /// <summary>
    /// Ignored by JSON, so the catalogue file cannot set it; it is assigned only after every check
    /// in Load passes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Root { get; private set; } = "";
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, MaxDepth = 12 };

    public static TutorialVideoCatalog Load(string root)
    {
        // Normalising the root once gives AssetPath a consistent prefix to compare candidates
        // against.
        root = Path.GetFullPath(root); string file = AssetPath(root, "catalog.json");
        if (!File.Exists(file) || new FileInfo(file).Length > 2_000_000) throw new InvalidDataException("Tutorial catalogue is missing or too large.");
        var catalog = JsonSerializer.Deserialize<TutorialVideoCatalog>(File.ReadAllText(file), Json) ?? throw new InvalidDataException("Empty tutorial catalogue.");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A catalogue must declare schema 1 or 2 and list between 1 and 64 videos.
        if (catalog.Schema is not (1 or 2) || catalog.Videos is null || catalog.Videos.Count < 1 || catalog.Videos.Count > 64) throw new InvalidDataException("Unsupported tutorial catalogue.");
        foreach (TutorialVideo v in catalog.Videos)
        {
            // Ids are 1 to 64 characters, lowercase alphanumeric or hyphen, and cannot start with
            // a hyphen. Duplicates fail through ids.Add. Product must be "prime" or "resin".
            // Duration must be finite and within (0, 3600] seconds.
            if (v is null || v.Id is null || !System.Text.RegularExpressions.Regex.IsMatch(v.Id, "^[a-z0-9][a-z0-9-]{0,63}$") || !ids.Add(v.Id) || v.Product is not ("prime" or "resin") || !double.IsFinite(v.DurationSeconds) || v.DurationSeconds <= 0 || v.DurationSeconds > 3600) throw new InvalidDataException("Invalid tutorial identity or duration.");
            // Both caption and transcript languages are required for every video, whatever the
            // narration.
            foreach (string language in new[] { "es", "en" })
            {
                RequireText(v.Title, language, 200); RequireText(v.Summary, language, 4000);
                ValidateAsset(root, v.Captions, v.CaptionSha256, language, ".vtt"); ValidateAsset(root, v.Transcript, v.TranscriptSha256, language, ".txt");
            }
            ValidateAsset(root, v.File, v.Sha256, ".mp4"); ValidateAsset(root, v.Poster, v.PosterSha256, ".jpg", ".png");
            if (catalog.Schema == 2)
            {
                // The English video must differ from the Spanish one in both file name and hash
                // (case-insensitive), so one file cannot be declared as both variants.
                if (!double.IsFinite(v.EnglishDurationSeconds) || v.EnglishDurationSeconds <= 0 || v.EnglishDurationSeconds > 3600
                    || v.File.Equals(v.EnglishVideoFile, StringComparison.OrdinalIgnoreCase) || v.Sha256.Equals(v.EnglishVideoSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Missing or ambiguous English narration variant.");
                ValidateAsset(root, v.EnglishVideoFile, v.EnglishVideoSha256, ".mp4"); ValidateAsset(root, v.EnglishPoster, v.EnglishPosterSha256, ".jpg", ".png");
                foreach (string language in new[] { "es", "en" }) { ValidateAsset(root, v.EnglishCaptions, v.EnglishCaptionSha256, language, ".vtt"); ValidateAsset(root, v.EnglishTranscript, v.EnglishTranscriptSha256, language, ".txt"); }
                // Only the presence of Offline and SyntheticVoice is checked, not their values;
                // Engine must be non-blank and at most 200 characters.
                if (v.EnglishNarration is null || string.IsNullOrWhiteSpace(v.EnglishNarration.Engine) || v.EnglishNarration.Engine.Length > 200 || v.EnglishNarration.Offline is null || v.EnglishNarration.SyntheticVoice is null) throw new InvalidDataException("Missing English narration provenance.");
                if (v.EnglishChapters is null || v.EnglishChapters.Count is < 1 or > 128) throw new InvalidDataException("Missing English chapters.");
                // Starting at -1 lets the first chapter begin at 0. With an English duration of
                // 60, starts 0, 12.5 and 40 pass; 0 then 0 fails, as does 60.
                double previous = -1;
                foreach (TutorialChapter c in v.EnglishChapters) { if (c is null || !double.IsFinite(c.StartSeconds) || c.StartSeconds < 0 || c.StartSeconds >= v.EnglishDurationSeconds || c.StartSeconds <= previous) throw new InvalidDataException("Invalid English chapter timing."); RequireText(c.Title, "es", 200); RequireText(c.Title, "en", 200); previous = c.StartSeconds; }
            }
        }
        // Root is set last, so a catalogue that failed validation is never returned with a root.
        catalog.Root = root; return catalog;
    }
    static void RequireText(Dictionary<string, string>? values, string language, int max)
    {
        if (values is null || !values.TryGetValue(language, out string? text) || string.IsNullOrWhiteSpace(text) || text.Length > max) throw new InvalidDataException("Missing tutorial translation.");
    }
    static void ValidateAsset(string root, Dictionary<string, string>? files, Dictionary<string, string>? hashes, string language, params string[] extensions)
    {
        // The file and the hash must both exist for the language; one without the other is
        // rejected.
        if (files is null || hashes is null || !files.TryGetValue(language, out string? file) || !hashes.TryGetValue(language, out string? hash)) throw new InvalidDataException("Missing tutorial asset translation.");
        ValidateAsset(root, file, hash, extensions);
    }
    /// <summary>
    /// AssetPath is called for its checks only, and its result is discarded. Extensions compare
    /// case-insensitively, and the hash must be 64 hex characters.
    /// </summary>
    static void ValidateAsset(string root, string file, string? hash, params string[] extensions)
    {
        AssetPath(root, file);
        if (!extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase) || hash is null || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Invalid tutorial asset declaration.");
    }
    /// <summary>
    /// Rejects empty paths, rooted paths, colons (drive letters and alternate streams), '?', '#',
    /// empty, "." or ".." segments, and segments ending in a space or dot. The separator appended
    /// to the root keeps a root of C:\pkg from matching C:\pkg2\x. The loop walks from the
    /// candidate up through every ancestor, skipping parts that do not exist, and refuses any that
    /// is a reparse point.
    /// </summary>
    public static string AssetPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Contains('?') || relative.Contains('#') || relative.Split('/', '\\').Any(p => p is "" or "." or ".." || p.EndsWith(' ') || p.EndsWith('.'))) throw new InvalidDataException("Unsafe tutorial path.");
        root = Path.GetFullPath(root); string candidate = Path.GetFullPath(Path.Combine(root, relative));
        if (!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Tutorial path escapes its package.");
        for (string? part = candidate; part is not null; part = Path.GetDirectoryName(part)) if ((File.Exists(part) || Directory.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked tutorial assets are not accepted.");
        return candidate;
    }
    public bool HasNarration(TutorialVideo video, string language)
    {
        // Contains uses reference equality, because TutorialVideo defines no equality, so the
        // video must be an object from this catalogue.
        if (!Videos.Contains(video) || language is not ("es" or "en")) throw new ArgumentException("Unknown tutorial or narration language.");
        // Schema 1 is immutable and historical. Rejecting English prevents a
        // former Spanish masterclass from being relabelled as verified narration.
        return language == "es" || Schema == 2;
    }
    /// <summary>
    /// Returns 0 only for English in a schema-1 catalogue; an unknown language throws inside
    /// HasNarration.
    /// </summary>
    public double DurationFor(TutorialVideo video, string language) { return HasNarration(video, language) ? (language == "en" ? video.EnglishDurationSeconds : video.DurationSeconds) : 0; }
    public TutorialVideoAssets Verify(TutorialVideo video, CancellationToken cancellationToken = default) => Verify(video, "es", cancellationToken);
    public TutorialVideoAssets Verify(TutorialVideo video, string narrationLanguage, CancellationToken cancellationToken = default)
    {
        if (!Videos.Contains(video)) throw new InvalidDataException("Tutorial does not belong to this catalogue.");
        if (!HasNarration(video, narrationLanguage)) throw new InvalidDataException("English narration is unavailable in this legacy catalogue. No Spanish audio fallback is allowed.");
        bool english = narrationLanguage == "en"; double duration = DurationFor(video, narrationLanguage);
        // Throws if the file is missing, empty, or larger than max. Convert.ToHexString returns
        // uppercase, so the comparison ignores case. Returns the full path of the verified file.
        string Sha(string relative, string expected, long max)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string p = AssetPath(Root, relative);
            if (!File.Exists(p) || new FileInfo(p).Length <= 0 || new FileInfo(p).Length > max) throw new InvalidDataException("Tutorial asset is missing or too large.");
            using var stream = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read); string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Tutorial asset integrity check failed.");
            return p;
        }
        // Size caps: 2,000,000,000 bytes for the video, 30,000,000 for the poster, 1,000,000 per
        // caption file and 2,000,000 per transcript.
        string videoPath = Sha(english ? video.EnglishVideoFile : video.File, english ? video.EnglishVideoSha256 : video.Sha256, 2_000_000_000);
        string posterPath = Sha(english ? video.EnglishPoster : video.Poster, english ? video.EnglishPosterSha256 : video.PosterSha256, 30_000_000);
        var captions = english ? video.EnglishCaptions : video.Captions; var captionHashes = english ? video.EnglishCaptionSha256 : video.CaptionSha256;
        var transcripts = english ? video.EnglishTranscript : video.Transcript; var transcriptHashes = english ? video.EnglishTranscriptSha256 : video.TranscriptSha256;
        var parsed = new Dictionary<string, TutorialCue[]>(); var text = new Dictionary<string, string>();
        foreach (string language in new[] { "es", "en" })
        {
            // The indexers cannot miss, because Load already required "es" and "en" entries in
            // both the file and the hash dictionaries.
            parsed[language] = TutorialCue.Parse(File.ReadAllText(Sha(captions[language], captionHashes[language], 1_000_000)));
            text[language] = File.ReadAllText(Sha(transcripts[language], transcriptHashes[language], 2_000_000));
            // Cues may end up to one second past the narration's duration. With a duration of 90,
            // a cue ending at 91 passes and one ending at 91.2 fails.
            if (parsed[language].Length == 0 || string.IsNullOrWhiteSpace(text[language]) || parsed[language].Any(c => c.End > duration + 1)) throw new InvalidDataException("Tutorial accessibility assets are empty or outside its duration.");
        }
        return new TutorialVideoAssets(videoPath, posterPath, parsed, text, narrationLanguage, duration);
    }
}
