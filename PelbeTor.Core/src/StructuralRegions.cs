/*
 * Loads two embedded JSON region catalogues when the type is first used. Each is checked against a
 * fixed schema and a policy that forbids automatic assignment or training, then both are merged
 * into one corpus. Scan validates an acquisition and its spectrum, picks peaks above a
 * noise-scaled prominence threshold, and matches them to corpus windows for the same nucleus,
 * giving each window a state and warnings. If loading failed, Corpus stays null and every scan
 * returns LoadError with no matches. CurationDraft wraps a scan for expert review.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace PelbeTor.Core;

public static class StructuralRegions
{
    public const string Version = "resinatonce.region-matcher.v2";
    /// <summary>
    /// Set at most once, in the static constructor; a handled load failure leaves it null and sets
    /// LoadError instead.
    /// </summary>
    public static RegionCorpus? Corpus { get; }
    public static string? LoadError { get; }
    static StructuralRegions()
    {
        // Resource names carry a "ResearchKnowledge." prefix; a missing resource throws
        // InvalidDataException, which the filter below catches.
        string Read(string name){using var s=typeof(StructuralRegions).Assembly.GetManifestResourceStream("ResearchKnowledge."+name)??throw new InvalidDataException("Missing region corpus: "+name);using var r=new StreamReader(s,Encoding.UTF8);return r.ReadToEnd();}
        // A failure in either file leaves Corpus null; exception types outside the filter escape
        // as a TypeInitializationException.
        try{var n=Parse(Read("structural_regions.json"));var i=Parse(Read("impurity_regions.json"));Corpus=Combine(n,i);}catch(Exception ex)when(ex is JsonException or InvalidDataException or IOException or ArgumentException or KeyNotFoundException or InvalidOperationException){LoadError=ex.Message;}
    }
    /// <summary>
    /// Every failed check throws InvalidDataException with its message; a missing or wrongly typed
    /// JSON property throws KeyNotFoundException or InvalidOperationException instead.
    /// </summary>
    public static RegionCorpus Parse(string json)
    {
        void Require(bool ok,string message){if(!ok)throw new InvalidDataException(message);}
        using var d=JsonDocument.Parse(json);var root=d.RootElement;
        Require(root.GetProperty("SchemaVersion").GetString()=="resinatonce.structural-regions.v1","Unknown region schema");
        var policy=root.GetProperty("Policy");
        // The corpus must declare candidate-only matching, with every authorization and review
        // flag false.
        Require(policy.GetProperty("CandidateMatchingOnly").GetBoolean()&&!policy.GetProperty("AutomaticAssignmentAllowed").GetBoolean()&&!policy.GetProperty("AutomaticCalibrationChangeAllowed").GetBoolean()&&!policy.GetProperty("TrainingApproved").GetBoolean()&&!policy.GetProperty("ExpertReviewed").GetBoolean(),"Region corpus cannot authorize automatic assignments or training");
        var sources=JsonSerializer.Deserialize<RegionSource[]>(root.GetProperty("Sources"))??[];
        var regions=JsonSerializer.Deserialize<StructuralRegion[]>(root.GetProperty("Regions"))??[];
        // Requires at least one entry, and uniqueness: a duplicate ID makes the distinct count
        // smaller than the array length.
        Require(sources.Length>0&&sources.Select(s=>s.Id).Distinct().Count()==sources.Length,"Invalid region source IDs");
        Require(regions.Length>0&&regions.Select(s=>s.Id).Distinct().Count()==regions.Length,"Invalid region IDs");
        // Laboratory sources must have no URL; the others need an absolute https URL with no user
        // info.
        foreach(var s in sources){Require(!s.TrainingApproved&&new[]{s.Id,s.Title,s.Locator,s.Access,s.Rights,s.Conditions}.All(t=>!string.IsNullOrWhiteSpace(t)),"Incomplete source");Require(s.Kind is "article" or "laboratory" or "patent",$"Unknown evidence type");Require(s.Kind=="laboratory"?s.Url==null:Uri.TryCreate(s.Url,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.UserInfo.Length==0,"Unsafe source URL");}
        foreach(var r in regions)
        {
            Require(!r.TrainingApproved&&r.Status is "literature_candidate" or "laboratory_hypothesis" or "laboratory_conflict","Unreviewed data cannot become confirmed identity");
            // SourceId must resolve, and the region's laboratory flag must agree with that
            // source's kind.
            Require(sources.Any(s=>s.Id==r.SourceId&&(s.Kind=="laboratory")==r.IsLaboratory),"Missing or mislabeled source");
            Require(new[]{r.MinPpm,r.MaxPpm,r.SearchPaddingPpm}.All(double.IsFinite)&&r.MinPpm<=r.MaxPpm&&r.SearchPaddingPpm>=0&&r.SearchPaddingPpm<=.2&&r.Nucleus is "1H" or "13C","Invalid region bounds or nucleus");
            Require(!r.SourceConflict||!r.RuntimeCandidate,"Source conflicts cannot become runtime candidates");
            Require(new[]{r.TitleEs,r.TitleEn,r.EvidenceEs,r.EvidenceEn,r.CheckEs,r.CheckEn,r.Solvent,r.Group}.All(t=>!string.IsNullOrWhiteSpace(t)),"Incomplete region");
        }
        // The hash covers the raw JSON text, so even whitespace edits change it.
        return new("resinatonce.structural-regions.v1",d.RootElement.GetProperty("ResearchDate").GetString()!,Array.AsReadOnly(sources),Array.AsReadOnly(regions),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))));
    }
    /// <summary>
    /// Uniqueness is checked again because each Parse only checked IDs within its own file; the
    /// combined hash joins the part hashes with ":", so part order changes it.
    /// </summary>
    public static RegionCorpus Combine(params RegionCorpus[] parts)
    {
        var sources=parts.SelectMany(p=>p.Sources).ToArray();var regions=parts.SelectMany(p=>p.Regions).ToArray();
        if(sources.Select(s=>s.Id).Distinct().Count()!=sources.Length||regions.Select(r=>r.Id).Distinct().Count()!=regions.Length)throw new InvalidDataException("Duplicate merged catalogue IDs");
        return new("resinatonce.structural-regions.v1",parts.Max(p=>p.ResearchDate),Array.AsReadOnly(sources),Array.AsReadOnly(regions),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(":",parts.Select(p=>p.Sha256))))));
    }
    /// <summary>
    /// "^13C" and "¹³C" both become "13C"; anything other than 1H or 13C yields "", which callers
    /// treat as unknown.
    /// </summary>
    public static string NucleusKey(string? text)=>(text??"").Replace("^","").Replace("¹³","13").Replace("¹","1").Replace(" ","").ToUpperInvariant() switch{"1H"=>"1H","13C"=>"13C",_=>""};
    /// <summary>
    /// Case and spaces are ignored and underscores become hyphens, so "Chloroform_d" maps to
    /// "CDCl3"; unlisted names yield "".
    /// </summary>
    public static string SolventKey(string? text)=>(text??"").Trim().ToLowerInvariant().Replace(" ","").Replace("_","-")switch{"cdcl3" or "chloroform-d"=>"CDCl3","acetone-d6" or "acetone" or "(cd3)2co"=>"acetone-d6","d2o"=>"D2O","thf-d8" or "tetrahydrofuran-d8"=>"THF-d8","cd2cl2" or "dichloromethane-d2"=>"CD2Cl2","toluene-d8"=>"toluene-d8","benzene-d6" or "c6d6"=>"C6D6","c6d5cl" or "chlorobenzene-d5"=>"C6D5Cl","dmso-d6" or "(cd3)2so"=>"DMSO-d6","cd3cn" or "acetonitrile-d3"=>"CD3CN","tfe-d3" or "2,2,2-trifluoroethanol-d3"=>"TFE-d3","cd3od" or "meod" or "methanol-d4"=>"CD3OD",_=>""};

    public static RegionScan Scan(SpectrumData spectrum,NumericExperimentInfo acquisition,string identity,bool includeLaboratory=false,double ppmOffset=0)
    {
        // Hashes the raw bytes of every value, x first and then y.
        static string Hash(params double[][] arrays){using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);foreach(var a in arrays)foreach(var v in a)h.AppendData(BitConverter.GetBytes(v));return Convert.ToHexString(h.GetHashAndReset());}
        // Builds every result, successful or not; a null error marks success.
        RegionScan Fail(IReadOnlyList<RegionMatch> m,string? e,string hash="")=>new(Version,Corpus?.Sha256??"",identity,spectrum.ExperimentNumber,hash,acquisition.ObservedNucleus,acquisition.Solvent,acquisition.TemperatureK,ppmOffset,includeLaboratory,m,e){Acquisition=acquisition,SpectrumSourcePath=spectrum.SourcePath};
        if(Corpus is null)return Fail([],LoadError);
        var nucleus=NucleusKey(acquisition.ObservedNucleus);
        if(acquisition.Number!=spectrum.ExperimentNumber||nucleus.Length==0)return Fail([],"Known matching 1H or 13C acquisition required");
        if(SolventKey(acquisition.Solvent).Length==0)return Fail([],"Known solvent required; no cross-solvent matching");
        if(!double.IsFinite(ppmOffset)||Math.Abs(ppmOffset)>1)return Fail([],"Explicit ppm offset must be finite and within +/-1 ppm");
        var x=spectrum.Ppm;var y=spectrum.Intensity;if(x.Length<8||x.Length!=y.Length||x.Any(v=>!double.IsFinite(v))||y.Any(v=>!double.IsFinite(v)))return Fail([],"Invalid spectrum arrays");
        // Sorts the array in place and takes the upper middle element for even lengths.
        double Median(double[] values){Array.Sort(values);return values[values.Length/2];}
        // The first two points fix the direction; equal neighbours also fail.
        var descending=x[1]<x[0];if(Enumerable.Range(1,x.Length-1).Any(i=>descending?x[i]>=x[i-1]:x[i]<=x[i-1]))return Fail([],"ppm axis must be strictly monotonic");
        var hash=Hash(x,y);
        // Noise is the median absolute step between neighbouring intensities, scaled by a fixed
        // divisor.
        var diff=Enumerable.Range(1,y.Length-1).Select(i=>Math.Abs(y[i]-y[i-1])).ToArray();var noise=Median(diff)/.9538725524;
        // For example, noise 0.5 and max 1000 give max(3, 0.1, 1e-12) = 3.
        var max=y.Max();var threshold=Math.Max(6*noise,Math.Max(1e-12,max*.0001));
        var peaks=new List<(int Index,double Prominence)>();
        // Half-width in ppm of the neighbourhood searched for minima around each peak.
        var burst=nucleus=="13C"?.6:.06;
        for(int i=1;i<y.Length-1;i++)
        {
            // Strictly above the left point but only at least the right one, so a flat top counts
            // once, at its first point.
            if(y[i]<=y[i-1]||y[i]<y[i+1]||y[i]<threshold)continue;
            // Drops single-point spikes whose two neighbours both fall under 10% of the point.
            if(y[i-1]<y[i]*.1&&y[i+1]<y[i]*.1)continue;
            double left=y[i],right=y[i];for(int j=i-1;j>=0&&Math.Abs(x[j]-x[i])<=burst;j--)left=Math.Min(left,y[j]);for(int j=i+1;j<y.Length&&Math.Abs(x[j]-x[i])<=burst;j++)right=Math.Min(right,y[j]);
            // For example, height 100 with minima 10 left and 30 right gives prominence 70.
            var prominence=y[i]-Math.Max(left,right);
            if(prominence>=threshold)peaks.Add((i,prominence));
        }
        var matches=new List<RegionMatch>();
        foreach(var r in Corpus.Regions.Where(r=>r.Nucleus==nucleus&&(includeLaboratory||!r.IsLaboratory)))
        {
            // Non-runtime regions stay documentary; a solvent mismatch, including an unrecognised
            // region solvent, skips the search.
            var state=!r.RuntimeCandidate?"documentary_only":SolventKey(r.Solvent)!=SolventKey(acquisition.Solvent)?"different_solvent":"not_detected";
            var found=new List<RegionPeak>();
            if(state=="not_detected")
            {
                // The window is widened by the padding on both sides and compared after removing
                // the offset; the most prominent peaks come first, ties going to lower ppm.
                foreach(var c in peaks.Where(c=>x[c.Index]-ppmOffset>=r.MinPpm-r.SearchPaddingPpm&&x[c.Index]-ppmOffset<=r.MaxPpm+r.SearchPaddingPpm).OrderByDescending(c=>c.Prominence).ThenBy(c=>x[c.Index]))
                {
                    // Peaks within 0.012 ppm of one already kept are skipped, and at most three
                    // are kept.
                    if(found.Any(p=>Math.Abs(p.ObservedPpm-x[c.Index])<.012))continue;
                    found.Add(new(x[c.Index],x[c.Index]-ppmOffset,y[c.Index],c.Prominence,c.Prominence/Math.Max(noise,1e-12)));
                    if(found.Count==3)break;
                }
                if(found.Count>0)
                {
                    // The cutoff is 0.3% of the maximum intensity: with max 1000 and kept
                    // prominences 5 and 2, the window becomes a candidate and keeps only 5.
                    state=found.Max(p=>p.Prominence)>=max*.003?"candidate":"weak_feature";
                    if(state=="candidate")found.RemoveAll(p=>p.Prominence<max*.003);
                }
            }
            var warnings=new List<string>();
            if(r.Exchangeable)warnings.Add("exchangeable_shift_conditions");
            if(r.SourceConflict)warnings.Add("source_conflict_documentary_only");
            if(r.IsLaboratory)warnings.Add(r.Status);
            // These two ranges are checked on the offset-corrected shift.
            if(nucleus=="1H"&&state=="candidate"&&SolventKey(acquisition.Solvent)=="CDCl3"&&found.Any(p=>p.ComparedPpm is>=7.2 and<=7.34))warnings.Add("residual_chloroform_overlap");
            if(nucleus=="1H"&&state=="candidate"&&SolventKey(acquisition.Solvent)=="CDCl3"&&found.Any(p=>p.ComparedPpm is>=1.45 and<=1.75))warnings.Add("possible_water_overlap");
            // Window counts are zero here and filled in once every match exists.
            matches.Add(new(r,state,found.AsReadOnly(),0,0,warnings.AsReadOnly()));
        }
        var groups=matches.GroupBy(m=>(m.Region.Group,m.Region.Solvent,m.Region.Nucleus)).ToDictionary(g=>g.Key,g=>g.ToArray());
        var detected=matches.Where(m=>m.Peaks.Count>0).ToArray();
        // CompanionWindows counts candidates sharing the group, solvent and nucleus, itself
        // included; TotalWindows leaves out documentary and different-solvent windows.
        // nonexclusive_region marks a peak lying within 0.012 ppm of a peak matched by another
        // group, weak features included.
        return Fail(matches.Select(m=>m with{CompanionWindows=groups[(m.Region.Group,m.Region.Solvent,m.Region.Nucleus)].Count(n=>n.State=="candidate"),TotalWindows=groups[(m.Region.Group,m.Region.Solvent,m.Region.Nucleus)].Count(n=>n.State is "candidate" or "not_detected" or "weak_feature"),Warnings=m.Warnings.Concat(detected.Any(n=>n.Region.Group!=m.Region.Group&&n.Peaks.Any(a=>m.Peaks.Any(b=>Math.Abs(a.ObservedPpm-b.ObservedPpm)<.012)))?["nonexclusive_region"]:[]).ToArray()}).ToArray(),null,hash)with{CandidateProminenceThreshold=max*.003,ObservedPeaks=peaks.Select(c=>new RegionPeak(x[c.Index],x[c.Index]-ppmOffset,y[c.Index],c.Prominence,c.Prominence/Math.Max(noise,1e-12))).ToArray()};
    }
    /// <summary>
    /// Training stays disabled and the reviewer empty; Sources is null when the corpus failed to
    /// load.
    /// </summary>
    public static object CurationDraft(RegionScan scan)=>new{SchemaVersion="resinatonce.region-curation.v1",AppVersion="0.51.71",TrainingApproved=false,ExpertReviewer=(string?)null,ReviewConditions=new[]{"Expert identity review","Rights and training authorization","Independent validation","Group splits by source document AND sample/preparation; never split ramp replicas"},Scan=scan,Sources=Corpus?.Sources,CreatedUtc=DateTimeOffset.UtcNow};
}
