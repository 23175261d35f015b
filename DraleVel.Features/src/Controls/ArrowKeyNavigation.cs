using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Controls
{
/// <Summary> Gives controls arrow-key navigation. A control joins by setting ArrowKeyNavigation.Group; Left/Right move to the previous/next member of the group without wrapping, and Up/Down move to the nearest member in the adjacent row. Members are looked up within the nearest modal focus scope or the visual root. </Summary>
    public static class ArrowKeyNavigation
    {
/// <Summary> Attached property identifying the Group </Summary>
        public static readonly AttachedProperty<string?> GroupProperty =
            AvaloniaProperty.RegisterAttached<InputElement, string?>("Group", typeof(ArrowKeyNavigation));

/// <Summary> Hooks the key handler for all input elements </Summary>
        static ArrowKeyNavigation()
        {
            // Handles both direct and bubbling keys, but the source check below means only the
            // element that raised the key acts, so a grouped ancestor ignores arrows bubbling up
            // from its children.
            InputElement.KeyDownEvent.AddClassHandler<InputElement>(OnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

/// <Summary> Makes sure the key handler is registered </Summary>
        public static void Initialize()
        {
            // Force the static constructor to run.
        }

/// <Summary> Gets the group of an element </Summary>
/// <Param name="element">The element to read</Param>
/// <Returns>The Group</Returns>
        public static string? GetGroup(InputElement element)
        {
            return element.GetValue(GroupProperty);
        }

/// <Summary> Set value </Summary>
/// <Param name="element">The element to update</Param>
/// <Param name="value">The value to use</Param>
        public static void SetGroup(InputElement element, string? value)
        {
            element.SetValue(GroupProperty, value);
        }

/// <Summary> Intercept arrow key </Summary>
/// <Param name="element">The element to update</Param>
/// <Param name="e">The KeyEventArgs</Param>
        private static void OnKeyDown(InputElement element, KeyEventArgs e)
        {
            // Arrows with modifiers, or already consumed by something like a text box moving its
            // caret, are left alone.
            if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down) ||
                e.KeyModifiers != KeyModifiers.None || e.Handled || e.Source != element)
                return;

            var group = GetGroup(element);
            if (string.IsNullOrEmpty(group))
                return;

            var scope = FindScope(element);
            var members = GetMembers(scope, group);
            var index = members.IndexOf(element);
            // Hidden, disabled or unfocusable elements, or ones inside a nested modal scope, are
            // not members, so their arrows pass through.
            if (index < 0)
                return;

            // Marked handled even when no neighbour exists, so at a group's edge the arrow stops
            // here instead of bubbling on.
            e.Handled = true;

            var next = e.Key switch
            {
                Key.Left => index > 0 ? members[index - 1] : null,
                Key.Right => index < members.Count - 1 ? members[index + 1] : null,
                var key => NearestInAdjacentRow(element, members, scope, key == Key.Down),
            };

            if (next is not null)
            {
                next.Focus(NavigationMethod.Directional);

                if (next is Control control)
                    control.BringIntoView();
            }
        }

/// <Summary> Gets the nearest modal ancestor, else the visual root, else the element itself </Summary>
/// <Param name="element">The element to start from</Param>
/// <Returns>The navigation scope</Returns>
        private static Visual FindScope(InputElement element)
        {
            return element.GetVisualAncestors().OfType<Control>().FirstOrDefault(ModalFocusScope.GetIsModal)
                ?? element.GetVisualRoot() as Visual
                ?? element;
        }

/// <Summary> Gets the focusable, visible and enabled members of a group within a scope </Summary>
/// <Param name="scope">The scope to search</Param>
/// <Param name="group">The group</Param>
/// <Returns>The members in visual order</Returns>
        private static List<InputElement> GetMembers(Visual scope, string group)
        {
            // Order is the visual tree's depth-first order, which Left and Right step through
            // regardless of screen position.
            return scope.GetVisualDescendants().OfType<InputElement>()
                .Where(m => GetGroup(m) == group && m.Focusable && m.IsEffectivelyVisible &&
                            m.IsEffectivelyEnabled && FindScope(m) == scope)
                .ToList();
        }

/// <Summary> Finds the member in the row above or below that is horizontally nearest </Summary>
/// <Param name="members">The members list</Param>
/// <Param name="element">The element to start from</Param>
/// <Param name="scope">The scope to search</Param>
/// <Param name="down">Whether to move down instead</Param>
/// <Returns>The Nearest In Adjacent Row</Returns>
        private static InputElement? NearestInAdjacentRow(InputElement element, List<InputElement> members, Visual scope, bool down)
        {
            if (BoundsIn(element, scope) is not { } from)
                return null;

            var candidates = members
                .Select(m => (Member: m, Bounds: BoundsIn(m, scope)))
                .Where(c => c.Bounds is { } b && (down ? b.Center.Y > from.Bottom : b.Center.Y < from.Top))
                .Select(c => (c.Member, Bounds: c.Bounds!.Value))
                .ToList();

            if (candidates.Count == 0)
                return null;

            // Moving down from a control ending at 40, with candidate centres at 60, 62 and 100,
            // gives a row at 60.
            var rowY = down ? candidates.Min(c => c.Bounds.Center.Y) : candidates.Max(c => c.Bounds.Center.Y);

            return candidates
                .Where(c => Math.Abs(c.Bounds.Center.Y - rowY) < c.Bounds.Height / 2)
                .MinBy(c => Math.Abs(c.Bounds.Center.X - from.Center.X))
                .Member;
        }

/// <Summary> Gets the bounds of a visual in the coordinates of the scope </Summary>
/// <Param name="visual">The visual element</Param>
/// <Param name="scope">The scope to map into</Param>
/// <Returns>The Bounds In</Returns>
        private static Rect? BoundsIn(Visual visual, Visual scope)
        {
            // Null when the visual shares no tree with the scope. Rotated or scaled visuals are
            // measured by their axis-aligned box.
            return visual.TransformToVisual(scope) is { } transform
                ? new Rect(visual.Bounds.Size).TransformToAABB(transform)
                : null;
        }
    }
}
