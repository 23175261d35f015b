/*
 * Starts the desktop workbench. It installs a handler that writes any unhandled UI exception to a
 * log file under local application data. It then installs localization and asks the access host to
 * authorize the session. Only after authorization succeeds does it create and show the main
 * window. It registers a save callback for the host and loads the first project file named on the
 * command line.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace PelbeTor.Desktop;

/// <summary>Entry point for the preserved native desktop workbench.</summary>
public partial class App : Application
{
	public static bool RenderMode { get; private set; }
	/// <summary>
	/// ShutdownMode is set to explicit before the awaited authorization, so a window closing before
	/// the main window exists cannot end the application.
	/// </summary>
	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		Infrastructure.ThemeManager.Initialize();
		DispatcherUnhandledException += (_, args) =>
		{
			string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor-Legacy", "last-error.log");
			Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
			File.WriteAllText(logPath, args.Exception.ToString());
			// Marking the exception handled keeps the app running. In render mode the error is
			// also copied into the workspace and the process exits with code 1.
			args.Handled = true;
			if (RenderMode)
			{
				File.WriteAllText(Path.Combine(PelbeTor.Desktop.MainWindow.FindWorkspace(), "desktop-failure.log"), args.Exception.ToString());
				Shutdown(1);
				return;
			}
			MessageBox.Show("La operación no se pudo completar.\n" + args.Exception.Message + "\nRegistro: " + logPath, "PelbeTor Legacy");
		};
		ShutdownMode = ShutdownMode.OnExplicitShutdown;
		DesktopUi.DesktopUiLocalization.Install(this, "legacy");
		DesktopUi.DesktopAccessHost? host = await DesktopUi.DesktopAccessHost.AuthorizeAsync("legacy", "PelbeTor Legacy", typeof(App).Assembly.GetName().Version?.ToString(3) ?? "2.6.0");
		// A null host means authorization did not succeed, so the app exits with code 0 before any
		// window is created.
		if (host is null) { Shutdown(); return; }
		var window = new MainWindow();
		MainWindow = window;
		if (e.Args.Contains("--compact"))
		{
			window.Width = 1120;
			window.Height = 780;
		}
		if (RenderMode)
		{
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			// The window is still shown but placed far off-screen.
			window.Left = -30000;
			window.Top = 0;
		}
		window.Show();
		ShutdownMode = ShutdownMode.OnMainWindowClose;
		// The save callback refuses with false while the workspace is busy. Otherwise it returns
		// the result of SaveAsync.
		host.Attach(window, async owner =>
		{
			if (window.Workspace.Busy)
			{
				MessageBox.Show(owner, "Espera a que termine la operación para guardar el proyecto.", "PelbeTor Legacy");
				return false;
			}
			return await window.Workspace.SaveAsync();
		});
		// Only the first argument ending in .pelbetor.json, compared case-insensitively, is
		// loaded.
		string? load = e.Args.FirstOrDefault(a => a.EndsWith(".pelbetor.json", StringComparison.OrdinalIgnoreCase));
		if (load is not null) await window.Workspace.LoadFileAsync(load);
	}
}
