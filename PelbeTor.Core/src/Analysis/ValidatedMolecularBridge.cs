/*
 * Classifies a molecule's shape from three axis values, either supplied semi-axes or
 * gyration-tensor eigenvalues. Evaluate works on a trimmed copy of the evidence and validates it,
 * returning early through Invalid on bad input. It then sorts the axes from largest to smallest,
 * computes ratios and a relative anisotropy, and picks a sphere, a prolate or oblate spheroid, or
 * a triaxial class. Spheroid turns an ellipsoid choice into an aspect value Q by replacing the two
 * paired axes with their geometric mean. The remaining types are init-only catalog records for
 * chemical-shift zones, their sources and molecular families.
 */
using System.Security.Cryptography;

namespace PelbeTor.Core.Analysis;

public sealed class MolecularShapeEvidence
{
    public MolecularShapeEvidenceKind Kind { get; set; }
    /// <summary>
    /// NaN defaults make an unset axis fail the Positive check in Evaluate.
    /// </summary>
    public double First { get; set; } = double.NaN;
    public double Second { get; set; } = double.NaN;
    public double Third { get; set; } = double.NaN;
    public string Source { get; set; } = "";
    public string Units { get; set; } = "relativos";
    /// <summary>
    /// Evaluate accepts only values from 1 to 2 inclusive.
    /// </summary>
    public double NearSphereRatio { get; set; } = 1.15;
    /// <summary>
    /// Evaluate accepts only values from 0 to 25 inclusive.
    /// </summary>
    public double AxialSymmetryTolerancePercent { get; set; } = 10.0;
    public bool IsFlexibleMolecule { get; set; }
    public bool AcceptEquivalentSolid { get; set; }
    public TriaxialApproximation TriaxialApproximation { get; set; }
}

public sealed class ShapeRecommendation
{
    public MolecularShapeEvidence Evidence { get; set; } = new();
    public MolecularShapeClass ShapeClass { get; set; }
    public string Classification { get; set; } = "Sin evidencia geométrica";
    public string SelectedGeometryModel { get; set; } = "";
    /// <summary>
    /// Stays null when no geometry is chosen, and is reset to null when Spheroid gets a non-finite
    /// or non-positive Q.
    /// </summary>
    public double? SuggestedAspectQ { get; set; }
    public double LargestAxis { get; set; }
    public double MiddleAxis { get; set; }
    public double SmallestAxis { get; set; }
    public double LongToMiddleRatio { get; set; }
    public double MiddleToShortRatio { get; set; }
    public double LongToShortRatio { get; set; }
    public double RelativeAnisotropy { get; set; }
    public double PairedAxisDeformationPercent { get; set; }
    public bool IsApproximation { get; set; }
    /// <summary>
    /// Set only at the end of a successful Evaluate; Invalid leaves it false.
    /// </summary>
    public bool CanApply { get; set; }
    public string Diagnostic { get; set; } = "";
    public string[] Notes { get; set; } = [];
    public DateTimeOffset ReviewedAtUtc { get; set; }
}

public static class MolecularShapeAdvisor
{
    public const string Method = "Clasificación de semiejes externos · v1";
    public const string ScientificBackgroundUrl = "https://pmc.ncbi.nlm.nih.gov/articles/PMC3641304/";

    /// <summary>
    /// Example with semi-axes 3, 2, 2 and default limits: long/short is 1.5, above 1.15;
    /// middle/short is 1, within the factor 1.1, while long/middle is 1.5, outside it. That gives a
    /// prolate spheroid with Q = √(2·2)/3 ≈ 0.667 and 0 % paired deformation.
    /// </summary>
    public static ShapeRecommendation Evaluate(MolecularShapeEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Works on a copy so the caller's object is never changed; a null Source or Units becomes
        // an empty string.
        var clean = new MolecularShapeEvidence
        {
            Kind = evidence.Kind,
            First = evidence.First,
            Second = evidence.Second,
            Third = evidence.Third,
            Source = evidence.Source?.Trim() ?? "",
            Units = evidence.Units?.Trim() ?? "",
            NearSphereRatio = evidence.NearSphereRatio,
            AxialSymmetryTolerancePercent = evidence.AxialSymmetryTolerancePercent,
            IsFlexibleMolecule = evidence.IsFlexibleMolecule,
            AcceptEquivalentSolid = evidence.AcceptEquivalentSolid,
            TriaxialApproximation = evidence.TriaxialApproximation
        };
        var result = new ShapeRecommendation { Evidence = clean };
        // Rejects enum values cast from integers that name no member.
        if (!Enum.IsDefined(clean.Kind) || !Enum.IsDefined(clean.TriaxialApproximation))
            return Invalid(result, "Elige un tipo de evidencia y una aproximación válidos.");
        if (!Positive(clean.First) || !Positive(clean.Second) || !Positive(clean.Third))
            return Invalid(result,
                "Introduce tres valores positivos y finitos de la misma estructura o conformación.");
        if (!double.IsFinite(clean.NearSphereRatio) ||
            clean.NearSphereRatio is < 1.0 or > 2.0)
            return Invalid(result, "El límite casi esférico debe estar entre 1 y 2.");
        if (!double.IsFinite(clean.AxialSymmetryTolerancePercent) ||
            clean.AxialSymmetryTolerancePercent is < 0.0 or > 25.0)
            return Invalid(result, "La tolerancia de simetría debe estar entre 0 y 25 %.");

        var values = new[] { clean.First, clean.Second, clean.Third };
        if (clean.Kind == MolecularShapeEvidenceKind.GyrationEigenvalues)
            values = values.Select(Math.Sqrt).ToArray();
        // An ascending sort followed by a reverse leaves the largest axis at index 0, which every
        // ratio below relies on.
        Array.Sort(values);
        Array.Reverse(values);
        var largest = values[0];
        var middle = values[1];
        var smallest = values[2];
        result.LargestAxis = largest;
        result.MiddleAxis = middle;
        result.SmallestAxis = smallest;
        result.LongToMiddleRatio = largest / middle;
        result.MiddleToShortRatio = middle / smallest;
        result.LongToShortRatio = largest / smallest;
        // Only long/short is checked because, with descending axes, it is at least as large as the
        // other two ratios; for example 1e300 against 1e-300 overflows to infinity.
        if (!double.IsFinite(result.LongToShortRatio))
            return Invalid(result,
                "La escala relativa de los ejes excede el rango numérico. Normaliza los tres valores.");

        // Squares each axis relative to the largest, so the largest entry is exactly 1 and the
        // others lie in (0, 1].
        var invariant = values.Select(value =>
        {
            var ratio = value / largest;
            return ratio * ratio;
        }).ToArray();
        var traceSquare = invariant.Sum();
        // Equals 0 when all three entries are equal (1.5·3/9 − 0.5) and nears 1 when one entry
        // dominates; for 3, 2, 2 it gives about 0.086. The clamp absorbs rounding outside [0, 1].
        result.RelativeAnisotropy = Math.Clamp(
            1.5 * invariant.Sum(value => value * value) /
            (traceSquare * traceSquare) - 0.5,
            0.0,
            1.0);
        // A 10 % tolerance gives a factor of 1.1 that ratios are compared against.
        var symmetryFactor = 1.0 + clean.AxialSymmetryTolerancePercent / 100.0;
        // Prolate-like means the two smaller axes are close to each other; oblate-like means the
        // two larger ones are.
        bool prolateLike = result.MiddleToShortRatio <= symmetryFactor;
        bool oblateLike = result.LongToMiddleRatio <= symmetryFactor;

        // The sphere test runs first, so it wins even when one of the axial tests would also pass;
        // only identical axes avoid the approximation flag.
        if (result.LongToShortRatio <= clean.NearSphereRatio)
        {
            result.ShapeClass = MolecularShapeClass.SphereLike;
            result.Classification = "Casi esférica / compacta";
            result.SelectedGeometryModel = "Esfera";
            result.SuggestedAspectQ = 1.0;
            result.IsApproximation = result.LongToShortRatio != 1.0;
            result.Diagnostic =
                "Los tres ejes son parecidos según el límite elegido; la esfera es un modelo equivalente.";
        }
        else if (prolateLike && !oblateLike)
        {
            Spheroid(result, prolate: true, "Elipsoide alargado (prolato)", deliberate: false);
        }
        else if (oblateLike && !prolateLike)
        {
            Spheroid(result, prolate: false, "Elipsoide aplanado (oblato)", deliberate: false);
        }
        else
        {
            result.ShapeClass = MolecularShapeClass.Triaxial;
            // Both tests passing means all three axes are close but long/short still exceeds the
            // sphere limit, as with 1.2, 1.1, 1.0 and default limits.
            result.Classification = prolateLike && oblateLike
                ? "Asimetría leve · forma axial ambigua"
                : "Elipsoide triaxial";
            result.Diagnostic =
                "Los ejes no definen un esferoide único. El modelo del programa usa un eje axial y dos transversales iguales.";
            // With None, the model stays empty and Q stays null, so CanApply ends up false for
            // triaxial evidence.
            if (clean.TriaxialApproximation != TriaxialApproximation.None)
            {
                bool prolate =
                    clean.TriaxialApproximation == TriaxialApproximation.Prolate;
                Spheroid(result, prolate, result.Classification + " · aproximación " +
                    (prolate ? "alargada" : "aplanada"), deliberate: true);
            }
        }

        var notes = new List<string>();
        // The last branch covers every kind other than manual semi-axes and gyration eigenvalues.
        if (clean.Kind == MolecularShapeEvidenceKind.ManualSemiAxes)
        {
            notes.Add("Semiejes estimados por el usuario: propuesta exploratoria; no es una forma medida por DOSY.");
        }
        else if (clean.Kind == MolecularShapeEvidenceKind.GyrationEigenvalues)
        {
            notes.Add("Se comparan √λ₁, √λ₂ y √λ₃ de un tensor de giro estructural. No se usa el tensor de difusión ni se convierten estos ejes en Rh.");
        }
        else
        {
            notes.Add("Los semiejes describen la estructura aportada. Solvatación, conformación y escala del modelo pueden cambiar la forma efectiva en disolución.");
        }
        notes.Add("El límite casi esférico y la tolerancia axial son criterios del programa ajustables; no son probabilidades ni límites experimentales.");
        notes.Add("D y Rh fijan una respuesta hidrodinámica escalar. No distinguen por sí solos esfera, cilindro, prolato u oblato.");
        if (clean.IsFlexibleMolecule)
        {
            notes.Add(clean.AcceptEquivalentSolid
                ? "Cadena flexible: se acepta explícitamente un sólido equivalente para esta conformación. El modelo no caracteriza todo el conjunto de conformaciones."
                : "Cadena flexible: revisa el conjunto de conformaciones. Marca la hipótesis de sólido equivalente para aplicar esta aproximación.");
        }
        // An empty source both adds this note and blocks CanApply below.
        if (clean.Source.Length == 0)
            notes.Add("Falta la procedencia de la estructura o de la estimación manual.");
        result.Notes = notes.ToArray();
        // A sphere meets the model and Q conditions with Q = 1; a flexible molecule also needs
        // AcceptEquivalentSolid.
        result.CanApply = result.SelectedGeometryModel.Length > 0 &&
            result.SuggestedAspectQ is > 0 &&
            clean.Source.Length > 0 &&
            (!clean.IsFlexibleMolecule || clean.AcceptEquivalentSolid);
        return result;
    }

    /// <summary>
    /// Prolate Q is √(b·c)/a and stays below 1; oblate Q is √(a·b)/c and is above 1, so semi-axes
    /// 3, 3, 1 give Q = 3.
    /// </summary>
    private static void Spheroid(
        ShapeRecommendation result,
        bool prolate,
        string classification,
        bool deliberate)
    {
        var a = result.LargestAxis;
        var b = result.MiddleAxis;
        var c = result.SmallestAxis;
        // Taking the root of each ratio separately means large axis values are never multiplied
        // together.
        var q = prolate ? Math.Sqrt(b / a) * Math.Sqrt(c / a) : Math.Sqrt(a / c) * Math.Sqrt(b / c);
        var pairedRatio = prolate ? b / c : a / b;

        result.Classification = classification;
        result.SelectedGeometryModel = "Elipsoide";
        result.SuggestedAspectQ = q;
        // A deliberate approximation keeps the Triaxial class the caller already set.
        if (!deliberate)
            result.ShapeClass = prolate ? MolecularShapeClass.Prolate : MolecularShapeClass.Oblate;
        result.IsApproximation = deliberate || pairedRatio != 1.0;
        // Each paired axis lies √(ratio) away from their geometric mean, so a paired ratio of 1.21
        // reports 10 %.
        result.PairedAxisDeformationPercent = (Math.Sqrt(pairedRatio) - 1.0) * 100.0;
        result.Diagnostic = "Q = b/a se obtiene " +
            (prolate
                ? "de √(eje medio × eje corto) / eje largo"
                : "de √(eje largo × eje medio) / eje corto") +
            ". Los ejes pareados se sustituyen por su media geométrica.";
        if (deliberate)
            result.Diagnostic += " Aproximación triaxial elegida explícitamente; también puede existir otra forma equivalente.";
        // The class and classification are kept, but clearing the model and Q stops CanApply.
        if (!double.IsFinite(q) || q <= 0.0)
        {
            result.SelectedGeometryModel = "";
            result.SuggestedAspectQ = null;
            result.Diagnostic =
                "El cociente excede el rango numérico. Normaliza los tres valores antes de aplicar.";
        }
    }

    /// <summary>
    /// Leaves the shape class at its default, the model empty and Q null; ratios computed before an
    /// overflow check stay filled in.
    /// </summary>
    private static ShapeRecommendation Invalid(ShapeRecommendation result, string diagnostic)
    {
        result.Diagnostic = diagnostic;
        result.Notes = ["No se infiere una forma desde D, Rh, un desplazamiento químico o la cola de ruido."];
        return result;
    }

    /// <summary>
    /// Rejects NaN, both infinities, zero and negatives.
    /// </summary>
    private static bool Positive(double value) =>
        double.IsFinite(value) && value > 0.0;
}

public sealed class MolecularZoneSource
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Url { get; init; } = "";
    public string Doi { get; init; } = "";
    public string Locator { get; init; } = "";
    public string Conditions { get; init; } = "";
    public string Verification { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public string Sha256 { get; init; } = "";
}

public sealed class MolecularZone
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// These bounds mark a chemical-shift band; nothing in this type enforces MinPpm ≤ MaxPpm.
    /// </summary>
    public double MinPpm { get; init; }
    public double MaxPpm { get; init; }
    public string Nucleus { get; init; } = "";
    public string[] Solvents { get; init; } = [];
    public string Kind { get; init; } = "orientation";
    public string SourceId { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string Checks { get; init; } = "";
    public double SearchPaddingPpm { get; init; }
    public string Color { get; init; } = "#42DDD0";
    public string[] FamilyIds { get; init; } = [];
    public bool DisplayBand { get; init; } = true;
    public bool Exchangeable { get; init; }
}
public sealed class MolecularFamily
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string[] DocumentaryGroups { get; init; } = [];
    public string[] DocumentaryGroupPrefixes { get; init; } = [];
    public string[] SourceIds { get; init; } = [];
    public string Interpretation { get; init; } = "";
    public bool Flexible { get; init; }
    public bool ManualTopicOnly { get; init; }
    public string ShapeGuidance { get; init; } = "";
}
