/*
 * Drives a WiX Burn bootstrapper: Run resets the shared static state, checks that Windows
 * Installer is free, then either shows the window and starts detection or, for any other display
 * mode, issues detect, plan and apply without a window, and finally pumps the WPF dispatcher until
 * it stops. The engine callbacks apply their own logic only in the Full and Passive display modes
 * and otherwise pass straight to the base class. Detection fills three static tables
 * (MachineState, InstallPlan and UpgradeList), which planning then reads to choose each package's
 * requested state, so detection must finish before planning. Window updates from callbacks go
 * through Dispatcher.Invoke onto the thread that ran Run, and the named mutex taken at start is
 * closed by Exit and OnShutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

using ClientSetup.WPF.Controls;
using ClientSetup.WPF.Properties;

using RalviVik.Setup;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Microsoft.Win32;

namespace ClientSetup.WPF
{
    public class DWBootstrapper : BootstrapperApplication
    {
        #region Properties

        /// <summary>
        /// Starts as Install in PreGuiPreparation and becomes Modify when detection leaves modules
        /// to upgrade, unless the XP branch in OnDetectComplete clears the list; SilentInstall
        /// plans with it and OnPlanBegin logs it.
        /// </summary>
        public static Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction InstallationType;

        /// <summary>
        /// Rebuilt by PreGuiPreparation on each Run; the callbacks read Model.Command.Display to
        /// decide whether to apply their own logic or pass through.
        /// </summary>
        public static Model Model
        {
            get;
            private set;
        }

        /// <summary>
        /// Captured on the thread that calls Run, which later blocks in Dispatcher.Run, so each
        /// Dispatcher.Invoke from a callback runs its delegate there and waits until it returns.
        /// </summary>
        public static Dispatcher Dispatcher
        {
            get;
            private set;
        }

        /// <summary>
        ///     Installation Plan with all modules selected by the user to install.
        /// </summary>
        public static Dictionary<ModuleId, RequestState> InstallPlan
        {
            get
            {
                return _plan;
            }
            // Adds each entry to the existing _plan rather than replacing it, so assigning a
            // dictionary with a key already present throws ArgumentException from Add; indexer
            // writes elsewhere in the class overwrite freely instead.
            set
            {
                foreach(var e in value)
                {
                    _plan.Add(e.Key, e.Value);
                }
            }
        }

        /// <summary>
        ///     Represents the packages that are already installed in the machine.
        /// </summary>
        public static Dictionary<ModuleId, PackageState> MachineState
        {
            get
            {
                return _state;
            }
            // Same merge-by-Add behaviour as InstallPlan. OnDetectPackageComplete writes an entry
            // for each detected package, and the plan callbacks index this table directly, so they
            // rely on that entry existing.
            set
            {
                foreach(var e in value)
                {
                    _state.Add(e.Key, e.Value);
                }
            }
        }

        #endregion

        #region Vars

        /// <summary>
        ///     Does the user have all the required prerequisites?
        ///     True: Install all the required prerequisites first.
        ///     False: Do not try to install anything.
        /// </summary>
        private bool requirePrerequisites = true;

        /// <summary>
        /// Holds the last URL built in OnResolveSource; OnDetectComplete hands it to
        /// Engine.SetUpdate as the update download source.
        /// </summary>
        private string downloadPath;
        private string webClientPath;

        #endregion

        #region WIXVars

        /// <summary>
        /// Namespace of the WixPackageProperties elements that NeededDiskSpace reads from
        /// BootstrapperApplicationData.xml.
        /// </summary>
        private readonly XNamespace wixNS = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
        public static MainWindow Form;
        /// <summary>
        /// Set true in PreGuiPreparation and cleared by OnApplyComplete when the apply status is
        /// non-zero.
        /// </summary>
        public static bool Successful;
        public static bool ValidUrl;
        /// <summary>
        /// A List rather than a set, so several detection callbacks can add the same module more
        /// than once; later code tests Contains, Remove drops a single occurrence, and
        /// OnPlanPackageComplete turns any module found here into an Uninstall action.
        /// </summary>
        public static List<ModuleId> UpgradeList;

        public static Dictionary<ModuleId, bool> Visible
        {
            get
            {
                return _visible;
            }
            // Merges by Add like the other static tables; PreGuiPreparation gives _visible a fresh
            // empty dictionary on each Run.
            set
            {
                foreach(var e in value)
                {
                    _visible.Add(e.Key, e.Value);
                }
            }
        }

        /// <summary>
        /// Created in SingleInstance with initial ownership; Exit and OnShutdown close it and null
        /// the field so a second close is skipped.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Built by StartGui from the web client path and read only in the window modes, where its
        /// Visible map decides which packages report to the window.
        /// </summary>
        public static Settings settings;

        #endregion

        #region StartingPoint

        protected override void Run()
        {
            Engine.Log(LogLevel.Verbose, "Starting the RalviVik Desktop Bootstrapping Application.");
            try
            {
                // Must come first: it resets the static tables, builds Model and captures
                // Dispatcher, all of which the switch below and the callbacks read.
                PreGuiPreparation();

                switch(Model.Command.Display)
                {
                    case Display.Full: // Launched by hand?
                    case Display.Passive: // Launched as helper?
                        // When another instance holds the mutex, SingleInstance has already shown
                        // a message and called Exit, so Run returns without entering the
                        // dispatcher loop.
                        if(!SingleInstance())
                        {
                            return;
                        }
                        Engine.Log(LogLevel.Verbose, "Starting user interface");
                        Form = new MainWindow();
                        // StartGui has to run before detection because it creates settings and
                        // sets visibility from the path the window reports.
                        StartGui(Form.WebClientPath());
                        Form.Show();
                        // Detection reads DWBootstrapper.Visible, which StartGui fills.
                        Engine.Detect();
                        break;
                    default:
                        // Any display mode other than Full and Passive, such as None, goes through
                        // detect, plan and apply with no window.
                        SilentInstall();
                        break;
                }
                // Blocks this thread pumping the dispatcher until it is shut down; only then is
                // Model.Result reported through Exit.
                Dispatcher.Run(); //Starts .NET event loop
                Exit(Model.Result);
            }
            catch(Exception exception)
            {
                Engine.Log(LogLevel.Standard, exception.Message);
                Engine.Log(LogLevel.Standard, exception.StackTrace);
                // The exception is written to the engine log and rethrown to the caller of Run.
                throw;
            }
        }
        #endregion

        protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                var module = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                Engine.Log(LogLevel.Standard, "Start detection of " + module + ".");
                // When Hotfix reports an upgrade the module falls into one of four cases, tested
                // in this order: a language pack is dropped from UpgradeList even if another
                // callback added it, while a standard package is added to it and planned Present.
                bool found = Hotfix.CheckForHotfix(module);
                if (found)
                {
                    Engine.Log(LogLevel.Standard, "An upgrade was found for this module. You can ignore the rest of the detection messages for this module.");
                    //Language Pack found
                    if(HiddenPackages.LanguagePackList().Contains(module))
                    {
                        Engine.Log(LogLevel.Verbose, "Found language pack [" + module + "]");
                        InstallPlan[module] = RequestState.ForceAbsent;
                        if(UpgradeList.Contains(module))
                        {
                            UpgradeList.Remove(module);
                        }
                    }

                        // Not supported OS
                    else if(!Util.AllowedOnOperatingSystem(module))
                    {
                        Engine.Log(LogLevel.Verbose, "Found a module that is not supported on your operating system [" + module + "]");

                        // The indexer overwrites any entry that detection already made, as in the
                        // other branches.
                        MachineState[module] = PackageState.Absent;
                        InstallPlan[module] = RequestState.None;

                        // The unsupported module still joins UpgradeList, so
                        // OnDetectPackageComplete records it Absent and OnPlanPackageComplete
                        // gives it an Uninstall action.
                        UpgradeList.Add(module);
                    }
                        // RalviVik Dependency (Server) found.
                    else if(HiddenPackages.RalviVikDependecy(module))
                    {
                        // The dependency check decides the plan; only a Present result adds the
                        // module to UpgradeList, so None or Absent leave the list untouched.
                        InstallPlan[module] = HiddenPackages.CheckDependencyRequestState(module);
                        if(InstallPlan[module] == RequestState.Present)
                        {
                            UpgradeList.Add(module);
                        }
                    }
                        // Standard Package
                    else
                    {
                        Engine.Log(LogLevel.Verbose, "Found a standard package [" + module + "]");
                        UpgradeList.Add(module);
                        InstallPlan[module] = RequestState.Present;
                    }
                }
                else
                {
                    // With no upgrade reported, SecondaryVersionCheck may still record the module
                    // as Present in _state when registry and server versions match.
                    SecondaryVersionCheck(module);
                }
            }
            base.OnDetectPackageBegin(args);
        }

        protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
        {
            DetectRelatedMsiPackageEventArgs relatedMsiPackageEventArgs = args;
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                var module = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                if(HiddenPackages.LanguagePackList().Contains(module))
                {
                    InstallPlan[module] = RequestState.ForceAbsent;
                    if(UpgradeList.Contains(module))
                    {
                        UpgradeList.Remove(module);
                    }
                }
                else if(!Util.AllowedOnOperatingSystem(module))
                {
                    Engine.Log(LogLevel.Standard, module + " is not allowed on your operating system.");
                    _state[module] = PackageState.Absent;
                    InstallPlan[module] = RequestState.None;
                    Engine.Log(LogLevel.Standard, module + " is now scheduled for removal");
                }
                else if(args.Operation == RelatedOperation.MajorUpgrade && Hotfix.RegistryVersionNumber(module) == null)
                {
                    UpgradeList.Add(module);
                    InstallPlan[module] = RequestState.Present;
                }
                // Reinstall the apps if the installed Desktop version is older than 6.5.
                var v65 = new Version(6, 5, 0, 0);
                if(args.PackageId == ModuleId.Desktop.ToString() && (Version)args.Version < v65)
                {
                    InstallPlan[ModuleId.OCRWindow] = RequestState.Present;
                    InstallPlan[ModuleId.ExchangeDW] = RequestState.Present;
                    InstallPlan[ModuleId.OpenInDW] = RequestState.Present;
                    InstallPlan[ModuleId.ECMDrive] = RequestState.Present;
                    UpgradeList.Add(ModuleId.OCRWindow);
                    UpgradeList.Add(ModuleId.ExchangeDW);
                    UpgradeList.Add(ModuleId.OpenInDW);
                    UpgradeList.Add(ModuleId.ECMDrive);
                }
                    
            }
            base.OnDetectRelatedMsiPackage(relatedMsiPackageEventArgs);
        }
        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                if(args.State == PackageState.Present)
                {
                    // One detected Present package is enough to turn prerequisite installation off
                    // for the whole run; OnPlanPackageBegin then plans Prereq_ packages not caught
                    // by an earlier branch as None.
                    requirePrerequisites = false;
                }

                Engine.Log(LogLevel.Verbose, "Finished the detection of " + args.PackageId + ".");

                var module = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                
                // Uninstall MSI if its going to be upgraded through MSP; otherwise a state that
                // detection already recorded for the module stays.
                _state[module] = UpgradeList.Contains(module) ? PackageState.Absent : _state.ContainsKey(module) ? _state[module] : args.State;
                
                // Example: a module in UpgradeList is reported Absent even when MSI detection
                // found it Present, and a module SecondaryVersionCheck marked Present keeps that
                // value over the engine's; the replaced arguments carry the chosen state into the
                // base call.
                args = new DetectPackageCompleteEventArgs(args.PackageId, args.Status, _state[module]);
            }

            base.OnDetectPackageComplete(args);
        }
        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                Engine.Log(LogLevel.Verbose, "Done detecting installed modules.");

                // CoreServices leaves UpgradeList when the OCR check asks for no change (None);
                // the check runs only when CoreServices is in the list.
                if(UpgradeList.Contains(ModuleId.CoreServices) && HiddenPackages.CheckOcrState() == RequestState.None)
                {
                    UpgradeList.Remove(ModuleId.CoreServices);
                }

                if(UpgradeList.Count > 0)
                {
                    Engine.Log(LogLevel.Verbose, "Upgrade List:");
                    foreach(ModuleId module in UpgradeList)
                    {
                        Engine.Log(LogLevel.Verbose, module.ToString());
                    }
                    Engine.Log(LogLevel.Verbose, "End of Upgrade List");
                
                    // The test passes for versions such as 5.1 (Major 5, Minor 1) and fails for
                    // 5.2 or 6.1; when it passes and every queued module is one of XPUninstall's
                    // five, the list is cleared and InstallationType stays Install, otherwise the
                    // run becomes Modify.
                    if(Environment.OSVersion.Version.Major <= 5 && Environment.OSVersion.Version.Minor <= 1 && XPUninstall())
                    {
                        UpgradeList.Clear();
                    }
                    else
                    {
                        InstallationType = LaunchAction.Modify;
                    }
                    // Registers downloadPath as the update's download source with zero size and no
                    // hash; this happens only when UpgradeList was non-empty before the XP check.
                    Engine.SetUpdate(null, downloadPath, 0, UpdateHashType.None, null);
                }
                
                // Detection is finished, so the window is advanced on the UI thread; this happens
                // whether or not anything is queued for upgrade.
                Dispatcher.Invoke(new Action(() => Form.Next()));
            }

            base.OnDetectComplete(args);
        }
        protected override void OnPlanBegin(PlanBeginEventArgs args)
        {
            Engine.Log(LogLevel.Verbose, "LaunchAction = " + InstallationType);
            base.OnPlanBegin(args);
        }
        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                // The branches are tried in order and the first match wins, so the three
                // dependency modules and the operating-system test override whatever detection put
                // in InstallPlan.
                Engine.Log(LogLevel.Verbose, "Starting plan package for " + args.PackageId);
                var module = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                
                //RalviVik Desktop Dependency
                if(module.Equals(ModuleId.Desktop))
                {
                    args.State = HiddenPackages.CheckDesktopState();
                }
                    //CoreServices dependency 
                else if(module.Equals(ModuleId.CoreServices))
                {
                    args.State = HiddenPackages.CheckOcrState();
                }
                //WEB Integration Dependency
                else if(module.Equals(ModuleId.Integration))
                {
                    args.State = HiddenPackages.CheckUpdateState();
                }
                else if(!Util.AllowedOnOperatingSystem(module))
                {
                    Engine.Log(LogLevel.Standard, module + " is not supported on your operating system.");
                    args.State = RequestState.None;
                }
                //Language Pack dependency
                else if(args.PackageId.StartsWith("Language_"))
                {
                    // A supported Language_ package is requested ForceAbsent here regardless of
                    // any InstallPlan entry.
                    args.State = RequestState.ForceAbsent;
                }
                    // Standard Non-Dependency Package
                else if(UpgradeList.Count > 0 && !UpgradeList.Contains(module))
                {
                    // During an upgrade, modules outside UpgradeList keep their current state:
                    // with UpgradeList = [Desktop], an installed ExchangeDW is requested Present
                    // and an uninstalled one Absent. MachineState must hold the module or the
                    // indexer throws KeyNotFoundException.
                    args.State = MachineState[module] == PackageState.Present ? RequestState.Present : RequestState.Absent;
                }
                else if(InstallPlan.ContainsKey(module))
                {
                    // Reached when no upgrade is queued or the module is in UpgradeList; the plan
                    // entry made during detection is used as it stands.
                    args.State = InstallPlan[module];
                }
                    // Prerequisite tasks
                else if(args.PackageId.StartsWith("Prereq_"))
                {
                    if(requirePrerequisites)
                    {
                        // Prerequisites the helper requests Present are grouped under the window's
                        // PrepareSystem step, which the execute callbacks use to route progress.
                        args.State = InstallationHelper.CheckPrerequisite(args.PackageId);
                        if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
                        {
                            if(args.State == RequestState.Present)
                            {   
                                Form.Mwvm.PrepareSystem.Add(module);
                                Engine.Log(LogLevel.Standard, args.PackageId + " was added to PrepareSystem");
                            }
                        }
                    }
                    else
                    {
                        args.State = RequestState.None;
                    }
                }
                    // Default Case
                else if(!args.PackageId.Equals("NetFx40Redist"))
                {
                    // Anything left is requested Absent, except the NetFx40Redist package, which
                    // keeps the engine's default request.
                    args.State = RequestState.Absent;
                }
            }
            base.OnPlanPackageBegin(args);
        }
        protected override void OnPlanTargetMsiPackage(PlanTargetMsiPackageEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                var module = EnumHelper.ParseEnum<ModuleId>(args.PackageId    );
                // The upgrade check below runs second, so Present wins over Absent for modules
                // being upgraded.
                if(InstallPlan.ContainsKey(module) && InstallPlan[module] == RequestState.Absent)
                {
                    args.State = RequestState.Absent;
                }
                // A module in neither InstallPlan as Absent nor UpgradeList keeps the target state
                // the engine chose.
                if(UpgradeList.Contains(module))
                {
                    args.State = RequestState.Present;
                }
            }
            base.OnPlanTargetMsiPackage(args);
        }
        protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
        {
            PlanPackageCompleteEventArgs planPackageCompleteEventArgs = args;
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                var module = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                // Modules queued for upgrade are planned as an uninstall of the installed MSI,
                // matching OnDetectPackageComplete reporting them Absent; other modules keep the
                // engine's execute action.
                ActionState toPass = UpgradeList.Contains(module) ? ActionState.Uninstall : args.Execute;
                // The rebuilt arguments take the current state from MachineState, which throws
                // KeyNotFoundException if the module has no entry, and the requested state from
                // InstallPlan when it has one, else the engine's request.
                planPackageCompleteEventArgs = new PlanPackageCompleteEventArgs(args.PackageId, args.Status,
                    MachineState[module], InstallPlan.ContainsKey(module) ? InstallPlan[module] : args.Requested, toPass, args.Rollback);

                // This tests the engine's original request, not the InstallPlan value, and Major
                // == 5 matches any 5.x Windows version.
                if(args.PackageId == "Desktop" && args.Requested == RequestState.Present && Environment.OSVersion.Version.Major == 5)
                {
                    InstallationHelper.DesktopXPWorkaround();
                }
            }

            base.OnPlanPackageComplete(planPackageCompleteEventArgs);
        }
        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                // A module missing from InstallPlan is not planned Present, as in OnApplyComplete.
                if((InstallPlan.ContainsKey(ModuleId.Desktop) && InstallPlan[ModuleId.Desktop] == RequestState.Present) || (InstallPlan.ContainsKey(ModuleId.OCRWindow) && InstallPlan[ModuleId.OCRWindow] == RequestState.Present) || (InstallPlan.ContainsKey(ModuleId.ExchangeDW) && InstallPlan[ModuleId.ExchangeDW] == RequestState.Present)
                   || (InstallPlan.ContainsKey(ModuleId.OpenInDW) && InstallPlan[ModuleId.OpenInDW] == RequestState.Present) || (InstallPlan.ContainsKey(ModuleId.ECMDrive) && InstallPlan[ModuleId.ECMDrive] == RequestState.Present) || (InstallPlan.ContainsKey(ModuleId.PrereqKB946308) && InstallPlan[ModuleId.PrereqKB946308] == RequestState.Present)
                   || (InstallPlan.ContainsKey(ModuleId.PrereqKB950098) && InstallPlan[ModuleId.PrereqKB950098] == RequestState.Present) || (InstallPlan.ContainsKey(ModuleId.DesktopTask) && InstallPlan[ModuleId.DesktopTask] == RequestState.Present)
                   || (InstallPlan.ContainsKey(ModuleId.PrereqMsi45) && InstallPlan[ModuleId.PrereqMsi45] == RequestState.Present))
                {
                    try
                    {
                        // Every running RalviVik.Desktop process is killed.
                        Process[] all = Process.GetProcesses();
                        foreach(Process p in all)
                        {
                            if(p.ProcessName.Equals("RalviVik.Desktop", StringComparison.OrdinalIgnoreCase))
                            {
                                // Kill can throw, for example when the process has already exited
                                // or access is denied; the catch below logs the exception and
                                // rethrows it.
                                p.Kill();
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Engine.Log(LogLevel.Standard, e.Message);
                        Engine.Log(LogLevel.Standard, e.StackTrace);
                        throw;
                    }
                }

                if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
                {
                    // Disk space is checked only after planning, once InstallPlan and MachineState
                    // are final, because NeededDiskSpace sums sizes from both.
                    CalculateDiskSpace();
                }
            }
            base.OnPlanComplete(args);
        }

        #region Applying methods

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                {
                    Engine.Log(LogLevel.Verbose, "Apply completed: " + args.Status);
                    try
                    {
                        // Within this method Successful only moves from true to false, so a single
                        // failed apply marks the run failed.
                        if(args.Status != 0)
                        {
                            Successful = false;
                        }

                        // When any of these modules was planned Present, the installed executable
                        // is started with /createDefaultConnection.
                        if((InstallPlan.ContainsKey(ModuleId.Desktop) && InstallPlan[ModuleId.Desktop] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.OCRWindow) && InstallPlan[ModuleId.OCRWindow] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.ExchangeDW) && InstallPlan[ModuleId.ExchangeDW] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.OpenInDW) && InstallPlan[ModuleId.OpenInDW] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.ECMDrive) && InstallPlan[ModuleId.ECMDrive] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.DesktopTask) && InstallPlan[ModuleId.DesktopTask] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.PrereqKB946308) && InstallPlan[ModuleId.PrereqKB946308] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.PrereqKB950098) && InstallPlan[ModuleId.PrereqKB950098] == RequestState.Present)
                           || (InstallPlan.ContainsKey(ModuleId.PrereqMsi45) && InstallPlan[ModuleId.PrereqMsi45] == RequestState.Present))
                        {
                            // On 64-bit Windows the Program Files (x86) folder is used, otherwise
                            // Program Files; the executable path is that folder plus two
                            // subfolders and the file name.
                            string systemFolder = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
                            string desktopPath = Path.Combine(systemFolder, "RalviVik", "Desktop", "RalviVik.Desktop.exe");

                            if(File.Exists(desktopPath))
                            {
                                ProcessStartInfo psi = new ProcessStartInfo(desktopPath);
                                psi.Arguments = "/createDefaultConnection";
                                try
                                {
                                    Process.Start(psi);
                                }
                                catch(Exception e)
                                {
                                    Engine.Log(LogLevel.Error, e.Message);
                                    Engine.Log(LogLevel.Error, e.StackTrace);
                                    // A start failure is logged at Error here, then again at
                                    // Standard by the outer catch, and rethrown from the callback.
                                    throw;
                                }
                            }
                            else
                            {
                                Model.Engine.Log(LogLevel.Error, "RalviVik.Desktop.exe was not found and could not be started.");
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Engine.Log(LogLevel.Standard, e.Message);
                        Engine.Log(LogLevel.Standard, e.StackTrace);
                        throw;
                    }

                    bool restart = false;
                    // The user is asked only when the engine reports a restart; with
                    // ApplyRestart.None, restart stays false and Result is left as it was.
                    if(args.Restart != ApplyRestart.None)
                    {
                        Dispatcher.Invoke(new Action(() => restart = Form.RestartRequired()));
                    }

                    if(restart)
                    {
                        args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart;
                    }
                    Engine.Log(LogLevel.Verbose, "Transition GUI to completed installation");
                    // Runs after the restart decision, so the window moves on only once Result has
                    // been set.
                    Dispatcher.Invoke(new Action(() => Form.Next()));
                }
            }
            base.OnApplyComplete(args);
        }
        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                {
                    // A package listed in the window's PrepareSystem or FinalizeInstallation group
                    // is reported under that group's id, so the window shows one entry per group.
                    var package = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                    if(Form.Mwvm.PrepareSystem.Contains(package))
                    {
                        package = ModuleId.PrepareSystem;
                    }
                    else if(Form.Mwvm.FinalizeInstallation.Contains(package))
                    {
                        package = ModuleId.FinalizeInstallation;
                    }

                    // This tests the id after remapping; when it is not in PrepareSystem, the
                    // PrepareSystem step is marked completed before the package's own step starts.
                    if(!Form.Mwvm.PrepareSystem.Contains(package))
                    {
                        Dispatcher.Invoke(new Action(() => Form.PackageInstallationCompleted(ModuleId.PrepareSystem, true)));
                    }

                    // Only packages the settings mark visible get a start notification in the
                    // window.
                    if(settings.Visible[package])
                    {
                        Dispatcher.Invoke(new Action(() => Form.StartPackageInstall(package)));
                    }
                }
            }
            base.OnExecutePackageBegin(args);
        }
        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                {
                    // Only the PrepareSystem group is folded into one id here;
                    // FinalizeInstallation packages report progress under their own id.
                    var package = Form.Mwvm.PrepareSystem.Contains(EnumHelper.ParseEnum<ModuleId>(args.PackageId)) ? ModuleId.PrepareSystem : EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                    
                    if(args.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Error)
                    {
                        Dispatcher.Invoke(new Action(() => Form.OnError(package)));
                    }
                    else
                    {
                        // Starts as the engine's result so packages that are not visible pass it
                        // through unchanged; for visible ones the window's reply replaces it.
                        var dispatcherResult = args.Result;
                        if(settings.Visible[package])
                        {
                            Dispatcher.Invoke(new Action(() => dispatcherResult = Form.UpdateInstallationProgress(package, args.ProgressPercentage)));
                        }

                        if(dispatcherResult == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel)
                        {
                            Engine.Log(LogLevel.Standard, "Cancel button was pressed [Bootstrapper]!");
                            // Returning Cancel in args.Result is what asks the engine to stop; the
                            // window text is then updated on the UI thread.
                            args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                            Dispatcher.Invoke(new Action(() => Form.InstallProgressTextChange(Resources.InstallationCancel, package)));
                        }
                    }
                }
            }
            base.OnExecuteProgress(args);
        }
        protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                {
                    var package = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                    if(package == ModuleId.Desktop)
                    {
                        InstallationHelper.ReapplyACL();
                    }

                    // Any package whose id contains Prereq_WI requests a restart after it
                    // completes, whatever result it returned.
                    if(args.PackageId.Contains("Prereq_WI")
                        && args.Result != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart)
                    {
                        args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart;
                    }

                    if(args.PackageId.Contains("VCRedist"))
                    {
                        // A VCRedist package finishing with status 5100 is treated as Ok.
                        if(args.Status.Equals(5100))
                        {
                            args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                        }
                    }

                    // A group member closes its group's step in the window; a package in
                    // PrepareSystem is never also tested against FinalizeInstallation.
                    if(Form.Mwvm.PrepareSystem.Contains(package))
                    {
                        Dispatcher.Invoke(new Action(() => Form.GraphicPackageCompleted(ModuleId.PrepareSystem)));
                    }
                    else if(Form.Mwvm.FinalizeInstallation.Contains(package))
                    {
                        Dispatcher.Invoke(new Action(() => Form.GraphicPackageCompleted(ModuleId.FinalizeInstallation)));
                    }

                    // Prerequisite packages get no per-package completion even when marked
                    // visible.
                    if(!args.PackageId.StartsWith("Prereq") && settings.Visible[package])
                    {
                        Dispatcher.Invoke(new Action(() => Form.PackageInstallationCompleted(package, true)));
                    }
                }
                // Checked after every package in the window modes, so the finalize step starts as
                // soon as every other module shows Done.
                StartFinalize();
            }
            base.OnExecutePackageComplete(args);
        }
        protected override void OnCacheBegin(CacheBeginEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                // Passes the ModuleId whose value is 0; OnCacheComplete completes the same id.
                Dispatcher.Invoke(new Action(() => Form.StartPackageInstall(0)));
            }
            base.OnCacheBegin(args);
        }

        #endregion

        #region Downloading methods

        protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                // OverallPercentage covers the whole acquisition, not only the current payload.
                Dispatcher.Invoke(new Action(() => Form.UpdateDownloadProgress(args.OverallPercentage)));
            }
            base.OnCacheAcquireProgress(args);
        }
        protected override void OnCacheComplete(CacheCompleteEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {

                // A zero status is success; any other value marks the caching step failed.
                if(args.Status == 0)
                {
                    Dispatcher.Invoke(new Action(() => Form.PackageInstallationCompleted(0, true)));
                }
                else
                {
                    //Error
                    Dispatcher.Invoke(new Action(() => Form.PackageInstallationCompleted(0, false)));
                }
            }
            // This runs in every display mode, including silent; the modal box with Form as owner
            // is shown on the UI thread, and only in the window modes.
            if(args.Status != 0)
            {
                Engine.Log(LogLevel.Error, "There was a problem acquiring the package. Please check if you have access to the location where the MSIs are stored and if your Root Certificates are all up to date.");
                Engine.Log(LogLevel.Debug, string.Format("Status: {0}", args.Status));
                System.Windows.Window thisWindow = Form;            
                if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
                {
                    Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(thisWindow, Resources.DownloadError, Resources.WindowTitle, MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.None)));
                }
            }
            base.OnCacheComplete(args);
        }

        #endregion

        #region ErrorHandling

        protected override void OnError(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                Engine.Log(LogLevel.Standard, "The following error was caught by the bootstrapper: " + args.ErrorCode + " :: " + args.ErrorMessage);
                // Only error code 350 offers a restart, and only when the user accepts it in
                // ShowRestartMessage; other codes leave Result as the engine set it.
                if(args.ErrorCode == 350 && ShowRestartMessage())
                {
                    args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart;
                }
                var package = EnumHelper.ParseEnum<ModuleId>(args.PackageId);
                if(Form.Mwvm.PrepareSystem.Contains(package))
                {
                    package = ModuleId.PrepareSystem;
                }
                else if(Form.Mwvm.FinalizeInstallation.Contains(package))
                {
                    package = ModuleId.FinalizeInstallation;
                }
            }
            base.OnError(args);
        }
        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                Process p = Process.GetCurrentProcess();
                // Path of the running executable, used below as the local source for payloads that
                // have no download source.
                string localSource = p.MainModule.FileName;
                
                // Three cases: a payload with a download source is redirected to the configured
                // server, one whose local source is elsewhere is pointed at this executable and
                // retried, and one already pointing here is accepted.
                if(!String.IsNullOrEmpty(args.DownloadSource))
                {
                    try
                    {
                        string path = settings.MsiUrl;

                        if(args.PackageOrContainerId.StartsWith("Prereq"))
                        {
                            path = Path.Combine(path, "Prerequisites");
                        }

                        if(args.PackageOrContainerId.Contains("VCRedist11"))
                        {
                            path = Path.Combine(path, "VCRedist11");
                        }
                        else if(args.PackageOrContainerId.Contains("VCRedist10"))
                        {
                            path = Path.Combine(path, "VCRedist10");
                        }

                        // Only the file name of the original download source is kept. Example: a
                        // Prereq_ package whose id contains VCRedist11 and whose source ends in
                        // vc.exe resolves to MsiUrl/Prerequisites/VCRedist11/vc.exe after the
                        // slash replacement.
                        path = Path.Combine(path, Path.GetFileName(args.DownloadSource));
                        path = path.Replace('\\', '/');

                        // Each resolve overwrites this, so OnDetectComplete sees the most recent
                        // URL.
                        downloadPath = path;

                        // Empty user and password strings are passed; Result.Download tells the
                        // engine to fetch from the new URL.
                        Engine.SetDownloadSource(args.PackageOrContainerId, args.PayloadId, path, string.Empty, string.Empty);
                        args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Download;
                    }
                    catch(Exception e)
                    {
                        Engine.Log(LogLevel.Error, e.Message);
                        Engine.Log(LogLevel.Error, e.StackTrace);
                        Engine.Log(LogLevel.Standard, args.DownloadSource);
                        Engine.Log(LogLevel.Standard, args.LocalSource);
                        throw;
                    }
                }
                else if(args.LocalSource != localSource)
                {
                    Engine.SetLocalSource(args.PackageOrContainerId, args.PayloadId, localSource);
                    // Retry makes the engine resolve the payload again with the new local source.
                    args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Retry;
                }
                else
                {
                    args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                }
            }
            base.OnResolveSource(args);
        }

        #endregion

        #region ExitMethods

        protected override void OnShutdown(ShutdownEventArgs args)
        {
            if(mutex != null)
            {
                mutex.Close();
                mutex = null;
            }

            Engine.Log(LogLevel.Standard, String.Format("Exiting with code {0}", args.Result));
            // None and Ok quit with 0; any other result, such as Cancel or Error, quits with 1603.
            if(args.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.None || args.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok)
            {
                Engine.Quit(0);
            }
            else
            {
                Engine.Quit(1603);
            }
            base.OnShutdown(args);
        }
        protected override void OnSystemShutdown(SystemShutdownEventArgs args)
        {
            // The box has no owner window; Yes maps to Restart and No to Ok.
            args.Result = System.Windows.MessageBox.Show(Resources.RestartRequired, Resources.RestartRequiredTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes ? 
                          Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
            
            base.OnSystemShutdown(args);
        }

        protected override void OnRestartRequired(RestartRequiredEventArgs args)
        {
            Engine.Log(LogLevel.Standard, "Now entering OnRestartRequired");
            if(Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
            {
                // Outside the window modes the engine's Restart value is kept; in them the user's
                // answer replaces it.
                Dispatcher.Invoke(new Action(() => args.Restart = Form.RestartRequired()));
            }
            if(args.Restart)
            {
                // OpenSubKey with write access returns null when the key is missing, and the value
                // write is then skipped.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true);
                // This writes the running setup under RunOnce so it starts again after reboot.
                key?.SetValue("DWBootstrapper", Process.GetCurrentProcess().MainModule.FileName, RegistryValueKind.String);
            }

            base.OnRestartRequired(args);
        }

        #endregion

        private void CalculateDiskSpace()
        {
            Engine.Log(LogLevel.Standard, "Calculating disk space requirements...");
            try
            {
                long neededDiskSpace = 0;

                string dwinstallpath = Form.GetAssemblyLocation();
                // Example: two packages of 300 and 200 bytes give 500, doubled to 1000 below; with
                // 800 free the user sees the retry prompt.
                neededDiskSpace = NeededDiskSpace(neededDiskSpace, dwinstallpath);
                //In case there's a problem getting the size, we will need more space to ensure success during setup
                neededDiskSpace = neededDiskSpace * 2;

                // Overwritten on each pass of the loop before the comparison.
                long freeSpace = long.MaxValue;
                string drivePath = string.Empty;

                do
                {
                    try
                    {
                        // The drive is the root of the same folder that holds
                        // BootstrapperApplicationData.xml, and it is measured again on each retry
                        // so freed space is seen.
                        drivePath = Path.GetPathRoot(dwinstallpath);
                        DriveInfo d = new DriveInfo(drivePath);
                        freeSpace = d.AvailableFreeSpace;
                    }
                    catch(Exception)
                    {
                        Engine.Log(LogLevel.Error, "Unable to check disk space for the " + drivePath + " disk.");
                        throw;
                    }
                    Engine.Log(LogLevel.Standard, "The disk space for your " + drivePath + " hard drive is: " + freeSpace);
                    Engine.Log(LogLevel.Standard, "The recommended space required for the installation as requested is: " + neededDiskSpace);

                    if(freeSpace < neededDiskSpace)
                    {
                        System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(Resources.DiskSpaceError, Resources.HeaderInstalling, System.Windows.Forms.MessageBoxButtons.RetryCancel);

                        Engine.Log(LogLevel.Error, "There is not sufficient disk space available to install the selected apps. Please clear some disk space and try again.");
                        // Retry loops back to measure again; Cancel reports 1603 to the engine and
                        // then ends the process at once.
                        if(result == System.Windows.Forms.DialogResult.Cancel)
                        {
                            Exit(1603);
                            Environment.Exit(1603);
                        }
                    }
                } while(freeSpace < neededDiskSpace);
            }
            catch(Exception e)
            {
                Engine.Log(LogLevel.Error, "The following error happened while calculating disk space:");
                Engine.Log(LogLevel.Error, e.Message);
                Engine.Log(LogLevel.Error, e.StackTrace);
                // Each failure, including a missing or unreadable XML file, is logged and rethrown
                // into OnPlanComplete.
                throw;
            }
        }

        private void StartFinalize()
        {
            bool secondBegins = true;
            foreach(Controls.Module module in Form.Mwvm.Modules)
            {
                // FinalizeInstallation itself is ignored; any other module not Done blocks the
                // start, and an empty module list starts it straight away.
                if(module.State != ModuleState.Done && module.Id != ModuleId.FinalizeInstallation)
                {
                    secondBegins = false;
                }
            }
            if(secondBegins)
            {
                Dispatcher.Invoke(new Action(() => Form.StartPackageInstall(ModuleId.FinalizeInstallation)));
            }
        }

        #region Hotfixing

        private void SecondaryVersionCheck(ModuleId package)
        {
            Version registry = Hotfix.RegistryVersionNumber(package);
            Version server = Hotfix.ServerVersionNumber(package);
            
            if(registry == server)
            {
                _state[package] = PackageState.Present;
            }
        }

        #endregion

        /// <summary>
        ///     Checks if all requested packages are prerequisites.
        ///     If every package to be uninstalled is a prerequisite, then cancel uninstallation.
        /// </summary>
        /// <returns> True: All requested actions are Prerequisites. </returns>
        private bool XPUninstall()
        {
            bool result = true;

            List<ModuleId> prerequisites = new List<ModuleId>
            {
                ModuleId.PrereqMsi45,
                ModuleId.PrereqKB946308,
                ModuleId.PrereqKB950098,
                ModuleId.Integration,
                ModuleId.CoreServices
            };

            // Example: [PrereqMsi45, CoreServices] gives true and [PrereqMsi45, Desktop] gives
            // false; an empty list gives true.
            foreach(ModuleId module in UpgradeList)
            {
                if(!prerequisites.Contains(module))
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        ///     Checks the XML file for the amount of space we will require for the installation
        /// </summary>
        /// <param name="totalSize">
        ///     The initial amount of space as set by the bootstrapper.  Sometimes that value is incorrect,
        ///     so we will use manual calculation
        /// </param>
        /// <param name="folder">
        ///     The path to the BootstrapperApplicationData.xml.  The file should be in the same folder as the
        ///     .exe.
        /// </param>
        private long NeededDiskSpace(long totalSize, string folder)
        {
            XDocument settings = XDocument.Load(Path.Combine(folder, "BootstrapperApplicationData.xml"));
            IEnumerable<XElement> package = settings.Descendants(wixNS + "WixPackageProperties");
            // Only modules planned Present that MachineState lists as not yet Present add their
            // size; modules with no MachineState entry are skipped.
            foreach(var item in InstallPlan.Where(x => x.Value == RequestState.Present))
            {
                if(MachineState.ContainsKey(item.Key) && MachineState[item.Key] != PackageState.Present)
                {
                    // The first WixPackageProperties element whose Package attribute equals the
                    // enum name and which carries InstalledSize is used; when none matches,
                    // nothing is added.
                    XElement element = package.FirstOrDefault(x => x.Attribute("Package").Value.Equals(item.Key.ToString()) && x.Attributes("InstalledSize").Any());
                    if(element != null)
                    {
                        // Int64.Parse throws on a non-numeric size.
                        totalSize += Int64.Parse(element.Attribute("InstalledSize").Value);
                    }
                }
            }
            return totalSize;
        }

        private bool ShowRestartMessage()
        {
            // Invoke blocks the calling thread until the user has answered in the window.
            bool restart = false;
            // The window belongs to the UI thread, so its owner is taken there.
            Dispatcher.Invoke(new Action(() => restart = Form.ShowRestartMessage(System.Windows.Window.GetWindow(Form))));
            return restart;
        }
        
        #region NormalLaunch

        private void SilentInstall()
        {
            // Detect, plan and apply are issued in that order with the InstallationType set in
            // PreGuiPreparation; in this mode the callbacks leave the tables alone, so the
            // engine's own choices stand.
            Engine.Detect();
            Engine.Plan(InstallationType);
            IntPtr hwnd = IntPtr.Zero;
            // IntPtr.Zero passes no parent window handle to the apply.
            Engine.Apply(hwnd);
            Exit(Model.Result);
        }

        private void PlanSilentInstallation()
        {
            foreach(KeyValuePair<ModuleId, PackageState> module in MachineState)
            {
                if(module.Key.Equals(ModuleId.PrereqKB946308))
                {
                    InstallPlan[ModuleId.PrereqKB946308] = Environment.Is64BitOperatingSystem ? RequestState.Absent : RequestState.Present;
                }
                else if(module.Key.Equals(ModuleId.PrereqKB950098))
                {
                    InstallPlan[ModuleId.PrereqKB950098] = Environment.Is64BitOperatingSystem ? RequestState.Present : RequestState.Absent;
                }
                else if(module.Key.ToString().Contains("Languages"))
                {
                    InstallPlan[module.Key] = RequestState.Absent;
                }
                else if(module.Key.ToString().StartsWith("Prereq"))
                {
                    Engine.Log(LogLevel.Verbose, "Prereq found: " + module.Key);
                    InstallPlan[module.Key] = RequestState.None;
                }
                else
                {
                    InstallPlan[module.Key] = RequestState.Present;
                }
            }
        }

        #endregion

        #region WriteToParentLine

        public void Exit(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result exitCode)
        {
            if(mutex != null)
            {
                mutex.Close();
                mutex = null;
            }

            Engine.Log(LogLevel.Standard, String.Format("Exiting with code {0}", exitCode));
            // Casts the Result enum to its integer value for the engine.
            Engine.Quit((int)exitCode);
        }
        /// <summary>
        /// Same as the Result overload but takes a raw exit code, as CalculateDiskSpace does with
        /// 1603.
        /// </summary>
        public void Exit(int exitCode)
        {
            if(mutex != null)
            {
                mutex.Close();
                mutex = null;
            }

            Engine.Log(LogLevel.Standard, String.Format("Exiting with code {0}", exitCode));
            Engine.Quit(exitCode);
        }

        private void StartGui(string webClientPath)
        {
            Engine.Log(LogLevel.Standard, "Client setup info path was found to be: " + webClientPath);
            Engine.Variables<string> stringVariables = Engine.StringVariables;
            // The path is stored in the SettingsPath engine variable only when the engine exposes
            // string variables.
            if(stringVariables != null)
            {
                stringVariables["SettingsPath"] = webClientPath;
            }
            InstallationHelper.CheckVisibility(webClientPath);
            settings = new Settings(webClientPath);
        }

        private bool SingleInstance()
        {
            bool mutexCreated;
            // Requests initial ownership; mutexCreated is false when a mutex of this name already
            // exists. The field keeps the Mutex either way, so Exit can close it.
            mutex = new Mutex(true, "RalviVik Desktop Apps Mutex F1096BB9-CFDF-4AD1-91D8-9AA8805784A8", out mutexCreated);
            if(!mutexCreated)
            {
                System.Windows.MessageBox.Show(Resources.InstallerBlockedMessage, Resources.InstallerBlockedTitle, MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                Engine.Log(LogLevel.Error, "Installer already running");
                Exit(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Error);
            }
            return mutexCreated;
        }

        #endregion

        private bool WindowsInstallerReady()
        {
            bool rebootRequired = false;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing");

            // A missing key counts as no pending reboot. The Windows Update key is read only when
            // the servicing key reported none, so the result is true only when neither subkey
            // exists.
            if(key != null && key.GetSubKeyNames().Contains("RebootPending"))
            {
                rebootRequired = true;
                Engine.Log(LogLevel.Verbose, "The following registry key was found: HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending");
                Engine.Log(LogLevel.Verbose, "The means that Windows Installer is blocked and a restart of the computer is required before this installation can proceed.");
            }
            else
            {
                Engine.Log(LogLevel.Verbose, "Component Based Servicing\\RebootPending was not found");
            }

            if(!rebootRequired)
            {
                RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update");

                if(key2 != null && key2.GetSubKeyNames().Contains("RebootRequired"))
                {
                    rebootRequired = true;
                    Engine.Log(LogLevel.Verbose, "The following registry key was found: HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired");
                    Engine.Log(LogLevel.Verbose, "The means that Windows Installer is blocked and a restart of the computer is required before this installation can proceed.");
                }
                else
                {
                    Engine.Log(LogLevel.Verbose, "WindowsUpdate\\Auto Update\\RebootRequired was not found in the registry.");
                }
            }
            return !rebootRequired;
        }

        private void PreGuiPreparation()
        {
            _state = new Dictionary<ModuleId, PackageState>();
            Successful = true;
            // The setter merges an empty dictionary into the old _plan and the next line replaces
            // _plan, so InstallPlan starts empty after both lines.
            InstallPlan = new Dictionary<ModuleId, RequestState>();
            _plan = new Dictionary<ModuleId, RequestState>();
            _visible = new Dictionary<ModuleId, bool>();
            UpgradeList = new List<ModuleId>();
            InstallationType = LaunchAction.Install;
            Model = new Model(this);
            // WaitForInstallerServiceToBeFree gets a one-minute limit and is called only when the
            // registry shows no pending reboot.
            if(!WindowsInstallerReady() || !Util.WaitForInstallerServiceToBeFree(new TimeSpan(0, 1, 0)))
            {
                Engine.Log(LogLevel.Standard, "Windows Installer is not ready to process this installation. Restarting your computer should fix the problem.");
                System.Windows.MessageBox.Show(Resources.WindowsInstallerRestartPending, Resources.RestartRequiredTitle, MessageBoxButton.OK);
                Engine.Quit(3010);
            }
            // Taken after the installer check and before any window exists, on the thread that
            // later calls Dispatcher.Run.
            Dispatcher = Dispatcher.CurrentDispatcher;
            InstallationHelper.SetBootstrapper(this);
        }

        #region Vars

        /// <summary>
        /// Static backing stores shared across instances; PreGuiPreparation resets each of them at
        /// the start of every Run.
        /// </summary>
        private static Dictionary<ModuleId, RequestState> _plan;
        private static Dictionary<ModuleId, PackageState> _state;
        private static Dictionary<ModuleId, bool> _visible;

        #endregion
    }
}
