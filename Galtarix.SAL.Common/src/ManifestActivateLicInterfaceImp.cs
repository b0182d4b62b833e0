using System;
using System.IO;
using System.Reflection;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Holds one activation context for the object's lifetime. It is activated during construction
  /// and released by Dispose.
  /// </summary>
  public class ManifestActivateLicInterfaceImp : IDisposable
  {
    /// <summary>
    /// Fully qualified manifest path.
    /// </summary>
    public string ManifestFile { get; private set; }

    private ManifestActivation _activation;

    #region Construction

    /// <remarks>
    /// The construction and subsequent deposit of the SALicImp assembly files is
    /// a one time operation per process until explicitly disposed.
    /// </remarks>
    public ManifestActivateLicInterfaceImp()
    {
      #region Deposit Files

      // There's no need to deposit more than once in a process,
      // (especially since the x64 handling can cause a crash).

      const int TEMP = 1;
      // The choice follows the process bitness, not the OS, so a 32-bit process on 64-bit Windows
      // uses the x86 files.
      string arch = NativeMethods.Is64BitProcess ? "x64" : "x86";

      if (TEMP == 1)
      {
        // In this branch the manifest is only located under the arch subfolder, and no files are
        // unpacked.
        ManifestFile = FileResourceExtractor.GetResourcePath(Path.Combine(arch, "SALicImp.manifest"));
      }
      else
      {
        Extract(arch, "SALicImp.dll");
        Extract(arch, "Galtarix.SALicImpLib.Interop.dll");

        ManifestFile = FileResourceExtractor.ExtractFile("SALicImp.manifest", Assembly.GetExecutingAssembly());
        if (NativeMethods.Is64BitProcess == false)
        {
          string x86PromoteManifestFile = Path.Combine(Path.Combine(Directory.GetParent(ManifestFile).FullName, arch), "SALicImp.manifest");
          if (File.Exists(x86PromoteManifestFile) == false)
          {
            File.Copy(ManifestFile, x86PromoteManifestFile);
          }
          ManifestFile = x86PromoteManifestFile;
        }
      }
      #endregion

      #region SxS Activation

      // This throws FileNotFoundException if the manifest is absent, or Win32Exception if the
      // context cannot be created or activated. In either case construction fails.
      _activation = new ManifestActivation(ManifestFile);

      #endregion
    }

    /// <summary>
    /// Extracts an embedded resource from the plugin and puts it in the right
    /// subdirectory of the folder the plugin is in (x86 under x64).
    /// </summary>
    /// <param name="folder">The subdirectory the resource is in.</param>
    /// <param name="dll">The dll we need to access.</param>
    private static void Extract(string folder, string dll)
    {
      string buildPath = FileResourceExtractor.GetCodeBasePath();

      #region Directory Structure

      // Only a 32-bit process gets an arch subfolder. In a 64-bit process the output stays beside
      // the extracted file.
      if (NativeMethods.Is64BitProcess == false)
      {
        buildPath = Path.Combine(buildPath, folder);
        if (Directory.Exists(buildPath) == false)
        {
          Directory.CreateDirectory(buildPath);
        }
      }

      #endregion

      // The Galtarix naming conflict fix changes the name so we'll have to move and rename the dlls.
      string extractedDll = FileResourceExtractor.ExtractFile(string.Format("{0}.{1}", folder, dll), Assembly.GetExecutingAssembly());
      // For example, in a 32-bit process "...\x86.SALicImp.dll" becomes "...\x86\SALicImp.dll". In
      // a 64-bit process "...\x64.SALicImp.dll" becomes "...\SALicImp.dll".
      string outputDll = extractedDll.Replace(string.Format("{0}.", folder), NativeMethods.Is64BitProcess ? "" : string.Format(@"{0}\", folder));

      // Delete the file if we have just upgraded the plugin.
      if (File.Exists(outputDll))
      {
        try
        {
          File.Delete(outputDll);
        }
        catch (UnauthorizedAccessException)
        {
          // This means a licensing call is on the stack from some other plugin.
          // Since we can't overwrite it we'll have to use the one that's existing;
          // And since bugs were fixed for some reason (maybe just accidental file corruption),
          // there's no guarantee the dll is even the right version.
          return;
        }
      }

      // File.Move fails when the destination exists, so the old copy must be deleted first.
      File.Move(extractedDll, outputDll);
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true /* disposing */);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // Clearing the field makes repeated Dispose calls do nothing.
      if (_activation != null)
      {
        _activation.Dispose();
        _activation = null;
      }
    }

    #endregion
  }
}
