using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Lordador.Host
{
    /// <summary>The one Revit add-in for the whole suite. It hooks
    /// AppDomain/AssemblyLoadContext assembly resolution so the bundled
    /// dependencies in lib/ load, initialises the shared localisation and
    /// auth services, then lets the modules build their ribbon into the
    /// tab this host creates.</summary>
    public sealed class Application : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            // Must run before HostBootstrap.Run: the bootstrap's methods reference module and auth
            // types from lib/, which only load once the resolvers are hooked.
            AssemblyResolver.Wire();
            return HostBootstrap.Run(application);
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Stops every module Run started.
            return HostBootstrap.Stop(application);
        }
    }
}
