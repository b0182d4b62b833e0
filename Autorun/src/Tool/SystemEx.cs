/*
 * Works out whether the operating system is 64-bit or 32-bit as seen from the current process,
 * logging each step. GetOSArch asks IsWow64Process2 for the native machine type and maps it to
 * OSArchs; if that call throws, it falls back to the pointer size and IsWow64Process. Any case
 * neither route settles ends as X86.
 */
using Autorun.Tool.Logging;
using System;
using System.Runtime.InteropServices;

namespace Autorun.Tool
{
    internal class SystemEx
  {
    //
    // https://learn.microsoft.com/en-us/windows/win32/sysinfo/image-file-machine-constants
    //

        // https://learn.microsoft.com/en-us/windows/win32/api/processthreadsapi/nf-processthreadsapi-iswow64process2
        [DllImport("kernel32.dll")]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
        /// <summary>
        /// Machine type values as reported by IsWow64Process2; PrintInfo and GetOSArch map only
        /// these five.
        /// </summary>
        public enum IMAGE_FILE_MACHINE
        {
            I386 = 0x14c,
            IA64 = 0x200,
            AMD64 = 0x8664,
            ARM = 0x1c0,
            ARM64 = 0xaa64,
        }

    // https://learn.microsoft.com/en-us/windows/win32/api/processthreadsapi/nf-processthreadsapi-iswow64process
    [DllImport("kernel32.dll")]
    private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

    /// <summary>
    /// Names a machine value for the log; values outside the enum print UNKNOWN.
    /// </summary>
    private static string PrintInfo(ushort value) {
            switch (value) {
                case (ushort)IMAGE_FILE_MACHINE.I386: return "I386";
                case (ushort)IMAGE_FILE_MACHINE.IA64: return "IA64";
                case (ushort)IMAGE_FILE_MACHINE.AMD64: return "AMD64";
                case (ushort)IMAGE_FILE_MACHINE.ARM: return "ARM";
                case (ushort)IMAGE_FILE_MACHINE.ARM64: return "ARM64";

                default: return "UNKNOWN";
            }
        }

        // https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.process.handle?view=net-8.0#system-diagnostics-process-handle
        private IntPtr handle = System.Diagnostics.Process.GetCurrentProcess().Handle;
    /// <summary>
    /// An 8-byte pointer means the process itself is 64-bit, which needs a 64-bit OS.
    /// </summary>
    private bool Is64bitProcess()
    {
      try
      {
        if (IntPtr.Size == 8)
          return true;
        return false;
      }
      catch
      {
        return false;
      }
    }

    public SystemEx.OSArchs GetOSArch()
    {
            try
            {
                ushort processMachine;
                ushort nativeMachine;
                // A false return, or a native value not listed below, skips the mapping and falls
                // to the X86 default; for example 0x8664 is logged as 8664 (AMD64) and gives X64.
                if (IsWow64Process2(handle, out processMachine, out nativeMachine)) {
                    Log.WriteInfo($"IsWow64Process2.processMachine: {processMachine:X4} ({PrintInfo(processMachine)})");
                    Log.WriteInfo($"IsWow64Process2.nativeMachine: {nativeMachine:X4}  ({PrintInfo(nativeMachine)})");
                    if (nativeMachine == (ushort)IMAGE_FILE_MACHINE.IA64 ||
                        nativeMachine == (ushort)IMAGE_FILE_MACHINE.AMD64) {
                        return SystemEx.OSArchs.X64;
                    }
                    if (nativeMachine == (ushort)IMAGE_FILE_MACHINE.ARM64) {
                        return SystemEx.OSArchs.X64; // Not fully X64, it is ARM64.
                    }
                    if (nativeMachine == (ushort)IMAGE_FILE_MACHINE.I386 ||
                        nativeMachine == (ushort)IMAGE_FILE_MACHINE.ARM) {
                        return SystemEx.OSArchs.X86;
                    }
                }
            }
      catch
      {
        // Reached when IsWow64Process2 cannot be found; a 32-bit process on a 64-bit OS runs
        // under WOW64, which IsWow64Process tells.
        Log.WriteInfo("OS is older then Win10 or WinServer2016");
        // Is64bitProcess is checked first, so IsWow64Process is only called for a 32-bit process;
        // a false return from it counts as not running under WOW64.
        if (Is64bitProcess() || (IsWow64Process(handle, out bool wow64Process) && wow64Process))
        {
          Log.WriteInfo("The OS is 64bit.");
          return SystemEx.OSArchs.X64;
        }
      }
      Log.WriteInfo("It is the default decision. The OS is 32bit.");
      return SystemEx.OSArchs.X86;
    }

    public enum OSArchs
    {
      X86,
      X64,
            ARM64,
    }
  }
}
