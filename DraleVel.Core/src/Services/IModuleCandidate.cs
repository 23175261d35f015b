using System;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// A pickable extension module.
/// </summary>
public interface IModuleCandidate
{
    /// <summary>The module file this candidate would load.</summary>
    string SourcePath { get; }

    /// <summary>The extension ID this candidate identifies as.</summary>
    Guid ExtensionId { get; }

    /// <summary>The parsed module, or <c>null</c> if none is available.</summary>
    IExtensionModule? Module { get; }
}
