using DraleVel.Core.Helpers;
using DraleVel.Models;

namespace DraleVel.ViewModels;

/// <summary>
/// Immutable snapshot of class-wide context that is the same for every <see cref="ClassViewModel"/>.
/// Produced once per batch of edits by
/// <see cref="ClassCoordinator.BuildGlobalContext"/>; pushed to every
/// class's <see cref="ClassViewModel.Global"/> slot via
/// <see cref="ClassCoordinator.PushGlobal"/>. Each <c>ClassViewModel</c>
/// subscribes to <see cref="ClassCoordinator.GlobalChanged"/> and
/// pulls the latest value directly, so there is no separate
/// recalc path that bypasses the coordinator.
///
/// <para>Compute fresh whenever a global input changes:
/// <see cref="ClassLevelUpContext"/>, start MP, Max HP, start HP bonus, or
/// any class's name / block / written bytes.</para>
/// </summary>
/// <remarks>
/// <see cref="HoldMp2ClassIndex"/> is the single-slot HOLD-MP grab —
/// only the highest class index that writes HOLD is recorded, so the
/// <see cref="MpLevelNeutralizer"/> carve-out matches exactly one class.
/// <see cref="CapMp1ClassIndex"/> /
/// <see cref="CapMp2ClassIndex"/> are 0-based, -1 when no class qualified.
/// </remarks>
/// <param name="StartingMp">Pool used as the running MP value at level-up 0 onward.</param>
/// <param name="MpCapAllChars">
/// Shared cap mirrored to every char's <c>MP_Max_Cap</c>. Single
/// value, not per-class — per-class caps were folded together by
/// <see cref="MpAnalyzer.ClampAgainstCaps"/> before globals are
/// computed.
/// </param>
/// <param name="PostHoldCapLimit">
/// Min <c>MpMax</c> across every class that writes HOLD-MP bytes, or
/// <see cref="MaxMpUint16Bytes"/> when none do.
/// </param>
/// <param name="CapMp1ClassIndex">0-based MP1 cap-holder, -1 if the class set has no overflow.</param>
/// <param name="CapMp2ClassIndex">0-based MP2 cap-holder, -1 if absent.</param>
/// <param name="HoldMp1Active">True when any class writes MP1 MX 0xFF.</param>
/// <param name="HoldMp2ClassIndex">
/// 0-based index of the single class whose bytes get the HOLD-MP
/// carve-out in the neutralizer, or -1 when no class writes HOLD MP2.
/// </param>
/// <param name="HpMax">Global HP cap (16-bit). Drives both <see cref="StrongHpBonusRangeMin"/> and (via the XP solver) the <c>Save Lvl</c>-derived value.</param>
/// <param name="StrongHpBonusRangeMin">Per-char floor for VIT contribution. The Strong bonus only applies when level's natural HP is below this value.</param>
/// <param name="StrongHpBonusRangeMax">Symmetric pair of <see cref="StrongHpBonusRangeMin"/>; chars whose natural level HP is already at the max get no bonus.</param>
public readonly record struct ClassGlobalContext(
    int StartingMp,
    int MpCapAllChars,
    int PostHoldCapLimit,
    int CapMp1ClassIndex,
    int CapMp2ClassIndex,
    bool HoldMp1Active,
    int HoldMp2ClassIndex,
    int HpMax,
    int StrongHpBonusRangeMin,
    int StrongHpBonusRangeMax,
    /// <summary>
    /// True when at least one enabled class uses the XP-ratio-driven MP
    /// initial-classes range. Drives an extra MP_Max enforcement path
    /// on top of the identity solver: the XP solver uses the
    /// InitialMpClassXpRatio's BEST magic level to require the
    /// chosen XP to satisfy that level's MP cap. See
    /// <see cref="ClassCoordinator.RecomputeGlobalMp"/>.
    /// </summary>
    bool UsingInitialMpClassesRange,
    /// <summary>
    /// Lowest class index (0-based) among the size-1 range
    /// candidates. <c>-1</c> when no size-1 candidate exists — used
    /// as the "no spell-cast class avoidance needed" sentinel.
    /// </summary>
    int InitialMpClassesRangeMinIndex,
    /// <summary>
    /// Highest class index among the size-1 range candidates.
    /// <c>-1</c> when no size-1 candidate exists.
    /// </summary>
    int InitialMpClassesRangeMaxIndex);
