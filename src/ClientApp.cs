/*
 * Tracks one module's detection state and feeds it back into the bootstrapper engine's events.
 * Assigning packageState runs the detection. Detection combines the hotfix check, the OS check and
 * HiddenPackages to set the request state and the upgrade flag, or else compares registry and
 * server versions. PlanPackageComplete and ExecutePackageBegin then rebuild the engine's argument
 * objects from those stored values.
 */
using System;
using RalviVik.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ClientSetup.WPF
{
    public class ClientApp
    {
        private ModuleId _id;
        private RequestState _requestState;
        private PackageState _packageState;
        private bool _upgradeNeeded;
        public bool ClientModule;
        private bool visible;
        private Controls.Module guiElement;
        
        public ModuleId Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public RequestState requestState
        {
            get { return _requestState; }
            set
            {
                // The first non-None value wins: once the state holds anything but None, later
                // assignments are ignored, though detection still writes the field directly.
                if(_requestState == RequestState.None)
                    _requestState = value;
            }
        }

        public PackageState packageState
        {
            get { return _packageState; }
            set
            {
                // The incoming value is stored only while the state is still Unknown, but
                // detection runs on every assignment and may overwrite the field with Absent or
                // Present.
                if(_packageState == PackageState.Unknown)
                    _packageState = value;

                InitialRequestedState(value);
            }
        }

        public bool UpgradeNeeded
        {
            get { return _upgradeNeeded; }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        public Controls.Module GuiElement
        {
            get { return guiElement; }
            set { guiElement = value; }
        }

        public ClientApp(ModuleId incomingId)
        {
            Id = incomingId;
        }

        public PlanPackageCompleteEventArgs PlanPackageComplete(PlanPackageCompleteEventArgs args)
        {
            // A module in the bootstrapper's upgrade list is forced to Install; otherwise the
            // engine's planned action is kept. The returned args carry the stored states, not the
            // incoming ones.
            ActionState action = DWBootstrapper.UpgradeList.Contains(Id) ? ActionState.Install : args.Execute;
            return new PlanPackageCompleteEventArgs(Id.ToString(), args.Status, _packageState, _requestState, action, args.Rollback);
        }

        public ExecutePackageBeginEventArgs ExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            // Detection can set _upgradeNeeded, which forces execution even when the engine would
            // skip the package.
            bool executeNeeded = _upgradeNeeded || args.ShouldExecute;
            return new ExecutePackageBeginEventArgs(Id.ToString(), executeNeeded);
        }


        /// <summary>
        /// Method getting called at startup to determine the state of a package when engine.detect() is called
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public PackageState DetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            return _packageState;
        }

        private void InitialRequestedState(PackageState value)
        {
            DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "Start detection of " + _id + ".");
            
            var foundHotfix = Hotfix.CheckForHotfix(_id);

            if (foundHotfix)
            {
                DWBootstrapper.Model.Engine.Log(LogLevel.Standard, "An upgrade was found for this module. You can ignore the rest of the detection messages for this module.");
                // Only these three language packs are forced absent with no upgrade, and this test
                // runs before the operating-system check.
                if (ModuleId.De.Equals(_id) || ModuleId.It.Equals(_id) || ModuleId.Es.Equals(_id))
                {
                    DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Found language pack [" + _id + "]");
                    _requestState = RequestState.ForceAbsent;
                    _upgradeNeeded = false;
                    return;
                }
                // Modules excluded on the running OS are reported absent and forced absent, so the
                // dependency checks below never run for them.
                if (!Util.AllowedOnOperatingSystem(_id))
                {
                    DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Found a module that is not supported on your operating system [" + _id + "]");
                    _packageState = PackageState.Absent;
                    _requestState = RequestState.ForceAbsent;
                    return;
                }
                // Hidden dependency modules take their request state from what else is installed
                // or planned. When the result is not Present, that state stays and _upgradeNeeded
                // is unchanged. For example, Apache with no OCR app kept yields None, which leaves
                // the public requestState setter open to a later value.
                if (ModuleId.Apache.Equals(_id))
                {
                    _requestState = HiddenPackages.CheckOcrState();
                    if (_requestState == RequestState.Present)
                    {
                        _upgradeNeeded = true;
                        return;
                    }
                }
                else if (ModuleId.ClientSetup.Equals(_id))
                {
                    _requestState = HiddenPackages.CheckDesktopState();
                    if (_requestState == RequestState.Present)
                    {
                        _upgradeNeeded = true;
                        return;
                    }
                }
                else if (ModuleId.Api.Equals(_id))
                {
                    _requestState = HiddenPackages.CheckUpdateState();
                    if(_requestState == RequestState.Present)
                    {
                        _upgradeNeeded = true;
                    }
                }else
                {
                    // Any other module with a hotfix is treated as a standard upgrade: requested
                    // Present and marked for execution.
                    DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Found a standard package [" + _id + "]");
                    _upgradeNeeded = true;
                    _requestState = RequestState.Present;
                    return;
                }
            }
            else
            {
                SecondaryVersionCheck(_id);
            }
        }

        
        private void SecondaryVersionCheck(ModuleId package)
        {
            // Equal versions mark the package Present; unequal ones leave _packageState as it was.
            var currentVersion = Hotfix.RegistryVersionNumber(package);
            var newAvailableVersion = Hotfix.ServerVersionNumber(package);

            if (currentVersion == newAvailableVersion)
            {
                _packageState = PackageState.Present;
            }
        }


    }
}
