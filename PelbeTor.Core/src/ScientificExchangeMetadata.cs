/*
 * These metadata values record whether they are known. They default to unknown, while Known builds
 * a documented value with its evidence and, for numbers, its unit.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record ExchangeTextField(string? Value = null, string State = "unknown", string Evidence = "")
{
    public static ExchangeTextField Known(string value, string evidence) => new(value, "documented", evidence);
}

public sealed record ExchangeNumberField(double? Value = null, string Unit = "", string State = "unknown",
    string Evidence = "")
{
    public static ExchangeNumberField Known(double value, string unit, string evidence) =>
        new(value, unit, "documented", evidence);
}
