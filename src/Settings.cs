/*
 * Reads module visibility flags and three download URLs from an XML file at construction. Any load
 * or parse failure is logged and swallowed, leaving whatever was read before the failure: an empty
 * or partial visibility table and null URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RalviVik.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ClientSetup.WPF
{
    public class Settings
    {
        private readonly Dictionary<ModuleId, bool> _visible;
        public Dictionary<ModuleId, bool> Visible
        {
            get { return _visible;}
            set
            {
                // Merges into the existing table rather than replacing it; Dictionary.Add throws
                // when a key is already present.
                foreach (var kvp in value)
                {
                    _visible.Add(kvp.Key, kvp.Value);
                }
            }
        }

        public string MsiUrl { get; set; }
        public string ClientSetupUrl { get; set; }
        public string PlatformBaseUrl { get; set; }

        public Settings(string webClientPath)
        {
            _visible = new Dictionary<ModuleId, bool>();
            XDocument moduleVisibility = null;
            try
            {
                moduleVisibility = XDocument.Load(webClientPath);
            }
            catch (Exception ex)
            {
                // A failed load leaves the visibility table empty and all URLs null.
                DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "Download failed. Maybe the downloaded client setup was improperly renamed.");
                DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "EXCEPTION: " + ex.Message);
            }

            if (moduleVisibility != null)
            {
                try
                {
                    var xmlNamespace = (XNamespace) "http://dev.ralvivik.com/schema/internal/setup";
                    var modules = moduleVisibility.Descendants(xmlNamespace + "Module");
                    var modulesList = modules as IList<XElement> ?? modules.ToList();
                    if (modulesList.Any())
                    {
                        foreach (var module in modulesList)
                        {
                            // Enum.Parse throws on an unknown id and Boolean.Parse on anything but
                            // true or false text, as does Add on a repeated id; the catch below
                            // then stops the loop, keeping the modules added so far.
                            var id = (ModuleId) Enum.Parse(typeof (ModuleId), module.Attribute("Id").Value);
                            _visible.Add(id, Boolean.Parse(module.Value));
                        }
                    }
                    // Each First() throws when its element is missing, so URLs are set in order: a
                    // missing ClientSetupUrl leaves MsiUrl set and the other two null.
                    MsiUrl = moduleVisibility.Descendants(xmlNamespace + "MsiUrl").First().Value;
                    ClientSetupUrl = moduleVisibility.Descendants(xmlNamespace + "ClientSetupUrl").First().Value;
                    PlatformBaseUrl = moduleVisibility.Descendants(xmlNamespace + "PlatformBaseUrl").First().Value;
                }
                catch (Exception ex)
                {
                    DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "Processing module selection settings failed.");
                    DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "EXCEPTION: " + ex.Message);
                    DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "STACK TRACE: " + ex.StackTrace);
                }
            }
        }
    }
}
