using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ClientSetup.WPF
{
    /// <summary>
    /// The engine and command of the running bootstrapper application, and the exit code that Run
    /// hands to Exit.
    /// </summary>
    public class Model
    {
        public Model(BootstrapperApplication bootstrapper)
        {
            Engine = bootstrapper.Engine;
            Command = bootstrapper.Command;
        }

        public Engine Engine { get; private set; }

        public Command Command { get; private set; }

        public int Result { get; set; }
    }
}
