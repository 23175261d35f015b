/*
 * Holds a tutorial video's file paths, keyed captions and transcripts, narration language and
 * duration, while TutorialCue.Parse turns WebVTT text into cues by checking the header, splitting
 * blank-line blocks and reading each timing line with its text.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace PelbeTor.DesktopUi;

public sealed record TutorialVideoAssets(
    string MediaPath,
    string PosterPath,
    Dictionary<string, TutorialCue[]> Captions,
    Dictionary<string, string> Transcript,
    string NarrationLanguage,
    double DurationSeconds
);

public sealed record TutorialCue(double Start, double End, string Text) {
    public static TutorialCue[] Parse(string text) {
        // Dropping the byte order mark and carriage returns lets files with Windows line endings
        // match the newline-based header and block patterns.
        text = text.TrimStart('\uFEFF').Replace("\r", "");
        if (!Regex.IsMatch(text, @"^WEBVTT(?:[ \t][^\n]*)?\n")) {
            throw new InvalidDataException("Unsupported caption file.");
        }

        var cues = new List<TutorialCue>();
        // Skip(1) drops the header block, blocks without an arrow are ignored, and any lines
        // before the timing line are discarded.
        foreach (string block in Regex.Split(text, @"\n[ \t]*\n").Skip(1)) {
            string[] lines = block.Trim().Split('\n');
            int index = Array.FindIndex(lines, line => line.Contains("-->"));
            if (index < 0) {
                continue;
            }
            Match match = Regex.Match(
                lines[index],
                @"^(?<start>(?:\d{2}:)?\d{2}:\d{2}\.\d{3}) --> (?<end>(?:\d{2}:)?\d{2}:\d{2}\.\d{3})(?: .*)?$"
            );
            if (!match.Success) {
                throw new InvalidDataException("Invalid caption timing.");
            }
            double start = Time(match.Groups["start"].Value), end = Time(match.Groups["end"].Value);
            if (end <= start || start < 0 || end > 3600 || cues.Count > 5000) {
                throw new InvalidDataException("Invalid caption range.");
            }
            cues.Add(new(start, end, string.Join("\n", lines.Skip(index + 1))));
        }

        // OrderBy is a stable sort, so cues that share a start time keep their file order.
        return cues.OrderBy(c => c.Start).ToArray();

        static double Time(string value) {
            // Minute-form times get an hour prefix, so 01:05.250 becomes 00:01:05.250, which is
            // 65.25 seconds.
            if (value.Split(':').Length == 2) {
                value = "00:" + value;
            }
            return TimeSpan.ParseExact(value, @"hh\:mm\:ss\.fff", System.Globalization.CultureInfo.InvariantCulture).TotalSeconds;
        }
    }
}
