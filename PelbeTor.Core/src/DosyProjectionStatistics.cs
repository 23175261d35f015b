/*
 * Computes moment statistics for one band of a DOSY or mass projection and writes them out as
 * English or Spanish text. Calculate weights the band's moment profile by each grid cell's log
 * width. It takes the mean of the axis value and the mean of its reciprocal. From these it derives
 * the peak, a shape index for continuous non-DOSY bands, and, on DOSY axes, a hydrodynamic radius.
 * Describe reads only the stored fields.
 */
using System.Globalization;
using System.Linq;
namespace PelbeTor.Core;

public sealed record DosyProjectionStatistics(double Peak,double Mean,double? ApparentPdi,double? MeanRhAngstrom,double? TemperatureK,double? ViscosityPaS,string RhBasis,bool Discrete,bool Boundary)
{
 public static DosyProjectionStatistics Calculate(DosyProjectionModel model,int bandIndex,DosyMapResult map,bool corrected)
 {
  if(bandIndex<0 || bandIndex>=model.Bands.Length) throw new ArgumentOutOfRangeException(nameof(bandIndex));
  if(model.Bands[bandIndex].IsCensoredContinuous)throw new InvalidOperationException("A censored observed endpoint has no full-lobe molecular moments; its exterior tail and full width remain unknown.");
  var b=model.Bands[bandIndex];var p=model.MomentProfile(bandIndex);var widths=DosyGaussianField.LogWidths(model.Axis);
  // Cells whose axis value or weight is non-finite or not positive are skipped. S is then the
  // total weight, S1/S the mean of x, and S2/S the mean of 1/x.
  double S=0,S1=0,S2=0;for(int i=0;i<p.Length;i++){double x=model.Axis[i],w=p[i]*widths[i];if(double.IsFinite(x)&&x>0&&double.IsFinite(w)&&w>0){S+=w;S1+=w*x;S2+=w/x;}}
  if(S<=0||!double.IsFinite(S1+S2)) throw new InvalidDataException("No finite positive band support for moments.");
  double A=S1/S,H=S2/S;bool disc=b.Kind=="discrete";bool dosy=model.AxisMode=="DOSY";
  double? temp=null,visc=null,rh=null;string basis="";
  if(dosy)
  {
   // The conditional operator binds more loosely than ??. Corrected runs therefore use only the
   // map's output temperature, while uncorrected runs try the first calibration key and then the
   // second.
   temp=corrected?map.OutputTemperatureK:Cal("AcquisitionTemperatureK") ?? Cal("AcqTemperatureK");
   double? vt=Cal("ViscosityPaS"),tt=Cal("ViscosityTemperatureK");
   // A documented viscosity is used only when its temperature is within 0.5 K of the axis
   // temperature. Failing that, CDCl3 at 293 K gets a fixed value. Any other case leaves viscosity
   // and radius null and the basis empty.
   if(temp is>0 && vt is >0 && tt is >0 && Math.Abs(temp.Value-tt.Value)<.5){visc=vt;basis="documented viscosity at axis temperature";}
   else if(temp is >0 && Math.Abs(temp.Value-293)<.5 && map.Calibration.GetValueOrDefault("Solvent","").Equals("CDCl3",StringComparison.OrdinalIgnoreCase)){visc=0.000584794653074285;basis="CDCl3 legacy 293 K viscosity; equivalent hydrodynamic radius";}
   // This is Stokes–Einstein applied to the mean of 1/D. D is in 1e-9 m²/s, so 1/D adds a factor
   // of 1e9, and converting metres to ångströms adds 1e10, giving 1e19.
   if(temp is>0 && visc is>0) rh=1.380649e-23*temp.Value/(6d*Math.PI*visc.Value)*1e19*H;
  }
  double peak=disc ? model.Axis[Enumerable.Range(0,p.Length).Where(i=>widths[i]>0 && p[i]>0).MaxBy(i=>p[i])] : b.Center;
  // By Cauchy–Schwarz, A·H is at least 1, so Max only absorbs rounding. Example: equal weights at
  // x=1 and x=4 give A=2.5, H=0.625 and an index of 1.5625.
  double? pdi=(dosy||disc)?null:Math.Max(1,A*H);
  // Cal returns a calibration value only when it parses as a finite, positive, invariant-culture
  // number; otherwise it returns null.
  return new(peak,A,pdi,rh,temp,visc,basis,disc,b.Boundary);double? Cal(string key)=>map.Calibration.TryGetValue(key,out var s)&&double.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double v)&&double.IsFinite(v)&&v>0?v:null;
 }

 public string Describe(string mode,string language)
 {
  // Any language other than "es" produces English, and any mode other than "DOSY" is described in
  // mass units.
  bool es=language=="es";bool dosy=mode=="DOSY";
  string text=(es?"BANDA GLOBAL — no es la señal local\n":"GLOBAL BAND — not the local signal\n")+(dosy?$"D {(es?"pico (log)":"peak (log)")}: {Peak:G5} · D {(es?"promedio":"mean")}: {Mean:G5} ×10⁻⁹ m²/s":$"M {(es?"pico (log)":"peak (log)")}: {Peak:G5} Da · M {(es?"promedio":"mean")}: {Mean:G5} Da");
  if(dosy) text+="\n"+(MeanRhAngstrom is {} rh?$"Rh {(es?"promedio":"mean")}: {rh:G4} Å · T={TemperatureK:G5} K · η={ViscosityPaS:G5} Pa·s\n"+(RhBasis.StartsWith("CDCl3")?es?"Viscosidad histórica CDCl3 a 293 K · radio equivalente.":"Legacy CDCl3 viscosity at 293 K · equivalent radius.":es?"Viscosidad documentada a la temperatura del eje.":"Documented viscosity at axis temperature."):(es?"Rh no disponible: falta viscosidad válida a la temperatura de este eje.":"Rh unavailable: no valid viscosity at this axis temperature."));
  else text+="\n"+(Boundary?(es?"Đ de la banda completa no disponible: soporte limitado.":"Full-band Đ unavailable: limited support."):(ApparentPdi is {} d?(es?$"Índice de forma* del soporte asignado: {d:F3}":$"Shape index* of assigned support: {d:F3}"):(es?"Đ: no aplicable al soporte discreto.":"Đ: not applicable to discrete support.")));
  text+="\n"+(es?"Media ponderada por señal en la rejilla guardada; sin umbral visual.":"Signal-weighted mean on the stored grid; no visual threshold.");
  if(!dosy && !Boundary && ApparentPdi is not null) text+="\n"+(es?"*Es el producto de las medias de M y 1/M; sólo equivaldría a Đ si la señal fuese proporcional a masa. No es dispersidad validada.":"*Product of the means of M and 1/M; it would equal Đ only if signal were proportional to mass. Not validated dispersity.");
  if(Boundary) text+="\n"+(es?"Borde/resolución limitante: momentos sobre el soporte disponible.":"Boundary/resolution limited: moments over available support.");
  return text;
 }
}
