/*
 * Builds and drives the installer's module list, working against static state held in
 * DWBootstrapper. FillModuleList combines the visible-module map, the upgrade list and detected
 * machine state, and hands each chosen module to CreateModuleElement, which picks its action, text
 * and image and greys out modules not allowed on the operating system. PlanInstallation later
 * reads the checked entries in Modules, writes request states into DWBootstrapper.InstallPlan,
 * collects prerequisite packages in PrepareSystem and asks the engine to plan.
 * UpdateModuleInstallProgress moves an entry's progress bar through the dispatcher. Planning
 * covers only entries already in Modules, so the list must be filled first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ClientSetup.WPF.Controls;
using RalviVik.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Media;
using ClientSetup.WPF.Properties;

namespace ClientSetup.WPF
{
    public class MainWindowViewModel
    {
        private MainWindow window;
        public ObservableCollection<Module> Modules { get; private set; }
        /// <summary>
        /// Prerequisite packages that planning found necessary; being a set, a package wanted by
        /// several checked modules is recorded once.
        /// </summary>
        public HashSet<ModuleId> PrepareSystem = new HashSet<ModuleId>();
        public int PrepareSystemFinished = 0;
        public HashSet<ModuleId> FinalizeInstallation = new HashSet<ModuleId>();
        public int FinalizeInstallationFinished = 0;
        public MainWindowViewModel(MainWindow parent)
        {
            Modules = new ObservableCollection<Module>();
            window = parent;
        }

        /// <summary>
        /// Runs in one of two modes: when the upgrade list has entries, only visible modules on
        /// that list are shown, pre-checked for upgrade; otherwise every visible module is shown,
        /// checked when it is already on the machine.
        /// </summary>
        public void FillModuleList(MainWindow callingWindow)
        {
            DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Start fill module list");
            // Entries whose value is false are skipped entirely and never become list items.
            foreach (var module in DWBootstrapper.Visible.Where(module => module.Value))
            {
                if (DWBootstrapper.UpgradeList.Count > 0)
                {
                    if (DWBootstrapper.UpgradeList.Contains(module.Key))
                        CreateModuleElement(callingWindow, module.Key, true);
                    // This runs for every visible module in upgrade mode, matched or not, so the
                    // button is enabled once any module is visible.
                    callingWindow.buttonMainWindow.IsEnabled = true;
                }
                else
                {
                    // The upgrade list is empty here, so a checked module gets Uninstall from
                    // CreateModuleElement; a module with no recorded state is left unchecked with
                    // Install.
                    if (DWBootstrapper.MachineState.ContainsKey(module.Key))
                        CreateModuleElement(callingWindow, module.Key, DWBootstrapper.MachineState[module.Key] != PackageState.Absent);
                    else
                        CreateModuleElement(callingWindow, module.Key);
                }
            }
            
            DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "DWBootstrapper.UpgradeList.Count = " + DWBootstrapper.UpgradeList.Count + " || callingWindow.ListView.Items.Count " + callingWindow.ListView.Items.Count);
            // In upgrade mode with no items listed, SystemUpdate is added to the upgrade list and
            // shown as the single checked entry, so the window is never left empty.
            if (callingWindow.ListView.Items.Count == 0 && DWBootstrapper.UpgradeList.Count != 0)
            {
                DWBootstrapper.UpgradeList.Add(ModuleId.SystemUpdate);
                CreateModuleElement(callingWindow, ModuleId.SystemUpdate, true);
            }
            DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "End fill module list");
        }

        /// <summary>
        /// Returns false instead of throwing: First throws when no module has the given id, and any
        /// exception from the UI-thread update is caught in the same way.
        /// </summary>
        public bool UpdateModuleInstallProgress(ModuleId toBeUpdated, int currentPercentage)
        {
            bool result = true;
            try
            {
                Module temp = Modules.First(n => n.Id.Equals(toBeUpdated));
                // Invoke blocks until the bar has been set on the dispatcher's thread, so a
                // failure there reaches the catch below.
                DWBootstrapper.Dispatcher.Invoke(
                    new Action(() => { temp.InstallationProgressBar.Value = currentPercentage; }));
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Client, Migration and SystemHelp start as Absent and become Present only when some
        /// checked module needs them. For example, with only Outlook checked, SystemHelp becomes
        /// Present while Client and Migration stay Absent.
        /// </summary>
        public void PlanInstallation()
        {
            DWBootstrapper.InstallPlan[ModuleId.Client] = RequestState.Absent;
            DWBootstrapper.InstallPlan[ModuleId.Migration] = RequestState.Absent;
            DWBootstrapper.InstallPlan[ModuleId.SystemHelp] = RequestState.Absent;

            foreach (var module in Modules)
            {
                // Unchecked modules get None, so the engine leaves them as they are.
                DWBootstrapper.InstallPlan[module.Id] = module.IsChecked ? DetermineRequestState(module) : RequestState.None;
                // These five modules need the shared client packages; see CheckDesktopState for
                // which ones each requires.
                if (module.Id.Equals(ModuleId.EditAndSend) ||
                    module.Id.Equals(ModuleId.Import) ||
                    module.Id.Equals(ModuleId.PrinterApp) ||
                    module.Id.Equals(ModuleId.ScanApp) ||
                    module.Id.Equals(ModuleId.SmartConnect))
                {
                    if (module.IsChecked)
                        CheckDesktopState(module);
                }

                // Any checked module, whatever its action, pulls in SystemHelp, and queues it for
                // preparation only when it is not already present.
                if (module.IsChecked)
                {
                    DWBootstrapper.InstallPlan[ModuleId.SystemHelp] = RequestState.Present;
                    if (DWBootstrapper.MachineState[ModuleId.SystemHelp] != PackageState.Present)
                        PrepareSystem.Add(ModuleId.SystemHelp);
                }
            }
            // Must come after every InstallPlan entry is written, because the engine plans from
            // those entries.
            DWBootstrapper.Model.Engine.Plan(DWBootstrapper.InstallationType);
        }

        /// <summary>
        /// Every desktop module requires Client, and all except EditAndSend also require Migration.
        /// So checking only EditAndSend plans Client as Present and leaves Migration Absent, while
        /// checking ScanApp plans both.
        /// </summary>
        private void CheckDesktopState(Module module)
        {
            DWBootstrapper.InstallPlan[ModuleId.Client] = RequestState.Present;
            PrepareSystem.Add(ModuleId.Client);
            if (!module.Id.Equals(ModuleId.EditAndSend))
            {
                DWBootstrapper.InstallPlan[ModuleId.Migration] = RequestState.Present;
                PrepareSystem.Add(ModuleId.Migration);
            }
        }

        /// <summary>
        /// Install and Upgrade both map to Present and Uninstall to ForceAbsent; any other action,
        /// such as OnlyGraphic, maps to None.
        /// </summary>
        private RequestState DetermineRequestState(Module module)
        {
            if ((module.possibleAction == ModuleAction.Install) || (module.possibleAction == ModuleAction.Upgrade))
                return RequestState.Present;
            else if (module.possibleAction == ModuleAction.Uninstall)
                return RequestState.ForceAbsent;
            else
                return RequestState.None;
        }

        /// <summary>
        /// The action follows from isChecked and the upgrade list. An unchecked module gets
        /// Install, a checked one on the upgrade list gets Upgrade, and any other checked one gets
        /// Uninstall; SystemUpdate is overridden below.
        /// </summary>
        public void CreateModuleElement(MainWindow callingWindow, ModuleId moduleId, bool isChecked = false)
        {
            // These placeholders remain for any id without a case in the switch below.
            string moduleName = "default";
            string moduleDescription = "default";
            string moduleImagePath = "default";
            ModuleAction action;
            if (isChecked)
            {
                if (DWBootstrapper.UpgradeList.Contains(moduleId))
                    action = ModuleAction.Upgrade;
                else
                    action = ModuleAction.Uninstall;
            }
            else { action = ModuleAction.Install; }
            switch (moduleId)
            {
                case ModuleId.EditAndSend:
                    moduleName = Resources.EditSendName;
                    moduleDescription = Resources.EditSendDescription;
                    moduleImagePath = "images\\Edit and Send.png";
                    break;
                case ModuleId.Outlook:
                    moduleName = Resources.ConnectToOutlookName;
                    moduleDescription = Resources.ConnectToOutlookDescription;
                    moduleImagePath = "images\\Connect to Outlook.png";
                    break;
                case ModuleId.AdminTool:
                    moduleName = Resources.AdminToolName;
                    moduleDescription = Resources.AdminToolDescription;
                    moduleImagePath = "images\\Online Administration.png";
                    break;
                case ModuleId.Toshiba:
                    moduleName = Resources.ConnectToToshibaName;
                    moduleDescription = Resources.ConnectToToshibaDescription;
                    moduleImagePath = "images\\Connect to MFP.png";
                    break;
                case ModuleId.ScanApp:
                    moduleName = Resources.ScanName;
                    moduleDescription = Resources.ScanDescription;
                    moduleImagePath = "images\\Scan App.png";
                    break;
                case ModuleId.Import:
                    moduleName = Resources.ImportName;
                    moduleDescription = Resources.ImportDescription;
                    moduleImagePath = "images\\Import.png";
                    break;
                case ModuleId.PrinterApp:
                    moduleName = Resources.PrinterName;
                    moduleDescription = Resources.PrinterDescription;
                    moduleImagePath = "images\\Printer App.png";
                    break;
                case ModuleId.SmartConnect:
                    moduleName = Resources.SmartConnectName;
                    moduleDescription = Resources.SmartConnectDescription;
                    moduleImagePath = "images\\Smart Connect.png";
                    break;
                case ModuleId.UploadService:
                    moduleName = Resources.UploadServiceName;
                    moduleDescription = Resources.UploadServiceDescription;
                    moduleImagePath = "images\\Upload.png";
                    break;
                case ModuleId.WECRalviVik:
                    moduleName = Resources.WECName;
                    moduleDescription = Resources.WECDescription;
                    moduleImagePath = "images\\Windows Explorer Client.png";
                    break;
                // Shares its text and image with WECRalviVik.
                case ModuleId.WECGlobal:
                    moduleName = Resources.WECName;
                    moduleDescription = Resources.WECDescription;
                    moduleImagePath = "images\\Windows Explorer Client.png";
                    break;
                case ModuleId.WorkflowDesigner:
                    moduleName = Resources.WorkflowDesignerName;
                    moduleDescription = Resources.WorkflowDesignerDescription;
                    moduleImagePath = "images\\Workflow Designer.png";
                    break;
                case ModuleId.SystemUpdate:
                    moduleName = Resources.SystemUpdateName;
                    moduleDescription = Resources.SubheaderUpdateWelcome;
                    moduleImagePath = "images\\Prepare System.png";
                    break;
            }
            // SystemUpdate is always an upgrade, even when it is created unchecked.
            if (moduleId == ModuleId.SystemUpdate)
                action = ModuleAction.Upgrade;
            // The description must be replaced before the Module is built. An incompatible package
            // that is already installed gets the uninstall wording; one that detection never
            // recorded counts as not installed.
            if (!Util.AllowedOnOperatingSystem(moduleId))
            {
                if(!DWBootstrapper.MachineState.ContainsKey(moduleId) || DWBootstrapper.MachineState[moduleId] != PackageState.Present)
                    moduleDescription = Resources.NotCompatibleAppDescription;
                else
                    moduleDescription = Resources.UninstallNotCompatibleAppDescription;
            }
            Module module = new Module(moduleName, moduleDescription, moduleImagePath, moduleId, callingWindow, action);
            // An incompatible module is forced unchecked even when its package is installed, so
            // PlanInstallation plans it as None. Its toggle image is hidden, hover is turned off
            // and its text is greyed.
            if (!Util.AllowedOnOperatingSystem(moduleId))
            {
                DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "Module found that is not allowed on the current operating system.");
                module.IsChecked = false;
                module.hoverActive = false;
                module.ToggleInstallImage.Visibility = Visibility.Hidden;
                module.TextBoxDescription.Foreground = Brushes.LightGray;
                module.ModuleHeadline.Foreground = Brushes.LightGray;
            }
            // Entries are appended in call order, so the list follows the order in which
            // FillModuleList visits the visible modules.
            Modules.Add(module);
        }
    }
}
