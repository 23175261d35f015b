using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>A documented molecular candidate shown beside a signal (documentation, not identification).</summary>
public sealed record PrimeCandidate(string Title, string Category, string Evidence, string Source, string? Url, string Check)
{
    /// <summary>Chemical-shift windows the source documents for this structure, and how many of them the spectrum shows.</summary>
    public int DocumentedWindows { get; init; }
    public int MatchedWindows { get; init; }
}

/// <summary>What the assistant is told about the current study: the selection, the numerical facts
/// (measured, not generated), the rule-based recommendation and warnings, documented candidates and
/// experimental evidence. The fingerprint identifies this exact context.</summary>
public sealed record AssistantContext
{
    public string Fingerprint { get; init; } = "";
    public string Selection { get; init; } = "";
    public string NumericalFacts { get; init; } = "";
    public string BandFacts { get; init; } = "";
    public string Recommendation { get; init; } = "";
    public string[] Warnings { get; init; } = [];
    public PrimeCandidate[] Candidates { get; init; } = [];
    public AssignmentEvidenceCard[] ExperimentalEvidence { get; init; } = [];
}

/// <summary>Assistant provider settings. "rules" answers from the facts without a model;
/// "ralvino-local" is the bundled documentary selector; "gguf-cpu" and "openai"/compatible talk to
/// an OpenAI-compatible chat-completions server that must run on this computer (loopback only).</summary>
public sealed class AssistantSettings
{
    public string Provider { get; set; } = "rules";
    public string Profile { get; set; } = "small";
    public Dictionary<string, string> ProfileModels { get; set; } = new(StringComparer.Ordinal);
    public string Model { get; set; } = "gemma3:4b";
    public string Endpoint { get; set; } = "http://127.0.0.1:11434/v1/";
    /// <summary>Name of the environment variable holding an API key for the local server, if it needs one.</summary>
    public string ApiKeyEnvironment { get; set; } = "";
    public string GgufPath { get; set; } = "";
    public string GgufSha256 { get; set; } = "";
    public int MaximumTokens { get; set; } = 768;
    public int TimeoutSeconds { get; set; } = 180;

    /// <summary>The model for the selected profile, falling back to <see cref="Model"/>.</summary>
    public string SelectedModel() => ProfileModels.TryGetValue(Profile, out var model) && !string.IsNullOrWhiteSpace(model) ? model : Model;
}

public sealed record AssistantAnswer(string Provider, string Model, string Text, bool Generated);

/// <summary>
/// Ralvino, Prime's assistant. It builds the context of the current study from measured values and
/// answers questions either from those facts alone ("rules") or through a language model served by
/// an OpenAI-compatible chat-completions endpoint on this computer. Only loopback endpoints
/// (127.0.0.1, ::1, localhost) are accepted; the context is never sent elsewhere.
/// </summary>
public static class Ralvino
{
    public const int MaximumQuestionLength = 2000;

    public static string ValidateQuestion(string? question)
    {
        var text = (question ?? "").Trim();
        if (text.Length == 0) throw new ArgumentException("Escriba una pregunta para Ralvino.");
        if (text.Length > MaximumQuestionLength) throw new ArgumentException($"La pregunta supera {MaximumQuestionLength} caracteres.");
        if (text.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t'))) throw new ArgumentException("La pregunta contiene caracteres de control.");
        return text;
    }

    /// <summary>The context of the current study, selected signal and fit.</summary>
    public static AssistantContext Context(PrimeStudy? study, PrimeMap? map, DetectedPeak? peak, PeakResult? fit, string flow, double? selection)
    {
        var facts = new StringBuilder(); var warnings = new List<string>();
        string F(double v) => v.ToString("G5", CultureInfo.InvariantCulture);
        if (study is null) return Seal(new AssistantContext { Selection = "Sin estudio abierto.", Recommendation = "Abra una adquisición o la demostración para empezar." });
        facts.AppendLine($"Estudio: {study.Name} · {study.Kind} · {study.Spectra.Length} espectros · {F(study.TemperatureK)} K");
        if (study.BSi.Length > 0) facts.AppendLine($"b: {F(study.BSi.Min())} a {F(study.BSi.Max())} s/m² ({study.BSi.Distinct().Count()} valores)");
        if (study.Rows.FirstOrDefault() is { } row) facts.AppendLine($"Núcleo {row.Nucleus} · disolvente {row.Solvent} · secuencia {row.Sequence}");
        if (study.Synthetic) warnings.Add("Estudio sintético: no corresponde a una muestra real.");
        if (study.AlignmentShiftsPpm is { Length: > 0 } shifts) facts.AppendLine($"Alineación aplicada: desplazamiento máximo {F(shifts.Max(Math.Abs))} ppm");
        if (peak is not null) facts.AppendLine($"Máximo {F(peak.Ppm)} ppm · S/R {F(peak.Snr)} · FWHM {F(peak.FwhmPpm)} ppm · forma {peak.Interpretation}");
        if (fit is not null)
        {
            facts.AppendLine($"Ajuste a {F(fit.CenterPpm)} ± {F(fit.HalfWidthPpm)} ppm: D = {F(fit.FinalD)} ± {F(fit.FinalStandardError)} × 10⁻⁹ m²/s · R² {fit.R2:0.0000}");
            if (fit.Calibration.RadiusAngstrom(fit.FinalD) is { } radius) facts.AppendLine($"Radio hidrodinámico (Stokes–Einstein) {F(radius)} Å");
            if (fit.R2 < 0.99) warnings.Add("R² < 0,99: la atenuación no es monoexponencial o la ventana mezcla señales.");
        }
        if (map?.Raw is { } raw) facts.AppendLine($"Mapa: {raw.Ppm.Length} columnas · eje D {F(raw.MeasuredD.FirstOrDefault())} a {F(raw.MeasuredD.LastOrDefault())} · residuo relativo {F(raw.RelativeResidual)}");
        if (!string.IsNullOrWhiteSpace(flow)) facts.AppendLine(flow.Trim());
        string recommendation = selection is null ? "Seleccione una señal en el espectro."
            : fit is null ? "Ajuste la señal seleccionada para obtener D."
            : fit.R2 < 0.99 ? "Revise la ventana o use una distribución: el ajuste monoexponencial no describe bien la atenuación."
            : "El ajuste es coherente; compare con un patrón interno antes de interpretar tamaños.";
        return Seal(new AssistantContext
        {
            Selection = selection is double s ? $"Selección {F(s)} ppm" : "Sin selección",
            NumericalFacts = facts.ToString().TrimEnd(), Recommendation = recommendation, Warnings = warnings.ToArray()
        });
        static AssistantContext Seal(AssistantContext c) => c with { Fingerprint = PrimeJson.Hash(new { c.Selection, c.NumericalFacts, c.Recommendation, c.Warnings }) };
    }

    /// <summary>Answers <paramref name="question"/> about <paramref name="context"/>. With the "rules"
    /// provider the answer is the facts and recommendation themselves (nothing generated); otherwise
    /// the facts and question go to the local chat-completions endpoint.</summary>
    public static async Task<AssistantAnswer> AskAsync(AssistantContext context, string question, AssistantSettings settings, HttpClient http, CancellationToken ct)
    {
        question = ValidateQuestion(question);
        if (settings.Provider == "rules")
            return new AssistantAnswer("rules", "none", Facts(context), false);
        var model = settings.SelectedModel();
        var text = await ChatAsync(http, settings, model, SystemPrompt, Facts(context) + "\n\nPregunta / question: " + question, ct).ConfigureAwait(false);
        return new AssistantAnswer(settings.Provider, model, text, true);
    }

    const string SystemPrompt = "You are Ralvino, the assistant of PelbeTor Prime (DOSY NMR). Answer only from the facts given. " +
        "Do not invent values, identifications or references; say when the facts do not answer the question. Answer in the language of the question.";

    static string Facts(AssistantContext context) =>
        $"{context.Selection}\n{context.NumericalFacts}\n{context.BandFacts}\n{context.Recommendation}" +
        (context.Warnings.Length == 0 ? "" : "\n" + string.Join("\n", context.Warnings)).TrimEnd();

    /// <summary>The endpoint as a base URI ending in "/", refused unless it is http(s) on a loopback
    /// address or localhost, without user info, query or fragment.</summary>
    public static Uri LocalEndpoint(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || (!uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && (!IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) || !IPAddress.IsLoopback(address))))
            throw new ArgumentException("Ralvino sólo consulta un servidor de modelos en este equipo (127.0.0.1, ::1 o localhost); el contexto no se envía a otras direcciones.");
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    /// <summary>One chat-completions request (OpenAI format) to the local server; returns the first choice's text.</summary>
    internal static async Task<string> ChatAsync(HttpClient http, AssistantSettings settings, string model, string system, string user, CancellationToken ct)
    {
        var endpoint = LocalEndpoint(settings.Endpoint);
        if (string.IsNullOrWhiteSpace(model) || model.Length > 200 || model.Any(char.IsControl)) throw new ArgumentException("Indique un modelo local válido.");
        if (settings.MaximumTokens is < 32 or > 4096 || settings.TimeoutSeconds is < 5 or > 600) throw new ArgumentException("Límites de tokens o de tiempo no válidos.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "chat/completions"))
        {
            Content = JsonContent.Create(new
            {
                model, temperature = 0, max_tokens = settings.MaximumTokens, stream = false,
                messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } }
            })
        };
        if (settings.ApiKeyEnvironment.Length > 0 && Environment.GetEnvironmentVariable(settings.ApiKeyEnvironment) is { Length: > 0 } key)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        using var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"El servidor local de modelos respondió HTTP {(int)response.StatusCode}; no se intentó ningún otro servidor.");
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false), default, timeout.Token).ConfigureAwait(false);
        if (!document.RootElement.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0
            || !choices[0].TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("La respuesta del servidor local no tiene el formato chat-completions (choices[0].message.content).");
        var text = content.GetString()!.Trim();
        if (text.Length == 0) throw new InvalidDataException("El servidor local devolvió una respuesta vacía.");
        return text;
    }
}

/// <summary>
/// The GGUF-on-CPU provider: the model file is named by absolute path and pinned by SHA-256; the
/// file is checked before every question and the question then goes to the local CPU server that
/// serves that file (an OpenAI-compatible endpoint on this computer, for example llama.cpp's server).
/// </summary>
public static class CpuAssistant
{
    public static async Task<AssistantAnswer> AskAsync(AssistantContext context, string question, AssistantSettings settings, IProgress<string>? progress, CancellationToken ct)
    {
        question = Ralvino.ValidateQuestion(question);
        if (!Path.IsPathFullyQualified(settings.GgufPath) || !settings.GgufPath.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("GGUF CPU requiere la ruta absoluta de un archivo .gguf.");
        if (!System.Text.RegularExpressions.Regex.IsMatch(settings.GgufSha256 ?? "", @"\A[0-9A-Fa-f]{64}\z"))
            throw new ArgumentException("GGUF CPU requiere el SHA-256 del modelo (64 dígitos hexadecimales).");
        if (!File.Exists(settings.GgufPath)) throw new FileNotFoundException("No se encuentra el modelo GGUF.", settings.GgufPath);
        progress?.Report("Comprobando SHA-256 del modelo…");
        string actual;
        await using (var stream = new FileStream(settings.GgufPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        if (!actual.Equals(settings.GgufSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El SHA-256 del modelo GGUF no coincide con el indicado; no se usa.");
        progress?.Report("Consultando el modelo local en CPU…");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        var model = Path.GetFileName(settings.GgufPath);
        var text = await Ralvino.ChatAsync(http, settings, model, "Answer only from the facts given; do not invent values.",
            $"{context.Selection}\n{context.NumericalFacts}\n{context.Recommendation}\n\nPregunta / question: {question}", ct).ConfigureAwait(false);
        return new AssistantAnswer("gguf-cpu", model, text, true);
    }
}
