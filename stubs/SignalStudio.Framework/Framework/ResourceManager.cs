// Stand-in for the Signal Studio shell's resource manager: it opens a resource of a plug-in assembly named by a
// pack-style path ("SignalStudio.PATest;component/Resources/Hints/PA.rtf"). WPF keeps such resources, lowercased,
// in the assembly's "<name>.g.resources"; they are read from there, so that this also works where WPF does not run.
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace SignalStudio.Framework
{
    /// <summary>
    /// Opens resources of the plug-ins.
    /// </summary>
    public interface IResourceManager
    {
        /// <summary>
        /// Opens the resource, or returns null when there is none under that path.
        /// </summary>
        Stream GetStream(string path);
    }

    [Export(typeof(IResourceManager))]
    public class ResourceManager : IResourceManager
    {
        private const string Component = ";component/";

        public Stream GetStream(string path)
        {
            var start = path.StartsWith("pack://application:,,,", StringComparison.OrdinalIgnoreCase) ? "pack://application:,,,".Length : 0;
            var separator = path.IndexOf(Component, start, StringComparison.OrdinalIgnoreCase);
            if (separator < 0)
            {
                return null;
            }

            var assemblyName = path.Substring(start, separator - start).TrimStart('/');
            var resourceName = path.Substring(separator + Component.Length).ToLowerInvariant();

            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == assemblyName)
                ?? Assembly.Load(assemblyName);

            var resources = assembly.GetManifestResourceStream(assemblyName + ".g.resources");
            if (resources == null)
            {
                return null;
            }

            using (var set = new ResourceSet(resources))
            {
                var stream = set.GetObject(resourceName) as Stream;
                if (stream == null)
                {
                    return null;
                }

                var copy = new MemoryStream();
                stream.CopyTo(copy);
                copy.Position = 0;
                return copy;
            }
        }
    }
}
