/*
 * Nested helpers for the workbench's uncertainty features, each holding the state one calculation
 * or UI hook needs. A model recipe turns an input vector into a diffusion value plus optional
 * radius and mass outputs, and gives the gradients that carry a diffusion sensitivity into those
 * outputs. The review page reads form fields, requires the review box to be ticked, and either
 * combines uncertainties directly or snapshots the inputs into a Monte Carlo run object that
 * window.Run executes off the UI thread. Every result is published through SetReviewResult and
 * shown as text, and a refresh helper clears or re-renders compatible moments when inputs or the
 * language change.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using Microsoft.Win32;
using System.Windows.Threading;
namespace PelbeTor.DesktopUi;
public sealed partial class ScientificWorkbenchWindow : Window
{
    private sealed partial class CuratedModelRecipe
    {
        /// <summary>
        /// Returns the position in budget.Sources of the source with this ID, but only when its
        /// unit matches exactly and its Effect is "scale"; any other case throws with a bilingual
        /// message.
        /// </summary>
        internal int RequireScaleSource(string id, string unit)
        {
            if (!indices.TryGetValue(id, out var index) || budget.Sources[index].Unit != unit || budget.Sources[index].Effect != "scale")
            {
                throw new ArgumentException(L("Este modelo exige una fuente de escala con ID y unidad exactos: ", "This model requires a scale source with exact ID and unit: ") + id + " [" + unit + "]");
            }

            return index;
        }

        /// <summary>
        /// Uses the entries at indices d, b, r and t; for example 2 / 4 * 1.5 * 2 gives 1.5.
        /// </summary>
        internal double Diffusion(double[] x) => x[d] / x[b] * x[r] * x[t];

        internal double[] Evaluate(double[] x)
        {
            // Because && binds tighter than ||, temperature and viscosity are checked only when
            // the radius output is enabled; any non-positive factor yields the all-NaN result
            // rather than an exception.
            if (x[d] <= 0d || x[b] <= 0d || x[r] <= 0d || x[t] <= 0d || radius && (x[temperature] <= 0d || x[viscosity] <= 0d))
            {
                return Undefined();
            }

            // Diffusion is always the first output, and the radius and mass outputs are computed
            // from it.
            var outputs = new List<double> { Diffusion(x) };
            if (radius)
            {
                // Radius varies inversely with diffusion and is scaled by the temperature ratio
                // and the inverse viscosity ratio against values; if the diffusion equals nominalD
                // and both ratios are 1, this gives nominalRh, and doubling the diffusion halves
                // it.
                outputs.Add(nominalRh * nominalD / outputs[0] * x[temperature] / values[temperature] * values[viscosity] / x[viscosity]);
            }

            if (mass)
            {
                // A near-zero slope would make the exponent below divide by almost zero, so the
                // sample is marked undefined.
                if (Math.Abs(x[slope]) < 1e-12)
                {
                    return Undefined();
                }

                // Inverts log10(D) = intercept + slope * log10(M); with D = 100, intercept 0 and
                // slope 2, the exponent is (2 - 0) / 2 = 1 and the mass is 10.
                outputs.Add(Math.Pow(10d, (Math.Log10(outputs[0]) - x[intercept]) / x[slope]));
            }

            // Catches results that collapse to zero or below, such as Pow underflowing for a very
            // negative exponent.
            if (outputs.Any(v => v <= 0d))
            {
                return Undefined();
            }

            return outputs.ToArray();
        }

        /// <summary>
        /// Has the same length as a successful result (one, two or three entries, depending on
        /// radius and mass), so callers can index outputs the same way either way.
        /// </summary>
        internal double[] Undefined() => Enumerable.Repeat(double.NaN, 1 + (radius ? 1 : 0) + (mass ? 1 : 0)).ToArray();

        /// <summary>
        /// Chain rule at the nominal point: radius is proportional to 1/D, so dRh/dD = -nominalRh /
        /// nominalD; with nominalRh 2, nominalD 4 and g 1 this gives -0.5.
        /// </summary>
        internal double RadiusGradient(double g) => -nominalRh * g / nominalD;
    }

    private sealed class MassGradient
    {
        public double m;
        public CuratedModelRecipe recipe = null!;

        /// <summary>
        /// Chain rule for the power-law mass: dM/dD = M / (slope * D) at the nominal values; with m
        /// 10, slope 2, nominalD 100 and g 1 this gives 0.05.
        /// </summary>
        internal double Scale(double g) => m / (recipe.values[recipe.slope] * recipe.nominalD) * g;
    }

    private sealed class ProcedureUncertaintyRun
    {
        public ProcedureUncertaintyRequest request = null!;
        public ScientificWorkbenchWindow window = null!;
        public ProcedureUncertaintyResult? published;

        internal async Task RunAsync(CancellationToken ct)
        {
            // The procedure runs on the thread pool; the await returns to the caller's context, so
            // the UI updates below happen there.
            var result = await Task.Run(() => ScientificUncertainty.Procedure(request, null, ct), ct);
            // A cancellation that arrives after the computation finishes still stops the result
            // from being published.
            ct.ThrowIfCancellationRequested();
            window.SetReviewResult("uncertainty-procedure", result, false);
            window.procedureUncertaintyOutput.Text = window.DescribeNewUncertaintyReview("uncertainty-procedure", result);
            // Assigned last, so published is set only after the review result and the text have
            // both been updated.
            published = result;
        }
    }

    /// <summary>
    /// Keeps the handler delegates as fields so the same instances can be detached later.
    /// </summary>
    private sealed class CompatibleMomentRefresh
    {
        public ScientificWorkbenchWindow window = null!;
        public EventHandler changed = null!;
        public RoutedEventHandler checkedHandler = null!;
        public RoutedEventHandler uncheckedHandler = null!;
        public TextChangedEventHandler textChangedHandler = null!;

        /// <summary>
        /// Any change to the inputs drops the shown moments and the pending review, so stale
        /// moments cannot be reviewed against new inputs.
        /// </summary>
        internal void Clear()
        {
            window.compatibleMomentDisplayed = null;
            window.compatibleMomentOutput.Text = "";
            window.InvalidatePendingReview();
        }

        /// <summary>
        /// These four wrappers only adapt Clear to the signatures of the different control events.
        /// </summary>
        internal void ClearOnChecked(object sender, RoutedEventArgs e) => Clear();

        internal void ClearOnUnchecked(object sender, RoutedEventArgs e) => Clear();

        internal void ClearOnTextChanged(object sender, TextChangedEventArgs e) => Clear();

        internal void ClearOnOtherTextChanged(object sender, TextChangedEventArgs e) => Clear();

        internal void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Nothing is re-rendered when no moments are displayed, so a language switch never
            // fills in text that was cleared.
            if (window.compatibleMomentDisplayed is { } displayed)
            {
                window.compatibleMomentOutput.Text = ScientificUncertainty.DescribeCompatibleMoments(displayed, UiText.Language);
            }
        }

        /// <summary>
        /// LanguageChanged is a static event, so without this detach the delegate would keep this
        /// helper and the window reachable after the window closes.
        /// </summary>
        internal void OnClosed(object? sender, EventArgs e) => UiText.LanguageChanged -= changed;
    }

    private sealed class UncertaintyReviewPage
    {
        public ScientificWorkbenchWindow window = null!;
        public CheckBox reviewed = null!;
        public MatrixEditor dCorr = null!;
        public TextBlock dOutput = null!;
        public MatrixEditor rhCorr = null!;
        public TextBlock rhOutput = null!;
        public MatrixEditor mCorr = null!;
        public TextBlock mOutput = null!;

        internal void InvalidateOnChecked(object sender, RoutedEventArgs e) => window.InvalidatePendingReview();

        internal void InvalidateOnUnchecked(object sender, RoutedEventArgs e) => window.InvalidatePendingReview();

        /// <summary>
        /// An indeterminate (null) check state counts as unchecked.
        /// </summary>
        internal void RequireReviewed()
        {
            if (!reviewed.IsChecked.GetValueOrDefault())
            {
                throw new InvalidOperationException(L("Revise las fuentes, distribuciones y correlaciones antes de combinar incertidumbres.", "Review sources, distributions and correlations before combining uncertainty."));
            }
        }

        internal void CombineDiffusion()
        {
            RequireReviewed();
            // Without a signal both factors fall back to 1; the three percentage fields are
            // divided by 100 into fractions (for example 2 becomes 0.02), and an empty optional
            // stays null through the division.
            var estimate = ScientificUncertainty.Diffusion(
                window.Value("ud"),
                window.signal?.ReferenceFactor ?? 1d,
                window.signal?.TemperatureFactor ?? 1d,
                window.Optional("ufit"),
                window.Optional("ub") / 100,
                window.Optional("uref") / 100,
                window.Optional("utemp") / 100,
                window.fields["uevidence"].Text,
                dCorr.Read());
            window.SetReviewResult("uncertainty", estimate, false);
            dOutput.Text = DescribeUncertainty(estimate);
        }

        internal async Task MonteCarloDiffusionAsync()
        {
            RequireReviewed();
            // Every input is read into the run object before awaiting, so the background
            // calculation uses a fixed snapshot even if the form is edited meanwhile.
            var run = new DiffusionMonteCarloRun
            {
                page = this,
                d = window.Value("ud"),
                rf = window.signal?.ReferenceFactor ?? 1d,
                tf = window.signal?.TemperatureFactor ?? 1d,
                fit = window.Optional("ufit"),
                b = window.Optional("ub") / 100,
                r = window.Optional("uref") / 100,
                t = window.Optional("utemp") / 100,
                evidence = window.fields["uevidence"].Text,
                corr = dCorr.Read(),
                count = window.Integer("mcSamples"),
                seed = window.Integer("mcSeed")
            };
            // The old result and text are cleared before the run starts, so nothing stale stays
            // visible while it runs or if it fails or is cancelled.
            window.InvalidatePendingReview();
            window.lastResult = null;
            dOutput.Text = "";
            await window.Run(run.RunAsync);
        }

        internal void CombineRadius()
        {
            RequireReviewed();
            // Same pattern as the diffusion combination, but the radius inputs are passed as
            // entered, with no percentage conversion.
            var estimate = ScientificUncertainty.Radius(window.Value("urh"), window.Value("urhd"), window.Value("urht"), window.Value("urheta"), window.Optional("urhdu"), window.Optional("urhtu"), window.Optional("urhetau"), window.fields["uevidence"].Text, rhCorr.Read());
            window.SetReviewResult("uncertainty", estimate, false);
            rhOutput.Text = DescribeUncertainty(estimate);
        }

        internal async Task MonteCarloRadiusAsync()
        {
            RequireReviewed();
            var run = new RadiusMonteCarloRun
            {
                page = this,
                rh = window.Value("urh"),
                d = window.Value("urhd"),
                t = window.Value("urht"),
                eta = window.Value("urheta"),
                du = window.Optional("urhdu"),
                tu = window.Optional("urhtu"),
                eu = window.Optional("urhetau"),
                evidence = window.fields["uevidence"].Text,
                corr = rhCorr.Read(),
                count = window.Integer("mcSamples"),
                seed = window.Integer("mcSeed")
            };
            window.InvalidatePendingReview();
            window.lastResult = null;
            rhOutput.Text = "";
            await window.Run(run.RunAsync);
        }

        internal void CombineMass()
        {
            RequireReviewed();
            // The diameter, coefficient and exponent fields and their optional uncertainties feed
            // the power-law mass combination with the mass correlation matrix.
            var estimate = ScientificUncertainty.PowerLawMass(window.Value("umd"), window.Value("uma"), window.Value("umb"), window.Optional("umdu"), window.Optional("umau"), window.Optional("umbu"), window.fields["uevidence"].Text, mCorr.Read());
            window.SetReviewResult("uncertainty", estimate, false);
            mOutput.Text = DescribeUncertainty(estimate);
        }

        internal async Task MonteCarloMassAsync()
        {
            RequireReviewed();
            var run = new MassMonteCarloRun
            {
                page = this,
                d = window.Value("umd"),
                a = window.Value("uma"),
                b = window.Value("umb"),
                du = window.Optional("umdu"),
                au = window.Optional("umau"),
                bu = window.Optional("umbu"),
                evidence = window.fields["uevidence"].Text,
                corr = mCorr.Read(),
                count = window.Integer("mcSamples"),
                seed = window.Integer("mcSeed")
            };
            window.InvalidatePendingReview();
            window.lastResult = null;
            mOutput.Text = "";
            await window.Run(run.RunAsync);
        }
    }

    private sealed class DiffusionMonteCarloRun
    {
        /// <summary>
        /// A snapshot of the diffusion form, with b, r and t already converted from percentages to
        /// fractions by MonteCarloDiffusionAsync.
        /// </summary>
        public double d;
        public double rf;
        public double tf;
        public double? fit;
        public double? b;
        public double? r;
        public double? t;
        public string evidence = "";
        public double[][] corr = null!;
        public int count;
        public int seed;
        public UncertaintyReviewPage page = null!;

        internal async Task RunAsync(CancellationToken ct)
        {
            // Cancellation is passed both to Task.Run and to the calculation, so the sampling loop
            // can stop partway.
            var result = await Task.Run(() => ScientificUncertainty.MonteCarloDiffusion(d, rf, tf, fit, b, r, t, evidence, corr, count, seed, ct), ct);
            ct.ThrowIfCancellationRequested();
            page.window.SetReviewResult("uncertainty-monte-carlo", result, false);
            page.dOutput.Text = DescribeMonteCarlo(result);
        }
    }

    private sealed class RadiusMonteCarloRun
    {
        /// <summary>
        /// A snapshot of the radius form: the hydrodynamic radius, diffusion, temperature and
        /// viscosity values, followed by their optional uncertainties.
        /// </summary>
        public double rh;
        public double d;
        public double t;
        public double eta;
        public double? du;
        public double? tu;
        public double? eu;
        public string evidence = "";
        public double[][] corr = null!;
        public int count;
        public int seed;
        public UncertaintyReviewPage page = null!;

        internal async Task RunAsync(CancellationToken ct)
        {
            // Follows the same publish sequence as the diffusion run, but writes to the radius
            // output.
            var result = await Task.Run(() => ScientificUncertainty.MonteCarloRadius(rh, d, t, eta, du, tu, eu, evidence, corr, count, seed, ct), ct);
            ct.ThrowIfCancellationRequested();
            page.window.SetReviewResult("uncertainty-monte-carlo", result, false);
            page.rhOutput.Text = DescribeMonteCarlo(result);
        }
    }

    private sealed partial class MassMonteCarloRun
    {
        /// <summary>
        /// Filled by MonteCarloMassAsync: d, a and b come from umd, uma and umb, and du, au and bu
        /// from their optional uncertainty fields.
        /// </summary>
        public double d;
        public double a;
        public double b;
        public double? du;
        public double? au;
        public double? bu;
        public string evidence = "";
        public double[][] corr = null!;
        public int count;
        public int seed;
        public UncertaintyReviewPage page = null!;
    }
}
