// Stand-in for Burn, the WiX v3 engine (a native Windows program): it loads the bootstrapper
// application through its BootstrapperCore.config, as Burn's managed host does, and carries out
// Detect, Plan, Apply and Quit on its own thread against a bundle and a machine-state file. It
// installs nothing: Apply only records the new package states.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class Engine : MarshalByRefObject, IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int E_USERCANCEL = unchecked((int)0x80070642);
        private static readonly XNamespace wixNS = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        private readonly Dictionary<string, long> numerics = new Dictionary<string, long>();
        private readonly Dictionary<string, long> versions = new Dictionary<string, long>();
        private readonly Dictionary<string, RequestState> planned = new Dictionary<string, RequestState>();
        private readonly string machineStatePath;
        private readonly List<string> packages;
        private Dictionary<string, PackageState> states;
        private IBootstrapperApplication ba;
        private bool quitting;
        private int exitCode;

        /// <summary>
        /// The bundle is the BootstrapperApplicationData.xml in this domain's folder, beside the
        /// BA; originalSource is the setup the user started.
        /// </summary>
        public Engine(string machineStatePath, string originalSource)
        {
            this.machineStatePath = machineStatePath;
            XDocument bundle = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml"));
            packages = bundle.Descendants(wixNS + "WixPackageProperties").Select(p => (string)p.Attribute("Package")).ToList();
            strings["WixBundleOriginalSource"] = originalSource;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Starts the BA with the command the arguments give, then carries out what it asks for
        /// until Quit; returns the exit code.
        /// </summary>
        public int Run(string[] args)
        {
            states = ReadStates();
            Command command = MakeCommand(
                args.Contains("/uninstall") ? LaunchAction.Uninstall : LaunchAction.Install,
                args.Contains("/quiet") ? Display.None : args.Contains("/passive") ? Display.Passive : Display.Full);
            try
            {
                ba = new BootstrapperApplicationFactory().Create(this, ref command);
            }
            catch(Exception e)
            {
                // Burn logs the failure and ends with its error code.
                Log(LogLevel.Error, "Failed to create the bootstrapper application: " + e);
                return e.HResult;
            }
            ba.OnStartup();
            foreach(Action action in queue.GetConsumingEnumerable())
            {
                action();
            }
            return exitCode;
        }

        private static Command MakeCommand(LaunchAction action, Display display)
        {
            int size = Marshal.SizeOf(typeof(Command));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(new byte[size], 0, buffer, size);
                Marshal.WriteInt32(buffer, 0, (int)action);
                Marshal.WriteInt32(buffer, 4, (int)display);
                return (Command)Marshal.PtrToStructure(buffer, typeof(Command));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private Dictionary<string, PackageState> ReadStates()
        {
            var recorded = File.Exists(machineStatePath)
                ? XDocument.Load(machineStatePath).Root.Elements("Package").ToDictionary(p => (string)p.Attribute("Id"), p => (PackageState)Enum.Parse(typeof(PackageState), (string)p.Attribute("State")))
                : new Dictionary<string, PackageState>();
            return packages.ToDictionary(p => p, p => recorded.ContainsKey(p) ? recorded[p] : PackageState.Absent);
        }

        private void WriteStates()
        {
            new XDocument(new XElement("MachineState", states.Select(s => new XElement("Package", new XAttribute("Id", s.Key), new XAttribute("State", s.Value))))).Save(machineStatePath);
        }

        /// <summary>
        /// A callback that throws is logged and the engine goes on, as Burn does with a failed
        /// callback.
        /// </summary>
        private T Call<T>(string name, Func<T> callback, T otherwise)
        {
            try
            {
                return callback();
            }
            catch(Exception e)
            {
                Log(LogLevel.Error, name + " failed: " + e);
                return otherwise;
            }
        }

        private void Call(string name, Action callback)
        {
            Call(name, () => { callback(); return 0; }, 0);
        }

        public void Detect(IntPtr hwndParent)
        {
            queue.Add(() =>
            {
                Call("OnDetectBegin", () => ba.OnDetectBegin(states.Values.Any(s => s == PackageState.Present), packages.Count), Result.None);
                foreach(string package in packages)
                {
                    Call("OnDetectPackageBegin", () => ba.OnDetectPackageBegin(package), Result.None);
                    Call("OnDetectPackageComplete", () => ba.OnDetectPackageComplete(package, 0, states[package]));
                }
                Call("OnDetectComplete", () => ba.OnDetectComplete(0));
            });
        }

        public void Plan(LaunchAction action)
        {
            queue.Add(() =>
            {
                planned.Clear();
                Call("OnPlanBegin", () => ba.OnPlanBegin(packages.Count), Result.None);
                foreach(string package in packages)
                {
                    RequestState requested = action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.Present;
                    Call("OnPlanPackageBegin", () => ba.OnPlanPackageBegin(package, ref requested), Result.None);
                    planned[package] = requested;
                    PackageState target = Target(package);
                    ActionState execute = target == states[package] ? ActionState.None
                        : target == PackageState.Present ? ActionState.Install : ActionState.Uninstall;
                    Call("OnPlanPackageComplete", () => ba.OnPlanPackageComplete(package, 0, states[package], requested, execute, ActionState.None));
                }
                Call("OnPlanComplete", () => ba.OnPlanComplete(0));
            });
        }

        /// <summary>
        /// The state a package has once the plan is applied; None, Cache and Unknown leave it as
        /// it is.
        /// </summary>
        private PackageState Target(string package)
        {
            switch(planned[package])
            {
                case RequestState.Present:
                case RequestState.Repair:
                    return PackageState.Present;
                case RequestState.Absent:
                case RequestState.ForceAbsent:
                    return PackageState.Absent;
                default:
                    return states[package];
            }
        }

        public void Apply(IntPtr hwndParent)
        {
            queue.Add(() =>
            {
                List<string> changed = packages.Where(p => planned.ContainsKey(p) && Target(p) != states[p]).ToList();
                int status = 0;
                Call("OnApplyBegin", () => ba.OnApplyBegin(), Result.None);
                Call("OnCacheBegin", () => ba.OnCacheBegin(), Result.None);
                for(int i = 0; i < changed.Count; i++)
                {
                    int overall = (i + 1) * 100 / changed.Count;
                    Call("OnCacheAcquireProgress", () => ba.OnCacheAcquireProgress(changed[i], changed[i], 1, 1, overall), Result.None);
                }
                Call("OnCacheComplete", () => ba.OnCacheComplete(0));
                foreach(string package in changed)
                {
                    Call("OnExecutePackageBegin", () => ba.OnExecutePackageBegin(package, true), Result.None);
                    if(Call("OnExecuteProgress", () => ba.OnExecuteProgress(package, 100, 100), Result.None) == Result.Cancel)
                    {
                        status = E_USERCANCEL;
                        break;
                    }
                    states[package] = Target(package);
                    Call("OnExecutePackageComplete", () => ba.OnExecutePackageComplete(package, 0, ApplyRestart.None, 0), Result.None);
                }
                WriteStates();
                Call("OnApplyComplete", () => ba.OnApplyComplete(status, ApplyRestart.None), Result.None);
            });
        }

        /// <summary>
        /// The first Quit is queued; the BA may still set the exit code while it shuts down.
        /// </summary>
        public void Quit(int dwExitCode)
        {
            lock(queue)
            {
                if(quitting)
                {
                    if(!queue.IsAddingCompleted)
                    {
                        exitCode = dwExitCode;
                    }
                    return;
                }
                quitting = true;
            }
            queue.Add(() =>
            {
                exitCode = dwExitCode;
                Call("OnShutdown", () => ba.OnShutdown(), Result.None);
                queue.CompleteAdding();
            });
        }

        public void Log(LogLevel level, string wzMessage)
        {
            Console.WriteLine("[" + level + "] " + wzMessage);
        }

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = packages.Count;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if(!strings.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            if(wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            pcchValue = value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            strings[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            return numerics.TryGetValue(wzVariable, out pllValue) ? 0 : E_NOTFOUND;
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            numerics[wzVariable] = llValue;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            return versions.TryGetValue(wzVariable, out pqwValue) ? 0 : E_NOTFOUND;
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            versions[wzVariable] = qwValue;
        }

        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            Log(LogLevel.Verbose, "Update source: " + (wzDownloadSource ?? wzLocalSource));
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            Log(LogLevel.Verbose, "Local source of " + wzPackageOrContainerId + ": " + wzPath);
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            Log(LogLevel.Verbose, "Download source of " + wzPackageOrContainerId + ": " + wzUrl);
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotSupportedException();
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotSupportedException();
        }

        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            throw new NotSupportedException();
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            throw new NotSupportedException();
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            throw new NotSupportedException();
        }

        public void CloseSplashScreen()
        {
            throw new NotSupportedException();
        }

        public int Elevate(IntPtr hwndParent)
        {
            throw new NotSupportedException();
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            throw new NotSupportedException();
        }
    }
}
