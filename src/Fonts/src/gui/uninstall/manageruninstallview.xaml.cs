/*
 * Uninstall screen for the manager. Uninstall stops the manager process, removes its files and
 * registry entries, then shows the completion view, while Cancel returns to the pre-install view.
 * Both handlers navigate by swapping the content of the hosting MainWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FontInstaller
{
    public partial class ManagerUninstallView : UserControl
    {
        public ManagerUninstallView()
        {
            InitializeComponent();
        }

        void Uninstall(object sender, RoutedEventArgs e)
        {
            try
            {
                // The process is stopped before its files are removed; if killing throws, file
                // removal is skipped.
                FontUtility.ProcessManager.KillProcess("FontManager");
                FontUtility.FileManager.UninstallManager();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // A separate try lets registry cleanup run even when file removal failed.
            try
            {
                FontUtility.RegistryManager.UnregisterManager();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // Each failure above only shows a message, so the completion view always follows.
            var mainWindow = (MainWindow)Window.GetWindow(this);

            mainWindow.ChangeContent(new ManagerUninstallCompleteView());
        }

        void Cancel(object sender, RoutedEventArgs e)
        {
            var mainWindow = (MainWindow)Window.GetWindow(this);
            mainWindow.ChangeContent(new BeforeInstallView());
        }

    }
}
