/*
 * Inspects one processed 2D experiment directory and its pdata/N subfolder without writing
 * anything, then decides whether the 2rr matrix may be read and whether diffusion b values may be
 * derived. Inspect reads a fixed set of parameter, list and binary files under per-file size caps
 * and pins each one (present or absent) by length and SHA-256. It parses them as JCAMP text and
 * records Read- or Calculate-scoped issues instead of throwing for bad input. From these and an
 * operator review it classifies the matrix and builds b values. The returned report carries a
 * receipt of those pins. Load and PrepareCalculation must be given that report; they re-check
 * every pin through ValidateInputs before and after decoding, so any file change after preflight
 * raises InvalidDataException.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>Strict, hash-pinned read-only layer for Bruker TopSpin 2rr DOSY/2D. Only inspected immutable bytes are decoded.</summary>
public sealed class Bruker2DPreflightService
{
    /// <summary>
    /// Protocol is serialized into the receipt digest, so changing this text changes every receipt
    /// hash.
    /// </summary>
    public const string Protocol = "bruker-2rr-preflight-signed-v1";
    /// <summary>
    /// 256 &lt;&lt; 20 is 256 MiB, the byte cap ReadBounded applies to the 2rr file.
    /// </summary>
    public const long MaximumBinaryBytes = 256L << 20;
    /// <summary>
    /// Metadata files are capped at 4 MiB. MaximumPoints bounds SI, XDIM and the total padded point
    /// count. MaximumRows bounds F1 rows, the F1 tile height and the gradient list length.
    /// </summary>
    public const int MaximumMetadataBytes = 4 << 20, MaximumPoints = 20_000_000, MaximumRows = 4096;
    public const string DosyManual = "https://www.nmr.ucdavis.edu/sites/g/files/dgvnsk4156/files/inline-files/dosy.pdf", ProcessingManual = "https://nmr.chem.ucsb.edu/docs/Bruker_NMR_Manuals/processing-reference_v007.pdf";
    public const string ReaderOracle = "https://github.com/jjhelmus/nmrglue/blob/master/nmrglue/fileio/bruker.py";

    /// <summary>
    /// Returns a report for pdata/processNumber. Bad input becomes issues rather than exceptions.
    /// An invalid path, a nonpositive process number or an unsafe directory ends inspection early
    /// with an empty b array; otherwise every check runs so that all problems are listed together.
    /// </summary>
    public Bruker2DPreflightReport Inspect(string experimentDirectory, int processNumber = 1, Bruker2DReview? review = null, CancellationToken ct = default)
    {
        // The review is snapshotted once, and that frozen copy is used for every check and hashed
        // into the receipt; a null review behaves as an empty one.
        ct.ThrowIfCancellationRequested(); var frozen = (review ?? new()).Snapshot(); var issues = new List<Bruker2DIssue>(); var pins = new List<Bruker2DInputPin>();
        // bytes holds every file actually read, keyed by relative path and compared
        // case-insensitively. lit collects raw parameter text under "file/KEY" keys.
        var bytes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); var lit = new Dictionary<string, string>(StringComparer.Ordinal);
        // If the path cannot be normalised, the raw text is reported as the root; Report is a
        // local function, so it can be called before its declaration below.
        string root; try { root = Path.GetFullPath(experimentDirectory); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { root = experimentDirectory ?? ""; Err("INVALID_EXPERIMENT_PATH", Bruker2DIssueScope.Read, root, "Ruta de experimento no válida.", "Invalid experiment path."); return Report(new() { ExperimentDirectory = root }, Bruker2DDataKind.Unknown, []); }
        // P turns a relative evidence path into an absolute one under root for issue messages.
        // Empty maps to root, and rooted paths or "review/" pseudo-paths are left untouched so
        // review fields are not rewritten as files.
        string P(string path) { if (path.Length == 0) return root; return Path.IsPathRooted(path) || path.StartsWith("review/", StringComparison.Ordinal) ? path : Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)); }
        // The final flag is passed through to the issue to mark evidence that is absent rather
        // than malformed.
        void Err(string code, Bruker2DIssueScope scope, string path, string es, string en, bool missing = false) => issues.Add(new(code, Bruker2DIssueSeverity.Error, scope, es, en, P(path), missing));
        void Warn(string code, Bruker2DIssueScope scope, string path, string es, string en) => issues.Add(new(code, Bruker2DIssueSeverity.Warning, scope, es, en, P(path)));
        void Info(string code, Bruker2DIssueScope scope, string path, string es, string en) => issues.Add(new(code, Bruker2DIssueSeverity.Information, scope, es, en, P(path)));
        // Builds the report from whatever pins and issues exist at the moment of the call, so
        // early returns still produce a hashed receipt.
        Bruker2DPreflightReport Report(Bruker2DMetadata metadata, Bruker2DDataKind dataKind, double[] bSi)
        {
            // Pins are sorted by ordinal path so the receipt hash does not depend on the order in
            // which files were discovered.
            var pinCollection = Array.AsReadOnly(pins.OrderBy(p => p.RelativePath, StringComparer.Ordinal).ToArray());
            // The receipt hash covers protocol, root, process number, sorted pins and the frozen
            // review. Named float literals are allowed so NaN or infinity in review fields
            // serialize instead of throwing.
            var receiptHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Protocol, root, processNumber, pinCollection, frozen }, new JsonSerializerOptions { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals }))));
            return new Bruker2DPreflightReport(metadata, dataKind, issues, new Bruker2DInputReceipt(root, processNumber, pinCollection, frozen, receiptHash), bSi);
        }
        // For processNumber 1, pdata is "pdata/1/", and every processed-file key below is built
        // from that prefix.
        var pdata = "pdata/" + processNumber.ToString(CultureInfo.InvariantCulture) + "/"; var facts = new Bruker2DMetadata { ExperimentDirectory = root, ProcessedDirectory = Path.Combine(root, "pdata", processNumber.ToString(CultureInfo.InvariantCulture)), ProcessNumber = processNumber };
        // This is rejected before any file is touched, so the report has no pins.
        if (processNumber <= 0) { Err("INVALID_PROCESS_NUMBER", Bruker2DIssueScope.Read, facts.ProcessedDirectory, "El número pdata debe ser un entero positivo.", "The pdata number must be a positive integer."); return Report(facts, Bruker2DDataKind.Unknown, []); }
        // The root must be an existing directory with no reparse point anywhere along its path.
        try { RequirePlainPath(root, true); } catch (Exception ex) when (IsInputError(ex)) { Err("UNSAFE_EXPERIMENT_DIRECTORY", Bruker2DIssueScope.Read, root, "No se puede leer esta carpeta exacta: " + ex.Message, "Cannot read this exact directory: " + ex.Message); return Report(facts, Bruker2DDataKind.Unknown, []); }

        // Doc returns an empty document for a file that was not read. It strips "$$" comments
        // first, so duplicates inside comments are ignored. A duplicate ##$ key is an error (Read
        // scope in procs/proc2s, Calculate elsewhere), but parsing still continues.
        BrukerJcampDocument Doc(string rel)
        {
            if (!bytes.TryGetValue(rel, out var source)) return BrukerJcampReader.Parse("");
            var stripped = StripJcampComments(Encoding.Latin1.GetString(source));
            // Keys are trimmed and upper-cased before grouping, so "##$SI=" and "##$si =" count as
            // the same parameter.
            foreach (var duplicate in Regex.Matches(stripped, "^##\\$(?<key>[^=\\r\\n]+)=", RegexOptions.Multiline | RegexOptions.CultureInvariant).Select(m => m.Groups["key"].Value.Trim().ToUpperInvariant()).GroupBy(k => k, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key))
                Err("DUPLICATE_JCAMP_PARAMETER", rel == pdata + "procs" || rel == pdata + "proc2s" ? Bruker2DIssueScope.Read : Bruker2DIssueScope.Calculate, rel + "/" + duplicate, "Parámetro JCAMP duplicado: no se elige silenciosamente la última declaración.", "Duplicate JCAMP parameter: the last declaration is not silently selected.");
            return BrukerJcampReader.Parse(stripped);
        }
        // Num reads one finite scalar. A missing key is an error only when readRequired is true.
        // Fortran-style exponents are accepted by mapping D to E, so "1.5D3" parses as 1500. Array
        // or text values fail and return null.
        double? Num(BrukerJcampDocument doc, string key, string source, bool readRequired = true)
        {
            if (!doc.Contains(key)) { if (readRequired) Err("MISSING_PROCESSED_PARAMETER", Bruker2DIssueScope.Read, source + "/" + key, "Falta el parámetro procesado explícito " + key + ".", "Explicit processed parameter " + key + " is missing.", true); return null; }
            if (double.TryParse(doc.GetString(key, "").Replace('D', 'E').Replace('d', 'e'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)) return parsed;
            Err("INVALID_NUMERIC_PARAMETER", readRequired ? Bruker2DIssueScope.Read : Bruker2DIssueScope.Calculate, source + "/" + key, "Se requiere un escalar numérico finito, no una lista o texto.", "A finite numeric scalar is required, not an array or text.");
            return null;
        }
        // Int accepts only exact whole numbers within int range: "2048.0" yields 2048, while
        // "2048.5" or 3e9 raise NONINTEGER_LAYOUT_PARAMETER and return null.
        int? Int(BrukerJcampDocument doc, string key, string source, bool readRequired = true)
        {
            var number = Num(doc, key, source, readRequired);
            if (number == null) return null;
            if (number != Math.Truncate(number.Value) || number < int.MinValue || number > int.MaxValue) { Err("NONINTEGER_LAYOUT_PARAMETER", readRequired ? Bruker2DIssueScope.Read : Bruker2DIssueScope.Calculate, source + "/" + key, "Se requiere un entero exacto; no se redondea.", "An exact integer is required; no rounding is performed."); return null; }
            return (int)number.Value;
        }
        // Optional pins a file at most once, checking existing pins case-insensitively. An absent
        // file is pinned with Exists=false, length 0 and an empty hash, so ValidateInputs later
        // detects it appearing. A read failure is a Read-scope error for binary or required files
        // and a Calculate-scope error otherwise.
        void Optional(string rel, bool required = false, bool binary = false) { if (pins.Any(p => p.RelativePath.Equals(rel, StringComparison.OrdinalIgnoreCase))) return; var f = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)); try { RequirePlainPath(f); if (!File.Exists(f)) { pins.Add(new(rel, false, 0, "")); if (required) Err("MISSING_REQUIRED_FILE", Bruker2DIssueScope.Read, f, "Falta el archivo requerido exacto.", "The exact required file is missing.", true); return; } var b = ReadBounded(f, binary ? MaximumBinaryBytes : MaximumMetadataBytes, ct); bytes[rel] = b; pins.Add(new(rel, true, b.Length, Convert.ToHexString(SHA256.HashData(b)))); } catch (Exception ex) when (IsInputError(ex)) { Err("UNREADABLE_SOURCE_FILE", binary || required ? Bruker2DIssueScope.Read : Bruker2DIssueScope.Calculate, f, "Archivo no legible: " + ex.Message, "Unreadable file: " + ex.Message); } }

        // LITERAL FILES. Absence of optional evidence files is not guessed; absence of required files blocks reading.
        foreach (var rel in new[] { "acqus", "acqu2s", "acqu3s", "acqu4s", "pulseprogram", "dosy", "gradient_calib", "audita.txt", "audita", pdata+"procs", pdata+"proc2s", pdata+"proc3s", pdata+"proc4s", pdata+"2rr", pdata+"title", pdata+"dosy", pdata+"auditp.txt", pdata+"auditp" })
            Optional(rel, rel == pdata+"2rr" || rel == pdata+"procs" || rel == pdata+"proc2s", rel == pdata+"2rr");
        // The pulse program itself is the reader's instruction stream. It can legitimately reference unrelated .prd files or use rampN() definitions that Bruker resolves
        // from the exact experiment directory. Pin a bounded set of such evidence files without treating plot/display references as required acquisition inputs.
        foreach (var shape in Bruker2DEncodingFirewall.ReferencedShapePaths(bytes)) Optional(shape);
        // Each ramp reference must pass SafeRelative before it is pinned; an unsafe reference
        // blocks calculation but does not stop reading.
        foreach (var rampReference in Bruker2DEncodingFirewall.ReferencedRampPaths(bytes)) try { Optional(SafeRelative(rampReference)); } catch (Exception ex) when (IsInputError(ex)) { Err("UNSAFE_GRADIENT_RAMP_REFERENCE", Bruker2DIssueScope.Calculate, "pulseprogram", "Referencia de rampa no segura; exporte una referencia local inequívoca. " + ex.Message, "Unsafe gradient ramp reference; export an unambiguous local reference. " + ex.Message); }
        // Range(5, 5) yields dimensions 5 through 9, so files for higher dimensions are pinned too
        // and any change to them invalidates the receipt.
        foreach (var dimension in Enumerable.Range(5, 5)) { Optional("acqu" + dimension + "s"); Optional(pdata + "proc" + dimension + "s"); }
        // A dimension counts as present when either its acquisition or its processing parameter
        // file was read.
        bool Layered(int dimension) => bytes.ContainsKey("acqu" + dimension + "s") || bytes.ContainsKey(pdata + "proc" + dimension + "s");
        // A missing or zero-byte title is only a warning; whitespace-only titles are not caught
        // here.
        if (!bytes.ContainsKey(pdata+"title") || bytes[pdata+"title"].Length == 0) Warn("MISSING_SAMPLE_TITLE", Bruker2DIssueScope.Calculate, pdata+"title", "Title vacío o ausente: la identidad de la muestra requiere revisión explícita.", "Empty or missing title: sample identity requires explicit review.");

        // These Doc calls may already add DUPLICATE_JCAMP_PARAMETER errors.
        var procs = Doc(pdata + "procs"); var proc2 = Doc(pdata + "proc2s"); var acqu = Doc("acqus"); var acqu2 = Doc("acqu2s");
        // Only keys actually present are copied into lit, keyed by file, for example
        // "pdata/1/procs/SI".
        foreach (var pair in new[] { ("acqus", acqu), ("acqu2s", acqu2), (pdata + "procs", procs), (pdata + "proc2s", proc2) })
            foreach (var key in new[] { "SI", "XDIM", "TD", "BYTORDP", "DTYPP", "NC_PROC", "OFFSET", "SW_P", "SF", "FT_MOD", "FNMODE", "MC2", "TDoff", "TDeff", "STSR", "STSI", "PARMODE", "AQSEQ", "AXUNIT", "AXNAME", "PULPROG", "NUC1", "TE", "SOLVENT", "GPNAM", "GPX", "GPY", "GPZ", "UUID", "GPNAM6", "D", "P", "RG", "NS" })
                if (pair.Item2.Contains(key)) lit[pair.Item1 + "/" + key] = pair.Item2.GetString(key, "");

        // Missing layout values fall back to 0, which then fails the dimension check below instead
        // of being guessed.
        var siN = Int(procs, "SI", pdata + "procs") ?? 0; var si2 = Int(proc2, "SI", pdata + "proc2s") ?? 0; var xdimN = Int(procs, "XDIM", pdata + "procs") ?? 0; var xdim2 = Int(proc2, "XDIM", pdata + "proc2s") ?? 0;
        // -1 is a sentinel that fails both the DTYPP and BYTORDP checks; a missing NC_PROC
        // defaults to 0, giving scale 1.
        var type = Int(procs, "DTYPP", pdata + "procs") ?? -1; var order = Int(procs, "BYTORDP", pdata + "procs") ?? -1; var nc = Int(procs, "NC_PROC", pdata + "procs") ?? 0;
        // A missing SW_P or SF becomes 0 and fails the positivity check on the next lines.
        var offset = Num(procs, "OFFSET", pdata + "procs") ?? 0; var sw = Num(procs, "SW_P", pdata + "procs") ?? 0; var sf = Num(procs, "SF", pdata + "procs") ?? 0;
        // F2 must be forward transformed. FT_MOD "0" or "no" (untransformed), or a value starting
        // with 'i' (inverse), blocks reading. An absent FT_MOD blocks only calculation.
        if (NoFourier(procs) || procs.GetString("FT_MOD", "").StartsWith('i')) Err("F2_NOT_FREQUENCY_DOMAIN", Bruker2DIssueScope.Read, pdata + "procs/FT_MOD", "F2 está sin transformada o con transformada inversa; no se presenta como un eje ppm procesado.", "F2 is untransformed or inverse-transformed; it is not presented as a processed ppm axis.");
        else if (!procs.Contains("FT_MOD")) Err("F2_PROCESSING_UNDECLARED", Bruker2DIssueScope.Calculate, pdata + "procs/FT_MOD", "Falta el estado de procesado F2; no se presupone que sea una atenuación espectral.", "The F2 processing state is missing; spectral attenuation is not assumed.", true);
        // DTYPP 0 means 4-byte int32 points and DTYPP 2 means 8-byte float64 points; the
        // byte-count check and DecodeValue rely on exactly these two cases.
        if (type != 0 && type != 2) Err("UNSUPPORTED_DTYPP", Bruker2DIssueScope.Read, pdata + "procs/DTYPP", "Sólo se admiten DTYPP=0 (int32) y 2 (float64) declarados.", "Only explicitly declared DTYPP=0 (int32) and 2 (float64) are supported.");
        if (order != 0 && order != 1) Err("INVALID_BYTORDP", Bruker2DIssueScope.Read, pdata + "procs/BYTORDP", "BYTORDP debe ser 0 o 1; no se supone el orden de bytes.", "BYTORDP must be 0 or 1; byte order is not assumed.");
        if (sw <= 0 || sf <= 0) Err("INVALID_PPM_PARAMETERS", Bruker2DIssueScope.Read, pdata + "procs", "SW_p y SF deben ser positivos para reconstruir ppm.", "SW_p and SF must be positive to reconstruct ppm.");
        // The intensity scale is 2^NC_PROC: NC_PROC 3 gives 8 and -2 gives 0.25. Extreme values
        // overflow to infinity or underflow to 0, and both are rejected.
        var scale = Math.Pow(2, nc); if (!double.IsFinite(scale) || scale <= 0) Err("INVALID_NC_PROC", Bruker2DIssueScope.Read, pdata + "procs/NC_PROC", "NC_proc no produce una escala finita representable.", "NC_proc does not produce a representable finite scale.");
        // proc2s may omit BYTORDP and DTYPP, but any value it does give must match procs.
        foreach (var key in new[] { "BYTORDP", "DTYPP" }) if (proc2.Contains(key) && Int(proc2, key, pdata + "proc2s") is int n2 && n2 != (key == "BYTORDP" ? order : type)) Err("CONFLICTING_BINARY_LAYOUT", Bruker2DIssueScope.Read, pdata + "proc2s/" + key, "Los parámetros binarios F1/F2 son contradictorios.", "The F1/F2 binary layout parameters conflict.");
        // The stored sizes stay 0 unless the dimensions pass every check.
        int sz = 0, szi = 0;
        // Every size must be positive. Column counts are capped by MaximumPoints, and row counts
        // and the row tile height by MaximumRows.
        if (siN <= 0 || si2 <= 0 || xdimN <= 0 || xdim2 <= 0 || si2 > MaximumRows || siN > MaximumPoints || xdimN > MaximumPoints || xdim2 > MaximumRows)
            Err("INVALID_MATRIX_DIMENSIONS", Bruker2DIssueScope.Read, pdata + "proc2s", "SI/XDIM deben ser enteros positivos y las filas no pueden superar " + MaximumRows + ".", "SI/XDIM must be positive integers and rows must not exceed " + MaximumRows + ".");
        else {
            // Each axis is rounded up to a whole number of tiles: SI 1000 with XDIM 256 gives
            // (1000+255)/256 = 4 tiles, so 1024 stored points. The product is the padded point
            // count the file must hold.
            var storedRows = ((long)siN + xdimN - 1) / xdimN * xdimN; var storedRows2 = ((long)si2 + xdim2 - 1) / xdim2 * xdim2; var total = storedRows * storedRows2;
            // The long arithmetic above prevents overflow before this cap is applied; an oversized
            // matrix is rejected whole.
            if (total > MaximumPoints || storedRows > int.MaxValue || storedRows2 > int.MaxValue) Err("MATRIX_POINT_LIMIT", Bruker2DIssueScope.Read, pdata + "2rr", "La matriz y su relleno exceden el límite de puntos; no se carga parcialmente.", "The matrix including tile padding exceeds the point limit; no partial load is made.");
            else {
                // sz is the padded F2 length and szi the padded F1 length; the metadata stores
                // them as StoredColumns and StoredRows.
                sz = (int)storedRows; szi = (int)storedRows2;
                // The file length must equal points times 4 or 8 exactly; for example 1024 by 64
                // float64 points needs 524288 bytes. Only when the length and the scale are valid
                // is every point decoded to check it is finite.
                if (bytes.TryGetValue(pdata + "2rr", out var rr) && (type == 0 || type == 2)) { long expected = total * (type == 0 ? 4 : 8); if (rr.Length != expected) Err("MATRIX_BYTE_COUNT_MISMATCH", Bruker2DIssueScope.Read, pdata + "2rr", $"2rr contiene {rr.Length} bytes; la disposición SI/XDIM requiere exactamente {expected}. No se recorta ni se rellena.", $"2rr contains {rr.Length} bytes; the SI/XDIM layout requires exactly {expected}. No clipping or filling is performed."); else if (order is 0 or 1 && double.IsFinite(scale) && scale > 0) { try { ScanFinite(rr, type, order, scale, ct); } catch (InvalidDataException ex) { Err("NONFINITE_MATRIX", Bruker2DIssueScope.Read, pdata + "2rr", "Intensidad no representable: " + ex.Message, "Unrepresentable intensity: " + ex.Message); } } }
            }
        }
        // Point i lies at OFFSET − i·(SW_p/SF)/SI. With OFFSET 10, SW_p 5000 Hz, SF 500 MHz and SI
        // 1000, the step is 0.01 ppm. Strict descent is checked because a tiny step against a
        // large offset can round to no change. Cancellation is polled every 4096 points.
        if (siN > 0 && double.IsFinite(offset) && sw > 0 && sf > 0) { var previous = offset; for (int i=1;i<Math.Min(siN,MaximumPoints+1);i++) { if ((i&4095)==0) ct.ThrowIfCancellationRequested(); var v = offset - i*(sw/sf)/siN; if (!double.IsFinite(v) || v >= previous) { Err("INVALID_PPM_AXIS", Bruker2DIssueScope.Read, pdata+"procs", "El eje ppm no es finito y estrictamente decreciente.", "The ppm axis is not finite and strictly descending."); break; } previous = v; } }

        // DOSY parameters: pdata takes priority over expno; differing copies are a hard failure.
        var dosyPath = bytes.ContainsKey(pdata+"dosy") ? pdata+"dosy" : bytes.ContainsKey("dosy") ? "dosy" : "";
        // Different copies are an error, but the pdata copy is still the one parsed, so its values
        // appear in the metadata.
        if (bytes.ContainsKey(pdata+"dosy") && bytes.ContainsKey("dosy") && !bytes[pdata+"dosy"].AsSpan().SequenceEqual(bytes["dosy"])) Err("AMBIGUOUS_DOSY_PARAMETERS", Bruker2DIssueScope.Calculate, pdata+"dosy", "Existen parámetros dosy distintos en expno y pdata; no se mezclan ni se elige uno por conjetura.", "Different dosy parameters exist in expno and pdata; they are not mixed or chosen by conjecture.");
        // With no dosy file, an empty document is used and every dosy lookup below falls back to
        // its default.
        var dosy = dosyPath.Length > 0 ? Doc(dosyPath) : BrukerJcampReader.Parse("");
        // Without XLIST the list name defaults to "difflist", and selectedSource records whether
        // the name came from the file or from this default.
        var expVar = dosy.GetString("EXPVAR", ""); var xlist = dosy.GetString("XLIST", ""); string? selectedSource = xlist.Length > 0 ? dosyPath + "/XLIST" : "Bruker default XLIST=difflist; exact selected experiment only"; if (xlist.Length == 0) xlist = "difflist";
        string gradientRelative = ""; double[] original = [];
        // SafeRelative keeps the list inside the experiment directory. The list file is pinned
        // even when it is absent, and a parse failure lands in the catch as INVALID_GRADIENT_LIST.
        try { gradientRelative = SafeRelative(xlist); Optional(gradientRelative); if (bytes.TryGetValue(gradientRelative, out var gb)) original = ParseGradientList(gb); else Err("MISSING_GRADIENT_LIST", Bruker2DIssueScope.Calculate, gradientRelative, "Falta la lista exacta de gradientes; no se busca en carpetas padre.", "The exact gradient list is missing; parent directories are not searched.", true); }
        catch (Exception ex) when (IsInputError(ex)) { Err("INVALID_GRADIENT_LIST", Bruker2DIssueScope.Calculate, xlist, "No se puede interpretar XLIST: " + ex.Message, "Cannot interpret XLIST: " + ex.Message); }
        // These checks only block calculation; reading the matrix does not depend on them.
        if (!acqu.Contains("PULPROG")) Err("MISSING_PULSE_PROGRAM", Bruker2DIssueScope.Calculate, "acqus/PULPROG", "Falta el programa de pulsos de adquisición.", "The acquisition pulse program is missing.", true);
        if (!bytes.ContainsKey("acqu2s")) Err("MISSING_ACQU2S", Bruker2DIssueScope.Calculate, "acqu2s", "Falta acqu2s; SI no establece cuántas filas fueron adquiridas.", "acqu2s is missing; SI does not establish how many rows were acquired.", true);
        // Range(3, 7) tests dimensions 3 through 9. PARMODE above 1 or a nonzero AQSEQ blocks row
        // assignment, while absent values do not.
        bool unsupportedLayout = Enumerable.Range(3,7).Any(Layered); var pm = Num(acqu,"PARMODE","acqus",false); var aq = Num(acqu,"AQSEQ","acqus",false);
        if (unsupportedLayout || (pm is > 1 || aq is not null and not 0)) Err("UNSUPPORTED_DIMENSIONAL_LAYOUT", Bruker2DIssueScope.Calculate, "acqus/PARMODE,AQSEQ", "Hay dimensiones adicionales u orden de adquisición no soportado; no se asignan filas a gradientes.", "Additional dimensions or an unsupported acquisition order are present; rows are not assigned to gradients.");
        // Each list that can vary per increment is checked against the pulse program, so a row is
        // never assumed to share one physical condition with the others.
        foreach (var rowList in new[] { "VDLIST", "VPLIST", "VTLIST", "VCLIST", "FQ1LIST", "FQ2LIST", "FQ3LIST", "FQ4LIST", "FQ5LIST", "FQ6LIST", "FQ7LIST", "FQ8LIST" })
        {
            // A list counts as declared when its text is non-empty and is not a placeholder such
            // as "none", "no", "off", "0" or "()".
            var text = acqu.GetString(rowList, ""); var declared = text.Length > 0 && !Regex.IsMatch(text, "^(?:none|no|off|0|\\(\\s*\\))$", RegexOptions.IgnoreCase);
            // The pulse program is decoded again for every list; an absent program gives empty
            // text.
            var pulseSource = bytes.TryGetValue("pulseprogram", out var pb) ? TextEncoding.Decode(pb, false) : "";
            var usage = Bruker2DEncodingFirewall.RowParameterUsage(pulseSource, rowList, text);
            // A declared list file is pinned when its name is a safe relative path. An unsafe name
            // is skipped without an issue, because the usage check below still applies.
            if (declared) { lit["acqus/" + rowList] = text; try { Optional(SafeRelative(text)); } catch (Exception ex) when (IsInputError(ex)) { } }
            // An "active" list always blocks. A declared list whose usage is "unresolved" also
            // blocks. Any other declared list is kept as information only.
            if (usage == "active" || (declared && usage == "unresolved")) Err("VARIABLE_ROW_PARAMETERS", Bruker2DIssueScope.Calculate, "acqus/" + rowList, usage == "active" ? "Uso activo de la lista por incremento " + rowList + "; no se supone una única condición física para todas las filas. Se conserva incluso si su nombre parece un marcador legado." : "No puede establecerse el uso de " + rowList + ": falta una secuencia expandida completa o quedan includes/condicionales sin resolver. No se exime una lista por su nombre.", usage == "active" ? "Active per-increment list " + rowList + "; one physical condition is not assumed for all rows,even if its name resembles a legacy placeholder." : "Usage of " + rowList + " is unresolved: the complete expanded sequence is missing or includes/conditionals remain. A list is not exempted by its name.");
            else if (declared) Info("INACTIVE_ROW_PARAMETER_REFERENCE", Bruker2DIssueScope.Calculate, "acqus/" + rowList, "Se conserva " + rowList + "=" + text + ", pero la secuencia expandida completa no usa esa lista. No se interpreta el nombre como una variación por fila; cambiar fuentes invalida esta revisión.", rowList + "=" + text + " is retained,but the complete expanded sequence does not use this list. Its name is not interpreted as row variation; source changes invalidate this review.");
        }
        var notTransformed = NoFourier(proc2); var fnMode = acqu2.GetString("FNMODE",""); var mc2 = proc2.GetString("MC2","");
        // Because && binds tighter than ||, quadrature holds when FNMODE is "1" or QF, or when
        // FNMODE is absent or "0" and MC2 is "0" or QF.
        bool quadrature = fnMode == "1" || string.Equals(fnMode,"QF",StringComparison.OrdinalIgnoreCase) || (fnMode.Length == 0 || fnMode == "0") && (mc2 == "0" || string.Equals(mc2,"QF",StringComparison.OrdinalIgnoreCase));
        // zeroShift requires TDOFF and STSR to be zero or absent, and TDEFF and STSI to be absent,
        // zero, or equal to TD and SI. A present but unparsable value fails.
        var td2 = Int(acqu2, "TD", "acqu2s", false); bool zeroShift = ZeroOrAbsent(proc2, "TDOFF") && ZeroOrAbsent(proc2, "STSR") && ZeroOrEqual(proc2, "TDEFF", td2) && ZeroOrEqual(proc2, "STSI", si2);
        // Rows can only be mapped when F1 is untransformed QF data with 0 < TD ≤ SI ≤ MaximumRows;
        // for example TD 16 and SI 32 leave 16 padding rows.
        bool mapping = quadrature && notTransformed && zeroShift && td2 is > 0 && td2 <= si2 && si2 <= MaximumRows;
        if (!mapping) Err("UNRESOLVED_ROW_MAPPING", Bruker2DIssueScope.Calculate, "acqu2s/TD;" + pdata + "proc2s", "Se requieren QF, F1 sin transformada, TD válido y ausencia de recorte para asociar filas adquiridas y relleno.", "QF, untransformed F1, valid TD and no cropping are required to associate acquired and padding rows.");
        // When FNMODE asserts quadrature but MC2 names another mode, mapping is withdrawn even
        // though the checks above passed.
        if (mc2.Length > 0 && fnMode.Length > 0 && fnMode != "0" && quadrature && mc2 != "0" && !string.Equals(mc2, "QF", StringComparison.OrdinalIgnoreCase)) { mapping = false; Err("CONFLICTING_QUADRATURE", Bruker2DIssueScope.Calculate, pdata+"proc2s/MC2", "FnMODE y MC2 contradicen la disposición QF.", "FnMODE and MC2 conflict about the QF layout."); }
        // The gradient list must have exactly TD entries; it is never trimmed to fit or repeated.
        if (mapping) { if (original.Length != td2) Err("GRADIENT_ROW_COUNT_MISMATCH", Bruker2DIssueScope.Calculate, gradientRelative, $"La lista contiene {original.Length} valores, pero TD QF={td2}; SI={si2} incluye relleno. No se recorta ni se repite la lista.", $"The list contains {original.Length} values but QF TD={td2}; SI={si2} includes padding. The list is not clipped or repeated."); }

        var pulse = acqu.GetString("PULPROG",""); var axis = proc2.GetString("AXUNIT","") + " " + proc2.GetString("AXNAME","");
        // When both audit files exist they must be byte-identical; otherwise neither one is
        // trusted by its name.
        if (bytes.ContainsKey(pdata+"auditp.txt") && bytes.ContainsKey(pdata+"auditp") && !bytes[pdata+"auditp.txt"].AsSpan().SequenceEqual(bytes[pdata+"auditp"])) Err("AMBIGUOUS_PROCESSING_HISTORY", Bruker2DIssueScope.Calculate, pdata+"auditp.txt", "auditp.txt y auditp son distintos: no se elige una historia de procesado por nombre.", "auditp.txt and auditp differ: a processing history is not chosen merely by filename.");
        // auditp.txt is preferred over auditp; with neither file, ClassifyAudit sees empty text
        // and returns "absent".
        var audit = ClassifyAudit(bytes.TryGetValue(pdata+"auditp.txt", out var ab) ? Encoding.Latin1.GetString(ab) : bytes.TryGetValue(pdata+"auditp", out var aq2) ? Encoding.Latin1.GetString(aq2) : "");
        // Order matters: a diffusion axis or diffusion audit wins first. Next comes any sign of a
        // spectral 2D. An attenuation candidate needs row mapping, a diffusion pulse name, a
        // matching list length and a resolved history.
        var kind = Bruker2DDataKind.Unknown;
        if (DiffusionAxis.IsMatch(axis) || audit == "diffusion-map") kind = Bruker2DDataKind.CalculatedDiffusionMap;
        else if (IsTransformed(proc2) || Ordinary2DPulse.IsMatch(pulse) && !DiffusionPulse.IsMatch(pulse) || audit == "spectral-2d") kind = Bruker2DDataKind.Spectral2D;
        else if (mapping && DiffusionPulse.IsMatch(pulse) && original.Length == td2 && audit != "unresolved") kind = Bruker2DDataKind.AttenuationSeriesCandidate;
        // Both non-attenuation kinds force mapping off, so AcquiredRows becomes null and no b
        // values can match rows.
        if (kind is Bruker2DDataKind.CalculatedDiffusionMap or Bruker2DDataKind.Spectral2D) { mapping = false; Err("NOT_AN_ATTENUATION_SERIES", Bruker2DIssueScope.Calculate, pdata+"2rr", "Este 2rr es un mapa de difusión calculado o un 2D espectroscópico, no filas de atenuación. Sólo se permite leerlo.", "This 2rr is a calculated diffusion map or spectroscopic 2D, not attenuation rows. Read-only exploration is allowed."); }
        if (audit == "unresolved") Err("UNRESOLVED_PROCESSING_HISTORY", Bruker2DIssueScope.Calculate, pdata + "auditp.txt", "La historia de procesado no establece inequívocamente el estado actual de 2rr.", "The processing history does not unambiguously establish the current 2rr state.");
        if (kind == Bruker2DDataKind.Unknown) Err("UNKNOWN_INDIRECT_AXIS", Bruker2DIssueScope.Calculate, pdata + "proc2s", "El eje F1 no está identificado como filas de atenuación con evidencia suficiente.", "The F1 axis is not identified as attenuation rows with sufficient evidence.");

        // expNumeric is true for an empty or numeric ExpVar; only then may a reviewed Gradient
        // declaration with evidence stand in for it.
        var expNumeric = expVar.Length == 0 || double.TryParse(expVar, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        // An explicit non-numeric ExpVar other than Gradient can never be overridden by the
        // review.
        if (!IsGradientExpVar(expVar) && !(expNumeric && IsGradientExpVar(frozen.ExperimentalVariable) && !string.IsNullOrWhiteSpace(frozen.ExperimentalVariableEvidence)))
            Err(expVar.Length == 0 ? "MISSING_EXPVAR" : "NON_GRADIENT_EXPVAR", Bruker2DIssueScope.Calculate, (dosyPath.Length > 0 ? dosyPath : pdata+"dosy") + "/EXPVAR", "Se requiere ExpVar=Gradient/dosyExpVarGradient explícito; si falta o es un enum numérico desconocido, declare la variable con procedencia. Una variable distinta explícita no se anula.", "Explicit ExpVar=Gradient/dosyExpVarGradient is required; if absent or an unknown numeric enum, declare the variable with provenance. An explicit different variable cannot be overridden.", expVar.Length == 0);
        else if (!IsGradientExpVar(expVar)) Info("OPERATOR_DECLARED_GRADIENT_VARIABLE", Bruker2DIssueScope.Calculate, "review/ExperimentalVariable", "La variable gradiente procede de una declaración revisada; el ExpVar original se conserva sin reinterpretarlo.", "The gradient variable comes from a reviewed declaration; original ExpVar is retained without reinterpretation.");
        // A review declaration is checked on its own, even when the file already says Gradient.
        if (frozen.ExperimentalVariable.Length > 0 && !(IsGradientExpVar(frozen.ExperimentalVariable) && !string.IsNullOrWhiteSpace(frozen.ExperimentalVariableEvidence)))
            Err("INVALID_EXPERIMENTAL_VARIABLE_REVIEW", Bruker2DIssueScope.Calculate, "review/ExperimentalVariable,ExperimentalVariableEvidence", "La declaración debe ser Gradient y aportar evidencia explícita.", "The declaration must be Gradient with explicit evidence.");
        // Rows from TD to SI−1 are reported as padding, for example 16 rows when TD 16 and SI 32.
        if (mapping && td2 < si2) Info("PROCESSING_PADDING", Bruker2DIssueScope.Read, pdata+"2rr", $"Se conservan {si2-td2} filas de relleno; no entran en el cálculo.", $"{si2-td2} padding rows are retained and excluded from calculation.");

        var nucleus = acqu.GetString("NUC1",""); double? te = Num(acqu,"TE","acqus",false);
        // Reviewed nucleus and temperature replace file values only when ConditionsEvidence is
        // present; otherwise they are rejected and the file values remain.
        if (frozen.Nucleus.Length > 0 || frozen.TemperatureKelvin != null) { if (string.IsNullOrWhiteSpace(frozen.ConditionsEvidence)) Err("MISSING_CONDITIONS_EVIDENCE", Bruker2DIssueScope.Calculate, "review/ConditionsEvidence", "Las condiciones declaradas requieren procedencia explícita.", "Declared conditions require explicit provenance.", true); else { if (frozen.Nucleus.Length>0) nucleus = frozen.Nucleus; if (frozen.TemperatureKelvin is {} t0) te = t0; } }
        // A non-finite or nonpositive temperature is dropped to null, which then triggers the
        // unknown-temperature warning.
        if (te is double tc && (!double.IsFinite(tc) || tc <= 0)) { Err("INVALID_TEMPERATURE", Bruker2DIssueScope.Calculate, "acqus/TE", "La temperatura declarada no es física; no se sustituye por 298 K.", "The declared temperature is not physical; it is not replaced with 298 K."); te = null; }
        if (te is null) Warn("UNKNOWN_TEMPERATURE", Bruker2DIssueScope.Calculate, "acqus/TE", "Temperatura desconocida: sólo D medido, sin Rh, masa ni corrección térmica automática.", "Unknown temperature: measured D only, without automatic Rh, mass or thermal corrections.");
        if (nucleus.Length == 0) Err("MISSING_NUCLEUS", Bruker2DIssueScope.Calculate, "acqus/NUC1", "Falta el núcleo observado; requiere declaración con procedencia.", "The observed nucleus is missing; a sourced declaration is required.", true);

        // AcquiredRows is TD only when rows are mapped, and PrepareCalculation relies on that.
        // LiteralParameters wraps lit without copying it, so the dosy keys added next still appear
        // in it.
        facts = facts with { Columns = siN, ProcessedRows = si2, StoredColumns = sz, StoredRows = szi, SubmatrixColumns = xdimN, SubmatrixRows = xdim2, AcquiredRows = mapping ? td2 : null, RowMappingSupported = mapping, DataType = type, ByteOrder = order, NcProc = nc, OffsetPpm = offset, SpectralWidthHz = sw, FrequencyMHz = sf, Title = bytes.TryGetValue(pdata+"title", out var tb) ? TextEncoding.Decode(tb, false).Trim() : "", PulseProgram = pulse, Nucleus = nucleus, Solvent = acqu.GetString("SOLVENT",""), GradientShape = GradientShape(acqu), TemperatureKelvin = te,
            GradientListPath = gradientRelative, GradientListSelectionEvidence = selectedSource, GradientListConvention = Path.GetFileName(gradientRelative).Equals("difflist", StringComparison.OrdinalIgnoreCase) ? BrukerGradientUnit.GaussPerCentimeter : BrukerGradientUnit.Unknown,
            OriginalGradientValues = Array.AsReadOnly(original), ExpVar = expVar, SavedDosyPath = dosyPath, SavedGammaHzPerGauss = Num(dosy, "GAMMA", dosyPath, false), SavedGradientLengthMilliseconds = Num(dosy, "GLEN", dosyPath, false), SavedGradientDistanceMilliseconds = Num(dosy, "GDIST", dosyPath, false), LiteralParameters = new ReadOnlyDictionary<string, string>(lit) };
        // Added after the wrapper was created; the ReadOnlyDictionary view shows these entries
        // because it reads through to lit.
        foreach (var key in new[] { "EXPVAR", "XLIST", "GAMMA", "GLEN", "GDIST" }) if (dosy.Contains(key)) lit[dosyPath + "/" + key] = dosy.GetString(key, "");
        // This convention is inferred only from the file name "difflist" and is recorded as
        // information, not as proof of calibration.
        if (facts.GradientListConvention == BrukerGradientUnit.GaussPerCentimeter) Info("DIFFLIST_GAUSS_PER_CM_CONVENTION", Bruker2DIssueScope.Calculate, gradientRelative, "La convención Bruker de difflist es G/cm e incluye el área de la forma; no es porcentaje ni prueba independiente de calibración.", "The Bruker difflist convention is G/cm and includes waveform area; it is not percent or independent calibration evidence.");

        // Calculation always needs an explicit reviewed confirmation with evidence; file evidence
        // alone is never enough.
        if (!frozen.ConfirmedAttenuationRows || string.IsNullOrWhiteSpace(frozen.Evidence)) Err("ATTENUATION_REVIEW_REQUIRED", Bruker2DIssueScope.Calculate, "review/ConfirmedAttenuationRows", "Confirme muestra, procesado, orden de filas y atenuación con evidencia antes de calcular.", "Confirm sample, processing, row order and attenuation with evidence before calculation.", true);

        // Assess receives the facts and issues gathered so far, and its result becomes
        // EncodingCoherence.
        var firewall = Bruker2DEncodingFirewall.Assess(bytes, facts, issues, frozen);
        var fingerprint = Bruker2DEncodingFirewall.SourceFingerprint(root, processNumber, pins);
        // GradientShape is replaced by GPNAM followed by the active index, or by empty text when
        // no active index is reported.
        facts = facts with { EncodingCoherence = firewall, GradientShape = firewall.ActiveGradientIndex is {} index ? acqu.GetString("GPNAM" + index, "") : "", SourceFingerprint = fingerprint };
        // Review-declared values are resolved only after the complete source is pinned.
        Bruker2DEncodingFirewall.ApplyResolution(frozen, fingerprint, pins, issues);
        // BuildEncoding runs last so it sees every Calculate error raised above and can withhold b
        // values.
        var b = BuildEncoding(facts, frozen, issues);
        // Records which of BuildEncoding's two paths supplied the b values, together with the
        // review evidence text.
        facts = facts with { EncodingSource = frozen.ExplicitBValuesSi != null ? "operator-explicit-b-SI; " + frozen.EncodingEvidence : "operator-reviewed-effective-area-gradient; " + frozen.GradientEvidence + "; " + frozen.TimingEvidence + "; " + frozen.GammaEvidence };
        return Report(facts, kind, b);
    }

    /// <summary>
    /// Load refuses a report that does not permit reading. It re-verifies all pins, re-reads 2rr
    /// and requires the same length and hash, and decodes only SI columns by SI rows, dropping tile
    /// padding. It then verifies the pins again so a change during decoding is also caught.
    /// </summary>
    public BrukerProcessed2D Load(Bruker2DPreflightReport report, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (!report.CanRead) throw new InvalidDataException("2rr preflight does not permit reading: " + string.Join("; ", report.Issues.Where(i => i.Scope == Bruker2DIssueScope.Read && i.Severity == Bruker2DIssueSeverity.Error).Select(i => i.Code + ": " + i.MessageEn)));
        ValidateInputs(report.Receipt, ct);
        var m = report.Metadata; var relative = "pdata/" + m.ProcessNumber.ToString(CultureInfo.InvariantCulture) + "/2rr";
        // Single throws when the 2rr pin is missing or duplicated, so a report built without it
        // cannot be loaded.
        var pin = report.InputPins.Single(p => p.RelativePath == relative);
        var file = Path.Combine(m.ExperimentDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
        var bytes = ReadBounded(file, MaximumBinaryBytes, ct);
        if (bytes.Length != pin.Length || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(pin.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("The exact pinned 2rr changed; repeat preflight and explicit review.");
        // The matrix holds only processed rows and columns; padding beyond SI on either axis is
        // never stored.
        var scale = Math.Pow(2,m.NcProc); var values = new double[m.ProcessedRows,m.Columns];
        // This is exact because StoredColumns was rounded up to a multiple of SubmatrixColumns.
        var storedTilesPerRow = m.StoredColumns / m.SubmatrixColumns;
        // Points are stored tile by tile. With 256-column, 16-row tiles and 1024 stored columns (4
        // tiles per row), point r=17, c=300 sits in tile 1·4+1 = 5, giving 5·4096 + 1·256 + 44 =
        // 20780. checked raises OverflowException instead of wrapping.
        for (int r=0;r<m.ProcessedRows;r++) { ct.ThrowIfCancellationRequested(); for (int c=0;c<m.Columns;c++) { var raw = checked(((r / m.SubmatrixRows * storedTilesPerRow) + c / m.SubmatrixColumns) * m.SubmatrixRows * m.SubmatrixColumns + r % m.SubmatrixRows * m.SubmatrixColumns + c % m.SubmatrixColumns); var x=ScaledValue(bytes,raw,m.DataType,m.ByteOrder,scale); values[r,c]=x; } }
        // Uses the same formula as the axis check in Inspect, so the axis here matches what
        // preflight validated.
        var ppm=Enumerable.Range(0,m.Columns).Select(i=>m.OffsetPpm-i*(m.SpectralWidthHz/m.FrequencyMHz)/m.Columns).ToArray();
        ValidateInputs(report.Receipt, ct);
        return new(ppm,values,m,report.Receipt);
    }

    /// <summary>
    /// Requires permission to calculate, loads the full matrix and keeps its first AcquiredRows
    /// rows, each paired with a row identity and the report's b values.
    /// </summary>
    public Bruker2DCalculationInput PrepareCalculation(Bruker2DPreflightReport report, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (!report.CanCalculate) throw new InvalidDataException("2rr preflight does not permit calculation: " + string.Join("; ", report.Issues.Where(i => i.Severity == Bruker2DIssueSeverity.Error).Select(i => i.Code + ": " + i.MessageEn)));
        ValidateInputs(report.Receipt, ct);
        // Load validates the pins itself as well, so the files are checked several times across
        // this call.
        var image=Load(report,ct);
        // This is a second guard; a report built with mapping withdrawn has no AcquiredRows.
        if (report.Metadata.AcquiredRows is not int rows) throw new InvalidDataException("Acquired row identity is unresolved.");
        // Only acquired rows are copied; padding rows from TD up to SI are excluded.
        var values=new double[rows,report.Metadata.Columns];
        for(int r=0;r<rows;r++){ct.ThrowIfCancellationRequested();for(int c=0;c<report.Metadata.Columns;c++)values[r,c]=image.Intensities[r,c];}
        var rowIds = Array.AsReadOnly(Enumerable.Range(0,rows).Select(row=>new Bruker2DRowIdentity(report.Metadata.ExperimentDirectory,report.Metadata.ProcessNumber,row)).ToArray());
        ValidateInputs(report.Receipt, ct);
        // BValuesSi is copied with ToArray so the caller cannot change the report's values.
        return new(image.Ppm,values,report.BValuesSi.ToArray(),rowIds,image.Metadata,image.Receipt);
    }

    /// <summary>
    /// Throws InvalidDataException, or an IO exception from the file system, when any pinned file
    /// appeared, disappeared, changed size or changed SHA-256 since preflight.
    /// </summary>
    public static void ValidateInputs(Bruker2DInputReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt); ct.ThrowIfCancellationRequested();
        RequirePlainPath(receipt.ExperimentDirectory, true);
        foreach (var pin in receipt.InputPins)
        {
            // Pin paths pass through SafeRelative again, so a receipt cannot point outside the
            // experiment directory.
            ct.ThrowIfCancellationRequested(); var path=Path.Combine(receipt.ExperimentDirectory,SafeRelative(pin.RelativePath).Replace('/',Path.DirectorySeparatorChar));
            RequirePlainPath(path);
            // Checked in both directions: a pinned-absent file that now exists fails just as a
            // missing one does.
            if (File.Exists(path)!=pin.Exists) throw new InvalidDataException("Input presence changed after preflight: "+path);
            if (!pin.Exists) continue;
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            if (stream.Length!=pin.Length) throw new InvalidDataException("Input size changed after preflight: "+path);
            // The file is hashed in 64 KiB chunks so large files are not held in memory;
            // cancellation is polled between chunks.
            using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer=new byte[1<<16]; int n; while((n=stream.Read(buffer))>0){ct.ThrowIfCancellationRequested();h.AppendData(buffer,0,n);} if(!Convert.ToHexString(h.GetHashAndReset()).Equals(pin.Sha256,StringComparison.Ordinal)) throw new InvalidDataException("Input SHA-256 changed after preflight: "+path);
        }
    }
    public void VerifyReceipt(Bruker2DInputReceipt receipt, CancellationToken ct = default) => ValidateInputs(receipt,ct);

    /// <summary>
    /// Returns b values in s/m², either taken from an explicit reviewed list or derived from the
    /// reviewed gradient, gamma and timing model. Problems are added as blocking Calculate errors,
    /// and on the model path any unresolved Calculate error yields an empty array.
    /// </summary>
    private static double[] BuildEncoding(Bruker2DMetadata metadata, Bruker2DReview review, List<Bruker2DIssue> issues)
    {
        // Block marks each issue as missing evidence and puts it in Calculate scope, so it never
        // blocks reading.
        void Block(string code, string path, string es, string en) => issues.Add(new(code, Bruker2DIssueSeverity.Error, Bruker2DIssueScope.Calculate, es, en, path, true));
        // Explicit values bypass the gradient model entirely and are returned even when blocked;
        // the errors added here stop PrepareCalculation instead.
        if (review.ExplicitBValuesSi is { } explicitB)
        {
            var values=explicitB.ToArray();
            if (string.IsNullOrWhiteSpace(review.EncodingEvidence)) Block("MISSING_B_PROVENANCE", "review/EncodingEvidence", "La lista b explícita requiere procedencia y modelo físico.", "An explicit b list requires provenance and a physical model.");
            // The list must match AcquiredRows one to one, with at least three entries, all finite
            // and ≥ 0, and at least three distinct levels.
            if (metadata.AcquiredRows is not int acquired || values.Length != acquired || values.Length < 3 || values.Any(v=>!double.IsFinite(v) || v<0) || values.Distinct().Count()<3) Block("INVALID_EXPLICIT_B_VALUES","review/ExplicitBValuesSi","b debe contener cada fila adquirida una vez, en s/m², y al menos tres niveles distintos finitos no negativos.","b must contain every acquired row once, in s/m², with at least three distinct finite nonnegative levels.");
            return values;
        }
        // Only physical units with the effective-area convention are accepted; percent or
        // peak-amplitude lists must go through explicit b values.
        if (review.GradientUnit is not (BrukerGradientUnit.GaussPerCentimeter or BrukerGradientUnit.TeslaPerMeter) || review.GradientConvention != BrukerGradientConvention.BrukerEffectiveArea || string.IsNullOrWhiteSpace(review.GradientEvidence)) Block("GRADIENT_CONVENTION_REVIEW_REQUIRED","review/GradientUnit,GradientConvention,GradientEvidence","Declare unidades físicas y la convención de área efectiva de ESTA lista. Porcentajes y amplitudes pico requieren b explícito revisado; no se inventa Gmax.","Declare physical units and the effective-area convention of THIS list. Percentages and peak amplitudes require reviewed explicit b; Gmax is not invented.");
        if (review.GammaRadiansPerSecondTesla is not double gamma || !double.IsFinite(gamma) || gamma <= 0 || string.IsNullOrWhiteSpace(review.GammaEvidence)) Block("GAMMA_REVIEW_REQUIRED","review/GammaRadiansPerSecondTesla,GammaEvidence","Declare gamma positivo en rad s⁻¹ T⁻¹ con procedencia; Gamma guardado es sólo metadato literal Hz/G.","Declare positive gamma in rad s⁻¹ T⁻¹ with provenance; saved Gamma is only literal Hz/G metadata.");
        else if (metadata.SavedGammaHzPerGauss is > 0 and var savedHzG && Math.Abs(gamma / (savedHzG * 2 * Math.PI * 10_000) - 1) > 0.01) issues.Add(new("GAMMA_METADATA_MISMATCH", Bruker2DIssueSeverity.Warning, Bruker2DIssueScope.Calculate, "Gamma declarado difiere más del 1 % del Gamma guardado convertido de Hz/G: revise núcleo, unidades y procedencia; no se sustituye ninguno.", "Declared gamma differs by more than 1% from saved Gamma converted from Hz/G: review nucleus, units and provenance; neither value is substituted.", "review/GammaRadiansPerSecondTesla"));
        // Both the duration and the effective encoding time must be finite, positive and backed by
        // timing evidence.
        if (review.EffectiveGradientDurationSeconds is not double duration || !double.IsFinite(duration) || duration <= 0 || review.EffectiveEncodingTimeSeconds is not double effective || !double.IsFinite(effective) || effective <= 0 || string.IsNullOrWhiteSpace(review.TimingEvidence)) Block("EFFECTIVE_TIMING_REVIEW_REQUIRED","review/EffectiveGradientDurationSeconds,EffectiveEncodingTimeSeconds,TimingEvidence","Declare duración y tiempo efectivo con un modelo revisado de secuencia/forma/anchura finita. Gdist no se supone tiempo efectivo; no se duplica la corrección de forma.","Declare duration and effective encoding time with a reviewed sequence/waveform/finite-width model. Gdist is not assumed to be effective time; waveform correction is not duplicated.");
        // This includes every earlier Inspect error of Calculate scope, so unrelated blocks such
        // as a missing nucleus also withhold b values.
        if (issues.Any(i=>i.Scope==Bruker2DIssueScope.Calculate && i.Severity==Bruker2DIssueSeverity.Error && !i.Resolved)) return [];
        // 1 G/cm equals 10⁻⁴ T per 0.01 m, which is 0.01 T/m, hence the factor 1/100.
        double factor = review.GradientUnit == BrukerGradientUnit.GaussPerCentimeter ? 1 / 100.0 : 1;
        // b = (γ·g·δ)²·Δeff. With γ 2.675e8, g 0.5 T/m, δ 0.002 s and Δeff 0.1 s: γgδ = 2.675e5,
        // its square is 7.156e10, giving b ≈ 7.16e9 s/m².
        var b=metadata.OriginalGradientValues.Select(g=>Math.Pow(review.GammaRadiansPerSecondTesla.Value*g*factor*review.EffectiveGradientDurationSeconds.Value,2)*review.EffectiveEncodingTimeSeconds.Value).ToArray();
        // The derived values must pass the same row-count, finiteness and three-distinct-level
        // checks as an explicit list.
        if (metadata.AcquiredRows is not int rows || b.Length != rows || b.Length < 3 || b.Any(v=>!double.IsFinite(v) || v < 0) || b.Distinct().Count()<3) Block("INVALID_DERIVED_B_VALUES","review/effective-encoding","El modelo revisado no produce una correspondencia finita con al menos tres valores b distintos.","The reviewed model does not produce finite correspondence with at least three distinct b values.");
        return b;
    }
    /// <summary>
    /// Only these exception types are converted into issues; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool IsInputError(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException;
    /// <summary>
    /// Everything after the first "$$" on each line is dropped, and line order is kept.
    /// </summary>
    private static string StripJcampComments(string text) => string.Join('\n', text.Split('\n').Select(line => line.Split("$$", 2)[0]));
    /// <summary>
    /// Backslashes are normalised to '/' first, then empty, ".", ".." segments, rooted paths and
    /// any ':' are rejected, so the path cannot leave or alias the experiment directory.
    /// </summary>
    private static string SafeRelative(string relative) { var r = relative.Replace('\\', '/'); if (string.IsNullOrWhiteSpace(r) || Path.IsPathRooted(r) || r.Contains(':') || r.Split('/').Any(part => part is "" or "." or "..")) throw new InvalidDataException("The reference must be an unambiguous relative path inside the exact experiment."); return r; }
    /// <summary>
    /// Throws unless the path and every existing ancestor are free of reparse points. When
    /// requireDirectory is set the path must be an existing directory; otherwise it must not be a
    /// directory.
    /// </summary>
    private static void RequirePlainPath(string path, bool requireDirectory = false)
    {
        // Normalising first means ".." segments are resolved before the ancestor walk.
        var full = Path.GetFullPath(path);
        // Reject reparse/junction points in every existing component, not merely at the final leaf.
        for (var current = full; current != null; current = Path.GetDirectoryName(current) is { } parent && parent != current ? parent : null)
        {
            // Components that do not exist yet are skipped, so a missing leaf file passes this
            // loop.
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked/junction source paths are not followed: " + current);
            // The root of the volume is its own parent; stopping there ends the walk.
            if (Path.GetDirectoryName(current) == current) break;
        }
        if (requireDirectory && !Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        if (!requireDirectory && Directory.Exists(full)) throw new InvalidDataException("A source file path names a directory: " + full);
    }
    /// <summary>
    /// Reads the whole file or throws. Size is checked before allocation, and a short or growing
    /// file is rejected rather than truncated.
    /// </summary>
    private static byte[] ReadBounded(string path, long maximum, CancellationToken ct)
    {
        RequirePlainPath(path);
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The int.MaxValue test also keeps the array allocation valid.
        if (stream.Length > maximum || stream.Length > int.MaxValue) throw new InvalidDataException("Source exceeds the explicit per-file byte limit; it is not truncated.");
        var bytes=new byte[(int)stream.Length]; int off=0;
        // Reads in chunks of at most 64 KiB. A zero-length read before the expected length means
        // the file shrank, and EndOfStreamException is an IOException, so callers treat it as an
        // input error.
        while(off<bytes.Length) { ct.ThrowIfCancellationRequested(); var r=stream.Read(bytes,off,Math.Min(65_536,bytes.Length-off)); if(r==0) throw new EndOfStreamException("Source changed or is incomplete."); off+=r; }
        // Any extra byte after the expected length means the file grew during the read.
        if (stream.ReadByte()!=-1) throw new InvalidDataException("Source length changed while reading.");
        return bytes;
    }
    /// <summary>
    /// Parses one finite number per non-comment line. Any other line, an empty result or more than
    /// MaximumRows values throws InvalidDataException.
    /// </summary>
    private static double[] ParseGradientList(byte[] bytes)
    {
        var result=new List<double>();
        foreach(var raw in Encoding.Latin1.GetString(bytes).Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries))
        {
            // Blank lines and lines starting with "$$", '#' or ';' are skipped.
            var t=raw.Trim(); if(t.Length==0 || t.StartsWith("$$",StringComparison.Ordinal) || t[0] is '#' or ';') continue;
            if(!double.TryParse(t.Replace('D','E').Replace('d','e'),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)||!double.IsFinite(v)) throw new InvalidDataException("One finite gradient number per line is required; no numeric substrings, indexes or extra columns are accepted.");
            // The count is checked after each addition, so the 4097th value throws.
            result.Add(v); if(result.Count>MaximumRows) throw new InvalidDataException("The gradient list exceeds the acquired-row limit.");
        }
        if(result.Count==0) throw new InvalidDataException("The gradient list is empty."); return result.ToArray();
    }
    /// <summary>
    /// Matched anywhere inside PULPROG, so any pulse name containing one of these fragments counts
    /// as a diffusion sequence.
    /// </summary>
    private static readonly Regex DiffusionPulse = new("(?:dosy|diff|stebp|ledbp|dstebp|bpp|stegp|ledgp|pgse)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at the start, so only pulse names beginning with these prefixes count as ordinary
    /// 2D.
    /// </summary>
    private static readonly Regex Ordinary2DPulse = new("^(?:hsqc|hmbc|cosy|noesy|roesy|tocsy|jres|hmqc)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public Bruker2DPreflightService()
    {
    }

    /// <summary>
    /// Matches axis text that names diffusion, log D, or units of m²/s or cm²/s.
    /// </summary>
    private static readonly Regex DiffusionAxis = new("(?:diffusion|log\\s*\\(?\\s*d\\s*\\)?|(?:m|cm)(?:²|2|\\^2)\\s*/\\s*s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Boundary, not substring: xf2 must not masquerade as fp/tp or xif1 as if1.
    private static readonly Regex AuditCommand = new("(?<![\\w])(?:dosy2d|dosy3d|dosym|decra|contin|dosy|ilt|xf2|xf1|xfb|xif1|xtrfp1|xtrf1|xtrfp|xtrf)(?![\\w])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds a four-digit year, two-digit month and day separated by '-' or '/', a time, an
    /// optional fraction and an optional zone; it is used only for audit text without record
    /// headers.
    /// </summary>
    private static readonly Regex AuditDate = new("\\b\\d{4}[-/]\\d{2}[-/]\\d{2}[ T]\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:\\s*(?:Z|[+-]\\d{2}:?\\d{2}))?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Comparison ignores case, so "gradient" and "DOSYEXPVARGRADIENT" are accepted.
    /// </summary>
    private static bool IsGradientExpVar(string value) => value.Equals("Gradient", StringComparison.OrdinalIgnoreCase) || value.Equals("dosyExpVarGradient",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Prefers GPNAM6. Otherwise it reads a GPNAM array written as "(first..last)" followed by
    /// &lt;value&gt; items and returns item 6: with "(0..31)" and 32 items that is values[6]. Any
    /// mismatch in the count or range yields empty text.
    /// </summary>
    private static string GradientShape(BrukerJcampDocument doc) { if (doc.Contains("GPNAM6")) return doc.GetString("GPNAM6",""); if (!doc.Contains("GPNAM")) return ""; var raw=doc.GetString("GPNAM",""); var m=Regex.Match(raw,@"^\s*\(\s*(?<first>\d+)\s*\.\.\s*(?<last>\d+)\s*\)",RegexOptions.CultureInvariant); if(!m.Success||!int.TryParse(m.Groups["first"].Value,NumberStyles.None,CultureInfo.InvariantCulture,out var first)||!int.TryParse(m.Groups["last"].Value,NumberStyles.None,CultureInfo.InvariantCulture,out var last))return ""; var values=Regex.Matches(raw[m.Length..],@"<(?<value>[^>]*)>",RegexOptions.CultureInvariant); int six=6-first; return first<=6&&last>=6&&values.Count==last-first+1&&six<values.Count?values[six].Groups["value"].Value.Trim():""; }
    /// <summary>
    /// Only the exact values "0" and "no" (any case) count as untransformed.
    /// </summary>
    private static bool NoFourier(BrukerJcampDocument p) => p.GetString("FT_MOD","")=="0" || p.GetString("FT_MOD","").Equals("no",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// FT_MOD starting with 'f' or 'i', or any nonzero number, counts as transformed.
    /// </summary>
    private static bool IsTransformed(BrukerJcampDocument p) { var s=p.GetString("FT_MOD",""); return s.StartsWith('f') || s.StartsWith('i') || double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out var n) && n!=0; }
    private static bool ZeroOrAbsent(BrukerJcampDocument p,string key)=>!p.Contains(key) || double.TryParse(p.GetString(key,""),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)&&v==0;
    /// <summary>
    /// An absent key passes. A present key passes only if it parses as 0 or as the expected value,
    /// and a null expected matches only 0.
    /// </summary>
    private static bool ZeroOrEqual(BrukerJcampDocument p,string key,int? expected)=>p.Contains(key) && double.TryParse(p.GetString(key,""),NumberStyles.Float,CultureInfo.InvariantCulture,out var v) ? (v==0 || v==expected) : !p.Contains(key);
    /// <summary>
    /// Reduces processing history to one label: "unresolved", "absent", "diffusion-map", "f2-only"
    /// or "spectral-2d", chosen by the single command with the latest timestamp.
    /// </summary>
    private static string ClassifyAudit(string text) {
        // A record starts at a line beginning "(n,<timestamp>"; the timestamp is captured for
        // ordering.
        var matches = Regex.Matches(text, @"^\(\s*\d+\s*,\s*<(?<when>[^>]+)>", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        var commands = new List<(DateTimeOffset when,string name)>(); var unresolved=false;
        // A record with no listed command is ignored. More than one command, an unparsable date or
        // a "dosy2d setup" makes the whole history unresolved. A zone like +0100 is rewritten as
        // +01:00 before parsing, and a missing zone is taken as UTC.
        void add(string record,string date) { var found=AuditCommand.Matches(record); if(found.Count==0) return; var normalized=Regex.Replace(date.Trim().Replace('/','-'),@"([+-]\d{2})(\d{2})$","$1:$2"); if(found.Count!=1 || !DateTimeOffset.TryParse(normalized,CultureInfo.InvariantCulture,DateTimeStyles.AllowWhiteSpaces|DateTimeStyles.AssumeUniversal,out var when) || Regex.IsMatch(record,@"\bdosy2d\s+setup\b",RegexOptions.IgnoreCase)) unresolved=true; else commands.Add((when,found[0].Value.ToLowerInvariant())); }
        // Any command text before the first record header is unresolved. Each record runs up to
        // the next header.
        if (matches.Count>0) { if(AuditCommand.IsMatch(text[..matches[0].Index])) unresolved=true; for(int i=0;i<matches.Count;i++) { var record=text[matches[i].Index..(i+1<matches.Count?matches[i+1].Index:text.Length)]; add(record,matches[i].Groups["when"].Value); } }
        else foreach(var line in text.Split('\n')) { var date=AuditDate.Match(line).Value; add(line,date); }
        // Once any record is unresolved, the history stays unresolved whatever later records say.
        if (unresolved) return "unresolved"; if(commands.Count==0) return "absent";
        // Only commands sharing the latest timestamp are considered; two different names there are
        // unresolved.
        var last=commands.Max(c=>c.when); var names=commands.Where(c=>c.when==last).Select(c=>c.name).Distinct().ToArray();
        // A latest xf2 is "f2-only", which matches none of the kind checks in Inspect; every other
        // listed command counts as spectral 2D.
        return names.Length != 1 ? "unresolved" : names[0] switch { "dosy2d" or "dosy3d" or "contin" or "dosym" or "decra" or "dosy" or "ilt" => "diffusion-map", "xf2" => "f2-only", _ => "spectral-2d" };
    }
    /// <summary>
    /// index counts points, not bytes: int32 points start at index·4 and float64 points at index·8.
    /// BYTORDP 0 selects little-endian and 1 big-endian.
    /// </summary>
    private static double DecodeValue(byte[] bytes,int index,int type,int order)
    {
        if (type==0) return order==0 ? BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(index*4,4)) : BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(index*4,4));
        return BitConverter.Int64BitsToDouble(order==0 ? BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(index*8,8)) : BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(index*8,8)));
    }
    /// <summary>
    /// Decodes every point only to trigger ScaledValue's check, stopping at the first bad point and
    /// polling cancellation every 4096 points.
    /// </summary>
    private static void ScanFinite(byte[] bytes,int type,int order,double scale,CancellationToken ct)
    {
        var n=bytes.Length/(type==0?4:8); for(int i=0;i<n;i++){ if((i&4095)==0)ct.ThrowIfCancellationRequested(); ScaledValue(bytes,i,type,order,scale);}
    }
    private static double ScaledValue(byte[] bytes,int index,int type,int order,double scale)
    {
        // Rejects NaN, infinity and overflow after scaling, and also a nonzero raw value that
        // scales to 0, such as a tiny float64 times 2^-nc.
        var raw=DecodeValue(bytes,index,type,order); var value=raw*scale; if(!double.IsFinite(value) || raw!=0 && value==0) throw new InvalidDataException("NaN, infinity, scaled overflow or nonzero-intensity underflow in processed binary; no value was clipped or replaced."); return value;
    }
}
