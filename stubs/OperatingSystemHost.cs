// Stand-in for the Windows host, for running GarteNix on Linux only: compiled instead of
// Polyfill's OperatingSystemPolyfill.cs and OperatingSystemCache.cs. The program runs inside the
// Windows stand-in (stubs/host.c), which answers its kernel32 calls, so it reports Windows.
namespace Polyfills;
using System;
static partial class Polyfill
{
	extension(OperatingSystem)
	{
		/// <summary>
		/// Indicates whether the current application is running on Windows: inside the stand-in host.
		/// </summary>
		public static bool IsWindows() => true;
	}
}
