using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using static Galtarix.SAL.Common.NativeMethods;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Creates and activates a context on the calling thread. Dispose deactivates it first, then
  /// releases it.
  /// </summary>
  internal class ManifestActivation : IDisposable
  {
    private IntPtr _hActCtx, _lpCookie;

    public ManifestActivation(string manifestFile)
    {
      VerifyExists(manifestFile);

      // cbSize must match the marshaled struct size, or CreateActCtxW rejects the call.
      ActCtx actctx = new ActCtx()
      {
        cbSize = Marshal.SizeOf(typeof(ActCtx)),
        lpSource = manifestFile
      };

      _hActCtx = CreateActCtxW(ref actctx);
      // CreateActCtxW signals failure with the invalid handle value, not zero. Zeroing it keeps
      // release from running on a bad handle.
      if (_hActCtx == InvalidHandleValue)
      {
        _hActCtx = IntPtr.Zero;
        throw new Win32Exception();
      }
      if (ActivateActCtx(_hActCtx, out _lpCookie) == false)
      {
        _lpCookie = IntPtr.Zero;
        // The created context is released before the failure is reported.
        var error = new Win32Exception();
        Dispose(true);
        throw error;
      }
    }

    /// <summary>
    /// Restricts externals from interfering with activation context.
    /// </summary>
    /// <param name="hActCtx"></param>
    /// <returns>True if we own the current activation context object</returns>
    public bool VerifyActCtx(IntPtr hActCtx)
    {
      return _hActCtx == hActCtx;
    }

    /// <summary>
    /// Throw a <seealso cref="FileNotFoundException"/> if the given file does not exist.
    /// </summary>
    /// <param name="file">Fully qualified file name to verify.</param>
    /// <exception cref="FileNotFoundException">The given file does not exist.</exception>
    private static void VerifyExists(string file)
    {
      if (File.Exists(file) == false)
      {
        throw new FileNotFoundException(file);
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Deactivation uses the cookie, and it must happen before the handle is released.
        if (_lpCookie != IntPtr.Zero)
        {
          try
          {
            DeactivateActCtx(0, _lpCookie);
            _lpCookie = IntPtr.Zero;
          }
          catch (SEHException)
          {
            // This error is coming out. Accept it and carry on.
            // We would like to not throw this but the exception out but we have a sandboxing issue.
            return;
          }
          catch (Exception)
          {
            // Accept all errors. If we can't cleanly shut this down, keep going.
            return;
          }
        }
        if (_hActCtx != IntPtr.Zero)
        {
          // Zeroing the handle afterwards makes a second Dispose skip the release.
          ReleaseActCtx(_hActCtx);
          _hActCtx = IntPtr.Zero;
        }
      }
    }
  }
}
