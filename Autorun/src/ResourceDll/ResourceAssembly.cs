using System.IO;
using System.Linq;
using System.Reflection;

namespace Autorun.ResourceDll
{
    /// <summary>
    /// Reads assemblies and data packed as manifest resources of the executing assembly.
    /// </summary>
    class ResourceAssembly
    {
        /// <summary>
        /// Gets a specified assembly from a resource.
        /// </summary>
        /// <param name="ResourceName">The name og resource (like AssemblyName.Resourcefolder.AssemblyName4Dll.dll)</param>
        /// <returns>Specified library</returns>
        public static Assembly LoadDll(string ResourceName)
        {
            byte[] asmBytes = null;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                // The whole resource is read into memory at once; a resource name that is not
                // found yields a null stream.
                asmBytes = new byte[stream.Length];
                stream.Read(asmBytes, 0, (int)stream.Length);
                return Assembly.Load(asmBytes);
            }

        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public static Stream LoadToStream(string ResourceName)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        }
    }
}
