using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Files that ship in or beside this assembly: the folder it was loaded from, and embedded
  /// resources written out there.
  /// </summary>
  internal static class FileResourceExtractor
  {
    /// <summary>
    /// The folder of this assembly's code base (where it was loaded from, before any shadow copy).
    /// </summary>
    internal static string GetCodeBasePath()
    {
      return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
    }

    /// <summary>
    /// A path relative to the code base folder, e.g. x86\SALicImp.manifest; the file need not exist.
    /// </summary>
    internal static string GetResourcePath(string relativePath)
    {
      return Path.Combine(GetCodeBasePath(), relativePath);
    }

    /// <summary>
    /// Writes the embedded resource whose name is, or ends with, "." + resourceName into the code
    /// base folder under resourceName, replacing an older copy, and returns its path.
    /// </summary>
    internal static string ExtractFile(string resourceName, Assembly assembly)
    {
      string name = assembly.GetManifestResourceNames().FirstOrDefault(
        n => n == resourceName || n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
      if (name == null)
      {
        throw new FileNotFoundException(resourceName);
      }

      string path = GetResourcePath(resourceName);
      using (Stream resource = assembly.GetManifestResourceStream(name))
      using (FileStream file = File.Create(path))
      {
        resource.CopyTo(file);
      }

      return path;
    }
  }
}
