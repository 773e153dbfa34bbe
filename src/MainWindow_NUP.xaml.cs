using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using talnenia.InstallerCommon;
using STDHash;
using Bootstrap;
using System.Security;

namespace Bootstrap
{
    using talnenia.Controller;

    /// <summary>
    /// Interaction logic for MainWindow_NUP.xaml
    /// </summary>
    public partial class MainWindow_NUP : Window
    {
        public delegate void LogCallback(string text);
        public delegate void ClosedCallback(object sender, EventArgs args);
        public delegate int InstallCallback(bool flag, string installFolder, string options);
        public delegate int UpgradeCallback(bool registerBrand);
        public delegate int UninstallCallback(bool flag);

        /// <summary>
        /// Events at this debug level or above are shown in the progress text.
        /// </summary>
        int VerboseDisplay = 4;
        /// <summary>
        /// Events at this debug level or above are also appended to the log.
        /// </summary>
        int VerboseLog = 6;

        LogCallback logCallback;
        InstallCallback installCallback;
        UpgradeCallback upgradeCallback;
        bool thisBrandInstalled;
        UninstallCallback uninstallCallback;
        Locale locale;

        /// <summary>
        /// True once the user has confirmed the cancel.
        /// </summary>
        public bool Canceled;

        public MainWindow_NUP(Brand brand, string version)
        {
            InitializeComponent();
            Title = String.Format("{0} {1} Installer", Command.ProductName, version);
        }

        /// <summary>
        /// The folder the install screen shows and the install callback receives.
        /// </summary>
        public string InstallFolder
        {
            get { return BrowseFolderTextBlock.Text; }
            set { BrowseFolderTextBlock.Text = value; }
        }

        public void InitializeLogCallback(LogCallback callback)
        {
            logCallback = callback;
        }

        public void Initialize_ClosedCallback(ClosedCallback callback)
        {
            Closed += new EventHandler(callback);
        }

        public void InitializeInstallCallback(InstallCallback callback)
        {
            installCallback = callback;
        }

        /// <summary>
        /// The upgrade callback is called with true exactly when this brand is not installed.
        /// </summary>
        public void InitializeUpgradeCallback(UpgradeCallback callback, bool thisBrandInstalled)
        {
            upgradeCallback = callback;
            this.thisBrandInstalled = thisBrandInstalled;
        }

        public void InitializeUninstallCallback(UninstallCallback callback)
        {
            uninstallCallback = callback;
        }

        public void InitializeLocale(Locale locale)
        {
            this.locale = locale;
            locale.AddReplacement("ProductName", Command.ProductName);
        }

        public void InitializeUI()
        {
            talneniaBrandGrid.Visibility = Visibility.Visible;

            // With no system title bar, the header drags the window. DragMove is valid only while
            // the left button is down, which MouseLeftButtonDown ensures.
            HeaderGrid.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { DragMove(); };

            // Closing and canceling ask first; Yes shows the canceled screen.
            foreach (Button button in new[] { closeButton, CancelButton, CancelButton2, CancelButton3, CancelButton4, CancelButton5 })
            {
                button.Click += (s, e) => CanceledOverlay.Visibility = Visibility.Visible;
            }

            CancelNoButton.Click += (s, e) => CanceledOverlay.Visibility = Visibility.Collapsed;
            CancelYesButton.Click += (s, e) =>
            {
                Canceled = true;
                ShowScreen(InstallCanceled);
            };

            foreach (Button button in new[] { CanceledCloseButton, ConflictCloseButton, NUPFinishButton, UpgradeFinishButton, UninstallCompleteButton })
            {
                button.Click += (s, e) => Close();
            }
        }

        /// <summary>
        /// The first screen of an install, or of an upgrade when the upgrade callback is set. The free
        /// edition goes through the same screens.
        /// </summary>
        public void InitializeInstallScreen1(bool freeEdition)
        {
            ShowScreen(InstallScreen1);
            if (installCallback != null)
            {
                NUPInstallScreen1NextButton.Click += (s, e) => ShowScreen(EULAScreen);
                EULACheckBox.Click += (s, e) => EULANextButton.IsEnabled = EULACheckBox.IsChecked == true;
                EULABackButton.Click += (s, e) => ShowScreen(InstallScreen1);
                EULANextButton.Click += (s, e) => ShowScreen(InstallScreen2);
                BrowseFolderButton.Click += ShowBrowseFolderDialog;
                NUPInstallNextButton.Click += (s, e) => ShowScreen(InstallScreen3);
                NUPInstallNowButton.Click += StartInstall;
            }

            if (upgradeCallback != null)
            {
                NUPInstallScreen1NextButton.Click += (s, e) => ShowScreen(UpgradeScreen1);
                UpgradeScreen1NextButton1.Click += StartUpgrade;
            }
        }

        public void InitializeUninstallScreen(bool flag)
        {
            ShowScreen(UninstallScreen2);
            closeButton.Visibility = Visibility.Hidden;
            Task.Factory.StartNew(() => uninstallCallback(flag));
        }

        public void InitializeConflictingProductScreen(string product)
        {
            ConflictDesc.Text = string.Format("You must uninstall {0} before you can install {1}.", product, Command.ProductName);
            ShowScreen(ConflictDetected);
        }

        /// <summary>
        /// Progress of the install or upgrade, raised on the worker task.
        /// </summary>
        public void ControlEventCallback(object sender, ControlEventArgs e)
        {
            if (upgradeCallback != null)
            {
                ShowProgress(e, UpgradeProgressDetail, UpgradeProgressBar, UpgradeScreen3);
            }
            else
            {
                ShowProgress(e, InstallProgressDetail, InstallProgressBar, InstallScreen5);
            }
        }

        public void ControlUninstallEventCallback(object sender, ControlEventArgs e)
        {
            ShowProgress(e, UninstallProgressDetail, UninstallProgressBar, UninstallScreen3);
        }

        /// <summary>
        /// Display and level gate only the detail text. A Percent of 0 never moves the bar, and only
        /// exactly 100 shows the completion screen.
        /// </summary>
        private void ShowProgress(ControlEventArgs e, TextBlock detail, ProgressBar bar, UIElement completionScreen)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (e.Display == true && e.DebugLevel >= VerboseDisplay)
                {
                    detail.Text = e.Text;
                }

                if (e.Percent != 0)
                {
                    bar.Value = e.Percent;
                }

                if (e.Percent == 100)
                {
                    ShowScreen(completionScreen);
                }
            }));

            if (e.DebugLevel >= VerboseLog)
            {
                logCallback(e.Text);
            }
        }

        /// <summary>
        /// The folder is read on the UI thread; the install runs on a pool thread so the progress
        /// screen keeps repainting. The close button stays hidden from here on.
        /// </summary>
        private void StartInstall(object sender, RoutedEventArgs e)
        {
            ShowScreen(InstallScreen4);
            closeButton.Visibility = Visibility.Hidden;
            InstallProgressDetail.Text = locale.GetString("ProgressInstallPreparing");

            string installFolder = InstallFolder;
            Task.Factory.StartNew(() => installCallback(false, installFolder, null));
        }

        private void StartUpgrade(object sender, RoutedEventArgs e)
        {
            ShowScreen(UpgradeScreen2);
            closeButton.Visibility = Visibility.Hidden;
            UpgradeProgressDetail.Text = locale.GetString("ProgressUpgradePreparing");

            Task.Factory.StartNew(() => upgradeCallback(!thisBrandInstalled));
        }

        /// <summary>
        /// Length > 3 rejects a bare drive root such as "C:\" and keeps the previous folder.
        /// </summary>
        private void ShowBrowseFolderDialog(object sender, RoutedEventArgs e)
        {
            using (var Dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                Dialog.SelectedPath = InstallFolder;
                if (Dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                if (Dialog.SelectedPath.Length > 3)
                {
                    InstallFolder = Dialog.SelectedPath;
                }
                else
                {
                    MessageBox.Show(locale.GetString("Root_Drive_Deny"));
                }
            }
        }

        /// <summary>
        /// Shows screen alone below the header.
        /// </summary>
        private void ShowScreen(UIElement screen)
        {
            foreach (UIElement element in talneniaBrandGrid.Children)
            {
                element.Visibility = element == screen || element == HeaderGrid ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
