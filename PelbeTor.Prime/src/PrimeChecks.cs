using System.Windows;

namespace PelbeTor.Prime.App;

// The pass lists of Prime's self-checks (--smoke runs): each check appends its label once it has
// passed; LayoutAudit also keeps the windows it opened off screen so they can be closed after.
internal sealed class LayoutAudit { public readonly List<string> checks = []; public readonly List<Window> windows = []; }
internal sealed class SmokeChecks { public readonly List<string> checks = []; }
internal sealed class MacroChecks { public readonly List<string> checks = []; }
