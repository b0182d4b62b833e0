using System;
using System.Runtime.InteropServices;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// The kernel32 activation context calls ManifestActivation makes (Windows only: elsewhere the
  /// calls fail with DllNotFoundException or EntryPointNotFoundException).
  /// </summary>
  internal static class NativeMethods
  {
    internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

    internal static bool Is64BitProcess
    {
      get { return IntPtr.Size == 8; }
    }

    /// <summary>
    /// ACTCTXW; every field is declared so Marshal.SizeOf gives the size CreateActCtxW expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ActCtx
    {
      public int cbSize;
      public uint dwFlags;
      public string lpSource;
      public ushort wProcessorArchitecture;
      public ushort wLangId;
      public string lpAssemblyDirectory;
      public string lpResourceName;
      public string lpApplicationName;
      public IntPtr hModule;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr CreateActCtxW(ref ActCtx actctx);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeactivateActCtx(int dwFlags, IntPtr lpCookie);

    [DllImport("kernel32.dll")]
    internal static extern void ReleaseActCtx(IntPtr hActCtx);
  }
}
