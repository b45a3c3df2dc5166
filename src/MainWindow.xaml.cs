/*
 * When the window loads, it shows product-specific styling (and build details for the tokyo
 * product), saves the embedded UUID, then downloads and starts the latest installer. Download
 * status updates the text, and progress moves the bar. Completed closes the window. Any exception
 * hides the bar and shows a button that opens the installer URL through the shell and then closes.
 * Left-dragging the grid moves the borderless window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EpicPenWebInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is pressed, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var buildInfo = Utils.GetBuildInfo();

            // Only the tokyo product fills the debug lines. The git line needs a SHA of at least
            // seven characters.
            if (Utils.product == Utils.Product.tokyo)
            {
                debugTextBlock1.Text = $"build date: {buildInfo.buildDate}";
                // The uuid is null when the embedded flag bit is not set, so a placeholder is
                // shown.
                debugTextBlock2.Text = $"uuid: {(buildInfo.uuid != null ? buildInfo.uuid.ToString() : "no uuid")}";
                debugTextBlock3.Text = $"version: {buildInfo.version}";
                debugTextBlock4.Text = $"git sha: {buildInfo.gitSHA.Substring(0, 7)}";
            }

            progressBar.Foreground = new SolidColorBrush(Utils.product == Utils.Product.tokyo ? (Color)ColorConverter.ConvertFromString("#FF2D2D2D") : (Color)ColorConverter.ConvertFromString("#FF00ADEF"));

            TokyoInfoGrid.Visibility = Utils.product == Utils.Product.tokyo ? Visibility.Visible : Visibility.Collapsed;
            EpicPenLogoImage.Visibility = Utils.product == Utils.Product.tokyo ? Visibility.Collapsed : Visibility.Visible;

            try
            {
            
                // This runs before the download, so a failure here skips the download and lands in
                // the catch.
                await Utils.TrySaveUUID();
                // Requested and Downloading show the same text. Progress arrives as a fraction
                // from 0 to 1 and is scaled for the bar, so 0.18 becomes 18.
                await Utils.DownloadAndRunLatestInstaller((status) =>
                {
                    switch (status)
                    {
                        case Utils.InstallerDownloadStatus.Requested:
                            statusTextBlock.Text = "Getting things ready...";
                            break;

                        case Utils.InstallerDownloadStatus.Downloading:
                            statusTextBlock.Text = "Getting things ready...";
                            break;

                        case Utils.InstallerDownloadStatus.Completed:
                            this.Close();
                            break;
                    }
                }, (progress) => { progressBar.Value = progress*100; });
            } catch (Exception ex) //There can be a few ways for this to fail. Too many to retry and fix
            {
                // In the error state, the fallback button gets the same product colour as the
                // progress bar.
                downloadOfflineInstallerButton.Background = new SolidColorBrush(Utils.product == Utils.Product.tokyo ? (Color)ColorConverter.ConvertFromString("#FF2D2D2D") : (Color)ColorConverter.ConvertFromString("#FF00ADEF"));
                statusTextBlock.Text = "There was an error downloading the installer files.";
                downloadOfflineInstallerButton.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void downloadOfflineInstallerButton_Click(object sender, RoutedEventArgs e)
        {
            // The URL is the same one the automatic download requests.
            Utils.DownloadStandaloneInstallerManually();
            this.Close();
        }
    }
}
