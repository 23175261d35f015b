/*
 * Exports results as PostScript: the full report built by ProfessionalReport, or single-page
 * attenuation or spectrum figures drawn here. Each method first switches to the requested report
 * language for its whole body.
 */
using PelbeTor.Core;

namespace PelbeTor.Desktop.Reports;

public static class PostScriptReport
{
    public static void ExportPs(string path,WorkspaceState project,TraceState trace,FitResult fit,DiffusionResult diffusion,HydrodynamicResult hydro,string language="es")
    {
        // The using-declaration keeps the language active until the method returns, after the file
        // is saved.
        using var _=ReportLanguage.Use(language);
        ProfessionalReport.Build(project,trace,fit,diffusion,hydro).SavePostScript(path,false);
    }

    public static void ExportAttenuationEps(string path,WorkspaceState project,TraceState trace,FitResult fit,DiffusionResult diffusion,HydrodynamicResult hydro,string language="es")
    {
        using var _=ReportLanguage.Use(language);
        // Rejects bad inputs before the title reads project and trace.
        ProfessionalReport.Validate(project,trace,fit,diffusion,hydro);
        var document=new VectorDocument{Title=$"PelbeTor - {project.ProjectName} - {trace.Name}{ReportLanguage.Text(" - Atenuación")}"};
        // Plot width 527 is the page width 595 minus a 34-point margin on each side.
        var page=document.AddPage(595,450);
        page.Text(ReportLanguage.Text("PelbeTor · Atenuación y residuales"),34,20,17,ReportFont.Bold);
        // Only the first wrapped line is drawn, so a long name is cut to one line.
        page.Text(VectorDocument.Wrap(project.ProjectName+" / "+trace.Name,527,9,ReportFont.Regular)[0],34,45,9,ReportFont.Regular,ReportColor.Muted);
        ReportPlots.Attenuation(page,34,75,527,200,trace,fit,false);
        // Same plot with the flag set, placed below the first, which ends at 75+200=275.
        ReportPlots.Attenuation(page,34,292,527,130,trace,fit,true);
        document.SavePostScript(path,true);
    }

    public static void ExportSpectrumEps(string path,WorkspaceState project,string language="es")
    {
        using var _=ReportLanguage.Use(language);
        // This export checks only project.
        ArgumentNullException.ThrowIfNull(project);
        var document=new VectorDocument{Title="PelbeTor - "+project.ProjectName+ReportLanguage.Text(" - Espectro")};
        var page=document.AddPage(720,420);
        page.Text(ReportLanguage.Text("PelbeTor · Espectro NMR"),34,20,18,ReportFont.Bold);
        page.Text(VectorDocument.Wrap(project.ProjectName,652,10,ReportFont.Regular)[0],34,46,10,ReportFont.Regular,ReportColor.Muted);
        ReportPlots.Spectrum(page,34,79,652,287,project,null);
        page.Text(ReportLanguage.Text("Datos originales conservados · ppm decreciente · trazado vectorial con extremos locales"),34,387,8,ReportFont.Regular,ReportColor.Muted);
        document.SavePostScript(path,true);
    }
}
