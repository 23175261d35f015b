/*
 * Holds captured original file bytes keyed by string, with their metadata, diagnostics and reader
 * protocol.
 */
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record ScientificExchangeOriginalCapture(Dictionary<string, byte[]> OriginalFiles,
    ScientificExchangeMetadata Metadata, ScientificExchangeDiagnostic[] Diagnostics, string ReaderProtocol);
