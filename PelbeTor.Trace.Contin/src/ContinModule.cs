/*
 * Loads an embedded WebAssembly module once, checks its SHA-256 digest against a fixed hex value,
 * and compiles it into a shared Wasmtime engine and module.
 */
using System.Security.Cryptography;
using Wasmtime;

namespace PelbeTor.Trace.Contin;

internal static partial class ContinModule
{
    private const string ExpectedHash = "4E7A11D1BAD7E17CDD359B0E7EEC60CE2CA82BFF249D8D428030590DABD8CDA6";

    /// <summary>
    /// Load runs on first access to Value only, and the resulting pair is reused afterwards; a
    /// failed load's exception is cached and rethrown.
    /// </summary>
    private static readonly Lazy<(Engine Engine, Module Module)> Runtime = new(Load);

    private static (Engine, Module) Load()
    {
        using var stream = typeof(ContinModule).Assembly.GetManifestResourceStream("PelbeTor.Trace.Contin.wasm")
            ?? throw new InvalidDataException("El módulo CONTIN no está incluido en la instalación.");
        using var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();
        // ToHexString yields uppercase hex, matching the constant's case.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != ExpectedHash)
            throw new InvalidDataException("La huella del módulo CONTIN difiere de la versión aprobada.");
        var engine = new Engine();
        return (engine, Module.FromBytes(engine, "contin", bytes));
    }
}
