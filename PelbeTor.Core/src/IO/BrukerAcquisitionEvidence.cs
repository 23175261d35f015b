/*
 * Classifies Bruker 2D datasets from processing history, pulse program name, axis labels and
 * per-row parameter lists, writing Spanish evidence lines and coded diagnostics onto an
 * AcquisitionSource. ProcessingAuditEvidence reduces timestamped history text to an AuditState,
 * and VariableLists collects per-increment lists; callers pass both into Classify. Classify walks
 * a priority chain in which the first matching case decides the outcome, then sets
 * CanConfirmDiffusionAxis.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core.IO;

/// <summary>Acquisition and processing evidence used to classify 2D datasets.</summary>
public static class BrukerAcquisitionEvidence
{
    /// <summary>Extracts the unambiguous most recent processing command from timestamped text. A named command is only returned when it appears once on that unique latest timestamped line.</summary>
    public static AuditState ProcessingAuditEvidence(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new("absent");
        var stamped = new List<(DateTimeOffset Time, string Command)>(); bool invalid = false;
        // Each line is judged alone, but one bad command line makes the whole history unresolved
        // instead of being skipped.
        foreach (var line in text.Split('\n'))
        {
            // A command counts only with start, whitespace, '<' or ':' before it and whitespace,
            // '>', ';', ',' or end after it, so a command name inside a longer word is ignored.
            var commands = Regex.Matches(line, @"(?:^|[\s<:])(dosy2d|dosy|ilt|xf2|xf1|xfb)(?=[\s>;,]|$)", RegexOptions.IgnoreCase); if (commands.Count == 0) continue;
            var date = Regex.Match(line, @"\b\d{4}[-/]\d{2}[-/]\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:?\d{2})?\b");
            // Two commands on a line, no timestamp or an unparsable one all set invalid; slashes
            // become dashes before parsing, and a stamp with no offset is read as UTC.
            if (commands.Count != 1 || !date.Success || !DateTimeOffset.TryParse(date.Value.Replace('/', '-'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp)) { invalid = true; continue; }
            stamped.Add((stamp, commands[0].Groups[1].Value.ToLowerInvariant()));
        }
        if (invalid) return new("unresolved");
        // With nothing stamped, a loose word match for a diffusion command still gives unresolved,
        // since it may occur in a form the delimited pattern rejects; otherwise the history is
        // absent.
        if (stamped.Count == 0) return new(Regex.IsMatch(text, @"\b(dosy2d|dosy|ilt)\b", RegexOptions.IgnoreCase) ? "unresolved" : "absent");
        // Ties at the latest time are accepted when they repeat one command and unresolved when
        // the commands differ.
        var last = stamped.OrderBy(c => c.Time).Last(); if (stamped.Where(c => c.Time == last.Time).Select(c => c.Command).Distinct().Count() > 1) return new("unresolved");
        // An earlier dosy2d line followed by a later xf2 line yields f2-only with LastCommand xf2;
        // xf1 and xfb give spectral-2d.
        return new(last.Command is "dosy2d" or "dosy" or "ilt" ? "diffusion-map" : last.Command == "xf2" ? "f2-only" : "spectral-2d", last.Command);
    }
    /// <summary>
    /// True when FT_mod is numerically 0 or the text "no" in any case.
    /// </summary>
    internal static bool NoFourier(JcampParameters p) { double? f = p.Scalar("FT_mod"); return f is 0 || string.Equals(p.Text("FT_mod"), "no", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// With FnMODE in the acquisition set, a scalar 1 or the text QF counts; only without it does
    /// the processing MC2 decide, where 0 or QF count.
    /// </summary>
    internal static bool Qf(JcampParameters a, JcampParameters p) => a.Text("FnMODE") is { } mode ? a.Scalar("FnMODE") is 1 || mode.Equals("QF", StringComparison.OrdinalIgnoreCase) : p.Scalar("MC2") is 0 || string.Equals(p.Text("MC2"), "QF", StringComparison.OrdinalIgnoreCase);
    /// <summary>Only non-trivial row-dependent parameter lists are returned.</summary>
    internal static Dictionary<string,string> VariableLists(JcampParameters p) => p.Values.Where(k=>Regex.IsMatch(k.Key,@"^(VDLIST|VPLIST|VTLIST|VCLIST|FQ\d+LIST)$",RegexOptions.IgnoreCase)).Select(k=>(k.Key,Value:p.Text(k.Key)??"")).Where(k=>k.Value.Length>0&&!Regex.IsMatch(k.Value,@"^(none|no|off|0)$",RegexOptions.IgnoreCase)).ToDictionary(k=>k.Key,k=>k.Value,StringComparer.OrdinalIgnoreCase);
    internal static void Classify(AcquisitionSource source,JcampParameters a,JcampParameters a2,JcampParameters p2,bool mappingSupported,bool unsupportedDimensions,Dictionary<string,string> variableLists,AuditState audit)
    {
        var body=source.AdditionalEvidence.GetValueOrDefault("pulseprogram contents")??"";
        // Keys for the four V lists and FQ1LIST to FQ8LIST are checked against the archived pulse
        // program; others such as FQ9LIST become unresolved. Each pair logs one evidence line as
        // ToDictionary enumerates it, and only non-inactive pairs remain. A diffusion axis or
        // audit outranks spectral evidence; later branches only add a diagnostic and keep
        // unclassified-2rr.
        variableLists=variableLists.Where(pair=>{var classification=Regex.IsMatch(pair.Key,@"^(VDLIST|VPLIST|VTLIST|VCLIST|FQ[1-8]LIST)$",RegexOptions.IgnoreCase)?Bruker2DEncodingFirewall.RowParameterUsage(body,pair.Key,pair.Value):"unresolved";source.Evidence.Add($"{pair.Key}={pair.Value} · {classification}; fuente de pulso archivada.");return classification!="inactive";}).ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.OrdinalIgnoreCase); string p=a.Text("PULPROG")??""; string all=p2.Text("AXUNIT")+" "+p2.Text("AXNAME"); bool drift=Regex.IsMatch(p,@"dosy|diff|stebp|ledbp|dstebp|bpp|stegp|ledgp|pgse",RegexOptions.IgnoreCase),spect=Regex.IsMatch(p,@"^(hsqc|hmbc|cosy|noesy|roesy|tocsy|jres|hmqc)",RegexOptions.IgnoreCase)&&!drift; bool mapUnit=Regex.IsMatch(all,"diffusion|log\\s*\\(?\\s*d\\s*\\)?|(?:m|cm)[²2]\\s*/\\s*s",RegexOptions.IgnoreCase); source.Classification="unclassified-2rr"; if(mapUnit||audit.State=="diffusion-map"){source.Classification="diffusion-map";source.Evidence.Add(mapUnit?"Eje F1 rotulado difusión/log(D): mapa procesado, no filas de gradiente.":"Último procesamiento fechado: "+audit.LastCommand+"; resultado de difusión.");} else if(p2.Scalar("FT_mod")is{ } transformed&&transformed!=0||spect||audit.State=="spectral-2d"){source.Classification="spectral-2d";source.Evidence.Add("F1 transformado o secuencia 2D espectroscópica: no es una rampa de difusión.");} else if(unsupportedDimensions) Diag("UNSUPPORTED_DIMENSIONAL_LAYOUT","Dimensiones adicionales u orden AQSEQ no soportado; no se asignan adquisiciones por fila."); else if(variableLists.Count>0) Diag("UNRESOLVED_ROW_PARAMETERS","Listas de parámetros por incremento ("+string.Join(", ",variableLists.Keys)+"); D/P/TE globales no describen necesariamente cada fila."); else if(audit.State=="unresolved") Diag("UNRESOLVED_PROCESSING_HISTORY","Historial de procesamiento sin orden temporal inequívoco; no se presume atenuación."); else
        {
            // Reached only when no earlier case fired; all four conditions must hold, otherwise
            // each failing one adds its own diagnostic.
            if (drift && NoFourier(p2) && mappingSupported && (source.GradientList?.MappingValid??false)) {source.Classification="diffusion-series-candidate"; source.Evidence.Add("Programa compatible con difusión; F1 QF sin transformada, TD y lista de gradientes coherentes. Revisar parámetros físicos.");}
            else { if(!drift) Diag("NO_DIFFUSION_SEQUENCE_EVIDENCE","No hay evidencia reconocida de secuencia de difusión."); if(!NoFourier(p2)) Diag("INDIRECT_PROCESSING_UNDECLARED","No consta F1 sin transformada."); if(!mappingSupported) Diag("INDIRECT_ROW_MAPPING_UNRESOLVED","Cuadratura, TD o recorte no permiten asociar filas inequívocamente."); if(source.GradientList?.MappingValid!=true) Diag("GRADIENT_ROW_MAPPING_UNRESOLVED","La lista no coincide con las filas adquiridas."); }
        }
        // Runs after the chain whatever its outcome, so the calibration diagnostic can accompany
        // any classification.
        if(audit.State=="f2-only")source.Evidence.Add("El último procesamiento fechado reconocido es xf2; no se toma un dosy2d anterior como estado actual."); if(source.GradientList is {PercentValues:null})Diag("GRADIENT_UNITS_OR_CALIBRATION_PENDING","La lista conserva valores originales: faltan unidades declaradas o G máximo calibrado.");
        // Needs the classification still at unclassified-2rr, so it stays false for diffusion-map,
        // spectral-2d and diffusion-series-candidate; Diag tags each diagnostic with the
        // processing path.
        source.CanConfirmDiffusionAxis=source.Classification=="unclassified-2rr"&&!unsupportedDimensions&&variableLists.Count==0&&NoFourier(p2)&&mappingSupported&&(source.GradientList?.MappingValid??false)&&audit.State!="unresolved"; void Diag(string code,string message){source.Diagnostics.Add(new ImportDiagnostic{Code=code,Message=message,SourcePath=source.ProcessingPath});}
    }
    /// <summary>State of the processing history and its most recent unambiguous timestamped command. Ties are unresolved.</summary>
    public sealed record AuditState(string State,string? LastCommand=null);
}
