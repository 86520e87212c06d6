/*
 * Declares the WPF application type without adding any members.
 */
using System.Windows;

namespace ClientSetup.WPF
{
    public class App : Application
    {
    }
}
