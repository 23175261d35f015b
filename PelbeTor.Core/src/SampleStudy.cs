/*
 * Records that describe one sample study: a context with identifiers, descriptive strings,
 * additives, internal references and review flags, and a set of measured conditions. Every
 * property is init-only and has a default of an empty string, an empty array or a number field
 * built with a null first argument, a unit string and "unknown", so a bare instance is always
 * fully populated.
 */
using System;

namespace PelbeTor.Core;

public sealed record SampleStudyAdditive
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Amount is measured in "mg/mg", the same unit as Concentration in SampleStudyConditions.
    /// </summary>
    public ExchangeNumberField Amount { get; init; } = new ExchangeNumberField(null, "mg/mg", "unknown", "");
    public string Provenance { get; init; } = "";
}

public sealed record SampleStudyReference
{
    public string Id { get; init; } = "";
    public string Role { get; init; } = "diffusion";
    public string Provenance { get; init; } = "";
}

public sealed record SampleStudyContext
{
    public string SampleId { get; init; } = "";
    public string PreparationId { get; init; } = "";
    public string LotId { get; init; } = "";
    public string Family { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Sequence { get; init; } = "";
    public string Instrument { get; init; } = "";
    public string SignalId { get; init; } = "";
    public string DiffusionDescriptor { get; init; } = "unspecified";
    public string ProtocolHash { get; init; } = "";
    public string Origin { get; init; } = "experimental";
    public string Provenance { get; init; } = "";
    /// <summary>
    /// Both arrays default to empty rather than null.
    /// </summary>
    public SampleStudyAdditive[] Additives { get; init; } = Array.Empty<SampleStudyAdditive>();
    public SampleStudyReference[] InternalReferences { get; init; } = Array.Empty<SampleStudyReference>();
    /// <summary>
    /// These flags default to false and are set independently of the arrays, so an empty array
    /// alone does not show whether anything was reviewed.
    /// </summary>
    public bool AdditivesReviewed { get; init; }
    public bool InternalReferencesReviewed { get; init; }
}

public sealed record SampleStudyConditions
{
    public ExchangeNumberField Temperature { get; init; } = new ExchangeNumberField(null, "K", "unknown", "");
    public ExchangeNumberField Concentration { get; init; } = new ExchangeNumberField(null, "mg/mg", "unknown", "");
    public ExchangeNumberField Viscosity { get; init; } = new ExchangeNumberField(null, "Pa s", "unknown", "");
    public ExchangeNumberField AcquisitionDuration { get; init; } = new ExchangeNumberField(null, "s", "unknown", "");
    public ExchangeNumberField ElapsedTime { get; init; } = new ExchangeNumberField(null, "s", "unknown", "");
    /// <summary>
    /// The empty collection expression gives an empty int array, paired with an empty evidence
    /// string by default.
    /// </summary>
    public int[] AcquisitionOrder { get; init; } = [];
    public string AcquisitionOrderEvidence { get; init; } = "";
}
