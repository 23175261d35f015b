/*
 * Builds a bilingual catalogue of diffusion inversion choices and computes a diffusion encoding
 * factor from gradient timing. Grid choices are derived from InversionSettings.GridMethods, with
 * Spanish text from local switches and English text from InversionSettings.Catalogue. Legacy
 * map-only choices are appended to form MapChoices, which Get searches by id. SelectionId maps
 * DosyOptions back to a catalogue id, while WithGridGeometry and NumericalSettings move settings
 * between option objects. DiffusionTimingModel validates a sequence family and its timings, then
 * combines shape constants into a positive factor.
 */
using System.Reflection;

namespace PelbeTor.Core;

public sealed record DiffusionAlgorithmDescriptor(
    string Id,
    string NameEs,
    string NameEn,
    string DescriptionEs,
    string DescriptionEn,
    string MapAlgorithm,
    bool IsApiGrid,
    string? GridMethod,
    int MaximumBins,
    bool SupportsLocal = true,
    bool SupportsMap = true)
{
    /// <summary>
    /// Only the exact string "es" selects Spanish; "es-ES", "ES" or null all fall through to
    /// English.
    /// </summary>
    public string Name(string language) => language == "es" ? NameEs : NameEn;
    public string Description(string language) => language == "es" ? DescriptionEs : DescriptionEn;
}

public static class DiffusionAlgorithmCatalogue
{
    public const string Version = "shared-diffusion-algorithm-catalogue-v1";

    /// <summary>
    /// Any id without a label throws, and GridChoices calls this for every grid method. A method
    /// added to InversionSettings.GridMethods without an entry here therefore makes the type's
    /// static initialization fail.
    /// </summary>
    static string SpanishName(string id) => id switch
    {
        "nnls" => "Mínimos cuadrados no negativos · NNLS",
        "tikhonov" => "Tikhonov positivo",
        "flint" => "FLINT · objetivo cuadrático",
        "gnat_ilt_nnls" => "GNAT · rama ILT positiva",
        "itamed" => "ITAMeD · FISTA positivo",
        "elastic_net" => "Red elástica positiva",
        "group_sparse" => "Dispersión por grupos L2,1",
        "train" => "TRAIn · coherente",
        "maxent" => "Máxima entropía positiva",
        "palma" => "PALMA · entropía/L1 PPXA+",
        "curvature_reweighted" => "Tikhonov reponderado por curvatura",
        "lowrank_sparse" => "Bajo rango nuclear + L1 no negativo",
        "reweighted_lowrank_sparse" => "Bajo rango nuclear reponderado",
        "brd" => "BRD · L2 dual positivo",
        "pdhg_l1" => "Chambolle–Pock · L1 positivo",
        "kaczmarz" => "Kaczmarz regularizado por bloques",
        "l1_ls_nonnegative" => "L1 no negativo · punto interior",
        "flint_fista" => "FLINT · núcleo cuadrático FISTA",
        "omp" => "OMP · diccionario explícito",
        _ => throw new ArgumentException("Missing Spanish method label: " + id)
    };

    /// <summary>
    /// Throws like SpanishName for an unlisted id; GridChoices calls it for every grid method
    /// except "train", which has its own fixed Spanish text.
    /// </summary>
    static string SpanishLimit(string id) => id switch
    {
        "nnls" => "Diccionario explícito y no negatividad; no estima ruido.",
        "tikhonov" => "λ y orden 0/1/2 declarados; no es CONTIN automático.",
        "flint" => "Mismo objetivo L2 positivo, resuelto con NNLS; no las iteraciones originales FLINT.",
        "gnat_ilt_nnls" => "λ al cuadrado; no incluye selección automática GNAT ni su interfaz.",
        "itamed" => "Núcleo de difusión puro, λ L1, paso escalado y Nesterov; sin interfaz original.",
        "elastic_net" => "L1 más penalización cuadrática por diferencias finitas.",
        "group_sparse" => "Sparsidad L2,1 compartida por filas; no identifica especies.",
        "maxent" => "Referencia fija y Newton dual amortiguado; comprueba coherencia primal/dual y gradiente proyectado. No son las iteraciones upstream de búsqueda proyectada.",
        "palma" => "Peso de entropía positivo y bola por curva; el radio es una entrada explícita, no ruido medido automáticamente.",
        "curvature_reweighted" => "Reponderación local; no se presenta como UPEN2D/MUPEN2D original.",
        "lowrank_sparse" => "ADMM nuclear/L1; no se renombra como ADSpLRU/LRSpILT.",
        "reweighted_lowrank_sparse" => "Heurística de pesos cambiantes, sin certificado de objetivo convexo fijo.",
        "brd" => "α positivo y regularizador identidad; no incluye selección automática ni compresión OSILAP.",
        "pdhg_l1" => "Proximal L1 positivo y dual cuadrático; no son las actualizaciones históricas PDHGM2.",
        "kaczmarz" => "Objetivo regularizado por bloques; el generador portable difiere del original.",
        "l1_ls_nonnegative" => "Barrera primal-dual con Newton denso; no PCG original.",
        "flint_fista" => "FISTA del objetivo FLINT; paso espectral y parada propios del puerto.",
        "omp" => "Diccionario explícito y soporte limitado; no la transformación Fourier original ni estimación automática de ruido.",
        "train" => "Residuo NNLS compartido y α = termFac; no variante de radio de ruido fijo.",
        _ => throw new ArgumentException("Missing Spanish method description: " + id)
    };

    /// <summary>
    /// Each grid method becomes an id prefixed "grid:". For example, "nnls" gives "grid:nnls" with
    /// map algorithm "grid-api", IsApiGrid true and 512 bins. "train" instead gets "train-per-bin",
    /// IsApiGrid false and 8192 bins.
    /// </summary>
    public static IReadOnlyList<DiffusionAlgorithmDescriptor> GridChoices { get; } = InversionSettings.GridMethods
        .Select(method =>
        {
            // Single throws if the catalogue holds no entry, or more than one entry, for this
            // method id.
            var info = InversionSettings.Catalogue.Single(c => c.Id == method);
            var englishName = method == "train" ? "TRAIn · coherent" : info.Name;
            var spanishDescription = method == "train"
                ? "TRAIn nativo compartido de señal firmada; mismo estimador local y por columna. α = termFac, no λ L2."
                : "Método C# local compartido con distribuciones 1D. " + SpanishLimit(method);
            // "train" and "maxent" get fixed English descriptions; every other method appends the
            // catalogue's Limitations text.
            var englishDescription = method == "train"
                ? "Shared signed native TRAIn; same local and per-column estimator. α = termFac, not an L2 λ."
                : method == "maxent"
                    ? "Shared positive relative maximum entropy with a fixed reference; damped dual Newton, primal/dual consistency and projected-gradient checks. This is not the upstream projected-line-search iteration."
                    : "Local C# method shared with 1D distributions. " + info.Limitations;
            return new DiffusionAlgorithmDescriptor(
                "grid:" + method, SpanishName(method), englishName,
                spanishDescription, englishDescription, method == "train" ? "train-per-bin" : "grid-api",
                method != "train", method, method == "train" ? 8192 : 512);
        })
        .ToArray();

    /// <summary>
    /// English and Spanish names are the same. Ids starting "train-mf-signed-" map to
    /// "train-mf-historical", and other ids map to themselves. Only "train-mf-signed-v2.2" allows
    /// 2048 bins; the rest allow 512. All legacy choices are map-only, with SupportsLocal false.
    /// </summary>
    static DiffusionAlgorithmDescriptor Legacy(string id,string name,string es,string en)=>new(id,name,name,es,en,id.StartsWith("train-mf-signed-",StringComparison.Ordinal)?"train-mf-historical":id,false,null,id==("train-mf-signed-v2.2")?2048:512,false,true);
    static readonly DiffusionAlgorithmDescriptor[] LegacyMapChoices=new[]{
        Legacy("mf-nnls256","TRAIn-MF · MF-NNLS256","Penalización MF compartida; no TRAIn independiente.","Shared MF penalty; not independent TRAIn."),
        Legacy("train-mf-signed-v2","TRAIn-MF · signed-v2","Protocolo MF firmado conservado.","Retained signed MF protocol."),
        Legacy("train-mf-signed-v2.2","TRAIn-MF · signed-v2.2","Selección de rango compartido y ruido revisado; protocolo distinto.","Shared-rank selection and reviewed noise; a distinct protocol."),
        Legacy("rai-s","RAI-S","Soporte discreto regional; no distribución continua.","Regional discrete support; not a continuous distribution."),
        Legacy("dome-s","DOME-S","Soporte discreto regional; no distribución continua.","Regional discrete support; not a continuous distribution."),
        Legacy("silt-dosy","SILT · Improved","Variante SILT anterior conservada.","Retained previous SILT variant."),
        Legacy("silt-original","SILT · original ADSpLRU","Actualizaciones históricas ADSpLRU; no se renombra otro objetivo.","Historical ADSpLRU updates; not a relabelled objective.")};

    /// <summary>
    /// Grid choices come first, then legacy choices, in declaration order.
    /// </summary>
    public static IReadOnlyList<DiffusionAlgorithmDescriptor> MapChoices { get; } =
        GridChoices.Concat(LegacyMapChoices).ToArray();

    /// <summary>
    /// An unknown id throws ArgumentException. Duplicate ids would make SingleOrDefault throw
    /// InvalidOperationException instead.
    /// </summary>
    public static DiffusionAlgorithmDescriptor Get(string id) =>
        MapChoices.SingleOrDefault(c => c.Id == id) ?? throw new ArgumentException("Unknown explicit diffusion algorithm: " + id);

    public static DosyOptions Apply(DosyOptions original, string id) =>
        RampMapAlgorithmSelection.Apply(original, id);

    /// <summary>
    /// The checks run in priority order: API grid, independent TRAIn, signed v2.2 MF, signed-v2
    /// historical MF, and then the raw Algorithm. For example, a non-grid option with Algorithm
    /// "train-mf-historical" and MfProtocol "signed-v2" yields "train-mf-signed-v2".
    /// </summary>
    public static string SelectionId(DosyOptions options) => options.IsApiGrid
        ? "grid:" + options.ApiGridSettings.InversionMethod
        : options.IsIndependentTrain
            ? "grid:train"
            : options.IsSignedV22Mf
                ? "train-mf-signed-v2.2"
                : options.Algorithm == "train-mf-historical" && options.MfProtocol == "signed-v2"
                    ? "train-mf-signed-v2"
                    : options.Algorithm;

    public static DosyOptions WithGridGeometry(DosyOptions original)
    {
        // The changes below are applied to the object returned by AnalysisRunner.Clone, not to
        // original.
        var options = AnalysisRunner.Clone(original);
        // Only API-grid options with settings present are changed. Here the grid takes its axis
        // mode, size, diffusion range, spacing and iteration cap from the top-level options. Every
        // other case returns the clone as it is.
        if (options.IsApiGrid && options.ApiGridSettings is not null)
        {
            options.ApiGridSettings.InversionAxisMode = "diffusion";
            options.ApiGridSettings.GridSize = options.Bins;
            options.ApiGridSettings.MinimumDiffusion = options.MinimumD;
            options.ApiGridSettings.MaximumDiffusion = options.MaximumD;
            options.ApiGridSettings.GridSpacing = options.TrainGridSpacing;
            options.ApiGridSettings.MaxIterations = options.MaxIterations;
        }
        return options;
    }

    /// <summary>
    /// Every property not in the list keeps the default from a new AnalysisSettings.
    /// </summary>
    public static AnalysisSettings NumericalSettings(AnalysisSettings source)
    {
        var result = new AnalysisSettings();
        var names = new[]
        {
            "InversionEngine", "InversionMethod", "InversionAxisMode", "GridSpacing",
            "MinimumKernelCoefficient", "MaximumKernelCoefficient", "MinimumDiffusion", "MaximumDiffusion",
            "AlphaMode", "RegularizationAlpha", "LegacyTrainL2RequiresReview",
            "AlphaSearchMinimum", "AlphaSearchMaximum", "AlphaSearchCount",
            "TrainTerminationFactor", "RegularizationOrder", "InversionTolerance", "NoiseRadius",
            "SparsePenalty", "LowRankPenalty", "EntropyWeight", "OuterIterations", "ApiSparsity",
            "GridSize", "MaxIterations"
        };
        foreach (var name in names)
        {
            // The null-forgiving operator hides a missing property. A name that does not match a
            // public property leaves property null, and the next line throws.
            var property = typeof(AnalysisSettings).GetProperty(name)!;
            property.SetValue(result, property.GetValue(source));
        }
        return result;
    }

    /// <summary>
    /// Geometry comes from the options, while the regularization is fixed to manual alpha 0.001
    /// with order 2; other fields keep their defaults.
    /// </summary>
    internal static AnalysisSettings StandardGridSettings(DosyOptions options,string method) => new()
    {
        InversionEngine="api", InversionMethod=method, InversionAxisMode="diffusion",
        GridSize=options.Bins, MinimumDiffusion=options.MinimumD, MaximumDiffusion=options.MaximumD,
        GridSpacing=options.TrainGridSpacing, MaxIterations=options.MaxIterations,
        AlphaMode="manual", RegularizationAlpha=0.001, RegularizationOrder=2
    };
}

public static class DiffusionTimingModel
{
    /// <summary>
    /// Evaluate rejects any family not in this list, and the default branch of its switch relies on
    /// that check.
    /// </summary>
    public static readonly string[] Families =
        ["monopolar", "bipolar", "oneShot", "doubleMonopolar", "doubleBipolar"];
    public static readonly string[] Shapes =
        ["rectangle", "sine", "sineSquared", "trapezoid10", "smsq10"];

    /// <summary>Returns only the genuinely tabulated shape constants.</summary>
    public static (double Area, double Averaging) Shape(string shape) => shape switch
    {
        "rectangle" => (1d, 1d / 3d),
        "sine" => (0.4052847345693511, 0.375),
        "sineSquared" => (0.25, 0.3966590731097944),
        "trapezoid10" => (0.81, 0.3490946502057613),
        "smsq10" => (0.81, 0.3494828688285971),
        _ => throw new InvalidOperationException("Unknown symmetric gradient shape.")
    };

    /// <summary>
    /// The error messages show that big is Delta and small is delta, while tau and tau2 are
    /// inter-lobe delays. The factor is area × delta² × effective time. For example, monopolar
    /// rectangle with big 0.1 and small 0.002 gives monoArea 1/3, an effective time of 0.0993333
    /// and a factor of about 3.9733e-7.
    /// </summary>
    public static double Evaluate(string family,string shape,double big,double small,double tau,double tau2=1,double alpha=0,int m=1)
    {
        // Delta and delta must be finite and strictly positive, delays may be zero, alpha must lie
        // strictly inside (-1, 1), and m must be exactly -1 or 1. An unknown shape throws later
        // from Shape.
        if(!Families.Contains(family)
            || new[]{big,small}.Any(x=>!double.IsFinite(x)||x<=0)
            || new[]{tau,tau2}.Any(x=>!double.IsFinite(x)||x<0)
            || !double.IsFinite(alpha)||Math.Abs(alpha)>=1
            || m is not (-1 or 1))
            throw new InvalidOperationException("Invalid sequence family or timing/asymmetry parameters.");
        var (airT, tCorr) = Shape(shape);
        var mono=family is "monopolar" or "doubleMonopolar";
        var dblLike=family is "doubleMonopolar" or "doubleBipolar";
        // The block length is delta plus an inter-lobe delay: none for monopolar families, the
        // larger of tau and tau2 for doubleBipolar, and tau for bipolar and oneShot.
        var delay=small+(mono?0:family=="doubleBipolar"?Math.Max(tau,tau2):tau);
        // In double families each half of Delta must hold a block. For example, doubleBipolar with
        // big 0.05, small 0.002, tau 0.001 and tau2 0.0015 gives a delay of 0.0035, which is
        // within 0.025 and passes.
        if(big/(dblLike?2:1)<delay)throw new InvalidOperationException("Gradient blocks overlap: review Delta, delta and the complete inter-lobe delays.");
        // For the rectangle, tCorr is 1/3, so both monoArea and bipArea equal 1/3.
        var monoArea=1-2*tCorr;var bipArea=(1-tCorr)/2;
        double effective;
        switch(family){
            case "monopolar":
                effective=big-monoArea*small; break;
            case "bipolar":
                effective=big-bipArea*small-tau/2; break;
            // Since m² is always 1, m only affects the 2·alpha·(1−m) term, which vanishes when m
            // is 1. With alpha 0 and a rectangle, this reduces to big − small/3 − tau/2, the same
            // result as the bipolar case.
            case "oneShot":
                effective=big+(tCorr-.5)*(alpha*alpha*(1+m*m)+2)*small/4
                    +(small+2*tau)*(alpha*alpha*(1+m*m)+2*alpha*(1-m)-2)/8;
                break;
            case "doubleMonopolar":
                effective=big-2*monoArea*small; break;
            // Only doubleBipolar reaches this branch, because family was checked earlier; both
            // delays are subtracted at half weight.
            default:
                effective=big-2*bipArea*small-(tau+tau2)/2; break;
        }
        var factor=airT*small*small*effective;
        // This catches timings where the subtracted terms reach or exceed Delta, which would give
        // a zero or negative effective time.
        if(!double.IsFinite(factor)||factor<=0)throw new InvalidOperationException("Nonpositive diffusion encoding factor.");
        return factor;
    }
}
