/*
 * Final uninstall screen: its Exit handler asks whether to restart Windows now, then either shuts
 * the application down or starts a restart.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FontInstaller
{
    public partial class ManagerUninstallCompleteView : UserControl
    {
        public ManagerUninstallCompleteView()
        {
            InitializeComponent();
        }

        void Exit(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes ends the app without restarting.
            if (MessageBox.Show("Windowsをすぐに再起動しますか？", "", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
                return;
            }
            //Windows再起動
            FontUtility.ProcessManager.InvokeRestart();
        }
    }
}
