/*
 * One labelled plot series: paired X/Y values, colour, optional point markers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.Prime.App;

public sealed record PlotCurve(
    string Label,
    double[] X,
    double[] Y,
    Brush Color,
    bool Points = false);
