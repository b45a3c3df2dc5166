/*
 * Allows only one running instance: a named mutex, initially owned, is created at startup, and if
 * another process already holds that name, this one shuts down.
 */
using System.Threading;
using System.Windows;

namespace EpicPenWebInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static, so the mutex stays referenced for the application's lifetime.
        /// </summary>
        private static Mutex _mutex = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            const string appName = "E2DF9EF1-A440-499E-BDE4-7548C6A3AB7E";
            bool createdNew;

            _mutex = new Mutex(true, appName, out createdNew);

            if (!createdNew)
            {
                Application.Current.Shutdown();
            }

            base.OnStartup(e);
        }
    }

}
