/*
 * Builds the interpreter, working directory and arguments used to run a model folder's predict.py.
 * When the interpreter is the model's bundled Windows runtime and the model path is too long,
 * Create tries the model directory's short 8.3 name. Failing that, it links or copies the
 * runtime's bootstrap files into a freshly created private directory and starts predict.py through
 * a small starter script. Dispose deletes that private directory only when one was created.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace PelbeTor.Shared;

/// <summary>Runs bundled local analysis tools from a short private Windows directory when needed.</summary>
public sealed class GeometryRuntimeLaunch : IDisposable
{
	/// <summary>
	/// The starter receives predict.py as its first argument. It adds the model's runtime folder
	/// and its packages subfolder to the module path and registers the runtime folder for DLL
	/// lookup. It then resets argv so the script sees only its own path and runs it as __main__.
	/// </summary>
	private const string RuntimeScript =
		"import os,sys,runpy\n" +
		"script=sys.argv[1]\n" +
		"runtime=os.path.join(os.path.dirname(script),'runtime')\n" +
		"sys.path.extend([runtime,os.path.join(runtime,'packages')])\n" +
		"dll_directory=os.add_dll_directory(runtime)\n" +
		"sys.argv=[script]\n" +
		"runpy.run_path(script,run_name='__main__')\n";
	/// <summary>
	/// Dispose deletes exactly these names, so any file added to the bridge must also be removed
	/// there.
	/// </summary>
	private static readonly string[] BootstrapFiles = ["python.exe", "python313.dll", "python313.zip", "python3.dll", "vcruntime140.dll", "vcruntime140_1.dll"];

	public string Executable { get; private set; }
	public string WorkingDirectory { get; private set; }
	public string[] Arguments { get; private set; }
	/// <summary>
	/// Empty means there is no private directory to clean up.
	/// </summary>
	private string temporaryDirectory = string.Empty;

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetShortPathName(string path, StringBuilder buffer, int capacity);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateHardLink(string file, string existing, IntPtr reserved);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CopyFile(string existing, string target, bool failIfExists);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateDirectory(string path, ref DirectorySecurityAttributes security);
	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
	[DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
	[StructLayout(LayoutKind.Sequential)]
	private struct DirectorySecurityAttributes
	{
		internal int Length;
		internal IntPtr Descriptor;
		internal int Inherit;
	}

	private GeometryRuntimeLaunch(string executable, string model)
	{
		Executable = executable;
		WorkingDirectory = model;
		// -I runs Python isolated, -B skips writing bytecode, and -X utf8 enables UTF-8 mode.
		Arguments = ["-I", "-B", "-X", "utf8", Path.Combine(model, "predict.py")];
	}

	public static GeometryRuntimeLaunch Create(string interpreter, string modelDirectory) =>
		Create(interpreter, modelDirectory, false);

	/// <summary>
	/// Tries in order: the original paths, then the short-name model directory, then a private
	/// bridge directory. forceBootstrap skips the first two.
	/// </summary>
	internal static GeometryRuntimeLaunch Create(string interpreter, string modelDirectory, bool forceBootstrap)
	{
		GeometryRuntimeLaunch launch = new(interpreter, modelDirectory);
		// Any other interpreter, or a non-Windows separator, is returned unchanged.
		bool targetsBundledWindowsRuntime = Path.DirectorySeparatorChar == '\\' &&
			string.Equals(interpreter, Path.Combine(modelDirectory, "runtime", "python.exe"), StringComparison.OrdinalIgnoreCase);
		if (!targetsBundledWindowsRuntime) return launch;
		if (!forceBootstrap && FitsLoader(modelDirectory)) return launch;
		if (!forceBootstrap)
		{
			string sharedShort = ShortName(modelDirectory);
			// This launch has no temporary directory, so disposing it does nothing.
			if (sharedShort.Length > 0 && FitsLoader(sharedShort))
				return new GeometryRuntimeLaunch(Path.Combine(sharedShort, "runtime", "python.exe"), sharedShort);
		}

		string bridge = CreatePrivateDirectory();
		// The directory is recorded before any file is placed, so the catch-block Dispose removes
		// a partly built bridge.
		launch.temporaryDirectory = bridge;
		try
		{
			foreach (string file in BootstrapFiles)
			{
				string source = Extended(Path.Combine(modelDirectory, "runtime", file));
				string target = Path.Combine(bridge, file);
				// A hard link is tried first. The copy refuses to overwrite, and if both fail the
				// Win32 error is thrown.
				if (!CreateHardLink(target, source, IntPtr.Zero) && !CopyFile(source, target, true))
					throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not prepare " + file);
			}
			// The ._pth file limits the startup search path to the zip and the bridge folder
			// itself. The starter adds the model's runtime afterwards.
			File.WriteAllText(Path.Combine(bridge, "python313._pth"), "python313.zip\n.\n", Encoding.ASCII);
			string starter = Path.Combine(bridge, "start.py");
			File.WriteAllText(starter, RuntimeScript, Encoding.ASCII);
			launch.Executable = Path.Combine(bridge, "python.exe");
			launch.WorkingDirectory = bridge;
			// predict.py is passed with the extended-length prefix so its long path still
			// resolves.
			launch.Arguments = ["-I", "-B", "-X", "utf8", starter, Extended(Path.Combine(modelDirectory, "predict.py"))];
			return launch;
		}
		catch { launch.Dispose(); throw; }
	}

	/// <summary>
	/// Succeeds only when the runtime's ._pth path is shorter than 248 characters.
	/// </summary>
	private static bool FitsLoader(string model) => Path.Combine(model, "runtime", "python313._pth").Length < 248;
	/// <summary>
	/// Leaves already-prefixed paths unchanged. For example, C:\m becomes \\?\C:\m, and \\srv\m
	/// becomes \\?\UNC\srv\m.
	/// </summary>
	private static string Extended(string path) => path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path :
		path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;

	private static string ShortName(string path)
	{
		StringBuilder buffer = new(32768);
		uint length = GetShortPathName(Extended(path), buffer, buffer.Capacity);
		// A zero result means the call failed, and a result at or above capacity means the buffer
		// was too small. Both return empty.
		if (length == 0 || length >= buffer.Capacity) return string.Empty;
		string result = buffer.ToString();
		// Strips the prefix added by Extended. For example, \\?\UNC\srv\m becomes \\srv\m, and
		// \\?\C:\M becomes C:\M.
		if (result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + result[8..];
		return result.StartsWith(@"\\?\", StringComparison.Ordinal) ? result[4..] : result;
	}

	private static string CreatePrivateDirectory()
	{
		using WindowsIdentity identity = WindowsIdentity.GetCurrent();
		string owner = identity.User!.Value;
		// The protected DACL grants full access, inherited by files and subfolders, only to the
		// current user's SID and to SYSTEM.
		if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;OICI;FA;;;" + owner + ")(A;OICI;FA;;;SY)", 1, out IntPtr descriptor, out _))
			throw new Win32Exception(Marshal.GetLastWin32Error());
		try
		{
			DirectorySecurityAttributes security = new()
			{
				Length = Marshal.SizeOf<DirectorySecurityAttributes>(),
				Descriptor = descriptor
			};

			// Candidate roots are tried in order: temp, local application data, then user profile.
			// Blank or relative roots are skipped.
			foreach (string root in new[] { Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })
			{
				if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) continue;
				string candidateRoot = root;
				// Roots longer than 195 characters are replaced by their short name, or skipped if
				// none is available.
				if (candidateRoot.Length > 195) candidateRoot = ShortName(candidateRoot);
				if (string.IsNullOrWhiteSpace(candidateRoot)) continue;

				string privatePath = Path.Combine(candidateRoot, "dao-" + Guid.NewGuid().ToString("N"));
				// The first candidate whose ._pth path stays under 248 characters and whose
				// directory creation succeeds is used.
				if (Path.Combine(privatePath, "python313._pth").Length < 248 && CreateDirectory(privatePath, ref security))
					return privatePath;
			}
			throw new IOException("A short writable folder is required for the private Python launcher.");
		}
		finally { LocalFree(descriptor); }
	}

	public void Dispose()
	{
		// Swapping in an empty string makes repeated or concurrent Dispose calls clean up only
		// once.
		string directory = Interlocked.Exchange(ref temporaryDirectory, string.Empty);
		if (directory.Length == 0) return;
		// Allows up to six attempts, sleeping 40, 80, 120, 160 and 200 ms between them. The sixth
		// IOException propagates.
		for (int attempt = 0; ; attempt++)
		{
			try
			{
				foreach (string file in BootstrapFiles) File.Delete(Path.Combine(directory, file));
				File.Delete(Path.Combine(directory, "python313._pth"));
				File.Delete(Path.Combine(directory, "start.py"));
				// The non-recursive delete throws if anything else remains, which counts as a
				// failed attempt.
				Directory.Delete(directory, false);
				break;
			}
			catch (IOException) when (attempt < 5) { Thread.Sleep(40 * (attempt + 1)); }
		}
	}
}
