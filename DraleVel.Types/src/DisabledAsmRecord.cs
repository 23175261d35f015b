namespace DraleVel.Types;

// The on-disk form of a disabled Assembly Data Record: its name - the key used to match it to a JSON entry - and why it was disabled.
public sealed record DisabledAsmRecord(string Name, string Reason);
