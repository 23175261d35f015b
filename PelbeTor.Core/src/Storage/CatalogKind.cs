/*
 * Names four catalog kinds: nucleus, standard, viscosity and sequence.
 */
namespace PelbeTor.Core.Storage;

public enum CatalogKind
{
    Nucleus,
    Standard,
    Viscosity,
    Sequence
}
