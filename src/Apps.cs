/*
 * Holds one setup app's state: the id given to the constructor, a client-module flag, a GUI
 * element, and installation states that can be set only while still at their default.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ClientSetup.WPF.Controls;

namespace ClientSetup.WPF
{
    //defines the client setup apps to be used
    public class Apps
    {
        public bool ClientModule = false;

        /// <summary>
        /// Private and written only by the constructor.
        /// </summary>
        private ClientApps Id;

        private RequestState afterInstallationState;
        public RequestState AfterInstallationState
        {
            // Once a state other than None is stored, later writes are ignored; setting Absent
            // then Local leaves Absent.
            set { if(afterInstallationState == RequestState.None) afterInstallationState = value; }
            get { return afterInstallationState; }
        }

        //at which state the package is before installation
        private PackageState beforeInstallationState;
        public PackageState BeforeInstallationState
        {
            get { return beforeInstallationState; }
            // Same rule: only the first value written while still Unknown sticks.
            set { if (beforeInstallationState == PackageState.Unknown) beforeInstallationState = value; }
        }

        private Module guiElement;
        public Module GuiElement
        {
            set { this.guiElement = value; }
            get { return guiElement; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public Apps(ClientApps incomingId)
        {
            this.Id = incomingId;
        }
    }
}
