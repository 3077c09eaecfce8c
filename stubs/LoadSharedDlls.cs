// Stand-in for this project: LoadSharedAssemblies.LoadSharedDlls, the helper the plug-in's
// StartUp.Initialize calls before licensing starts. Written from that caller only:
// it makes the assemblies that lie beside the plug-in resolvable in the given domain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LoadSharedAssemblies
{
    public static class LoadSharedDlls
    {
        // Domain id + folder already patched, so a second Patch adds no second handler.
        private static readonly HashSet<string> patched = new HashSet<string>();

        /// <summary>
        /// Adds an AssemblyResolve handler to the domain that loads
        /// &lt;folder of the assembly&gt;/&lt;simple name&gt;.dll when that file exists.
        /// </summary>
        public static void Patch(AppDomain domain, Assembly assembly)
        {
            string folder = Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(folder))
                return;
            lock (patched)
            {
                if (!patched.Add(domain.Id + "|" + folder))
                    return;
            }
            domain.AssemblyResolve += (sender, args) =>
            {
                string path = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }
}
