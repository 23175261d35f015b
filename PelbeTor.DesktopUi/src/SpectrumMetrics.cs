using System.Windows;
using PelbeTor.Core;
namespace PelbeTor.DesktopUi;internal sealed record AveragePlotTextMetric(string Role,Rect Bounds,double FontSize);internal sealed record SpectrumSegmentMetric(string Key,int StartIndex,int EndIndex);internal sealed record AverageReferenceCoordinate(int SourceIndex,string SourceId,string SourceLabel,string Name,double Ppm,double? Coordinate,double? MeasuredD,bool Reliable,double PpmBinWidth);
