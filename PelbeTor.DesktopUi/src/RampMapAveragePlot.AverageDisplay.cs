/*
 * Builds the localized caption naming a displayed average's revision, used in titles, report
 * headings and the tooltip.
 */
using System.Windows;


using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot {

    private static string RevisionText(Average2D average, string language) =>

        (language == "es" ? "Revisión del promedio: " : "Average revision: ") + average.RevisionId;
}
