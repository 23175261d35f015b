/*
 * Finds peaks in a sampled profile and tests whether a Gaussian component spans more than one of
 * them. Find smooths the profile, filters local maxima by prominence and measures their
 * half-prominence widths. BridgesModes compares a candidate's sigma with those widths.
 */
namespace PelbeTor.Core;
internal static class DosyProjectionSupport
{
 internal sealed record Mode(int Index,double Center,double LeftHalf,double RightHalf,double Prominence,bool LeftClosed=true,bool RightClosed=true)
 {
  /// <summary>
  /// Dividing the FWHM by 2√(2 ln 2) converts it to a Gaussian sigma; the floor keeps the result
  /// positive.
  /// </summary>
  public double SigmaEstimate=>Math.Max(1e-12,(RightHalf-LeftHalf)/2.354820045);
  public double MaximumSigma(double floor)=>Math.Max(floor,2*SigmaEstimate);
 }

 internal static Mode[] Find(double[] x,double[] y,DosyProjectionOptions options,int smoothingPasses=1)
 {
  int n=y.Length;var s=y.ToArray();
  // Each pass applies a 1-2-1 kernel to the previous pass and leaves both end samples unchanged.
  for(int pass=0;pass<smoothingPasses;pass++){var previous=s;s=previous.Select((v,i)=>i==0||i==n-1?v:(previous[i-1]+2*v+previous[i+1])/4).ToArray();}
  double maximum=s.Max();
  var modes=new List<Mode>();
  for(int i=1;i<n-1;i++){
   if(s[i]<=s[i-1])continue;int j=i;while(j<n-1&&s[j+1]==s[i])j++;
   // A rising run of equal values counts only if it falls again before the last sample.
   if(j==n-1 || s[j+1]>=s[i]){i=j;continue;}
   double leftMinimum=s[i],rightMinimum=s[i];
   // The walk stops at the first higher sample. The lowest value passed on either side is that
   // side's col, and the higher col sets the prominence.
   for(int k=i-1;k>=0;k--){leftMinimum=Math.Min(leftMinimum,s[k]);if(s[k]>s[i])break;}
   for(int k=j+1;k<n;k++){rightMinimum=Math.Min(rightMinimum,s[k]);if(s[k]>s[i])break;}
   double prominence=s[i]-Math.Max(leftMinimum,rightMinimum);
   if(prominence<maximum*options.MinimumProminenceFraction || prominence<s[i]*options.MinimumRelativeProminence){i=j;continue;}
   // Plateaus report their middle index. Width is measured half the prominence below the peak, not
   // at half height.
   int peak=(i+j)/2;double half=s[peak]-prominence/2;
   var left=Cross(-1);var right=Cross(+1);
   modes.Add(new Mode(peak,x[peak],left.value,right.value,prominence,left.closed,right.closed));
   i=j;
   (double value,bool closed) Cross(int direction){int previous=peak,q=peak+direction;while(q>0&&q<n-1&&s[q]>half){previous=q;q+=direction;}
    // A side is closed only if the profile reaches half before the edge. Example: half=5 between
    // samples 8 and 2 interpolates to the midpoint.
    bool closed=s[q]<=half;
    if(s[q]==s[previous])return(x[q],closed);return(x[previous]+Math.Clamp((half-s[previous])/(s[q]-s[previous]),0,1)*(x[q]-x[previous]),closed);} 
  }
  return modes.ToArray();
 }

 internal static bool BridgesModes(double mu,double sigma,Mode[] modes)
 {
  var covered=modes.Where(m=>Math.Abs(m.Center-mu)<=2*sigma).ToArray();
  var containing=modes.Where(m=>mu>=m.LeftHalf&&mu<=m.RightHalf).ToArray();
  // Bridging needs at least two mode centres within 2σ of mu. If mu lies inside a mode's
  // half-width span, sigma must exceed twice the largest containing sigma; otherwise 1.5 times the
  // widest covered mode is enough.
  if(containing.Length>0)return covered.Length>=2 ? sigma>2*containing.Max(m=>m.SigmaEstimate) : false;
  return covered.Length>=2 && sigma>1.5*covered.Max(m=>m.SigmaEstimate);
 }
}
