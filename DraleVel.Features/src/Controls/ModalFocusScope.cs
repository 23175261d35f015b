using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Controls;

/// <summary>
/// Wraps a visible overlay (a dialog, a flyout content panel, ...) in a focus scope: when the overlay
/// opens, focus is *moved* into it (to the element marked <see cref="IsInitialFocusProperty"/>, else the
/// scope itself) and the previous focus is *remembered*; Tab and Shift-Tab pressed while focus is outside
/// every open scope bring it into the topmost one instead of the page behind; when it closes, focus is
/// *restored* to wherever it was before - unless something outside the scope took focus in the meantime.
/// </summary>
/// <remarks>
/// <para>Driven by visibility rather than by an explicit "open" method. Only a scope with
/// <see cref="IsModalProperty"/> = true that is attached to the visual tree does anything.</para>
/// </remarks>
public static class ModalFocusScope {
    /// <summary>
    /// Marks an overlay's root as a focus scope; see the class doc.
    /// </summary>
    public static readonly AttachedProperty<bool> IsModalProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsModal", typeof(ModalFocusScope));

    // Every scope this module is tracking, keyed by the control it is attached to - present only while
    // that control is in the visual tree, so a detached scope is dropped rather than leaked, and the next
    // attach starts a fresh state with nothing remembered.
    static readonly Dictionary<Control, ScopeState> AttachedScopes = [];

    // Monotonic ordinal recorded per shown-transition, used to find the topmost visible scope - a total
    // order, which a clock reading taken for two scopes shown within the same tick would not be.
    static long _showCounter;

    /// <summary>
    /// Where focus should go when the scope opens. The first such element inside the scope that is
    /// visible and enabled receives focus; if it is not itself focusable, its first tab stop does.
    /// Without one, the scope itself is focused.
    /// </summary>
    public static readonly AttachedProperty<bool> IsInitialFocusProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsInitialFocus", typeof(ModalFocusScope));

    public static bool GetIsModal(Control element) => element.GetValue(IsModalProperty);
    public static void SetIsModal(Control element, bool value) => element.SetValue(IsModalProperty, value);

    public static bool GetIsInitialFocus(Control element) => element.GetValue(IsInitialFocusProperty);
    public static void SetIsInitialFocus(Control element, bool value) => element.SetValue(IsInitialFocusProperty, value);

    static ModalFocusScope() {
        IsModalProperty.Changed.AddClassHandler<Control>(OnIsModalChanged);
        // Handled on the TopLevel in the tunnel phase, so Tab is seen before the focused element gets it.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnTopLevelKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    // Per-scope bookkeeping for restoring focus on hide. Kept off the visual tree entirely (an
    // external dictionary rather than attached properties on the scope) so that a scope that is
    // created and torn down never leaves anything behind. Cleaned up on detach so a dialog rebuilt
    // as a new instance starts fresh.
    sealed class ScopeState {
        public long ShownOrder;
        public IInputElement? FocusBeforeShow;
        public bool FocusBeforeShowWasVisible;
    }

    static void OnIsModalChanged(Control scope, AvaloniaPropertyChangedEventArgs e) {
        // Only a change to true wires the handlers below.
        if (e.NewValue is not bool isModal || !isModal) {
            return;
        }

        // Focusable so the scope can hold focus itself when nothing inside can take it.
        scope.Focusable = true;
        // The scope itself must never be a stop for the main tab order, or Tab would land on the dialog
        // container itself - it is there to group, not to be focused.
        KeyboardNavigation.SetIsTabStop(scope, false);
        KeyboardNavigation.SetTabNavigation(scope, KeyboardNavigationMode.Once);

        scope.AttachedToVisualTree += (_, _) => {
            // A fresh state on every attach, so a reattached scope remembers no earlier focus.
            AttachedScopes[scope] = new();
            // Posted so the content is built before focus moves in; the check skips a scope that
            // was detached or hidden before the post ran.
            Dispatcher.UIThread.Post(() => {
                if (AttachedScopes.ContainsKey(scope) && scope.IsEffectivelyVisible) {
                    OnShown(scope);
                }
            }, DispatcherPriority.Loaded);
        };
        scope.DetachedFromVisualTree += (_, _) => AttachedScopes.Remove(scope);

        // IsVisibleProperty rather than AttachedToVisualTree alone, because a modal usually closes by
        // its IsVisible flipping to false while still attached.
        scope.PropertyChanged += (_, args) => {
            // Changes before attach or after detach are ignored, and OnShown and OnHidden can
            // index the dictionary without a missing key.
            if (args.Property != Visual.IsVisibleProperty || !AttachedScopes.ContainsKey(scope)) {
                return;
            }

            // Only the scope's own IsVisible raises this; hiding an ancestor does not.
            if (args.NewValue is true) {
                OnShown(scope);
            } else {
                OnHidden(scope);
            }
        };
    }

    static void OnShown(Control scope) {
        var state = AttachedScopes[scope];
        // The most recently shown visible scope is the topmost one.
        state.ShownOrder = ++_showCounter;

        // The window's own FocusManager.
        var local = TopLevel.GetTopLevel(scope)?.FocusManager;
        var focusedBeforeShow = local?.GetFocusedElement();

        // Focus is already inside the scope: nothing to move or remember.
        if (IsWithin(scope, focusedBeforeShow)) {
            return;
        }

        // Remember what had focus, and whether it showed a keyboard focus cue, so it is restored the
        // same way when the scope closes.
        state.FocusBeforeShow = focusedBeforeShow;
        state.FocusBeforeShowWasVisible = focusedBeforeShow is Control cachedControl &&
                                          cachedControl.IsFocused &&
                                          cachedControl.Classes.Contains(":focus-visible");

        if (TryFocusInitial(scope)) {
            return;
        }

        // Focus leaves the page behind now, even if the initial element cannot take it yet.
        scope.Focus(NavigationMethod.Unspecified);

        // Try the initial element again once loading has completed, in case it could not take focus yet;
        // this is a no-op when nothing can focus.
        Dispatcher.UIThread.Post(() => {
            // The retry only runs while the scope itself still holds focus, so focus moved
            // elsewhere meanwhile is not taken back.
            if (scope.IsEffectivelyVisible && local?.GetFocusedElement() == scope) {
                _ = TryFocusInitial(scope);
            }
        }, DispatcherPriority.Loaded);
    }

    static bool TryFocusInitial(Control scope) {
        // The marked element itself if it is focusable, otherwise its first tab stop.
        var initialElement = scope.GetVisualDescendants()
                                  .OfType<Control>()
                                  .FirstOrDefault(c => GetIsInitialFocus(c) && c.IsEffectivelyVisible && c.IsEffectivelyEnabled);
        // The null pattern fails for a null element, so no marked element yields null and this
        // returns false.
        var focusTarget = initialElement is { Focusable: false }
                              ? GetTabStops(initialElement).FirstOrDefault()
                              : (InputElement?)initialElement;

        return focusTarget?.Focus(NavigationMethod.Tab) == true;
    }

    // Only what is focused *right now* counts as something the user chose - so focus the user moved
    // somewhere else while the scope was open (a click on the page behind it) is left alone.
    static void OnHidden(Control scope) {
        var state = AttachedScopes[scope];
        var restoreTo = state.FocusBeforeShow;
        var restoreVisible = state.FocusBeforeShowWasVisible;
        // Cleared before posting, so a second hide without a show restores nothing.
        state.FocusBeforeShow = null;

        if (restoreTo is not Visual restoreVisual) {
            return;
        }

        // Post at Input priority, not Background, so the restore runs promptly after the hide.
        Dispatcher.UIThread.Post(() => {
            // The top-level is found from the restore target, since the scope may already have
            // left the tree.
            var local = TopLevel.GetTopLevel(restoreVisual)?.FocusManager;
            if (local is null) {
                return;
            }

            // Restore only if nothing has focus, focus is still inside the closed scope, or the focused
            // element is no longer visible - and only to a target that is still visible and enabled.
            if (local.GetFocusedElement() is not { } current ||
                IsWithin(scope, current) ||
                current is Visual v && !v.IsEffectivelyVisible) {
                if (restoreTo is InputElement restoreElement &&
                    restoreElement.IsEffectivelyVisible && restoreElement.IsEffectivelyEnabled) {
                    // The cue is shown again only if it showed when the scope opened.
                    restoreTo.Focus(restoreVisible ? NavigationMethod.Tab : NavigationMethod.Unspecified);
                }
            }
        }, DispatcherPriority.Input);
    }

    static void OnTopLevelKeyDown(TopLevel topLevel, KeyEventArgs e) {
        // Bare Tab and Shift+Tab only; any other modifier combination is a different command
        // (Alt+Tab leaves the app entirely).
        if (e.Key != Key.Tab || (e.KeyModifiers & ~KeyModifiers.Shift) != 0) {
            return;
        }

        var innermost = GetInnermostVisibleScopes(topLevel);
        if (innermost.Count == 0) {
            return;
        }

        // Focus already inside a scope is moved by Avalonia's own navigation; this handler only brings
        // focus that is outside every open scope back into the topmost one.
        var focused = topLevel.FocusManager?.GetFocusedElement();
        // A focused scope container counts as outside, so Tab from the fallback focus moves to its
        // first stop.
        if (innermost.Any(s => s != focused && IsWithin(s, focused))) {
            return;
        }

        var scope = Topmost(innermost);
        var reverse = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        var stops = GetTabStops(scope);
        // Shift+Tab enters at the last stop, as if wrapping backwards.
        var target = reverse ? stops.LastOrDefault() : stops.FirstOrDefault();

        // A scope with no tab stops takes focus itself, so Tab never escapes to the page behind.
        (target ?? scope).Focus(NavigationMethod.Tab, e.KeyModifiers);
        // Handled so the Tab never reaches the element outside the scope.
        e.Handled = true;
    }

    // The most recently shown of the innermost visible scopes in this top-level, or null when none is open.
    internal static Control? GetTopmostScope(TopLevel topLevel) {
        var innermost = GetInnermostVisibleScopes(topLevel);
        return innermost.Count == 0 ? null : Topmost(innermost);
    }

    // Visible scopes in this top-level that contain no other visible scope - in the common single-dialog
    // case that is the one scope.
    static List<Control> GetInnermostVisibleScopes(TopLevel topLevel) {
        var active = AttachedScopes.Keys
                                   .Where(s => s.IsEffectivelyVisible && TopLevel.GetTopLevel(s) == topLevel)
                                   .ToList();
        // With a visible scope B inside visible scope A, only B is kept, so Tab goes to the nested
        // dialog.
        return active.Where(s => !active.Any(other => other != s && s.IsVisualAncestorOf(other))).ToList();
    }

    static Control Topmost(List<Control> innermost)
        => innermost.OrderByDescending(s => AttachedScopes[s].ShownOrder).First();

    // The scope itself, a visual descendant, or a logical descendant - an element hosted in a popup is
    // not in the scope's visual tree but can be in its logical tree.
    static bool IsWithin(Control scope, IInputElement? element) {
        if (element is not Visual visual) {
            return false;
        }
        if (scope == visual || scope.IsVisualAncestorOf(visual)) {
            return true;
        }
        // Without the logical check, focus inside a popup opened from the scope would count as
        // outside.
        return element is ILogical logical && scope.IsLogicalAncestorOf(logical);
    }

    // The visible, enabled tab stops inside the scope that are not nested in a
    // KeyboardNavigationMode.Contained container below the scope, in tab-index order.
    internal static List<InputElement> GetTabStops(Control scope) {
        // Ancestors are only checked up to the scope, so Contained on the scope or above excludes
        // nothing; OrderBy is stable, so equal tab indices keep tree order.
        return scope.GetVisualDescendants()
                         .OfType<InputElement>()
                         .Where(e => e.Focusable && e.IsEffectivelyEnabled && e.IsEffectivelyVisible &&
                                     KeyboardNavigation.GetIsTabStop(e) &&
                                     !e.GetVisualAncestors()
                                       .TakeWhile(a => a != scope)
                                       .OfType<InputElement>()
                                       .Any(a => KeyboardNavigation.GetTabNavigation(a) == KeyboardNavigationMode.Contained))
                         .OrderBy(KeyboardNavigation.GetTabIndex)
                         .ToList();
    }
}
