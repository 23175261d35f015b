/*
 * Builds the standard settings for a chosen inversion method in two shapes: Prime map options and
 * measured-signal analysis settings. Each builder starts from fresh defaults and applies the
 * choices that belong to the method. It then carries the user's workflow fields over from the
 * current object, so only the algorithm recipe changes. The IsStandard checks rebuild those
 * defaults and compare hashes to tell whether the current settings already equal what picking the
 * method would produce.
 */
using PelbeTor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PelbeTor.Prime.App
{
    internal static class PrimeAlgorithmDefaults
    {
        /// <summary>
        /// These are read and written by reflection on AnalysisSettings, so each entry must name a
        /// public instance property; otherwise GetProperty returns null and the copy throws when
        /// called. AutomaticSupport is not listed and is handled separately.
        /// </summary>
        private static readonly string[] InversionProperties = ["InversionEngine","InversionMethod","InversionAxisMode","GridSpacing","MinimumKernelCoefficient","MaximumKernelCoefficient","MinimumDiffusion","MaximumDiffusion","AlphaMode","RegularizationAlpha","LegacyTrainL2RequiresReview","AlphaSearchMinimum","AlphaSearchMaximum","AlphaSearchCount","TrainTerminationFactor","RegularizationOrder","InversionTolerance","NoiseRadius","SparsePenalty","LowRankPenalty","EntropyWeight","OuterIterations","ApiSparsity","GridSize","MaxIterations","ComponentsEnabled","MaximumGaussianComponents"];

        internal static PrimeMapOptions Map(PrimeMapOptions current, string method)
        {
            var map = PrimeJson.Clone(current); var d = new PrimeMapOptions();
            // Prime computes in process only, so its standard options name the native engine.
            d.Solver.Engine = "native";
            // A "grid:" method takes its whole solver setup from the catalogue. Otherwise a
            // catalogue entry with a matching Id supplies the algorithm. Failing that, "api"
            // becomes "train-per-bin", and any other string is used unchanged as the algorithm
            // name.
            if (method.StartsWith("grid:", StringComparison.Ordinal)) d.Solver = DiffusionAlgorithmCatalogue.Apply(d.Solver, method);
            else d.Solver.Algorithm = DiffusionAlgorithmCatalogue.MapChoices.FirstOrDefault(x => x.Id == method)?.MapAlgorithm ?? (method == "api" ? "train-per-bin" : method);
            d.UseDiffusionInversionLibrary = method == "api";
            // The iteration cap follows the resolved algorithm: "api" without a catalogue entry
            // resolves to "train-per-bin" and gets 700, while "rai-s" gets 100.
            d.Solver.MaxIterations = d.Solver.Algorithm is "silt-dosy" or "silt-original" ? 500 : d.Solver.Algorithm is "mf-nnls256" or "train-mf-historical" or "rai-s" or "dome-s" ? 100 : 700;
            if (d.Solver.IsSupport) { d.Solver.MinimumD = .1; d.Solver.MaximumD = 15; }
            // Algorithm presets may reset neither this scientific workflow nor its discretisation.
            d.Solver.MinimumPpm = current.Solver.MinimumPpm; d.Solver.MaximumPpm = current.Solver.MaximumPpm; d.Solver.Exclusions = PrimeJson.Clone(current.Solver.Exclusions); d.Solver.SeparateReferenceRegions = current.Solver.SeparateReferenceRegions;
            d.Solver.AutomaticSupport = current.Solver.AutomaticSupport is null ? null : AnalysisRunner.Clone(current.Solver.AutomaticSupport);
            // The arrays pass through ToArray, so the result holds its own copies, and a null
            // MfV22 in current yields a null Sigma and null ValidationRows.
            d.Solver.MfProtocol = current.Solver.MfProtocol; d.Solver.MfV22 = new TrainMfV22Options{ Sigma = current.Solver.MfV22?.Sigma, ValidationRows = current.Solver.MfV22?.ValidationRows?.ToArray() }; d.Solver.MfV22SignalMask = current.Solver.MfV22SignalMask?.ToArray(); d.Solver.MfV22SigmaSource = current.Solver.MfV22SigmaSource; d.Solver.MfV22SigmaIndependentReviewed = current.Solver.MfV22SigmaIndependentReviewed; d.Solver.MfV22NoiseModel = current.Solver.MfV22NoiseModel;
            // The if covers only the Lambda assignment. Grid geometry and copying Solver, Field,
            // Projection, ModelField and the library flag onto the clone happen for every method,
            // and every other map property keeps current's value.
            if (d.Solver.IsSignedV22Mf) d.Solver.LambdaS = d.Solver.LambdaA = 0; d.Solver = DiffusionAlgorithmCatalogue.WithGridGeometry(d.Solver); map.Solver = d.Solver; map.Field = d.Field; map.Projection = d.Projection; map.ModelField = d.ModelField; map.UseDiffusionInversionLibrary = d.UseDiffusionInversionLibrary; return map;
        }

        /// <summary>
        /// Compares the "standard" preset captured from current with one captured after Map; equal
        /// hashes mean that picking the method again would change nothing the preset records.
        /// </summary>
        internal static bool IsStandard(PrimeMapOptions current, string method) =>
            PrimeJson.Hash(AlgorithmPreset.Capture("standard", current)) == PrimeJson.Hash(AlgorithmPreset.Capture("standard", Map(current, method)));

        private static Dictionary<string,object?> InversionRecipe(AnalysisSettings settings) => InversionProperties.ToDictionary(name => name, name => typeof(AnalysisSettings).GetProperty(name)!.GetValue(settings));

        /// <summary>
        /// Replaces the measured inversion recipe while retaining experiment, export and display settings.
        /// </summary>
        internal static AnalysisSettings CopyInversionRecipe(AnalysisSettings current, AnalysisSettings recipe)
        {
            AnalysisSettings result = PrimeJson.Clone(current);
            foreach (string name in InversionProperties)
            {
                // Each listed value is taken from recipe; everything not listed keeps current's
                // value.
                PropertyInfo property = typeof(AnalysisSettings).GetProperty(name)!;
                property.SetValue(result, property.GetValue(recipe));
            }
            // Because AutomaticSupport is not a recipe property, the policy always comes from
            // current, never from recipe.
            result.AutomaticSupport = current.AutomaticSupport is null
                ? null
                : AnalysisRunner.Clone(current.AutomaticSupport);
            return result;
        }

        /// <summary>Creates the canonical native defaults for one measured-signal inversion method.</summary>
        internal static AnalysisSettings Distribution(string method) => Distribution(DistributionAnalysis.Defaults(), method);

        /// <summary>
        /// Adopts one method's scientific defaults while preserving protocol, signal control and axis bounds.
        /// </summary>
        internal static AnalysisSettings Distribution(AnalysisSettings current, string method)
        {
            AnalysisSettings defaults = DistributionAnalysis.Defaults();
            defaults.InversionMethod = method;
            // Only "train" runs natively; every other method goes to "api".
            defaults.InversionEngine = method == "train" ? "native" : "api";
            return CopyInversionRecipe(current, defaults);
        }

        internal static bool IsStandard(AnalysisSettings current, string method)
        {
            AnalysisSettings withMethod = PrimeJson.Clone(current);
            withMethod.InversionMethod = method;
            withMethod.InversionEngine = method == "train" ? "native" : "api";
            // Only recipe properties are hashed, so experiment, export or display fields never
            // affect the result. withMethod gets the same method and engine that Distribution
            // sets, so those two never count as differences.
            return PrimeJson.Hash(InversionRecipe(withMethod)) == PrimeJson.Hash(InversionRecipe(Distribution(method)));
        }
    }
}
