/*
 * Draws the report's vector charts onto a VectorPage: an attenuation plot of ln(I/I0) or its
 * residuals against the fit line, an overlay of the included spectra on a reversed ppm axis, and a
 * log–log curve of predicted diffusion against molecular mass. Each chart places its plot box
 * inside the given rectangle, builds local sx/sy mappings from data to page coordinates, draws the
 * grid through Axes, and draws its data between Clip and Restore so marks stay inside the box.
 * ReportSymbolFont reads the system symbol TrueType font once and supplies its bytes, glyph widths
 * and the PDF descriptor and Unicode map needed to embed it.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Desktop.Reports;

internal static class ReportPlots
{
    /// <summary>
    /// Colours for overlaid spectra, taken in turn by spectrum index and reused from the start
    /// after the fifth.
    /// </summary>
    private static readonly ReportColor[] Palette=[ReportColor.Accent,ReportColor.Purple,new ReportColor(.18,.39,.67),new ReportColor(.76,.49,.12),new ReportColor(.36,.59,.48)];

    internal static void Attenuation(VectorPage page,double x,double y,double width,double height,TraceState trace,FitResult fit,bool residual)
    {
        // The reference intensity is the trace's normalization value, or else the first point's
        // intensity.
        var i0=trace.NormalizationIntensity??trace.Points[0].Intensity;
        // In "b-si" mode points need a finite, non-negative b value; otherwise the gradient
        // percent must be finite and within ±100.
        bool physical=fit.CoordinateMode=="b-si";
        var points=trace.Points
            .Where(p=>physical?p.BValueSi is double b&&double.IsFinite(b)&&b>=0:double.IsFinite(p.GradientPercent)&&Math.Abs(p.GradientPercent)<=100)
            .Select(p=>(Point:p,X:ScientificEngine.AttenuationCoordinate(p),Y:p.Intensity>0&&double.IsFinite(p.Intensity)?Math.Log(p.Intensity)-Math.Log(i0):double.NaN)).ToArray();
        if(points.Length==0)throw new InvalidDataException(ReportLanguage.Text("No hay puntos con gradiente válido que representar."));
        // The x axis starts at 0 and ends 4% past the largest coordinate, with 0.001 as the
        // smallest end so the scale never divides by zero.
        double xmin=0,xmax=Math.Max(.001,points.Max(p=>p.X)*1.04);
        // Zero is appended so the baseline or residual zero line always falls inside the y range.
        var ordinates=points.Where(p=>double.IsFinite(p.Y)).Select(p=>residual?p.Y-fit.Intercept-fit.Slope*p.X:p.Y).Append(0).ToArray();
        // The padding is 9% of the span, at least 0.03: values from -2 to 0 give pad 0.18 and a
        // range of -2.18 to 0.18.
        double ymin=ordinates.Min(),ymax=ordinates.Max(),pad=Math.Max(.03,(ymax-ymin)*.09);ymin-=pad;ymax+=pad;
        double left=x+45,top=y+27,w=width-57,h=height-65;
        page.Text(residual?ReportLanguage.Text("Residual respecto a la recta"):"ln(I/I0)",x+1,y+1,8,ReportFont.Bold);Legend(page,left+155,y+1);
        double sx(double v)=>left+(v-xmin)/(xmax-xmin)*w;
        double sy(double v)=>top+h-(v-ymin)/(ymax-ymin)*h;
        Axes(page,left,top,w,h,xmin,xmax,ymin,ymax,false);
        // Everything up to Restore is clipped to the plot box, so the fit line and markers can't
        // spill over the axes.
        page.Clip(left,top,w,h);
        if(residual)page.Line(left,sy(0),left+w,sy(0),ReportColor.Purple,1.2);
        else page.Line(sx(0),sy(fit.Intercept),sx(xmax),sy(fit.Intercept+fit.Slope*xmax),ReportColor.Purple,1.3);
        foreach(var p in points)
        {
            // Points whose ln is undefined are still shown, as crosses a quarter pad above the
            // bottom edge.
            double value=double.IsFinite(p.Y)?residual?p.Y-fit.Intercept-fit.Slope*p.X:p.Y:ymin+pad*.25;
            var color=p.Point.Included?ReportColor.Accent:ReportColor.Red;
            // Included points are filled; excluded points are hollow with a red outline, matching
            // the legend.
            if(double.IsFinite(p.Y))page.Circle(sx(p.X),sy(value),2.65,p.Point.Included?color:ReportColor.White,color,.9);
            else {page.Line(sx(p.X)-3,sy(value)-3,sx(p.X)+3,sy(value)+3,color,1);page.Line(sx(p.X)-3,sy(value)+3,sx(p.X)+3,sy(value)-3,color,1);}
        }
        page.Restore();
        page.Text(physical?"b / 10^9 · s/m²":ReportLanguage.Text("Gradiente normalizado al cuadrado · (g/100)²"),left+w/2-112,top+h+24,8,ReportFont.Regular,ReportColor.Muted);
        // The count of crosses is printed below the axis title so hidden values are reported.
        int invalid=points.Count(p=>!double.IsFinite(p.Y));
        if(invalid>0)page.Text($"×: {invalid}{ReportLanguage.Text(" intensidades sin ln definido, situadas al pie del gráfico")}",left,top+h+36,7,ReportFont.Regular,ReportColor.Red);
    }

    private static void Legend(VectorPage p,double x,double y)
    {
        // Sample marks for included, excluded and fit, spaced at fixed offsets from x.
        p.Circle(x,y+5,2.5,ReportColor.Accent);p.Text(ReportLanguage.Text("incluido"),x+7,y,7);
        p.Circle(x+67,y+5,2.5,ReportColor.White,ReportColor.Red);p.Text(ReportLanguage.Text("excluido"),x+74,y,7);
        p.Line(x+133,y+5,x+148,y+5,ReportColor.Purple,1.2);p.Text(ReportLanguage.Text("ajuste"),x+153,y,7);
    }

    private static void Axes(VectorPage page,double x,double y,double w,double h,double xmin,double xmax,double ymin,double ymax,bool reverse)
    {
        // Draws five gridlines each way (i = 0..4) and labels them with values; y labels run from
        // ymax at the top down to ymin.
        page.Rect(x,y,w,h,ReportColor.Light,ReportColor.Rule,.6);
        for(int i=0;i<=4;i++)
        {
            // With reverse set, x labels run from xmax on the left to xmin on the right, matching
            // the spectrum's reversed ppm mapping.
            double px=x+w*i/4,py=y+h*i/4,vx=reverse?xmax-(xmax-xmin)*i/4:xmin+(xmax-xmin)*i/4,vy=ymax-(ymax-ymin)*i/4;
            page.Line(px,y,px,y+h,ReportColor.Rule,.35);page.Line(x,py,x+w,py,ReportColor.Rule,.35);
            string mx=ProfessionalReport.N(vx,"G3"),my=ProfessionalReport.N(vy,"G3");
            page.Text(mx,px-VectorDocument.Measure(mx,7)/2,y+h+8,7,ReportFont.Regular,ReportColor.Muted);
            page.Text(my,x-7-VectorDocument.Measure(my,7),py-3.5,7,ReportFont.Regular,ReportColor.Muted);
        }
    }

    internal static void Spectrum(VectorPage page,double x,double y,double width,double height,WorkspaceState project,TraceState? trace=null)
    {
        // Only included spectra with at least two points and equal ppm and intensity lengths are
        // drawn.
        var spectra=project.Spectra.Where(s=>s.Included&&s.Ppm.Length>1&&s.Ppm.Length==s.Intensity.Length).ToArray();
        if(spectra.Length==0)throw new InvalidDataException("No hay espectros originales incluidos para exportar.");
        // ymin and ymax start at 0, so the intensity range always covers zero; x limits come only
        // from finite pairs.
        double xmin=double.PositiveInfinity,xmax=double.NegativeInfinity,ymin=0,ymax=0;
        foreach(var s in spectra)for(int i=0;i<s.Ppm.Length;i++)
        {if(!double.IsFinite(s.Ppm[i])||!double.IsFinite(s.Intensity[i]))continue;xmin=Math.Min(xmin,s.Ppm[i]);xmax=Math.Max(xmax,s.Ppm[i]);ymin=Math.Min(ymin,s.Intensity[i]);ymax=Math.Max(ymax,s.Intensity[i]);}
        if(!double.IsFinite(xmin)||xmax<=xmin||ymax<=ymin)throw new InvalidDataException("El espectro no contiene un rango finito representable.");
        double pad=(ymax-ymin)*.08;ymin-=pad;ymax+=pad;double left=x+45,top=y+20,w=width-57,h=height-57;
        // Reversed mapping: xmax is drawn at the left edge and xmin at the right.
        double sx(double v)=>left+(xmax-v)/(xmax-xmin)*w;
        double sy(double v)=>top+h-(v-ymin)/(ymax-ymin)*h;
        page.Text(ReportLanguage.Text("Espectro NMR · intensidad"),x,y,8,ReportFont.Bold);
        page.Text($"{spectra.Length}{ReportLanguage.Text(" espectros originales incluidos")}",left+174,y,7,ReportFont.Regular,ReportColor.Muted);
        Axes(page,left,top,w,h,xmin,xmax,ymin,ymax,true);
        page.Clip(left,top,w,h);
        for(int k=0;k<spectra.Length;k++)
        {
            // Spectra are thinned to min/max pairs in at least 100 bins, or two bins per unit of
            // plot width, keeping peaks visible while reducing path size.
            var spectrum=spectra[k];var indices=Extrema(spectrum,Math.Max(100,(int)w*2));
            page.Path(indices.Select(i=>new ReportPoint(sx(spectrum.Ppm[i]),sy(spectrum.Intensity[i]))),Palette[k%Palette.Length],.55);
        }
        // When a trace is given and has a monitored point, that point's ppm is marked; otherwise
        // each trace with a ppm inside the range gets a vertical line.
        var tracking=trace==null?null:ReportTracking.MonitoredPoint(project,trace)?.Tracking;
        if(tracking!=null)
        {
            page.Line(sx(tracking.Ppm),top,sx(tracking.Ppm),top+h,ReportColor.Purple,.8);
            page.Circle(sx(tracking.Ppm),sy(tracking.Intensity),3.2,ReportColor.White,ReportColor.Ink,1);
        }
        else foreach(var t in project.Traces.Where(t=>t.Ppm is not null))
        {double value=t.Ppm!.Value;if(value>=xmin&&value<=xmax)page.Line(sx(value),top,sx(value),top+h,ReportColor.Purple,.5);}
        page.Restore();
        page.Text(ReportLanguage.Text("Desplazamiento químico · ppm"),left+w/2-76,top+h+24,8,ReportFont.Regular,ReportColor.Muted);
    }

    internal static int[] Extrema(Spectrum s,int bins)
    {
        // Short spectra (at most two samples per bin) are returned whole, minus non-finite pairs.
        if(s.Ppm.Length<=bins*2)return Enumerable.Range(0,s.Ppm.Length).Where(i=>double.IsFinite(s.Ppm[i])&&double.IsFinite(s.Intensity[i])).ToArray();
        var result=new SortedSet<int>();int count=s.Ppm.Length;
        for(int b=0;b<bins;b++)
        {
            // Bin limits use long arithmetic so b*count can't overflow; count 1000 with 100 bins
            // gives bin 3 the indices 30 to 39.
            int first=(int)((long)b*count/bins),last=(int)((long)(b+1)*count/bins);
            int min=-1,max=-1;
            for(int i=first;i<last;i++)
            {
                if(!double.IsFinite(s.Ppm[i])||!double.IsFinite(s.Intensity[i]))continue;
                if(min<0||s.Intensity[i]<s.Intensity[min])min=i;
                if(max<0||s.Intensity[i]>s.Intensity[max])max=i;
            }
            // Each bin keeps the indices of its lowest and highest intensity; the sorted set
            // removes duplicates and keeps indices ascending for the path.
            if(min>=0){result.Add(min);result.Add(max);}
        }
        // The first and last samples are added so the drawn path spans the whole spectrum.
        if(double.IsFinite(s.Ppm[0])&&double.IsFinite(s.Intensity[0]))result.Add(0);
        if(double.IsFinite(s.Ppm[^1])&&double.IsFinite(s.Intensity[^1]))result.Add(count-1);
        return [.. result];
    }

    internal static void MassCurve(VectorPage page,double x,double y,double width,double height,MolecularMassResult mass,MolecularMassSettings settings)
    {
        // The mass range is the engine's numerical limits narrowed to a factor of 100 either side
        // of the saved mass: 1000 Da with limits 50 and 1e6 gives 50 to 1e5. MassDa must be set.
        double selected=mass.MassDa!.Value,lower=Math.Max(mass.NumericalMinimumMassDa,selected/100),upper=Math.Min(mass.NumericalMaximumMassDa,selected*100);
        // The prediction uses the result's effective temperature and viscosity with the current
        // concentration settings, so the curve matches the conditions of the saved result.
        var scenario=new MolecularMassSettings
        {
            Method=mass.Method,Curve=mass.Curve,TemperatureKelvin=mass.EffectiveTemperatureKelvin,
            ViscosityMilliPascalSeconds=mass.EffectiveViscosityMilliPascalSeconds,
            SoluteMassMg=settings.SoluteMassMg,SolventMassMg=settings.SolventMassMg,
            ConcentrationExponent=settings.ConcentrationExponent,ConcentrationLaw=settings.ConcentrationLaw,
            ConstantK=settings.ConstantK,ParameterSource=settings.ParameterSource,DeclaredSolvent=settings.DeclaredSolvent
        };
        double lxmin=Math.Log10(lower),lxmax=Math.Log10(upper);
        // 81 log-spaced masses plus the saved mass, sorted, so the curve passes exactly through
        // the selected point; D is scaled by 1e9 before log10.
        var samples=Enumerable.Range(0,81).Select(i=>Math.Pow(10,lxmin+(lxmax-lxmin)*i/80)).Append(selected).Order().Select(m
            =>(Mass:m,LogMass:Math.Log10(m),LogD:Math.Log10(MolecularMassEngine.PredictDiffusion(m,scenario)*1e9))).ToArray();
        double selectedY=Math.Log10(mass.EffectiveDiffusion*1e9);
        // The y range includes the saved diffusion value even if it lies off the curve.
        double ymin=Math.Min(selectedY,samples.Min(p=>p.LogD)),ymax=Math.Max(selectedY,samples.Max(p=>p.LogD));
        double pad=Math.Max(.05,(ymax-ymin)*.07);ymin-=pad;ymax+=pad;
        double left=x+45,top=y+29,w=width-57,h=height-66;
        page.Text(ReportLanguage.Text("Modelo de masa aparente · curva seleccionada"),x,y,9,ReportFont.Bold);
        page.Text("log10(D / [10^-9 m²/s]) · T="+ProfessionalReport.N(mass.EffectiveTemperatureKelvin,"G7")+" K",x,y+14,7,ReportFont.Regular,ReportColor.Muted);
        double sx(double v)=>left+(v-lxmin)/(lxmax-lxmin)*w;
        double sy(double v)=>top+h-(v-ymin)/(ymax-ymin)*h;
        // Axes receive log10 values, so tick labels show log10 of the mass.
        Axes(page,left,top,w,h,lxmin,lxmax,ymin,ymax,false);
        page.Clip(left,top,w,h);
        var path=new List<ReportPoint>();double previous=0;
        foreach(var p in samples)
        {
            // For CustomK with the reciprocal law, the curve is split where consecutive samples
            // cross 117000, so no segment joins the two sides.
            if(mass.Method==MolecularMassMethod.CustomK&&settings.ConcentrationLaw==MolecularMassConcentrationLaw.Reciprocal
               &&previous<117000&&p.Mass>=117000){page.Path(path,ReportColor.Purple,1.2);path.Clear();}
            path.Add(new ReportPoint(sx(p.LogMass),sy(p.LogD)));previous=p.Mass;
        }
        page.Path(path,ReportColor.Purple,1.2);
        // The horizontal uncertainty bar is drawn only when both bounds exist, the lower is
        // positive and the upper exceeds it, since both are passed to log10.
        if(mass.PartialUncertainty is {LowerMassDa:{} partialLower,UpperMassDa:{} partialUpper}
           &&partialLower>0&&partialUpper>partialLower)
        {
            page.Line(sx(Math.Log10(partialLower)),sy(selectedY),sx(Math.Log10(partialUpper)),sy(selectedY),ReportColor.Accent,1.7);
            page.Line(sx(Math.Log10(partialLower)),sy(selectedY)-4,sx(Math.Log10(partialLower)),sy(selectedY)+4,ReportColor.Accent,1);
            page.Line(sx(Math.Log10(partialUpper)),sy(selectedY)-4,sx(Math.Log10(partialUpper)),sy(selectedY)+4,ReportColor.Accent,1);
        }
        page.Circle(sx(Math.Log10(selected)),sy(selectedY),3.5,ReportColor.Accent,ReportColor.Ink,1);
        page.Restore();
        page.Text(ReportLanguage.Text("log10(M / Da) · punto = masa aparente guardada"),left+w/2-119,top+h+24,8,ReportFont.Regular,ReportColor.Muted);
    }
}

internal sealed class ReportSymbolFont
{
    /// <summary>
    /// Read runs once; null means no usable symbol font, and callers must handle that.
    /// </summary>
    public static ReportSymbolFont? Available{get;}=Read();

    private static ReportSymbolFont? Read()
    {
        try
        {
            string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),"symbol.ttf");
            if(!File.Exists(file))return null;
            byte[] d=File.ReadAllBytes(file);
            ushort U(int p)=>System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p,2));
            short S(int p)=>System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(p,2));
            int Z(int p)=>checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p,4)));
            var tables=new Dictionary<string,int>();
            // Table directory: the count is at offset 4, and 16-byte records start at 12 with a
            // 4-byte tag and the table offset 8 bytes in.
            for(int i=0;i<U(4);i++)tables[System.Text.Encoding.ASCII.GetString(d,12+i*16,4)]=Z(20+i*16);
            // The font is rejected when the OS/2 fsType field has the restricted-embedding bit
            // set.
            if((U(tables["OS/2"]+8)&2)!=0)return null;
            // unitsPerEm is read from head, and the number of horizontal metrics from hhea; widths
            // and bounds are scaled to 1000 units.
            int head=tables["head"],hhea=tables["hhea"],units=U(head+18),metrics=U(hhea+34);
            int cmap=tables["cmap"],mapping=-1;
            for(int i=0;i<U(cmap+2);i++)
            {
                int record=cmap+4+i*8,candidate=cmap+Z(record+4);
                // The lookup takes the first cmap subtable with platform 3, encoding 0 and
                // segment-mapping format 4.
                if(U(record)==3&&U(record+2)==0&&U(candidate)==4){mapping=candidate;break;}
            }
            if(mapping<0)return null;
            // Format 4 layout: segCountX2 at +6, end codes at +14, two pad bytes, then start
            // codes, deltas and range offsets, each seg*2 bytes.
            int seg=U(mapping+6)/2,ends=mapping+14,starts=ends+seg*2+2,deltas=starts+seg*2,ranges=deltas+seg*2;
            ushort Map(int code)
            {
                for(int i=0;i<seg;i++)
                {
                    if(code<U(starts+i*2)||code>U(ends+i*2))continue;
                    int range=U(ranges+i*2),delta=S(deltas+i*2);
                    if(range==0)return unchecked((ushort)(code+delta));
                    // A non-zero range offset is relative to its own position in the array, so the
                    // glyph index is read from that address plus the code's offset in the segment.
                    int glyphIndex=U(ranges+i*2+range+(code-U(starts+i*2))*2);
                    return glyphIndex==0?(ushort)0:unchecked((ushort)(glyphIndex+delta));
                }
                return 0;
            }
            var widths=new double[256];
            for(int i=0;i<widths.Length;i++)
            {
                // Codes are first looked up in the 0xF000 block that symbol fonts use, then as
                // plain bytes; unmapped codes fall back to glyph 0.
                int glyph=Map(0xF000+i);if(glyph==0)glyph=Map(i);
                // hmtx holds 4-byte entries; glyphs beyond the metrics count use the last entry's
                // advance width.
                widths[i]=U(tables["hmtx"]+Math.Min(glyph,metrics-1)*4)*1000d/units;
            }
            // The font box is xMin, yMin, xMax and yMax from head, scaled to 1000 units.
            var bounds=Enumerable.Range(0,4).Select(i=>S(head+36+i*2)*1000d/units).ToArray();
            return new(){Data=d,Widths=widths,Bounds=bounds,Ascent=S(hhea+4)*1000d/units,Descent=S(hhea+6)*1000d/units};
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException or KeyNotFoundException
            or ArgumentOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    public byte[] Data{get;private init;}=[];
    public double[] Widths{get;private init;}=[];
    public double[] Bounds{get;private init;}=[];
    public double Ascent{get;private init;}
    public double Descent{get;private init;}
    /// <summary>
    /// Builds a PDF font descriptor whose FontFile2 refers to the given object number, which must
    /// hold Data.
    /// </summary>
    public string Descriptor(int fontFileObject)=>$"<< /Type /FontDescriptor /FontName /Symbol /Flags 4 /FontBBox [{string.Join(" ",Bounds.Select(VectorDocument.F))}] /ItalicAngle 0 /Ascent {VectorDocument.F(Ascent)} /Descent {VectorDocument.F(Descent)} /CapHeight 700 /StemV 80 /FontFile2 {fontFileObject} 0 R >>";

    /// <summary>
    /// ToUnicode map over the single-byte code space; the bfchar count of 21 must equal the number
    /// of pairs listed.
    /// </summary>
    public static string UnicodeMap=>"/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /PelbeTorSymbol def\n/CMapType 2 def\n1 begincodespacerange\n<00> <FF>\nendcodespacerange\n21 beginbfchar\n"+string.Join("\n",new[]{
        "20 0020","61 03B1","62 03B2","67 03B3","64 03B4","44 0394","47 0393",
        "68 03B7","70 03C0","50 03A0","6D 03BC","6E 03BD","6B 03BA",
        "73 03C3","53 03A3","74 03C4","65 03B5","72 03C1","66 03C6","6C 03BB","A5 221E"}.Select(m=>$"<{m[..2]}> <{m[3..]}>"))
        +"\nendbfchar\nendcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n";
}
