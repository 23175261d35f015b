/*
 * Reads a read-only SQLite library of compounds keyed by exact SMILES text, along with their
 * proton spectra, diffusion references and source links. The constructor loads the spectrum count
 * for every compound once. Each other query opens its own short-lived connection and matches
 * SMILES byte for byte. List yields spectrum records, and Signals or Trace then load that record's
 * data and check it against the record's point count. ExportCsv combines a record with its trace
 * or signals and writes one CSV file through a temporary file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PelbeTor.Core;
using PelbeTor.Shared;
using Microsoft.Data.Sqlite;

namespace PelbeTor.DesktopUi;

public sealed class CompoundSpectrumLibrary
{
    private readonly string connectionString;
    public IReadOnlyDictionary<string, int> Counts { get; }
    public CompoundSpectrumLibrary(string path)
    {
        // With pooling off, each connection made by Open releases the database file when it is
        // disposed, and read-only mode keeps every query here from writing.
        connectionString = new SqliteConnectionStringBuilder { DataSource = SqliteLibraryPath.ReadOnlyDataSource(path), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The SQLite comparison operates on the raw UTF-8 SMILES bytes.  Do not
        // let folding or collation treat distinct molecules as the same key.
        command.CommandText = """
SELECT c.smiles, count(s.id) FROM compounds AS c
LEFT JOIN spectra AS s ON s.compound_id = c.id AND s.nucleus = '1H'
GROUP BY c.id, c.smiles
""";
        // Because of the LEFT JOIN and count(s.id), a compound with no 1H spectra still appears,
        // with a count of 0, rather than being dropped.
        using var reader = command.ExecuteReader();
        // Ordinal comparison matches the binary SQL comparison, so SMILES strings differing only
        // in case stay separate keys.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        while (reader.Read())
            counts.Add(reader.GetString(0), reader.GetInt32(1));
        Counts = counts;
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        // If Open fails, the connection is disposed before the exception propagates, so callers
        // only ever receive an open connection to dispose.
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    public IReadOnlyList<CompoundDiffusionReference> DiffusionReferences(string smiles)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The library stores source rows which are intentionally not
        // deduplicated: identical solvent/model rows from different
        // measurements are distinct auditable source records.  Show every
        // matching stored source row instead of inventing a model ranking.
        command.CommandText = """
SELECT d.source_table, d.source_row, d.source_doi, d.solvent, d.temperature_k, d.reference_kind,
       d.d_reference_m2_s, d.d_theory_printed_m2_s, d.model_variant
FROM diffusion_reference d JOIN compounds c ON c.id = d.compound_id
WHERE c.smiles = $smiles COLLATE BINARY ORDER BY d.source_table, d.source_row
""";
        // The SMILES is bound as a parameter, so any characters in it are matched literally and
        // never parsed as SQL.
        command.Parameters.AddWithValue("$smiles", smiles);
        using var reader = command.ExecuteReader();
        var result = new List<CompoundDiffusionReference>();
        // Column order follows the SELECT list; every diffusion field is read as non-null, so a
        // NULL in any of them throws here.
        while (reader.Read())
            result.Add(new CompoundDiffusionReference(
                reader.GetString(0), reader.GetInt32(1),
                reader.GetString(2), reader.GetString(3), reader.GetDouble(4), reader.GetString(5),
                reader.GetDouble(6), reader.GetDouble(7), reader.GetString(8)
            ));
        return result;
    }

    /// <summary>
    /// Each link becomes a two-line string: source, identifier and license joined by middle dots,
    /// then the URL on its own line.
    /// </summary>
    public List<string> MetadataLinks(string smiles) =>
        SourceLinks(smiles).Select(l => $"{l.Source} · {l.Identifier} · {l.License}\n{l.Url}").ToList();

    public IReadOnlyList<SpectrumSourceLink> SourceLinks(string smiles)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = """
SELECT l.source_name,l.source_id,l.source_url,l.license
FROM source_links l JOIN compounds c ON c.id=l.compound_id
WHERE c.smiles=$key COLLATE BINARY ORDER BY l.id
""";
        command.Parameters.AddWithValue("$key",smiles);
        using var reader=command.ExecuteReader();
        var result=new List<SpectrumSourceLink>();
        while(reader.Read()) result.Add(new SpectrumSourceLink(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        return result;
    }

    public IReadOnlyList<CompoundSpectrumRecord> List(string smiles)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT s.id, s.kind, s.nucleus, s.solvent, s.temperature_k, s.frequency_mhz, s."reference", s.experiment,
       s.source_name, s.source_id, s.source_url, s.license, s.source_sha256, s.point_count, s.metadata_json
FROM spectra AS s JOIN compounds AS c ON c.id = s.compound_id
WHERE c.smiles = $smiles COLLATE BINARY AND s.nucleus = '1H'
ORDER BY CASE s.kind WHEN 'trace' THEN 0 WHEN 'peak_list' THEN 1 ELSE 2 END, s.source_name, s.source_id, s.id
""";
        command.Parameters.AddWithValue("$smiles", smiles);
        using var rows = command.ExecuteReader();
        var result = new List<CompoundSpectrumRecord>();
        // These helpers turn NULL columns into null; the other columns are read directly and must
        // be present.
        string? Text(int column) => rows.IsDBNull(column) ? null : rows.GetString(column);
        double? Value(int column) => rows.IsDBNull(column) ? null : rows.GetDouble(column);
        while (rows.Read())
            result.Add(new CompoundSpectrumRecord(rows.GetInt64(0), rows.GetString(1), rows.GetString(2), Text(3), Value(4), Value(5), Text(6), Text(7), rows.GetString(8), rows.GetString(9), rows.GetString(10), rows.GetString(11), Text(12), rows.GetInt32(13), Text(14)));
        return result;
    }

    public IReadOnlyList<CompoundSpectrumPoint> Signals(CompoundSpectrumRecord record)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT ppm, ppm_min, ppm_max, amplitude, atom, multiplicity, integral
FROM signals WHERE spectrum_id = $id ORDER BY ordinal
""";
        // Signals are looked up only by the record's Id, in stored ordinal order.
        command.Parameters.AddWithValue("$id", record.Id);
        using var reader = command.ExecuteReader();
        var result = new List<CompoundSpectrumPoint>();
        while (reader.Read())
            result.Add(new CompoundSpectrumPoint(reader.IsDBNull(0) ? (double?)null : reader.GetDouble(0), reader.GetDouble(1), reader.GetDouble(2), reader.IsDBNull(3) ? (double?)null : reader.GetDouble(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? (double?)null : reader.GetDouble(6)));
        // The number of rows read must equal PointCount; for example, a record claiming 12 points
        // with 11 stored signals is rejected rather than shown incomplete.
        if (result.Count != record.PointCount) throw new InvalidDataException("Signal count does not match the spectrum record.");
        return result;
    }

    public CompoundSpectrumTrace Trace(CompoundSpectrumRecord record)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ppm_f64, intensity_f64 FROM traces WHERE spectrum_id = $id";
        command.Parameters.AddWithValue("$id", record.Id);
        using var rows = command.ExecuteReader();
        // Only the first trace row for the spectrum is read; both axes come from that row.
        if (!rows.Read()) throw new InvalidDataException("The recorded spectrum has no trace.");
        double[] ReadAxis(int column)
        {
            var bytes = rows.GetFieldValue<byte[]>(column);
            // Each axis is a packed array of little-endian doubles, so 3 points need exactly 24
            // bytes; the long multiplication keeps a large PointCount from overflowing before the
            // comparison.
            if (record.PointCount < 1 || bytes.Length != record.PointCount * (long)sizeof(double)) throw new InvalidDataException("Trace length does not match the spectrum record.");
            var values = new double[record.PointCount];
            for (var index = 0; index < values.Length; index++) values[index] = BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(index * sizeof(double)));
            return values;
        }
        // Ppm and intensity are validated separately against the same PointCount, so the two
        // arrays always have equal length.
        return new CompoundSpectrumTrace(ReadAxis(0), ReadAxis(1));
    }

    public void ExportCsv(string path, DiffusionCompound compound, CompoundSpectrumRecord record)
    {
        // The "R" format with the invariant culture writes doubles so they read back to the same
        // value, with a dot as decimal separator; null gives an empty cell.
        string Number(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? "";
        if (!Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Select a CSV file (.csv).");
        const string separator = ",";
        var values = new[] { compound.Name, compound.Smiles, record.NuclearSpecies, record.Solvent, Number(record.TemperatureK), Number(record.FrequencyMHz), record.Kind, record.Source, record.SourceId, record.SourceUrl, record.Id.ToString(CultureInfo.InvariantCulture), record.License, record.SourceHash };
        var datasetPrefix = string.Join(separator, values.Select(Cell));
        // The metadata JSON goes only into the first data row; later rows end with an empty last
        // cell, so every row keeps the header's column count.
        var firstBranch = datasetPrefix + "," + Cell(record.MetadataJson);
        var branch = datasetPrefix + ",";
        // A random suffix beside the target keeps parallel exports from colliding, and CreateNew
        // refuses to reuse an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The using blocks close and flush the file before the move, so the target is replaced
            // only by fully written content.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(file, new System.Text.UTF8Encoding(false)))
            {
                // A "trace" record exports its dense ppm/intensity axes; every other kind exports
                // its signal rows with ranges and assignments.
                if (record.Kind == "trace")
                {
                    var trace = Trace(record);
                    writer.WriteLine("ppm,intensity,compound,smiles,nucleus,solvent,temperature_k,frequency_mhz,kind,source_name,source_id,source_url,library_record_id,license,source_sha256,source_metadata_first_row");
                    for (var index = 0; index < trace.Ppm.Length; index++)
                        writer.WriteLine(Number(trace.Ppm[index]) + "," + Number(trace.Intensity[index]) + "," + (index == 0 ? firstBranch : branch));
                }
                else
                {
                    writer.WriteLine("ppm,ppm_min,ppm_max,atom,multiplicity,integral,amplitude,compound,smiles,nucleus,solvent,temperature_k,frequency_mhz,kind,source_name,source_id,source_url,library_record_id,license,source_sha256,source_metadata_first_row");
                    var first = 0;
                    // Because first++ == 0 is true only for the first signal, only that row
                    // carries the metadata column.
                    foreach (var point in Signals(record))
                        writer.WriteLine(string.Join(separator, [Number(point.Ppm), Number(point.PpmMin), Number(point.PpmMax), Cell(point.Atom), Cell(point.Multiplicity), Number(point.Integral), Number(point.Amplitude), first++ == 0 ? firstBranch : branch]));
                }
            }
            // The move overwrites any existing file at the path, so a failed export leaves the
            // previous file untouched.
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>Quotes a field when it contains a comma, a quote or a line break.</summary>
    internal static string Cell(string? value)
    {
        if (value is null) return "";
        // A quote is doubled inside the surrounding quotes, so a"b becomes "a""b", and a value
        // without special characters is returned unchanged.
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
