/*
 * Decides whether the three hidden dependency modules should be kept by scanning the
 * bootstrapper's machine state, install plan and visibility table for modules that rely on them.
 * Each check returns a request state that ClientApp uses during detection, and
 * CheckDependencyRequestState routes a dependency id to the same check. The module lists are
 * rebuilt on every call. The private helper reports true when nothing requires the dependency, so
 * callers invert that into Present.
 */
using System;
using System.Collections.Generic;
using RalviVik.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ClientSetup.WPF
{
    public static class HiddenPackages
    {
        /// <summary>
        /// These are the only ids treated as hidden dependencies; each has a matching check in
        /// CheckDependencyRequestState.
        /// </summary>
        private static List<ModuleId> DependencyList()
        {
            return new List<ModuleId>
            {
                ModuleId.Apache,
                ModuleId.ClientSetup,
                ModuleId.Api
            };            
        }

        /// <summary>
        /// Modules whose presence keeps ClientSetup, checked by CheckDesktopState.
        /// </summary>
        private static List<ModuleId> DesktopAppList()
        {
            return new List<ModuleId>
            {
                ModuleId.Agent,
                ModuleId.BatchOCR,
                ModuleId.PdfComplete,
                ModuleId.PdfArchiving,
                ModuleId.LinkToDesktop,
                ModuleId.OcrClassic,
                ModuleId.FieldAssist,
                ModuleId.Designer
            };
        }

        /// <summary>
        /// Modules whose presence keeps Apache, checked by CheckOcrState; a subset of the desktop
        /// list.
        /// </summary>
        private static List<ModuleId> OcrAppList()
        {
            return new List<ModuleId>
            {
                ModuleId.BatchOCR,
                ModuleId.PdfComplete,
                ModuleId.PdfArchiving,
                ModuleId.LinkToDesktop,
                ModuleId.Designer
            };
        }

        internal static List<ModuleId> LanguagePackList()
        {
            return new List<ModuleId> { ModuleId.En, ModuleId.De, ModuleId.Es, ModuleId.It };
        }

        internal static RequestState CheckUpdateState()
        {
            // neededModule turns false as soon as one package is found that keeps Api, and the
            // scan stops there.
            var neededModule = true;
            foreach (var package in DWBootstrapper.InstallPlan)
            {
                // A visible module planned Present keeps Api; only the key is tested, so its
                // visibility flag is not read.
                if (DWBootstrapper.Visible.ContainsKey(package.Key) && package.Value == RequestState.Present)
                {
                    DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "The following package was found to be installed requiring RalviVik Update to be installed as well: " + package.Key);
                    neededModule = false;
                    break;
                }
                // A module already on the machine whose plan leaves it untouched (None) also keeps
                // Api.
                if (DWBootstrapper.MachineState[package.Key] == PackageState.Present && package.Value == RequestState.None)
                {
                    DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "The following package was found to be installed requiring RalviVik Update to be installed as well: " + package.Key);
                    neededModule = false;
                    break;
                }
            }

            // In full or passive UI, Api is added to the system-preparation list on each call,
            // whatever the result below.
            if (DWBootstrapper.Model.Command.Display == Display.Full ||
                DWBootstrapper.Model.Command.Display == Display.Passive)
            {
                DWBootstrapper.Form.Mwvm.PrepareSystem.Add(ModuleId.Api);
            }
                
            if (!neededModule)
            {
                return RequestState.Present;
            }

            return RequestState.Absent;
        }
        
        internal static RequestState CheckDesktopState()
        {
            var desktopApps = DesktopAppList();

            if (!CheckForNeededModule(desktopApps, "Desktop Framework"))
            {
                return RequestState.Present;
            }
            
            return RequestState.Absent;
        }

        internal static RequestState CheckOcrState()
        {
            var desktopApps = OcrAppList();

            if (!CheckForNeededModule(desktopApps, "Common OCR Toolkit"))
            {
                return RequestState.Present;
            }
            
            // Returns None rather than Absent, so ClientApp's public requestState setter can still
            // assign a value later.
            return RequestState.None;
        }

        private static bool CheckForNeededModule(List<ModuleId> desktopApps, string hiddenModuleName)
        {
            var needModule = true;
            // Only list members that are allowed on the OS and already in the install plan count.
            // One planned Present, or one machine-present and planned None, keeps the dependency.
            // For example, BatchOCR installed with plan None makes this return false, so
            // CheckOcrState returns Present.
            foreach (var package in DWBootstrapper.MachineState)
            {
                if (desktopApps.Contains(package.Key))
                {
                    if (Util.AllowedOnOperatingSystem(package.Key) &&
                        DWBootstrapper.InstallPlan.ContainsKey(package.Key) &&
                        DWBootstrapper.InstallPlan[package.Key] == RequestState.Present)
                    {
                        DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, hiddenModuleName + " will not be removed because of " + package.Key);
                        needModule = false;
                        break;
                    }
                    if (Util.AllowedOnOperatingSystem(package.Key) &&
                        DWBootstrapper.MachineState[package.Key] == PackageState.Present &&
                        DWBootstrapper.InstallPlan.ContainsKey(package.Key) &&
                        DWBootstrapper.InstallPlan[package.Key] == RequestState.None)
                    {
                        DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, hiddenModuleName + " will not be removed because of " + package.Key);
                        needModule = false;
                        break;
                    }
                }
            }
            // True means nothing was found that needs the dependency, including when no
            // machine-state entry is in the list.
            return needModule;
        }

        public static bool RalviVikDependecy(ModuleId module)
        {
            var needModule = false;
            // True only for Apache, ClientSetup and Api.
            if (DependencyList().Contains(module))
                needModule = true;

            return needModule;
        }

        /// <summary>
        /// The caller must pass an id for which RalviVikDependecy is true; any other id throws
        /// ArgumentException.
        /// </summary>
        internal static RequestState CheckDependencyRequestState(ModuleId package)
        {
            RequestState requestState = RequestState.None;
            // This is the same mapping of dependency to check that ClientApp applies when a hotfix
            // is found.
            switch (package)
            {
                case ModuleId.Apache:
                    requestState = CheckOcrState();
                    break;
                case ModuleId.ClientSetup:
                    requestState = CheckDesktopState();
                    break;
                case ModuleId.Api:
                    requestState = CheckUpdateState();
                    break;
                default:
                    throw new ArgumentException();
            }
            return requestState;
        }
    }
}
