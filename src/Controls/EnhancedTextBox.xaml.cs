using System.Windows.Controls;

namespace ClientSetup.WPF.Controls
{
    /// <summary>
    /// Interaction logic for EnhancedTextBox.xaml
    /// </summary>
    public partial class EnhancedTextBox : UserControl
    {
    }
}
