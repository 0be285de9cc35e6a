/*
 * Shows any exception that reaches the WPF dispatcher unhandled in an error message box, with its
 * full text and stack trace.
 */
using System.Windows;
using System.Windows.Threading;

namespace PacsEnroller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.ToString(), "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
