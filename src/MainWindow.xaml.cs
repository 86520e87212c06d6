using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using ClientSetup.WPF.Controls;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ClientSetup.WPF
{
    /// <summary>
    /// The setup window: the module tiles to choose from, then one row per step while the engine
    /// applies the plan, then the finished screen.
    /// </summary>
    public partial class MainWindow : Window
    {
        private GuiState state = GuiState.Prepare;
        private bool cancelled;

        public MainWindow()
        {
            // The engine thread adds to Mwvm.PrepareSystem from detection on.
            Mwvm = new MainWindowViewModel(this);
            InitializeComponent();
            Title = Properties.Resources.WindowTitle;
            Icon = Imaging.CreateBitmapSourceFromHIcon(Properties.Resources.dw_archive.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            Header.Text = Properties.Resources.HeaderWelcome;
            Subheader.Text = Properties.Resources.InstallationPrereqPending;
            buttonMainWindow.Content = Properties.Resources.ButtonNext;
            buttonCancel.Content = Properties.Resources.ButtonCancel;
            ListView.ItemsSource = Mwvm.Modules;
            // Run goes on to Exit once the event loop ends.
            Closed += (sender, args) => DWBootstrapper.Dispatcher.InvokeShutdown();
        }

        public MainWindowViewModel Mwvm { get; private set; }

        /// <summary>
        /// The client setup file delivered with the setup: the setup's own file with .xml for its
        /// extension.
        /// </summary>
        public string WebClientPath()
        {
            return Path.ChangeExtension(DWBootstrapper.Model.Engine.StringVariables["WixBundleOriginalSource"], ".xml");
        }

        public string GetAssemblyLocation()
        {
            return Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);
        }

        public void Next()
        {
            switch(state)
            {
                case GuiState.Prepare:
                    state = GuiState.ModuleSelection;
                    Mwvm.FillModuleList(this);
                    bool update = DWBootstrapper.UpgradeList.Count > 0;
                    Header.Text = update ? Properties.Resources.HeaderWelcomeUpdate : Properties.Resources.HeaderWelcome;
                    Subheader.Text = update ? Properties.Resources.UpgardeFormText : Properties.Resources.SelectionFormText;
                    break;
                case GuiState.ModuleSelection:
                    state = GuiState.Install;
                    buttonMainWindow.IsEnabled = false;
                    Header.Text = Properties.Resources.HeaderInstalling;
                    Subheader.Text = Properties.Resources.InstallationPending;
                    Mwvm.PlanInstallation();
                    DWBootstrapper.Model.Engine.Apply(new WindowInteropHelper(this).Handle);
                    foreach(Module unticked in Mwvm.Modules.Where(module => !module.IsChecked).ToList())
                    {
                        Mwvm.Modules.Remove(unticked);
                    }
                    Mwvm.Modules.Insert(0, StepRow(Properties.Resources.InstallationDownloadPending, ModuleId.Download));
                    Mwvm.Modules.Insert(1, StepRow(Properties.Resources.InstallationPrereqPending, ModuleId.PrepareSystem));
                    Mwvm.Modules.Add(StepRow(Properties.Resources.InstallationFinalizePending, ModuleId.FinalizeInstallation));
                    foreach(Module module in Mwvm.Modules)
                    {
                        module.hoverActive = false;
                        module.State = ModuleState.Waiting;
                    }
                    break;
                case GuiState.Install:
                    state = GuiState.Finished;
                    PackageInstallationCompleted(ModuleId.FinalizeInstallation, DWBootstrapper.Successful);
                    Header.Text = DWBootstrapper.Successful ? Properties.Resources.ProgressComplete : Properties.Resources.ProgressCompleteError;
                    Subheader.Text = DWBootstrapper.Successful ? Properties.Resources.DoneFormText : Properties.Resources.DoneFormTextError;
                    buttonMainWindow.Content = Properties.Resources.ButtonDone;
                    buttonMainWindow.IsEnabled = true;
                    buttonCancel.IsEnabled = false;
                    break;
                default:
                    Close();
                    break;
            }
        }

        public void StartPackageInstall(ModuleId id)
        {
            Module row = Row(id);
            if(row != null)
            {
                row.State = ModuleState.Installing;
                row.StatusText.Text = RowText(row, false);
            }
        }

        public void PackageInstallationCompleted(ModuleId id, bool success)
        {
            Module row = Row(id);
            if(row != null)
            {
                row.State = ModuleState.Done;
                if(success)
                {
                    row.InstallationProgressBar.Value = row.InstallationProgressBar.Maximum;
                    row.StatusText.Text = RowText(row, true);
                }
                else
                {
                    OnError(id);
                }
            }
        }

        public void OnError(ModuleId id)
        {
            Module row = Row(id);
            if(row != null)
            {
                row.StatusText.Text = string.Format(Properties.Resources.InstallationError, row.ModuleHeadline.Text);
            }
        }

        public void InstallProgressTextChange(string text, ModuleId id)
        {
            Module row = Row(id);
            if(row != null)
            {
                row.StatusText.Text = text;
            }
        }

        /// <summary>
        /// Counts one more finished package of the PrepareSystem or FinalizeInstallation set and
        /// shows that row's progress as finished of its set.
        /// </summary>
        public void GraphicPackageCompleted(ModuleId id)
        {
            int finished, count;
            if(id == ModuleId.PrepareSystem)
            {
                finished = ++Mwvm.PrepareSystemFinished;
                count = Mwvm.PrepareSystem.Count;
            }
            else
            {
                finished = ++Mwvm.FinalizeInstallationFinished;
                count = Mwvm.FinalizeInstallation.Count;
            }
            Mwvm.UpdateModuleInstallProgress(id, finished * 100 / Math.Max(count, 1));
        }

        public Result UpdateInstallationProgress(ModuleId id, int percentage)
        {
            Mwvm.UpdateModuleInstallProgress(id, percentage);
            return cancelled ? Result.Cancel : Result.Ok;
        }

        public void UpdateDownloadProgress(int percentage)
        {
            Mwvm.UpdateModuleInstallProgress(ModuleId.Download, percentage);
        }

        /// <summary>
        /// Asks without an owner window, as the engine thread calls it too.
        /// </summary>
        public bool RestartRequired()
        {
            return MessageBox.Show(Properties.Resources.RestartRequired, Properties.Resources.RestartRequiredTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        public bool ShowRestartMessage(Window owner)
        {
            return MessageBox.Show(owner, Properties.Resources.WindowsInstallerRestartPending, Properties.Resources.RestartRequiredTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        private Module Row(ModuleId id)
        {
            return Mwvm.Modules.FirstOrDefault(module => module.Id == id);
        }

        private Module StepRow(string name, ModuleId id)
        {
            return new Module(name, string.Empty, "images\\Prepare System.png", id, this, ModuleAction.OnlyGraphic);
        }

        private static string RowText(Module row, bool done)
        {
            string name = row.ModuleHeadline.Text;
            if(row.Id == ModuleId.Download)
            {
                return done ? string.Format(Properties.Resources.InstallationDownloadComplete, name) : Properties.Resources.InstallationDownloading;
            }
            switch(row.possibleAction)
            {
                case ModuleAction.Uninstall:
                    return string.Format(done ? Properties.Resources.InstallationUninstallCompleted : Properties.Resources.InstallationUninstall, name);
                case ModuleAction.Upgrade:
                    return string.Format(done ? Properties.Resources.InstallationUpdateCompleted : Properties.Resources.InstallationUpdate, name);
                default:
                    return done ? Properties.Resources.ProgressFormText : Properties.Resources.InstallationInProgress;
            }
        }

        private void ButtonMainWindow_Click(object sender, RoutedEventArgs e)
        {
            Next();
        }

        /// <summary>
        /// During the install a confirmed cancel is handed to the engine by the next progress
        /// call; before it the window closes.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            if(MessageBox.Show(this, Properties.Resources.CancelMessage, Properties.Resources.CancelMessageTitle, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            if(state == GuiState.Install)
            {
                cancelled = true;
            }
            else
            {
                Close();
            }
        }
    }
}
