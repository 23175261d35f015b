/*
 * Fits the whole attenuation matrix as kernel × profiles × amplitudes, with a chosen number of
 * diffusion profiles, each scaled to sum to one. The data is first divided by its RMS. Profiles
 * are seeded greedily from the columns worst explained so far. Each pass then rebuilds one
 * component's share of the data and re-solves it with the single-signal TRAIn solver, keeping a
 * replacement only if the global residual does not grow. The loop stops at TermFac times the
 * per-column NNLS residual norm, when the model stops moving, or at MaxIterations. The rank comes
 * from DosyNativeMfRank.Select, which runs SolveRank through a callback. The file also maps
 * spectral group names to bilingual polymer-context notes and review priorities.
 */
namespace PelbeTor.Core;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Collections.Concurrent;

/// <summary>MOU-TRAIn with deterministic data-driven seeds and explicit unresolved states.</summary>
public static class DosyNativeTrainMf
{
  /// <summary>
  /// Builds rank seed profiles one at a time. Each seed is the TRAIn distribution of the column
  /// whose residual is largest after the earlier seeds are fitted. rank must not exceed
  /// y.ColumnCount, because MaxBy on an empty int sequence throws; SolveRank clamps it.
  /// </summary>
  internal static Matrix<double> InitialProfiles(
    Matrix<double> y,
    Matrix<double> k,
    int rank,
    AnalysisSettings settings,
    double term,
    CancellationToken ct
  )
  {
    var profiles = DenseMatrix.Create(k.ColumnCount, rank, 0);
    // The first pass uses the raw data as the residual, so the first seed comes from the column
    // with the largest norm.
    var residual = y.Clone();
    var selected = new HashSet<int>();
    for (int component = 0; component < rank; component++)
    {
      // Already-used columns are excluded so that no column seeds two components. Ties go to the
      // lowest index.
      int column = Enumerable
        .Range(0, y.ColumnCount)
        .Where(i => !selected.Contains(i))
        .MaxBy(i => residual.Column(i).L2Norm());
      selected.Add(column);
      var fit = NativeTrain.SolveKernel(k, y.Column(column).ToArray(), settings, term, ct);
      double sum = fit.Distribution.Sum();
      // The negated test also rejects a NaN sum, not only zero or negative ones.
      if (!(sum > 0))
        throw new ArithmeticException("No positive TRAIn seed; no artificial profile substituted.");
      // Dividing by the sum scales the seed to total one, so its size is carried by the amplitudes
      // rather than the profile.
      profiles.SetColumn(
        component,
        DenseVector.OfArray(fit.Distribution) / sum
      );
      // Only the first component+1 profile columns are used, because the later columns are still
      // zero.
      var current = k * profiles.SubMatrix(0, k.ColumnCount, 0, component + 1);
      // The amplitudes are refitted for all chosen profiles together before the next worst-fitted
      // column is picked.
      residual = y - current * DosyNativeMath.Amplitudes(current, y, 0, null);
    }
    return profiles;
  }

  /// <summary>
  /// Gives the Frobenius norm of the residual from a per-column NNLS fit with the full kernel and
  /// no rank limit. This puts it in the same units as the objective that SolveRank compares against
  /// it.
  /// </summary>
  internal static double ResidualFloor(Matrix<double> k, Matrix<double> y, CancellationToken ct)
  {
    double sum = 0;
    for (int j = 0; j < y.ColumnCount; j++)
    {
      ct.ThrowIfCancellationRequested();
      var single = MatlabCompatibleNnls.Solve(k, y.Column(j), ct);
      // Any NNLS exit flag other than 1 aborts the fit instead of accepting a partial floor.
      if (single.ExitFlag != 1)
        throw new ArithmeticException("NNLS floor unresolved.");
      sum += single.ResidualSquared;
    }
    // The sum is clamped at zero before the square root is taken.
    return Math.Sqrt(Math.Max(0, sum));
  }

  /// <summary>
  /// Rank selection is delegated. The callback re-runs the full fit on the same raw data, b and d
  /// with whatever options the selector passes in.
  /// </summary>
  public static DosyNativeFit Solve(
    Matrix<double> raw,
    double[] b,
    double[] d,
    DosyOptions o,
    IProgress<string> progress,
    CancellationToken ct
  ) => DosyNativeMfRank.Select(
    raw,
    o,
    progress,
    ct,
    selectedOptions => SolveRank(raw, b, d, selectedOptions, progress, ct)
  );

  private static DosyNativeFit SolveRank(
    Matrix<double> raw,
    double[] b,
    double[] d,
    DosyOptions o,
    IProgress<string> progress,
    CancellationToken ct
  )
  {
    // The RMS is the Frobenius norm divided by the square root of the entry count. For example, a
    // 2×2 matrix of 3s gives 6/2 = 3. A zero or NaN RMS is rejected.
    double rms = raw.FrobeniusNorm() / Math.Sqrt(raw.RowCount * raw.ColumnCount);
    if (!(rms > 0))
      throw new ArgumentException("Zero signal.");
    // All later norms, including the floor, the target and the history, are in these scaled units;
    // the results are multiplied by rms on return.
    var y = raw / rms;
    var k = DosyNativeMath.Kernel(b, d);
    // Clamping the rank to the column count keeps InitialProfiles from running out of seed
    // columns.
    int rank = Math.Min(o.Rank, y.ColumnCount);
    // This fixed limit bounds only the inner TRAIn solves; o.MaxIterations bounds the outer loop.
    var settings = new AnalysisSettings { MaxIterations = 700 };
    var p = InitialProfiles(y, k, rank, settings, o.TermFac, ct);
    var h = DosyNativeMath.Amplitudes(k * p, y, 0);
    // With TermFac 1.02 and a floor of 5, the target is 5.1.
    double limit = ResidualFloor(k, y, ct),
      target = o.TermFac * limit;
    var history = new List<double>();
    int completed = 0,
      unresolved = 0;
    bool converged = false;
    for (int iteration = 0; iteration < o.MaxIterations; iteration++)
    {
      ct.ThrowIfCancellationRequested();
      // The snapshot of P·H before this pass feeds the step-size stop test at the end of the pass.
      var old = p * h;
      double objective = (k * old - y).FrobeniusNorm();
      // This test runs before any update, so a seed that already meets the target returns with
      // zero completed iterations and an empty history.
      if (objective <= target)
      {
        converged = true;
        break;
      }
      for (int component = 0; component < rank; component++)
      {
        // Amplitudes are refitted before each component because the previous component's profile
        // may just have been replaced.
        h = DosyNativeMath.Amplitudes(k * p, y, 0);
        var hc = h.Row(component);
        double squared = hc.DotProduct(hc);
        // A component whose amplitude row is nearly zero is skipped, since dividing by its squared
        // norm would blow up the target.
        if (squared <= 1e-24)
          continue;
        // Adds the component's own contribution back to the residual and projects the result onto
        // its amplitude row, as (R + K·p_c·h_cᵀ)·h_c / |h_c|². This gives one signal vector over
        // the b values for the single-signal solver.
        var target1 = (y - k * p * h + (k * p.Column(component)).ToColumnMatrix() * hc.ToRowMatrix()) * hc / squared;
        var candidate = NativeTrain.SolveKernel(k, target1.ToArray(), settings, o.TermFac, ct);
        // A non-converged candidate is counted even if it is later rejected or skipped, and any
        // such count turns the final status into review.
        if (!candidate.Converged)
          unresolved++;
        // A candidate with a zero, negative or NaN sum leaves the profile unchanged.
        double sum = candidate.Distribution.Sum();
        if (!(sum > 0))
          continue;
        // The candidate is tried on a copy, so p stays intact if the trial is rejected.
        var trial = p.Clone();
        trial.SetColumn(
          component,
          DenseVector.OfArray(candidate.Distribution) / sum
        );
        var trialH = DosyNativeMath.Amplitudes(k * trial, y, 0);
        double objective1 = (k * trial * trialH - y).FrobeniusNorm();
        // Ties are accepted. Updating the objective here makes later components in the same pass
        // compare against the improved value.
        if (objective1 <= objective)
        {
          p = trial;
          h = trialH;
          objective = objective1;
        }
      }
      // After the sweep, the amplitudes and objective are refitted so the history and stop tests
      // reflect the final profiles of this pass.
      h = DosyNativeMath.Amplitudes(k * p, y, 0);
      objective = (k * p * h - y).FrobeniusNorm();
      history.Add(objective);
      completed = iteration + 1;
      // The reported ratio is the residual divided by the NNLS floor; the 1e-300 bound avoids
      // division by zero when the floor is zero.
      progress?.Report($"TRAIn-MF revisado · {completed}/{o.MaxIterations} · residuo/NNLS {objective / Math.Max(limit, 1e-300):G5}");
      if (objective <= target)
      {
        converged = true;
        break;
      }
      // Stops when P·H moved by at most 1e-8 relative to its previous norm, or absolutely when
      // that norm is below 1. converged stays false, so this exit always yields the review status.
      if ((p * h - old).FrobeniusNorm() <= 1e-8 * Math.Max(1, old.FrobeniusNorm()))
        break;
    }
    double residual = (k * p * h - y).FrobeniusNorm();
    // The weights, the floor, the target and the final residual are scaled back by rms into the
    // raw data units.
    return new DosyNativeFit(
      p * h * rms,
      converged && unresolved == 0
        ? "train_mf_discrepancy_reached"
        : "train_mf_requires_review",
      new
      {
        engine = "native-csharp",
        protocol = "signed-v2",
        solver = "train-mf-historical",
        rank,
        completedIterations = completed,
        unresolvedColumnSolves = unresolved,
        o.TermFac,
        rawReadoutResidualNorm = limit * rms,
        discrepancyTarget = target * rms,
        rawFinalModelResidualNorm = residual * rms,
        convergenceHistory = history,
        normalization = "Signed original data, one restored global RMS scale; no minimum subtraction, clipping or augmented-penalty noise estimate.",
        crossValidationStatus = "Physical-kernel NNLS residual proxy, not independent noise or chemical validation. Rank restrictions may prevent the discrepancy target.",
      }
    );
  }
}
public sealed record DosyPolymerContext(
  string Category,
  string Title,
  string Interpretation
)
{
  /// <summary>
  /// Lower values are listed first; any unrecognized category ranks last with 3.
  /// </summary>
  public static int Priority(string category) => category switch
  {
    "resin-fragment" => 0,
    "reactive-diluent" => 1,
    "impurity" => 2,
    _ => 3,
  };
  /// <summary>
  /// Only the exact code "es" gives Spanish. An unknown category falls through to the impurities
  /// label.
  /// </summary>
  public static string CategoryLabel(string category, string language) => category switch
  {
    "resin-fragment" => language == "es" ? "Fragmentos de polímero / resina" : "Polymer / resin fragments",
    "reactive-diluent" => language == "es" ? "Posibles diluyentes o monómeros residuales" : "Possible diluents or residual monomers",
    "reference" => language == "es" ? "Disolventes y posibles referencias" : "Solvents and possible references",
    _ => language == "es" ? "Posibles impurezas / alternativas" : "Possible impurities / alternatives",
  };
  /// <summary>
  /// Returns null for any group not listed. Only the two styrene groups become "reactive-diluent";
  /// every other listed group becomes "resin-fragment".
  /// </summary>
  public static DosyPolymerContext? For(string group, string language)
  {
    bool es = language == "es";
    (string title, string interpretation)? text = group switch
    {
      "phthalate" or "phthalate-acetone" => (
        es
          ? "Ftalato esterificado · segmento aromático"
          : "Esterified phthalate · aromatic segment",
        es
          ? "Compatible con fragmentos ftalato en poliésteres o resinas alquídicas. Un ftalato plastificante libre también es posible; ppm y co-difusión no prueban incorporación a la cadena. Revise ambas regiones aromáticas y las señales de poliol/éster."
          : "Compatible with phthalate fragments in polyesters or alkyd resins. A free phthalate plasticizer is also possible; ppm and co-diffusion do not prove backbone incorporation. Check both aromatic regions and polyol/ester signals."
      ),
      "terephthalate" => (
        es
          ? "Tereftalato · segmento aromático de poliéster"
          : "Terephthalate · polyester aromatic segment",
        es
          ? "Posible fragmento tereftalato, documentado en un poliéster de PET reciclado. Compruebe región oxigenada y conectividad; no identifica PET ni distingue oligómero de polímero."
          : "Possible terephthalate fragment, documented in a recycled-PET polyester. Check oxygenated regions and connectivity; this does not identify PET or distinguish oligomer from polymer."
      ),
      "alkyd-polyol" => (
        es
          ? "Poliol esterificado / oxigenado · resina alquídica"
          : "Esterified / oxygenated polyol · alkyd resin",
        es
          ? "Región amplia y poco selectiva: polioles de resina, poliéteres y compuestos pequeños pueden solaparse. Busque fragmentos ácidos/aromáticos y señales de cadena grasa; no asigna un poliol concreto."
          : "Broad, poorly selective region: resin polyols, polyethers and small molecules can overlap. Look for acid/aromatic fragments and fatty-chain signals; no specific polyol is assigned."
      ),
      "alkyd-unsaturation" or "alkyd-bisallylic" => (
        es
          ? "Cadena grasa insaturada · posible componente alquídico"
          : "Unsaturated fatty chain · possible alkyd component",
        es
          ? "Compatible con segmentos de aceite en resinas alquídicas, pero también con aceite o ácido graso libre. Compare señales olefínicas, bisalílicas y alifáticas; no distingue por sí sola resina de componente libre."
          : "Compatible with oil segments in alkyd resins, but also free oil or fatty acid. Compare olefinic, bisallylic and aliphatic signals; this alone cannot distinguish resin from a free component."
      ),
      "dpg" => (
        es
          ? "Dipropilenglicol · fragmento de poliol"
          : "Dipropylene glycol · polyol fragment",
        es
          ? "Compruebe CH₃, éter y éster del ejemplo de poliéster. No equivale a PPG identificado; DPG libre, segmentos esterificados y otros entornos oxigenados deben distinguirse con señales acompañantes y 2D."
          : "Check methyl, ether and ester signals of the polyester example. This is not an identification of PPG; free DPG, esterified segments and other oxygenated environments require companion signals and 2D evidence."
      ),
      "pg-backbone" or "pg-end" => (
        es
          ? "Propilenglicol · cadena / extremo de poliéster"
          : "Propylene glycol · polyester backbone / end group",
        es
          ? "Hipótesis de unidades PG en las condiciones de acetona-d₆ publicadas. No identifica PPG. Un extremo aparente no permite calcular Mn sin asignación, integrales cuantitativas y respuesta conocida."
          : "Hypothesis of PG units under the published acetone-d₆ conditions. It does not identify PPG. An apparent end group cannot yield Mn without assignment, quantitative integrals and known response."
      ),
      "adipate" => (
        es
          ? "Adipato · segmento alifático de poliéster"
          : "Adipate · aliphatic polyester segment",
        es
          ? "Compruebe los dos entornos metileno del adipato. La fuente usa poli(adipato de propileno) de 1,3-propanodiol: no transferir como evidencia de PPG de 1,2-propileno ni como identidad de una resina completa."
          : "Check both adipate methylene environments. The source uses poly(propylene adipate) from 1,3-propanediol: not evidence for 1,2-propylene PPG or the identity of a complete resin."
      ),
      "fumarate-patent" or "maleate-patent" => (
        es
          ? (group == "fumarate-patent"
            ? "Fumarato · insaturación de poliéster"
            : "Maleato · insaturación de poliéster")
          : (group == "fumarate-patent"
            ? "Fumarate · polyester unsaturation"
            : "Maleate · polyester unsaturation"),
        es
          ? "Región de un ejemplo de patente, no patrón universal. Compruebe geometría, señales de poliol/éster y posible monómero libre; una coincidencia olefínica no demuestra que pertenezca a la cadena."
          : "Region from a patent example, not a universal standard. Check geometry, polyol/ester signals and possible free monomer; an olefinic match does not establish backbone incorporation."
      ),
      "styrene-vinyl" or "styrene-aromatic" => (
        es
          ? "Estireno residual · posible diluyente reactivo"
          : "Residual styrene · possible reactive diluent",
        es
          ? "Contraste las tres señales vinílicas y la región aromática. La región aromática sola no distingue estireno, polímero estirénico u otros aromáticos. No etiquetar como poliestireno por usar la curva PS de ZenteTix."
          : "Compare all three vinyl signals and the aromatic region. Aromatic signals alone do not distinguish styrene, a styrenic polymer or other aromatics. The PS ZenteTix calibration does not identify polystyrene."
      ),
      _ => null,
    };
    if (text is null) return null;
    string category = group.StartsWith("styrene-", StringComparison.Ordinal)
      ? "reactive-diluent"
      : "resin-fragment";
    return new DosyPolymerContext(category, text.Value.title, text.Value.interpretation);
  }
  public static string Scope(string language) => language == "es"
    ? "Contexto: polímeros y resinas. Se priorizan fragmentos documentados de poliésteres y alquídicas; después diluyentes e impurezas. Es un orden de consulta, no una probabilidad. El catálogo no cubre todas las familias poliméricas. Una banda puede contener varias especies. PS/PPG y el modelo de concentración son escalas de masa aparente, no pruebas de composición."
    : "Context: polymers and resins. Documented polyester and alkyd fragments come first, then diluents and impurities. This is a review order, not a probability. The catalogue does not cover all polymer families. A band may contain several species. PS/PPG and the concentration model are apparent-mass scales, not evidence of composition.";
  /// <summary>
  /// Returns a single guidance document whose body is the scope text, a newline, and
  /// language-specific usage cautions, followed by a source reference string and a tag.
  /// </summary>
  public static AssistantDocument[] Documents(string language) => [
    new(
      "DOSY_POLYMER_context",
      language == "es"
        ? "Asignación orientativa en polímeros y resinas"
        : "Tentative assignments in polymers and resins",
      Scope(language)
        + "\n"
        + (
          language == "es"
            ? "La propuesta usa ppm, núcleo y disolvente de los máximos de la proyección activa. Un mismo máximo no cuenta como varias señales acompañantes de una candidata. Las ventanas por comprobar no prueban ausencia. Ftalato puede ser fragmento de resina o plastificante libre; DPG no identifica PPG; aromáticos de estireno no identifican PS. Contraste multiplicidades, integrales y COSY/HSQC/HMBC antes de asignar conectividad. La proximidad en D o Mw no prueba enlace químico. No se modifican selecciones, calibración, roles ni resultados."
            : "Proposals use ppm, nucleus and solvent of maxima from the active projection. One maximum cannot count as several companion signals for a candidate. Unchecked windows do not prove absence. Phthalate can be a resin fragment or free plasticizer; DPG does not identify PPG; styrene aromatics do not identify PS. Check multiplicities, integrals and COSY/HSQC/HMBC before assigning connectivity. Proximity in D or Mw does not prove a chemical bond. Selections, calibration, roles and results remain unchanged."
        ),
      "DOSY_POLIMEROS_0.45.2.md; structural_regions.json · RS01–RS06; Spyros 2003 · https://doi.org/10.1002/app.11950",
      "local_polymer_guidance"
    )
  ];
}
