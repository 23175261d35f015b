/*
 * A WPF panel where the user picks Manual or Automatic diffusion support, with a localised title
 * and a notice that explains the current choice. Combo index 0 is Manual and index 1 is Automatic;
 * Restore and Read translate this to and from a support policy, where null means Manual. A
 * restoring flag lets code set the selection without raising Changed, so Changed fires only for
 * user picks and for ManualGeometryEdited. Language changes rebuild all texts but keep the
 * selection.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App
{
    /// <summary>
    /// Uses automatic signal-driven D-support extension only by explicit choice.
    /// Its absence preserves the ordinary editable logarithmic range exactly.
    /// </summary>
    internal sealed class PrimeAutomaticSupportChoice : StackPanel
    {
        private readonly ComboBox mode = new() { MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly TextBlock title = StudioUi.Text("", 13, true);
        private readonly TextBlock notice = StudioUi.Text("", 12);
        /// <summary>
        /// eligible only changes the notice text. subscribed makes sure the static LanguageChanged
        /// handler is added once per load and removed on unload.
        /// </summary>
        private bool eligible = true, restoring, subscribed;

        internal event Action? Changed;

        internal bool Automatic => mode.SelectedIndex == 1;
        internal ComboBox ModeChoice => mode;

        internal PrimeAutomaticSupportChoice()
        {
            DesktopUiLocalization.SetSkip(this, true);
            Children.Add(title); Children.Add(mode); Children.Add(notice);
            mode.SelectedIndex = 0; RefreshLanguage();
            // This handler is attached after the first RefreshLanguage, so building the control
            // never raises Changed.
            mode.SelectionChanged += (_, _) =>
            {
                if (restoring) return;
                RefreshNotice(); Changed?.Invoke();
            };
            Loaded += (_, _) => { if (!subscribed) { UiText.LanguageChanged += LanguageChanged; subscribed = true; } RefreshLanguage(); };
            // Without this removal, the static event would keep a reference to the panel after it
            // leaves the visual tree.
            Unloaded += (_, _) => { if (subscribed) { UiText.LanguageChanged -= LanguageChanged; subscribed = false; } };
        }

        private void LanguageChanged(object? sender, EventArgs e)
        {
            // Events raised on another thread are queued to the UI thread before any control is
            // touched.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RefreshLanguage)); return; }
            RefreshLanguage();
        }

        internal void RefreshLanguage()
        {
            // Replacing ItemsSource can drop the selection, so the choice is read first and put
            // back while restoring is set.
            bool auto = Automatic;
            restoring = true;
            try
            {
                title.Text = L("Espacio de difusión D medido", "Measured-D support");
                mode.ItemsSource = new[]
                {
                    L("Manual · conservar los límites escritos", "Manual · retain the entered bounds"),
                    L("Automático · revisar soporte desde los datos", "Automatic · review support from data")
                };
                mode.SelectedIndex = auto ? 1 : 0;
            }
            finally { restoring = false; }
            RefreshNotice();
        }

        internal void Restore(AdaptiveDiffusionSupportOptions? policy)
        {
            restoring = true;
            try { mode.SelectedIndex = policy is null ? 0 : 1; }
            finally { restoring = false; }
            RefreshNotice();
        }
        /// <summary>
        /// When Automatic is selected, this returns a clone of previous, or new default options if
        /// previous is null; Manual returns null, which Restore maps back to Manual.
        /// </summary>
        internal AdaptiveDiffusionSupportOptions? Read(AdaptiveDiffusionSupportOptions? previous) =>
            Automatic ? previous is null ? new AdaptiveDiffusionSupportOptions() : AnalysisRunner.Clone(previous) : null;

        /// <summary>
        /// This changes only the notice; an ineligible method keeps its Automatic selection.
        /// </summary>
        internal void SetEligibility(bool supported) { eligible = supported; RefreshNotice(); }

        /// <summary>Uses the single product truth: every manual geometry edit selects Manual first.</summary>
        internal bool ManualGeometryEdited()
        {
            if (!Automatic) return false;
            // Restore does not raise Changed, so it is raised here exactly once. When the mode is
            // already Manual, nothing is raised and the method returns false.
            Restore(null);
            Changed?.Invoke();
            return true;
        }

        private void RefreshNotice() => notice.Text = Automatic
            ? (eligible
                ? L("Los valores escritos son el rango inicial. Cada rampa revisa sus propias señales y bordes; la revisión nueva guarda los límites realizados. No cambia resultados abiertos ni se acepta una especie por cerrar el eje.", "Entered values are the starting range. Each ramp reviews its own signals and edges; the new revision records the realised bounds. Open results are not changed and closing an axis does not accept a species.")
                : L("El soporte automático v1 no está disponible para este método. Seleccione Manual o TRAIn nativo logarítmico; no se sustituye el algoritmo ni se cambia de modo automáticamente.", "Automatic support v1 is unavailable for this method. Choose Manual or native logarithmic TRAIn; neither the algorithm nor the mode is changed automatically."))
            : L("Se usarán exactamente los límites escritos. Editarlos selecciona Manual. Abrir un proyecto o exportar un informe no activa la ampliación.", "The entered bounds are used exactly. Editing them selects Manual. Opening a project or exporting a report never enables extension.");
        /// <summary>
        /// Any language other than exactly "es" gets English.
        /// </summary>
        private static string L(string es, string en) => UiText.Language == "es" ? es : en;
    }
}
