/*
 * Resolves the language-specific HTML page of the bundled reference workbench under the program
 * folder and opens it with the shell's default handler. EntryPoint checks that both folders and
 * every required file exist and that none is a reparse point. If any check fails it throws a
 * localized IOException, and Open calls it before starting any process.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PelbeTor.PolymerTools;

/// <summary>Opens the bundled non-controlling Polymer Reference Workbench from the local program folder.</summary>
public static class PolymerWorkbenchLauncher
{
	public static string EntryPoint(bool spanish)
	{
		string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PolymerReference");
		string ui = Path.Combine(root, "UI");
		string file = Path.Combine(ui, spanish ? "es.html" : "en.html");
		foreach (string directory in new[] { root, ui })
		{
			// Directories that are symbolic links or junctions are rejected just like missing
			// ones.
			if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw Missing(spanish);
		}
		// The chosen language page plus five fixed support files must all be present.
		foreach (string requiredFile in new[]
		{
			file, Path.Combine(ui, "index.html"), Path.Combine(ui, "polymer-ui.js"), Path.Combine(ui, "polymer.css"),
			Path.Combine(root, "polymer-reference.js"), Path.Combine(root, "THIRD-PARTY.txt")
		})
		{
			if (!File.Exists(requiredFile) || (File.GetAttributes(requiredFile) & FileAttributes.ReparsePoint) != 0) throw Missing(spanish);
		}
		return file;
	}
	static IOException Missing(bool spanish) => new(spanish
		? "La herramienta local está incompleta o redirigida. Repara la instalación."
		: "The local workbench is incomplete or redirected. Repair the installation.");

	public static void Open(bool spanish)
	{
		var start = new ProcessStartInfo(EntryPoint(spanish)) { UseShellExecute = true };
		using var _ = Process.Start(start);
	}
}
