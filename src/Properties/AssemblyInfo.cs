using ClientSetup.WPF;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host creates this class as the bootstrapper application.
[assembly: BootstrapperApplication(typeof(DWBootstrapper))]
