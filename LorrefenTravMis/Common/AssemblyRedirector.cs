using System;
using System.IO;
using System.Reflection;

namespace Lorrefen.TravMis.Common
{
    // Resolves a small set of support assemblies that may be requested at a
    // version that is not available: an already-loaded copy with the same
    // name is reused, otherwise the file is loaded from the install directory.
    // Returning null leaves the CLR's normal failure path in place so a
    // genuinely missing assembly still fails cleanly.
    internal static class AssemblyRedirector
    {
        private static readonly string[] RedirectNames =
        {
            "System.Memory",
            "System.Buffers",
            "System.Numerics.Vectors",
            "System.Runtime.CompilerServices.Unsafe",
            "System.Threading.Tasks.Extensions",
            "System.ValueTuple",
            "System.Text.Encoding.CodePages",
        };

        private static bool installed;

        public static void Install()
        {
            if (installed)
            {
                return;
            }
            installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                AssemblyName want = new AssemblyName(args.Name);
                foreach (string target in RedirectNames)
                {
                    if (!string.Equals(want.Name, target, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Another bind may already have the name loaded at a
                    // different version. Reuse it rather than loading a second
                    // copy of the same identity.
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (string.Equals(a.GetName().Name, target, StringComparison.OrdinalIgnoreCase))
                        {
                            return a;
                        }
                    }
                    string dir = Path.GetDirectoryName(typeof(AssemblyRedirector).Assembly.Location);
                    if (string.IsNullOrEmpty(dir))
                    {
                        return null;
                    }
                    string candidate = Path.Combine(dir, target + ".dll");
                    if (File.Exists(candidate))
                    {
                        DiagnosticLog.Info("AssemblyRedirector.Resolve", new { requested = args.Name, located = candidate });
                        return Assembly.LoadFrom(candidate);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn(
                    "AssemblyRedirector.Resolve",
                    ex.Message,
                    new { requested = args.Name });
            }
            return null;
        }
    }
}
