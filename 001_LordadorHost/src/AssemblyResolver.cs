using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Lordador.Host
{
    /// <summary>Resolves assemblies from the bundled lib/ folder next to the
    /// host assembly.
    /// <para>Two handlers: AppDomain.AssemblyResolve, which loads with
    /// Assembly.LoadFrom, and the Resolving event of the load context that
    /// loaded the host, which loads into that context.</para>
    /// <para>The lib/ folder is flat: every bundled dependency sits at the top
    /// of lib/, so the probe goes straight at lib/&lt;name>.dll. Localised
    /// .resources assemblies are looked up in their culture subfolder.</para></summary>
    internal static class AssemblyResolver
    {
        private static string _libDir;
        private static bool _wired;

        internal static void Wire()
        {
            // Repeat calls are no-ops, so the handlers are never subscribed twice.
            if (_wired) return;
            _wired = true;

            // Scope the lookup to the host assembly's own directory. Never add a
            // folder-enumeration fallback here.
            var hostDir = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            // Stays null when the host location has no directory; ProbePath then resolves nothing.
            _libDir = hostDir == null ? null : Path.Combine(hostDir, "lib");

            AppDomain.CurrentDomain.AssemblyResolve += OnAppDomainResolve;

            // The host may live in a non-default load context; hooking its Resolving event keeps
            // dependencies in the same context as the host.
            var alc = AssemblyLoadContext.GetLoadContext(typeof(AssemblyResolver).Assembly);
            if (alc != null) alc.Resolving += OnAlcResolving;
        }

        private static string ProbePath(AssemblyName name)
        {
            if (_libDir == null || name?.Name == null) return null;

            // Satellite assemblies are probed only under lib/<culture>/. A neutral-culture
            // .resources name falls through to the flat lookup.
            if (name.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(name.CultureInfo?.Name))
            {
                var localized = Path.Combine(_libDir, name.CultureInfo.Name, name.Name + ".dll");
                if (!File.Exists(localized)) return null;
                return localized;
            }

            var flatPath = Path.Combine(_libDir, name.Name + ".dll");
            if (!File.Exists(flatPath)) return null;
            return flatPath;
        }

        private static Assembly OnAppDomainResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var path = ProbePath(new AssemblyName(args.Name));
                // Returning null lets other handlers or the runtime keep trying; a malformed name
                // or a load failure also yields null instead of throwing out of the event.
                return path == null ? null : Assembly.LoadFrom(path);
            }
            catch { return null; }
        }

        private static Assembly OnAlcResolving(AssemblyLoadContext context, AssemblyName name)
        {
            try
            {
                var path = ProbePath(name);
                // Loads into the context that raised the event, not the default one, so types stay
                // identical across the host and its dependencies.
                return path == null ? null : context.LoadFromAssemblyPath(path);
            }
            catch { return null; }
        }
    }
}
