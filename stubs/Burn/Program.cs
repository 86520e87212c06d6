// Start of the Burn stand-in: like Burn's managed host it gives the BA a domain of its own, with
// the BA's folder as its base and the BA's BootstrapperCore.config as its configuration.
using System;
using System.IO;
using System.Reflection;

namespace Burn
{
    public static class Program
    {
        /// <summary>
        /// ClientSetup.exe [/quiet | /passive] [/uninstall]; the package states are kept in
        /// MachineState.xml beside it.
        /// </summary>
        public static void Main(string[] args)
        {
            string self = Assembly.GetEntryAssembly().Location;
            string folder = Path.GetDirectoryName(self);
            var setup = new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config")
            };
            AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            var engine = (Engine)domain.CreateInstanceAndUnwrap(typeof(Engine).Assembly.FullName, typeof(Engine).FullName, false, 0, null,
                new object[] { Path.Combine(folder, "MachineState.xml"), self }, null, null);
            int exitCode = engine.Run(args);
            Console.WriteLine("Exit code: " + exitCode);
            // The BA's UI thread is still in its event loop; Burn ends the process here too.
            Environment.Exit(exitCode);
        }
    }
}
