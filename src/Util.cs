using System;
using System.Security.AccessControl;
using System.Threading;
using RalviVik.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Mutex = System.Threading.Mutex;

namespace ClientSetup.WPF
{
    public static class Util
    {
        /// <summary>
        /// Windows versions 5.1 and lower exclude the three modules. For example, 5.1 and 4.0 are
        /// excluded, while 5.2 and 6.1 are allowed.
        /// </summary>
        public static bool AllowedOnOperatingSystem(ModuleId module)
        {
            var xpMaxVersion = new Version(5, 1, 0, 0);  // Windows XP version: Major: 5, Minor: 1
            var excludedOnXp = new System.Collections.Generic.List<ModuleId> { ModuleId.Designer, ModuleId.OcrClassic, ModuleId.FieldAssist };
            var allow = true;
            if ((Environment.OSVersion.Version.Major == xpMaxVersion.Major && Environment.OSVersion.Version.Minor <= xpMaxVersion.Minor) || (Environment.OSVersion.Version.Major < xpMaxVersion.Major))
            {
                if (excludedOnXp.Contains(module))
                    allow = false;
            }

            return allow;
        }

        /// <summary>
        /// Waits for the "Global\\_MSIExecute" mutex that Microsoft Installer holds for the duration of an msi setup.
        /// 
        /// For further details see:
        /// Stackoverflow: http://stackoverflow.com/questions/375859/detect-when-msi-installer-is-running
        /// MSDN         : http://support.microsoft.com/kb/292371
        /// </summary>
        public static bool WaitForInstallerServiceToBeFree(TimeSpan maxWaitTime)
        {
            try
            {
                // Synchronize rights wait on the mutex, and Modify rights release it.
                using (Mutex mutexMsiExecute = Mutex.OpenExisting(@"Global\_MSIExecute", MutexRights.Synchronize | MutexRights.Modify))
                {
                    bool isWithinMaxWaitTime = mutexMsiExecute.WaitOne(maxWaitTime, false);
                    // The mutex is released at once so this process does not block other installs
                    // while it owns it.
                    if (isWithinMaxWaitTime)
                        mutexMsiExecute.ReleaseMutex();
                    // Returns false only when the wait times out.
                    return isWithinMaxWaitTime;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // A missing mutex means no installer is running, so the method falls through to
                // true.
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "First instance of RalviVik Desktop Apps.");
                //We only ignore this exception, as we want to move on...
            }
            catch (ObjectDisposedException ode)
            {
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "ObjectDisposedException:");
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, ode.Message);
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, ode.StackTrace);
            }
            catch (Exception e)
            {
                // Any other failure, such as an out-of-range wait time, is logged and also treated
                // as free.
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Exception:");
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, e.Message);
                DWBootstrapper.Model.Engine.Log(LogLevel.Verbose, e.StackTrace);
            }

            return true;
        }
    }
}
