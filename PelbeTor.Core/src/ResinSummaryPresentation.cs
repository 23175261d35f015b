/*
 * Builds a display copy of the ResinSummary table for a batch. It first makes the global summary,
 * then groups the entries by a composite key and summarizes each group on its own. Each global row
 * is bound to the group at the same position, but only when the counts match and that group's
 * single row repeats the global row's archived cells. Bound rows gain experiment ranges, a
 * reference kind and reference labels, while unbound rows get a warning instead. Every row's first
 * display column is then replaced by a readable label, and the metadata keys are appended as extra
 * columns.
 */
using System.Globalization;
namespace PelbeTor.Core;
/// <summary>Version 1 presentation layer over ResinSummary; it never changes archived fit results.</summary>
public static class ResinSummaryPresentation
{
  public const string Version = "summary-protocol-group-presentation-v1";
  /// <summary>
  /// These keys become output columns and are also read back by Label and ReferenceLabel, so
  /// renaming one changes both the exported headers and the lookups.
  /// </summary>
  public const string GroupLabelKey = "SummaryGroupLabel",
    RampExperimentsKey = "SummaryRampExperiments",
    ReferenceProvenanceKey = "SummaryReferenceProvenance",
    ReferenceSourceExperimentsKey = "SummaryReferenceSourceExperiments",
    OriginalLabelKey = "SummaryOriginalLabel",
    WarningKey = "SummaryPresentationWarning";
  /// <summary>
  /// Although private, these keys are still part of MetadataColumns, so they appear as columns in
  /// the table that Create returns.
  /// </summary>
  const string BaseLabelKey = "SummaryBaseLabel", ReferenceKindKey = "SummaryReferenceKind", ReferenceLabelsKey = "SummaryReferenceLabels", MultipleGroupsKey = "SummaryMultipleProtocolGroups";
  /// <summary>
  /// This order fixes the order of the appended columns, and Distinct in Create drops any key the
  /// archived table already has.
  /// </summary>
  static readonly string[] MetadataColumns = [GroupLabelKey, RampExperimentsKey, ReferenceProvenanceKey, ReferenceSourceExperimentsKey, OriginalLabelKey, WarningKey, BaseLabelKey, ReferenceKindKey, ReferenceLabelsKey, MultipleGroupsKey];
  /// <summary>
  /// Any language value other than "en", including null, gets the Spanish text; ColumnLabel and
  /// Label follow the same rule.
  /// </summary>
  public static string GroupingNote(string language) => language == "en"
    ? "Each global row is a protocol-compatible group of ramps, not a physical component. A component-based summary averages the saved selected component of each eligible signal; C1/C2 remain specific to their own signal and ramp. Local reference fits and explicitly transferred reference factors retain separate protocol groups. A dash means unavailable, never zero; consult the per-signal reason. Displaying or exporting this summary does not refit, invert or change archived results."
    : "Cada fila global es un grupo de rampas con protocolo compatible, no una componente física. Una media por componentes resume la componente seleccionada guardada de cada señal admisible; C1/C2 pertenecen sólo a su señal y rampa. Los ajustes locales de referencia y los factores transferidos explícitamente conservan grupos de protocolo separados. Un guion significa no disponible, nunca cero; consulte el motivo por señal. Mostrar o exportar este resumen no ajusta, invierte ni cambia los resultados archivados.";
  /// <summary>
  /// Keys with no case here, such as OriginalLabelKey, the private keys and any archived column,
  /// are returned unchanged as their own label.
  /// </summary>
  public static string ColumnLabel(string key, string language) => key switch
  {
    GroupLabelKey => language == "en" ? "Ramp group" : "Grupo de rampas",
    RampExperimentsKey => language == "en" ? "Included ramp experiments" : "Experimentos de las rampas del grupo",
    ReferenceProvenanceKey => language == "en" ? "Reference-factor origin" : "Origen del factor de referencia",
    ReferenceSourceExperimentsKey => language == "en" ? "Reference source experiments" : "Experimentos de origen de la referencia",
    WarningKey => language == "en" ? "Presentation limitation" : "Límite de presentación",
    _ => key,
  };
  public static CsvTable Create(IReadOnlyList<BatchReportEntry> entries, string language = "es")
  {
    var table = ResinSummary.Create(entries);
    // GroupBy compares the tuple keys by value, so entries whose fields all match fall into one
    // group, and groups keep the order in which each key first appears.
    var groupedEntries = entries.GroupBy(GroupKey).Select(g => g.ToArray()).ToArray();
    var groups = groupedEntries.Select(ResinSummary.Create).ToArray();
    // Pair each global row with its group by position and bind it only when
    // the group's own summary row has exactly the same archived cells.
    var rows = new List<IReadOnlyDictionary<string, string>>();
    for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
    {
      var row = table.Rows[rowIndex];
      var values = row.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
      // This must be stored before RemoveDuplicateSuffix runs, because that method reads
      // OriginalLabelKey ahead of the display column.
      values[OriginalLabelKey] = row[ResinSummary.DisplayColumns[0]];
      values[BaseLabelKey] = RemoveDuplicateSuffix(row);
      // TryAdd leaves alone the two labels set above and any archived cell with the same name, and
      // fills every other metadata key with "".
      foreach (var column in MetadataColumns)
        values.TryAdd(column, "");
      // All four conditions must hold. For example, with 3 groups but 2 global rows, no row is
      // bound and every row gets the warning.
      var sameGrouping = groupedEntries.Length == table.Rows.Count
        && rowIndex < groups.Length
        && groups[rowIndex].Rows.Count == 1
        && SameArchivedCells(row, groups[rowIndex].Rows[0]);
      if (sameGrouping)
      {
        var members = groupedEntries[rowIndex];
        // Compaction happens before Distinct, so members whose expressions compact to the same
        // text are listed once, joined by "; ".
        values[RampExperimentsKey] = string.Join("; ", members.Select(e => CompactExperiments(e.Project.Sample.ExperimentExpression)).Distinct());
        var first = members[0];
        // This count includes the current group. A result above 1 means the same project, sample
        // and data root were split into several groups, and Label then adds reference and protocol
        // detail to tell them apart.
        var sameSampleCount = groupedEntries.Count(g => SameSample(g[0], first));
        values[MultipleGroupsKey] = sameSampleCount > 1 ? "1" : "0";
        values[ReferenceKindKey] = ReferenceKind(first);
        // ReferenceCombinationMode is the analysis mode, not necessarily the
        // signal-specific carrier.  Transfer metadata provides its source.
        values[ReferenceLabelsKey] = values[ReferenceKindKey] == "transferred" && first.Project.Sample.ReferenceFactorTransfer is { } transfer
          ? transfer.Source.Label
          : string.Join(" + ", first.Project.Sample.References
              .Where(r => r.Enabled && (first.Project.Settings.ReferenceCombinationMode == "consensus" || r.IsPrimary))
              .Select(r => r.Label).Distinct());
        // The source experiments are filled only for transferred factors; in every other case the
        // value stays "".
        if (values[ReferenceKindKey] == "transferred" && first.Project.Sample.ReferenceFactorTransfer is { } origin)
          values[ReferenceSourceExperimentsKey] = CompactExperiments(origin.Source.Context.ExperimentExpression);
      }
      else
        values[WarningKey] = language == "en"
          ? "Archived group retained; ramp membership could not be bound for presentation."
          : "Grupo archivado conservado; no se pudo vincular su composición de rampas para la presentación.";
      // This runs for unbound rows too, whose empty kind makes ReferenceLabel return "".
      values[ReferenceProvenanceKey] = ReferenceLabel(values, language);
      values[GroupLabelKey] = Label(values, language);
      values[ResinSummary.DisplayColumns[0]] = values[GroupLabelKey];
      rows.Add(values);
    }
    // Distinct keeps the first occurrence, so archived columns stay first and in their original
    // order.
    return new CsvTable(table.Columns.Concat(MetadataColumns).Distinct().ToArray(), rows);
  }
  public static string Label(IReadOnlyDictionary<string, string> row, string language)
  {
    var english = language == "en";
    // The fallback applies only when BaseLabelKey is absent; if the key is present with "", that
    // empty value is used as the base.
    var label = (row.GetValueOrDefault(BaseLabelKey) ?? RemoveDuplicateSuffix(row))
      .Replace("[componente]", english ? "[component-based summary]" : "[media por componentes]")
      .Replace("[component]", english ? "[component-based summary]" : "[media por componentes]");
    if (english)
      label = label.Replace("[MEZCLA: global]", "[MIXTURE: global]").Replace("[COMPARACIÓN]", "[COMPARISON]")
        .Replace("[G absoluto]", "[absolute G]").Replace("[flujo: condicional]", "[flow: conditional]")
        .Replace("[control medido]", "[measured control]").Replace("[sin ref. interna]", "[no internal ref.]");
    var experiments = row.GetValueOrDefault(RampExperimentsKey, "");
    if (!string.IsNullOrWhiteSpace(experiments)) label += " · exp. " + experiments;
    // The extra detail is added only for samples that span several groups, and a protocol shorter
    // than 8 characters adds nothing.
    if (row.GetValueOrDefault(MultipleGroupsKey) == "1")
    {
      var reference = ReferenceLabel(row, language);
      if (!string.IsNullOrWhiteSpace(reference)) label += " · " + reference;
      var protocol = row.GetValueOrDefault("Protocolo", "");
      if (protocol.Length >= 8) label += (english ? " · group " : " · grupo ") + protocol[..8];
    }
    return label;
  }
  /// <summary>
  /// For example, kind "transferred", labels "R1", source "4–6" and "en" give "R1 transferred from
  /// exp. 4–6". Any kind that is not listed, including a missing one, gives "".
  /// </summary>
  static string ReferenceLabel(IReadOnlyDictionary<string, string> row, string language)
  {
    var english = language == "en";
    var kind = row.GetValueOrDefault(ReferenceKindKey);
    var labels = row.GetValueOrDefault(ReferenceLabelsKey, "");
    var source = row.GetValueOrDefault(ReferenceSourceExperimentsKey, "");
    return kind switch
    {
      "transferred" => (string.IsNullOrWhiteSpace(labels) ? (english ? "reference factor" : "factor de referencia") : labels) + (english ? " transferred" : " transferido") + (string.IsNullOrWhiteSpace(source) ? "" : (english ? " from exp. " : " de exp. ") + source),
      "local" => (string.IsNullOrWhiteSpace(labels) ? (english ? "reference" : "referencia") : labels) + (english ? " local fit" : " ajuste local"),
      "none" => english ? "No internal-reference correction" : "Sin corrección por referencia interna",
      "unknown" => english ? "Reference origin not documented" : "Origen de referencia no documentado",
      _ => "",
    };
  }
  /// <summary>
  /// For example, with Protocolo "abcdefgh12", Asignación "A" and Condiciones "C", the tail is " ·
  /// abcdefgh · A · C", so "X · abcdefgh · A · C" becomes "X". A label without that exact ending is
  /// returned unchanged.
  /// </summary>
  static string RemoveDuplicateSuffix(IReadOnlyDictionary<string, string> row)
  {
    var original = row.GetValueOrDefault(OriginalLabelKey, row.GetValueOrDefault(ResinSummary.DisplayColumns[0], ""));
    var protocol = row.GetValueOrDefault("Protocolo", "");
    if (protocol.Length >= 8) {
      var tail = " · " + protocol[..8] + " · " + row.GetValueOrDefault("Asignación", "") + " · " + row.GetValueOrDefault("Condiciones", "");
      if (original.EndsWith(tail, StringComparison.Ordinal)) original = original[..^tail.Length];
    }
    return original;
  }
  /// <summary>
  /// Only the keys of left are checked, so extra keys in right are ignored. The first display
  /// column is exempt because it holds a label rather than a fit result.
  /// </summary>
  static bool SameArchivedCells(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    => left.All(p => p.Key == ResinSummary.DisplayColumns[0] || right.GetValueOrDefault(p.Key) == p.Value);
  static bool SameSample(BatchReportEntry left, BatchReportEntry right)
    => left.Project.Name == right.Project.Name && left.Project.SampleName == right.Project.SampleName && Root(left) == Root(right);
  /// <summary>
  /// A false status returns "none" whatever the combination mode is. When the mode is unrecognized,
  /// a true status decides between local and transferred by whether transfer metadata exists, and a
  /// null status gives "unknown".
  /// </summary>
  static string ReferenceKind(BatchReportEntry entry)
  {
    var row = entry.Results?.Calibration.Rows.FirstOrDefault();
    var status = InternalReferenceStatus.Applied(row, entry.Project.Sample);
    if (status == false) return "none";
    return row?.GetValueOrDefault("ReferenceCombinationMode") switch
    {
      "explicit-transfer" => "transferred",
      "primary" or "consensus" => "local",
      _ when status == true => entry.Project.Sample.ReferenceFactorTransfer is null ? "local" : "transferred",
      _ => "unknown",
    };
  }
  /// <summary>
  /// An empty DataRoot resolves to the current directory, and upper-casing the full path makes
  /// roots that differ only in letter case compare as equal.
  /// </summary>
  static string Root(BatchReportEntry entry)
    => Path.GetFullPath(string.IsNullOrWhiteSpace(entry.Project.Sample.DataRoot) ? "." : entry.Project.Sample.DataRoot).ToUpperInvariant();
  static (string Name, string Sample, string Root, int Process, string ProtocolHash, bool? Applied, string Condition, (string Convection, string ComponentMode, string Assignment) Detail) GroupKey(BatchReportEntry entry)
  {
    // Single throws unless the one-entry summary has exactly one row; that row is used only to
    // read its Asignación cell.
    var row = ResinSummary.Create([entry]).Rows.Single();
    var selected = entry.Results?.Calibration.Rows.FirstOrDefault();
    return (
      entry.Project.Name, entry.Project.SampleName, Root(entry), entry.Project.Sample.ProcessNumber,
      MolecularCalibration.ProtocolKey(entry.Project), InternalReferenceStatus.Applied(selected, entry.Project.Sample),
      ResinSummary.ConditionKey(entry),
      // Keep convection variants, component-based summaries and differing
      // assignments in separate groups.
      (entry.Results?.Calibration.Columns.Contains("ConvectionState") == true ? entry.Results.OutputDirectory : "",
       entry.Results?.Summary.Columns.Contains("SelectedComponentNumber") == true ? "component" : "global", row["Asignación"]));
  }
  /// <summary>
  /// For example, if Parse returns [5, 6, 7], the result is "5–7". A single value, a
  /// non-consecutive list, or one of the three caught parse exceptions returns the expression
  /// unchanged, while any other exception propagates to the caller.
  /// </summary>
  static string CompactExperiments(string expression)
  {
    if (string.IsNullOrWhiteSpace(expression)) return "";
    try
    {
      var values = ExperimentExpression.Parse(expression);
      if (values.Length > 1 && values.Zip(values.Skip(1)).All(p => p.Second == p.First + 1))
        return values[0].ToString(CultureInfo.InvariantCulture) + "–" + values[^1].ToString(CultureInfo.InvariantCulture);
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidDataException) { }
    return expression;
  }
}
