using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using ClientSetup.WPF;

using Microsoft.Win32;

namespace RalviVik.Setup
{
    /// <summary>
    /// Compares the version of a module installed on this machine with the version the setup
    /// offers.
    /// </summary>
    public static class Hotfix
    {
        private static readonly XNamespace wixNS = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        /// <summary>
        /// The installed version, from HKLM\SOFTWARE\RalviVik\[module], value Version; null when
        /// the module is not installed.
        /// </summary>
        public static Version RegistryVersionNumber(ModuleId module)
        {
            using(RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RalviVik\" + module))
            {
                string version = key?.GetValue("Version") as string;
                return version == null ? null : new Version(version);
            }
        }

        /// <summary>
        /// The offered version, from the Version attribute of the module's WixPackageProperties in
        /// the BootstrapperApplicationData.xml that Burn lays in the BA's folder; null when the
        /// package has none.
        /// </summary>
        public static Version ServerVersionNumber(ModuleId module)
        {
            XDocument data = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml"));
            XAttribute version = data.Descendants(wixNS + "WixPackageProperties")
                .Where(x => (string)x.Attribute("Package") == module.ToString())
                .Select(x => x.Attribute("Version"))
                .FirstOrDefault();
            return version == null ? null : new Version(version.Value);
        }

        /// <summary>
        /// True when the module is installed and the setup offers a newer version.
        /// </summary>
        public static bool CheckForHotfix(ModuleId module)
        {
            Version installed = RegistryVersionNumber(module);
            Version offered = ServerVersionNumber(module);
            return installed != null && offered != null && offered > installed;
        }
    }
}
