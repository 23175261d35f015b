/*
 * Immutable record holding one document's id, title, text, source and kind, compared by value.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record AssistantDocument(string Id,string Title,string Text,string Source,string Kind);
