/*
 * Holds the first view in the main window; its uninstall handler swaps the window content for the
 * manager uninstall view.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FontInstaller
{
    public partial class BeforeInstallView : UserControl
    {
        public BeforeInstallView()
        {
            InitializeComponent();
        }

        void Uninstall(object sender, RoutedEventArgs e)
        {
            // The cast assumes MainWindow hosts this control.
            var mainWindow = (MainWindow)Window.GetWindow(this);
            mainWindow.ChangeContent(new ManagerUninstallView());
        }
    }
}
