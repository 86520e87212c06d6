using ClientSetup.WPF;

using Microsoft.Win32;

using RalviVik.Setup;

using Xunit;

namespace ClientSetup.WPF.Tests
{
    /// <summary>
    /// Hotfix detection reads the installed version from the registry and the offered one from
    /// the bundle's BootstrapperApplicationData.xml (stubs/Burn), which offers Outlook 7.1.0.0 and
    /// no Designer.
    /// </summary>
    public class HotfixTests
    {
        [Theory]
        [InlineData(ModuleId.Outlook, "7.0.5.0", true)]
        [InlineData(ModuleId.Outlook, "7.1.0.0", false)]
        [InlineData(ModuleId.Outlook, null, false)]
        [InlineData(ModuleId.Designer, "1.0.0.0", false)]
        public void AnUpgradeIsFoundOnlyWhenTheBundleOffersANewerVersionThanTheInstalledOne(ModuleId module, string installed, bool upgrade)
        {
            string key = @"SOFTWARE\RalviVik\" + module;
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            try
            {
                if(installed != null)
                {
                    using(RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
                    {
                        created.SetValue("Version", installed);
                    }
                }
                Assert.Equal(upgrade, Hotfix.CheckForHotfix(module));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
