using System.Globalization;

namespace PelbeTor.Prime
{
    /// <summary>
    /// A catalogue internal standard whose documented shift matches a maximum of a Prime study:
    /// a spectral candidate with its local mono-exponential decay, never a chemical identification.
    /// <see cref="ExpectedD"/> is filled by the caller for the medium under review.
    /// </summary>
    public sealed record ReferenceCandidate
    {
        public string CatalogueId { get; init; } = "";
        public string Name { get; init; } = "";
        public double Ppm { get; init; }
        public double HalfWidth { get; init; }
        public double SignalToNoise { get; init; }
        public bool SolventMatches { get; init; }
        /// <summary>Catalogue Rh, Å; null when none is established.</summary>
        public double? Radius { get; init; }
        /// <summary>Local D of the window before any correction, 10⁻⁹ m²/s; null without b values or decay.</summary>
        public double? MeasuredD { get; init; }
        public double? R2 { get; init; }
        public double? ExpectedD { get; init; }
        /// <summary>The decay fit is usable as a reference fit (positive D, R² ≥ 0.98).</summary>
        public bool FitAccepted { get; init; }
        /// <summary>"ok", "warn" or "bad".</summary>
        public string Tone { get; init; } = "warn";
        public string State { get; init; } = "";
        public string Candidate => $"{Name} · δ {Ppm.ToString("0.0000", CultureInfo.InvariantCulture)} ppm";
    }
}

namespace PelbeTor.Core
{
    /// <summary>
    /// Looks for catalogue internal standards in a Prime study (least attenuated spectrum, same
    /// peak picking as Core's reference recognition) and turns a user-confirmed candidate into a
    /// reference region. Nothing is activated by a scan.
    /// </summary>
    public static class ReferenceDiscovery
    {
        public static PelbeTor.Prime.ReferenceCandidate[] Scan(PrimeStudy study, CalibrationSettings calibration, CancellationToken ct)
        {
            if (study.Spectra.Length == 0 || study.Ppm.Length != study.Spectra[0].Length) return [];
            bool proton = study.Rows.Length == 0 || study.Rows.All(r => r.Nucleus.Replace("^", "").Trim().Equals("1H", StringComparison.OrdinalIgnoreCase));
            if (!proton) return [];
            int row = study.BSi.Length == study.Spectra.Length && study.BSi.Length > 0 ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
            var spectrum = new SpectrumData { Ppm = study.Ppm.ToArray(), Intensity = study.Spectra[row].ToArray() };
            var solvents = study.Rows.Select(r => InternalReferenceCatalogue.NormalizeSolvent(r.Solvent)).Distinct().ToArray();
            var solvent = solvents.Length == 1 ? solvents[0] : "";
            var peaks = InternalReferenceRecognition.FindPeaks(spectrum);
            double eta = calibration.ViscosityAtAcquisitionPas;
            var found = new List<PelbeTor.Prime.ReferenceCandidate>();
            foreach (var entry in InternalReferenceCatalogue.All)
                foreach (var peak in peaks.Where(p => entry.ShiftsPpm.Any(s => Math.Abs(spectrum.Ppm[p.Index] - s) <= entry.SearchRadiusPpm)))
                {
                    ct.ThrowIfCancellationRequested();
                    double ppm = spectrum.Ppm[peak.Index], halfWidth = Math.Max(0.005, peak.Width / 2);
                    double? measured = null, r2 = null;
                    if (study.BSi.Length == study.Spectra.Length && study.BSi.Distinct().Count() >= 3)
                    {
                        var fit = Signals.Fit(study, ppm, halfWidth, new CalibrationSettings());
                        if (fit.MeasuredD > 0 && double.IsFinite(fit.MeasuredD)) { measured = fit.MeasuredD; r2 = fit.R2; }
                    }
                    bool accepted = measured is > 0 && r2 >= .98;
                    bool matches = entry.Solvents.Contains(solvent);
                    var (tone, state) = !matches ? ("bad", "Disolvente distinto del catálogo o no declarado")
                        : !accepted ? ("warn", measured is null ? "Pico localizado · sin atenuación medible" : "Evidencia débil · R² < 0,98")
                        : ("ok", "Confirmar identidad");
                    found.Add(new PelbeTor.Prime.ReferenceCandidate
                    {
                        CatalogueId = entry.Id, Name = entry.DisplayName, Ppm = ppm, HalfWidth = halfWidth, SignalToNoise = peak.Snr,
                        SolventMatches = matches, Radius = entry.RadiusAngstrom, MeasuredD = measured, R2 = r2, FitAccepted = accepted,
                        ExpectedD = entry.RadiusAngstrom is { } rh && eta > 0 ? Calibration.ExpectedDiffusion(rh, study.TemperatureK, eta) : null,
                        Tone = tone, State = state
                    });
                }
            // Solvent match, then an accepted fit, then SNR; the catalogue id keeps the order stable.
            return found.OrderByDescending(c => c.SolventMatches).ThenByDescending(c => c.FitAccepted).ThenByDescending(c => c.SignalToNoise)
                .ThenBy(c => c.CatalogueId, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The reference region of a candidate whose identity and conditions the user
        /// confirmed, with the chosen raw-window extraction (if any).</summary>
        public static ReferenceRegion Confirm(PrimeStudy study, PelbeTor.Prime.ReferenceCandidate candidate, CalibrationSettings calibration, bool confirmed, ReferenceExtractionSpec? extraction)
        {
            if (!confirmed) throw new InvalidOperationException("Confirme identidad y condiciones antes de usar la candidata como patrón.");
            if (candidate.Radius is not > 0) throw new InvalidOperationException($"{candidate.Name} no tiene un Rh establecido en el catálogo.");
            var region = ReferenceEditing.FromCatalogue(study, candidate.CatalogueId, candidate.Ppm, candidate.HalfWidth);
            region.Extraction = extraction is null ? null : PrimeJson.Clone(extraction);
            region.Reviewed = true;
            if (calibration.ViscosityAtAcquisitionPas > 0)
                region.ExpectedDAtAcquisition = Calibration.ExpectedDiffusion(candidate.Radius.Value, study.TemperatureK, calibration.ViscosityAtAcquisitionPas);
            region.Evidence += "\nIdentidad y condiciones confirmadas por el usuario el " + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
            return region;
        }
    }
}
