// Stand-in for the Windows host, for running GarteNix on Linux only: compiled instead of
// Polyfill's OperatingSystemPolyfill.cs and OperatingSystemCache.cs. Inside the Windows stand-in
// (stubs/host.c) kernel32 answers, and GetCurrentProcess gives the Windows pseudo-handle -1, so
// the program reports Windows; started any other way (plain mono) kernel32 is missing and it
// does not.
namespace Polyfills;
using System;
using System.Runtime.InteropServices;
static partial class Polyfill
{
	[DllImport("kernel32.dll")]
	static extern IntPtr GetCurrentProcess();
	extension(OperatingSystem)
	{
		/// <summary>
		/// Indicates whether the current application is running on Windows: inside the stand-in host.
		/// </summary>
		public static bool IsWindows()
		{
			try { return GetCurrentProcess() == new IntPtr(-1); }
			catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException) { return false; }
		}
	}
}
