/*
 * Turns projection evidence into plot decorations. ForMap builds a presentation from a projection
 * model, and the other members look up its bands by id to produce marked labels, line dash styles,
 * a bilingual legend and circles at the original projection maxima. Band status drives each of
 * these through parallel switches. A status a switch does not list falls to that switch's default:
 * no suffix, a solid line, or "unverified" in the legend.
 */
using System.Globalization;
using System.Windows.Media;
using PelbeTor.Core;
namespace PelbeTor.DesktopUi;
public static class BandEvidenceVisual
{
    /// <summary>
    /// Dictionary-marginal models get no presentation. Otherwise the map's continuous projection
    /// over the same axis is passed as the comparison source.
    /// </summary>
    public static ProjectionPresentation? ForMap(DosyProjectionModel? model, DosyMapResult? map, double[]? axis)
    {
        return model is null || model.IsDictionaryMarginal ? null : ProjectionPresentation.From(model,axis,new DosyProjectionSource(map,axis,model.AxisMode,null,"original").Continuous);
    }
    static string Suffix(ProjectionBandStatus? status)=>status switch
    {
        ProjectionBandStatus.AxisTruncated=>"|",
        ProjectionBandStatus.NoOriginalMaximum=>"*",
        ProjectionBandStatus.RepresentationSensitive=>"~",
        ProjectionBandStatus.RegistryConflict=>"?",_=>""
    };
    /// <summary>
    /// The extra "|" marks a censored band only when its status has not already added one. A
    /// censored representation-sensitive band reads "~|", and an axis-truncated one reads just "|".
    /// </summary>
    static string Mark(BandPresentation? b)=>$"{Suffix(b?.Status)}{(b is{IsAxisCensored:true,Status:not ProjectionBandStatus.AxisTruncated}?"|":"")}";
    /// <summary>
    /// Only the first band with a matching id counts. An unknown id or null evidence leaves the id
    /// unmarked.
    /// </summary>
    public static string MarkedId(ProjectionPresentation? evidence,string id)=>id+Mark(evidence?.Bands.FirstOrDefault(b=>b.Id==id));
    /// <summary>
    /// A missing band draws solid, as an unlisted status does.
    /// </summary>
    public static DashStyle Dash(ProjectionPresentation? evidence,string id)=>evidence?.Bands.FirstOrDefault(b=>b.Id==id)?.Status switch
    {
        ProjectionBandStatus.NoOriginalMaximum or ProjectionBandStatus.RegistryConflict=>DashStyles.Dot,
        ProjectionBandStatus.RepresentationSensitive=>DashStyles.DashDot,
        ProjectionBandStatus.AxisTruncated=>DashStyles.Dash,_=>DashStyles.Solid
    };
    /// <summary>
    /// Builds the legend in Spanish when language is "es" and in English otherwise. Checks run in
    /// order: unresolved projection, no bands to show, more than eight bands summarised as a count
    /// per status, then one entry per band.
    /// </summary>
    public static string Key(ProjectionPresentation e,string language,bool showBands,bool mass)
    {
        bool es=language=="es";string maxima=es?"○ máximos de la proyección original":"○ original projection maxima";
        if(showBands&&e.Unresolved)return (es?"Proyección no resuelta: sin bandas asignadas. ":"Unresolved projection: no assigned bands. ")+(e.OriginalMaxima.Length==0?(es?"Sin máximos interiores admisibles en la proyección original.":"No admissible interior maxima in the original projection."):maxima);
        if(!showBands||e.Bands.Length==0)return e.OriginalMaxima.Length==0?"":maxima;
        if(e.Bands.Length>8)
        {
            var groups=e.Bands.GroupBy(b=>b.Status).Select(g=>$"{g.Count()} {g.First().Label(language)}");
            return maxima+"   ·   "+string.Join(" · ",groups);
        }
        var invars=CultureInfo.GetCultureInfo(es?"es-ES":"en-GB");var parts=new List<string>{maxima};int nonfit=0;
        foreach(var b in e.Bands)
        {
            // Discrete supports are only counted here and are reported once at the end.
            if(b.Status==ProjectionBandStatus.DiscreteSupport){nonfit++;continue;}
            string status=b.Status switch{ProjectionBandStatus.AxisTruncated=>es?"cortada por el eje":"axis-truncated",ProjectionBandStatus.NoOriginalMaximum=>es?"sólo ajuste":"fit only",ProjectionBandStatus.RepresentationSensitive=>es?"sensible a la representación":"representation-sensitive",ProjectionBandStatus.Matched=>es?"con máximo original":"with original maximum",_=>es?"sin verificar":"unverified"};
            // A censored band whose status is not axis truncation is flagged twice, by the "|"
            // mark and by the wording.
            var part=$"{b.Id}{Mark(b)} {status}";if(b.IsAxisCensored&&b.Status!=ProjectionBandStatus.AxisTruncated)part+=es?", cortada":", truncated";
            if(b.Status is ProjectionBandStatus.NoOriginalMaximum or ProjectionBandStatus.RepresentationSensitive){
            // The control ratio needs a positive total and a known match count. The
            // nearest-maximum bracket appears only for a positive value. Numbers use three
            // significant digits in the language's culture, so 0.01234 prints as 0,0123 in
            // Spanish.
            if(b.TotalControls is {} total&&total>0&&b.MatchedControls is not null)part+=$" ({b.MatchedControls}/{b.TotalControls})";if(b.NearestOriginalMaximum is{} nearest&&nearest>0)part+=$" [{b.Center.ToString("G3",invars)}{(es?" ajust.; máx. más cercano ":" fit; nearest max. ")}{nearest.ToString("G3",invars)}{(mass?" Da":" ×10⁻⁹ m²/s")}]";}
            parts.Add(part);
        }
        if(nonfit>0)parts.Add(es?$"{nonfit} soportes discretos":$"{nonfit} discrete supports");
        return string.Join("   ·   ",parts);
    }
    public static void DrawMaxima(DrawingContext dc,ProjectionPresentation evidence,double[] axis,SideProjectionVisual side,double maximum,Func<double,double> y,Brush brush,double radius)
    {
        // Skips drawing when the density is not sampled on this axis, because density and axis
        // share indices.
        if(evidence.OriginalContinuousDensity.Length!=axis.Length||evidence.OriginalMaxima.Length==0)return;
        var maxima=evidence.OriginalMaxima.ToHashSet();var pen=new Pen(brush,1.3);
        // An axis value must equal a maximum exactly to be circled. Points that are not finite or
        // that fall outside the side panel are skipped.
        for(int i=0;i<axis.Length;i++)if(maxima.Contains(axis[i])){var p=side.Point(evidence.OriginalContinuousDensity[i],maximum,y(axis[i]));if(double.IsFinite(p.X+p.Y)&&side.Bounds.Contains(p))dc.DrawEllipse(null,pen,p,radius,radius);}
    }
}
