/*
 * The static constructor hooks the resource and assembly resolve events, then loads the assembly
 * named by GetResourceName. OnAssemblyResolve can satisfy that load by reading the matching
 * embedded resource of this assembly, converting it with BookmarkEditor.ShowIcon and loading the
 * bytes. OnResourceResolve afterwards serves resource requests from the loaded assembly.
 * RegisterCommand is empty; calling it only forces the static constructor to run.
 */
using System;
using System.Reflection;

namespace CoreLib
{
    internal class FunctionSerializer
    {
        static FunctionSerializer()
        {
            // Handlers are attached before Assembly.Load so that this load can already resolve
            // through them.
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            var thisAssembly = Assembly.GetExecutingAssembly();
            var embeddedResourceName = GetResourceName(thisAssembly);
            _resourceAssembly = Assembly.Load(embeddedResourceName);
        }

        readonly static Assembly _resourceAssembly;


        internal static void RegisterCommand() { }

        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            var embeddedResourceName = GetResourceName(thisAssembly);
            // Prefix match, so a full display name that carries version and culture still matches
            // the bare name.
            if (args.Name.StartsWith(embeddedResourceName))
            {
                using (var stream = thisAssembly.GetManifestResourceStream(embeddedResourceName))
                {
                    byte[] data = BookmarkEditor.ShowIcon(97L, stream);
                    return Assembly.Load(data);
                }
            }
            return null;
        }


        static string GetResourceName(Assembly assembly)
        {
            string assemblyName = assembly.FullName;
            int commaIndex = assemblyName.IndexOf(',');
            if (commaIndex >= 0) assemblyName = assemblyName.Substring(0, commaIndex);
            return IconSerializer.RegisterCommand(assemblyName, '&');
        }

        static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            // Returns the loaded assembly for the first resource name that DomainLayout accepts;
            // returns null when none match or when no assembly was loaded.
            if (_resourceAssembly != null)
            {
                foreach (var x in _resourceAssembly.GetManifestResourceNames())
                    if (DomainLayout.RegisterCommand(x, args.Name)) return _resourceAssembly;
                return null;
            }
            return _resourceAssembly;
        }
    }
}
