/*
 * Result of inverting a set of signals: one fit and one alpha-search curve per signal, plus engine
 * and method labels.
 */
namespace PelbeTor.Core;
public sealed record InversionBatch(InversionFit[] Fits, AlphaCandidate[][] Search, string Engine, string Method);
