using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System.Collections.Specialized;

namespace DraleVel.Controls
{
/// <Summary> An items control that shows its Actions in the template's PART_ActionsHost panel. </Summary>
    public class ActionBar : ItemsControl
    {
        private Panel? _actionsHost;

/// <Summary> Creates the action list and sets up keyboard navigation </Summary>
        public ActionBar()
        {
            Actions = [];
            // Tab order of the actions is resolved inside the bar, and the bar sorts near the end
            // of its parent's tab order.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Local);

            KeyboardNavigation.SetTabIndex(this, int.MaxValue - 1);

            (Actions as INotifyCollectionChanged)!.CollectionChanged += OnActionsChanged;
        }

        public Avalonia.Controls.Controls Actions { get; }

/// <Summary> Assign template </Summary>
/// <Param name="e">The TemplateAppliedEventArgs</Param>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // A control has only one parent, so the actions must leave the old template's panel
            // before the new panel can take them.
            _actionsHost?.Children.Clear();
            _actionsHost = e.NameScope.Find<Panel>("PART_ActionsHost");
            SyncActions();
        }

/// <Summary> Copies the actions into the host panel </Summary>
        private void SyncActions()
        {
            if (_actionsHost is null)
                return;

            // Any change rebuilds the whole panel, so the panel's order always matches Actions.
            _actionsHost.Children.Clear();
            _actionsHost.Children.AddRange(Actions);
        }

/// <Summary> Resyncs the host panel when the actions change </Summary>
/// <Param name="_">The Object</Param>
/// <Param name="e">The NotifyCollectionChangedEventArgs</Param>
        private void OnActionsChanged(object? _, NotifyCollectionChangedEventArgs e)
        {
            SyncActions();
        }
    }
}
