/*
 * Immutable value record pairing an entry and a reference, with optional masses and their
 * difference.
 */
namespace PelbeTor.Core;

public sealed record SampleOrthogonalComparison(
    string EntryId,
    string ReferenceId,
    string Target,
    string Method,
    double? ApparentMassDa,
    double? ReferenceMassDa,
    double? DifferenceDa,
    string State,
    string Notice);
