/*
 * Hosts the installer's views: the window opens on BeforeInstallView, and each later view replaces
 * the whole content through ChangeContent.
 */
using System.Windows;
using System.Windows.Controls;

namespace FontInstaller
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            ChangeContent(new BeforeInstallView());
        }

        public void ChangeContent(UserControl view)
        {
            // The old view is dropped, not stacked.
            Content = view;
        }
    }
}
