/*
 * Reads and writes internal-reference provenance as string keys in dictionary rows. `Applied`
 * turns a row into true, false or null (unknown). `Label` and `Note` turn that tri-state into
 * Spanish or English text. The `Stamp` overloads write the same keys that `Applied` reads, so a
 * stamped row reads back consistently. For example, a row stamped with two references reads back
 * as true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PelbeTor.Core;

/// <summary>Interprets and stamps the nullable provenance of an internal-reference applied state.</summary>
public static class InternalReferenceStatus
{
    /// <summary>Read the internal-standard provenance; null means the calibration cannot reveal it.</summary>
    public static bool? Applied(IReadOnlyDictionary<string, string>? calibration, SampleConfiguration? savedSample = null)
    {
        // The explicit flag wins over the mode key. Matching is exact, so values such as "True" or
        // "yes" fall through to the mode check.
        var current = calibration?.GetValueOrDefault("InternalStandardApplied");
        if (current is "1" or "true") return true;
        if (current is "0" or "false") return false;
        // Falls back to the combination mode: "explicit-transfer", "primary" and "consensus" give
        // true, and "none" gives false. A missing or other value defers to the saved sample.
        var mode = calibration?.GetValueOrDefault("ReferenceCombinationMode");
        if (mode == "explicit-transfer") return true;
        if (mode == "none") return false;
        if (mode is "primary" or "consensus") return true;
        // Null only when neither key decides and no sample is given. With a sample, two disabled
        // references and no transfer give false.
        return savedSample is null ? null :
            savedSample.ReferenceFactorTransfer is not null ||
            savedSample.References.Any(r => r.Enabled);
    }

    /// <summary>Localized compact label for a tri-state internal-reference value.</summary>
    public static string Label(bool? applied, string language = "es") => applied switch
    {
        false => language == "en" ? "No internal reference" : "Sin referencia interna",
        true => language == "en" ? "With internal reference" : "Con referencia interna",
        _ => language == "en" ? "Internal reference not documented" : "Referencia interna no documentada"
    };

    /// <summary>Full tri-state note shared by mutable CSVs and sealed derived artifacts.</summary>
    public static string Note(bool? applied, string language = "es")
    {
        // Any language other than "en" gets Spanish text. For example, Note(null, "en") starts
        // with "Internal reference not documented." and then the provenance sentence.
        var label = Label(applied, language);
        var note = applied switch
        {
            false => language == "en"
                ? "D uses gradient/sequence calibration; no internal-standard normalization is applied (fRef = 1). Temperature correction is independent. Calculation is allowed; review instrumental calibration before comparing values."
                : "D se obtiene con la calibración de gradiente/secuencia; no se normaliza por un patrón interno (fRef = 1). La corrección de temperatura es independiente. Se permite calcular; revise la calibración instrumental antes de comparar valores.",
            true => language == "en"
                ? "D includes normalization by the enabled standards. Temperature correction is documented separately."
                : "D incluye la normalización por las referencias activas. La corrección de temperatura se documenta por separado.",
            _ => language == "en"
                ? "Reference use cannot be inferred from a factor equal to 1. Review the saved result's provenance."
                : "No se deduce su uso a partir de un factor igual a 1. Revise la procedencia del resultado guardado."
        };
        return $"{label}. {note}";
    }

    /// <summary>Stamp a public experiment row with an auditable ordinary-reference provenance value.</summary>
    public static void Stamp(IDictionary<string, string> row, int referenceCount)
    {
        // Zero and negative counts both stamp "0" and the without-reference status; only a
        // positive count stamps "1".
        row["InternalStandardApplied"] = referenceCount > 0 ? "1" : "0";
        row["InternalReferenceStatus"] = referenceCount > 0
            ? "with-internal-reference"
            : "without-internal-reference";
        // Invariant culture keeps the count as plain ASCII digits whatever the thread culture.
        row["InternalReferenceCount"] = referenceCount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Stamp local-reference count plus optional hash-bound commensurable transfer.</summary>
    public static void Stamp(IDictionary<string, string> row,
        int referenceCount,
        ReferenceFactorTransferDecision? transfer)
    {
        // The base stamp runs first so the transfer branch can overwrite its keys. With a null
        // transfer, the row ends up exactly as the two-argument overload leaves it.
        Stamp(row, referenceCount);
        if (transfer is null) return;
        // A transfer is accepted only with zero local references. When this throws, the row
        // already holds the base keys written above.
        if (referenceCount is not 0) throw new InvalidDataException(
            "A transferred reference factor cannot masquerade as an additional local reference fit.");
        // Recomputes the decision hash and compares it ordinally with the stored one. Any mismatch
        // rejects before any transfer key is written.
        if (transfer.DecisionSha256 != ReferenceFactorTransfer.DecisionHash(transfer))
            throw new InvalidDataException("Changed transfer provenance cannot be stamped onto results.");
        // These values overwrite the base stamp, and "explicit-transfer" maps back to true in
        // Applied.
        row["InternalStandardApplied"] = "1";
        row["InternalReferenceStatus"] = "explicitly-transferred-reference-factor";
        row["ReferenceCombinationMode"] = "explicit-transfer";
        row["ReferenceFactorTransferDecisionSha256"] = transfer.DecisionSha256;
        row["ReferenceFactorTransferSourceSha256"] = transfer.Source.SourceSha256;
        row["ReferenceFactorTransferSourceRevisionId"] = transfer.Source.SourceRevisionId.ToString();
        row["ReferenceFactorTransferSourceRevisionKind"] = transfer.Source.SourceRevisionKind;
        row["ReferenceFactorTransferSourceExperiments"] =
            transfer.Source.Context.ExperimentExpression;
        row["ReferenceFactorTransferSourceSample"] = transfer.Source.Context.SampleIdentity;
        row["ReferenceFactorTransferSourceArtifact"] = transfer.Source.SourceArtifact.Path;
        row["ReferenceFactorTransferSourceArtifactSha256"] = transfer.Source.SourceArtifact.Sha256;
        row["ReferenceFactorTransferSourceTemperatureK"] =
            transfer.Source.Context.MeanTemperatureK.ToString("R", CultureInfo.InvariantCulture);
        row["ReferenceFactorTransferSourceConditionalCI95"] =
            transfer.Source.ReferenceCI95.ToString("R", CultureInfo.InvariantCulture);
        // Fixed text stating that only the source fit's conditional interval is recorded.
        row["ReferenceFactorTransferUncertaintyScope"] =
            "source-fit-conditional; transfer-uncertainty-unknown";
        row["ReferenceFactorTransferReason"] = transfer.Reason;
        // Both language notices are stored whatever language the caller uses.
        row["ReferenceFactorTransferNoticeEs"] =
            ReferenceFactorTransfer.Describe(transfer, "es");
        row["ReferenceFactorTransferNoticeEn"] =
            ReferenceFactorTransfer.Describe(transfer, "en");
    }
}
