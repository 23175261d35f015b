/*
 * Holds a diagnostic code and severity with two message texts, MessageEs and MessageEn.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record Diagnostic(string Code, string Severity, string MessageEs, string MessageEn);
