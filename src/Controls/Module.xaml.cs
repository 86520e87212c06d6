using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;


namespace ClientSetup.WPF.Controls
{
    /// <summary>
    /// One tile of the module list: a click ticks or unticks the tile's action while hoverActive;
    /// during the install the tile is a row with a progress bar.
    /// </summary>
    public partial class Module : UserControl
    {
        private readonly MainWindow window;
        private bool isChecked;
        private bool hovered;
        private ModuleState state;

        public ModuleAction possibleAction;
        public bool hoverActive = true;

        public Module(string name, string description, string imagePath, ModuleId id, MainWindow parent, ModuleAction action)
        {
            InitializeComponent();
            window = parent;
            Id = id;
            possibleAction = action;
            ModuleHeadline.Text = name;
            TextBoxDescription.Text = description;
            ModuleImage.Source = LoadImage(imagePath);
            // An upgrade is chosen from the start; install and uninstall wait for a tick.
            IsChecked = action == ModuleAction.Upgrade;
        }

        public ModuleId Id { get; private set; }

        /// <summary>
        /// True when the user chose the tile's action.
        /// </summary>
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                ToggleInstallImage.Source = LoadImage(value ? "images\\Tick.png" : "images\\Untick.png");
                StatusText.Text = value ? ChosenText() : (possibleAction == ModuleAction.Uninstall || possibleAction == ModuleAction.Upgrade ? Properties.Resources.PackageAlreadyInstalled : string.Empty);
                if(value)
                {
                    window.buttonMainWindow.IsEnabled = true;
                }
                ShowToggle();
            }
        }

        public ModuleState State
        {
            get { return state; }
            set
            {
                state = value;
                InstallationProgressBar.Visibility = value == ModuleState.ModuleSelection ? Visibility.Collapsed : Visibility.Visible;
                if(value != ModuleState.ModuleSelection)
                {
                    ToggleInstallImage.Visibility = Visibility.Hidden;
                }
            }
        }

        private string ChosenText()
        {
            switch(possibleAction)
            {
                case ModuleAction.Uninstall:
                    return Properties.Resources.PackageToBeUninstalled;
                case ModuleAction.Upgrade:
                    return Properties.Resources.PackageToBeUpdated;
                default:
                    return Properties.Resources.PackageToBeInstalled;
            }
        }

        private BitmapImage LoadImage(string imagePath)
        {
            string file = Path.Combine(window.GetAssemblyLocation(), imagePath);
            return File.Exists(file) ? new BitmapImage(new Uri(file)) : null;
        }

        private void ShowToggle()
        {
            if(hoverActive)
            {
                ToggleInstallImage.Visibility = hovered || isChecked ? Visibility.Visible : Visibility.Hidden;
                ToggleInstallImage.ToolTip = possibleAction == ModuleAction.Uninstall ? Properties.Resources.HoverUninstall : Properties.Resources.HoverInstall;
            }
        }

        private void Module_MouseEnter(object sender, MouseEventArgs e)
        {
            hovered = true;
            ShowToggle();
        }

        private void Module_MouseLeave(object sender, MouseEventArgs e)
        {
            hovered = false;
            ShowToggle();
        }

        private void Module_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if(hoverActive)
            {
                IsChecked = !IsChecked;
            }
        }
    }
}
