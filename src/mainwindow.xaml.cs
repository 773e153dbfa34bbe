/*
 * Drives the installer's main window: it picks a brand layout, audits the machine for installed
 * products, and walks the user through language, install, upgrade and uninstall screens by
 * toggling the Visibility of named XAML grids. Activate_Plugins and InitializeBrand decide the
 * starting screen. The Initialize...Screen methods switch screens and record a screen number in
 * lastScreenVisited for cancel telemetry. Long operations run through a Control object whose
 * ControlEvent feeds progress, detail text and log lines back to callbacks, which marshal them
 * onto the UI dispatcher. Brand, locale, logging and telemetry state live in the shared Command
 * and TelemetryController statics, and localized text is pushed into the visual tree by walking it
 * and deriving resource keys from element names and positions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Resources;
using System.Windows.Threading;
using System.Reflection;
using Bootstrap.Properties;
using System.Management;
using STDHash;

namespace Bootstrap
{
    using talnenia.InstallerCommon;
    using InstallerCommon = talnenia.InstallerCommon;
    using talnenia.Controller;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // For resource obfuscator please don't touch my resource names
        Random rnd = new Random();
        /// <summary>
        /// Threshold for showing ControlEvent text: events at level 4 or higher reach the info box
        /// or a progress detail line. ControlEventCallback checks this before VerboseLog, so an
        /// event at level 6 takes the display branch and is logged through UpdateInfoBox. An event
        /// below 4 is neither shown nor logged there.
        /// </summary>
        int VerboseDisplay = 4;
        /// <summary>
        /// Events at this debug level or above are appended to the log. UpdateInfoBox already logs
        /// every line it shows.
        /// </summary>
        int VerboseLog = 6;
        /// <summary>
        /// Dispatcher of the application's UI thread, captured in the constructor. UpdateInfoBox
        /// checks the calling thread against it, so events raised by Control on worker threads can
        /// still write to the window.
        /// </summary>
        readonly System.Windows.Threading.Dispatcher _uiDispatcher;
        /// <summary>
        /// Set to INSTALL, UPGRADE or UNINSTALL by the matching progress callback when an operation
        /// reports exactly 100 percent.
        /// </summary>
        string TelemetryType;
        /// <summary>
        /// Version string of the detected SM product, filled by Activate_Plugins and copied to the
        /// telemetry VersionFrom field. It stays empty when the audit finds no such product.
        /// </summary>
        string installedVersion = "";
        /// <summary>
        /// Number of the screen last shown. Each screen method writes it, and AbortInstall reports
        /// it as CancelPoint. It is -1 until InitializeBrand sets 1. Other values set here are 2
        /// for language select, 3 to 7 for the install screens, 8 to 10 for upgrade, and 11 and 13
        /// for uninstall.
        /// </summary>
        int lastScreenVisited = -1;
        /// <summary>
        /// Passed unchanged to every Control.Uninstall call in this window; nothing in this window
        /// assigns it.
        /// </summary>
        public bool UNINSTALLP360;

        /// <summary>
        /// Display name used in the default install path, window titles and status messages.
        /// InitializeBrand may replace it with the name of the product whose id matches the brand,
        /// so anything that reads it before that call sees this default.
        /// </summary>
        public string ProductName = "System Mechanic";

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because every named control used below is created by
            // InitializeComponent.
            InitializeComponent();
            // Command.WindowClosed runs whenever this window closes, whether from a close button,
            // AbortInstall or the end of a flow.
            this.Closed += new EventHandler(Command.WindowClosed);
            _uiDispatcher = Application.Current.Dispatcher;
            InfoBox.Text = "";
            // The default install folder is Program Files, then a fixed vendor folder, then
            // ProductName. InitializeBrand has not run yet, so this uses the default ProductName.
            // Activate_Plugins or the browse dialog may overwrite it later, and
            // InitializeTalneniaInstallScreen4 reads it as the install target.
            BrowseFolderTextBlock.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "talnenia technologies", ProductName);
            // Every key press in the command box goes to CommandBox_Return, which acts only on
            // Enter and Tab.
            CommandBox.KeyDown += new KeyEventHandler((s, e) => CommandBox_Return(s, e));
            CommandBox.Focus();
        }

        /// <summary>
        /// Receives events from Control objects started by the command box and the
        /// install/uninstall button. Those operations are started directly on the UI thread, but
        /// display still goes through UpdateInfoBox, which works from any thread.
        /// </summary>
        private void ControlEventCallback(object sender, ControlEventArgs e)
        {
            if (e.DebugLevel >= VerboseDisplay)
        	{
           	    UpdateInfoBox(e.Text);
        	}
            else if (e.DebugLevel >= VerboseLog)
            {
                Command.AppendToLog(e.Text);
            }
        }

        /// <summary>
        /// Appends one line to the info box, scrolls to the end and writes the same text to the
        /// log. SafeWrite runs directly when the caller is already on the UI thread, and otherwise
        /// through a blocking Invoke. A worker-thread caller therefore waits until its line is
        /// written, and lines from one thread appear in call order.
        /// </summary>
        private void UpdateInfoBox(string rawData)
        {
            Action SafeWrite = () =>
            {
                InfoBox.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                        {
                            // Each call adds a trailing newline, so UpdateInfoBox("") in the AUDIT
                            // command produces a blank separator line.
                            InfoBox.Text += string.Format("{0}\n", rawData);
                        }
            ));
                // Scrolling is dispatched after the text change, so the view ends on the line just
                // added.
                InfoBox.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => InfoBox.ScrollToEnd()
            ));
                // Every displayed line is also logged here, which is why ControlEventCallback does
                // not log the events it shows.
                Command.AppendToLog(rawData);
            };

            if (_uiDispatcher.CheckAccess())
                SafeWrite();
            else
                _uiDispatcher.Invoke(SafeWrite);
        }

        //Used to initialize the grids and buttons to proper localized values
        public void InitializeLocale()
        {
            // Only the IOLODEFAULT brand gets localized text. The walk starts at talneniaBrandGrid
            // with a null prefix, so top-level paths come from element names or from
            // type-and-index fragments alone.
            if (Command.Brand.ShortName == "IOLODEFAULT")
            {
                InitializeGridTreeForLocale(talneniaBrandGrid);
            }
        }

        /// <summary>
        /// This function seems to crawl through the xaml tree and attempt to locate resource values associated with
        /// each specific element by establishing a unique parent/child key into a resource hash that's similar to
        /// Resource.designer. It's made to conform specifically to the TalneniaInstallerGUI in which some Locale keys
        /// resemble or directly match the control tree paths used in the xaml.
        /// </summary>
        /// <param name="obj">Root the locale tree locator from some tree xaml element e.g. talneniaBrandGrid</param>
        /// <param name="prefix">Prefix to use for naively generated default type based paths.  Otherwise path is named after .Name property if non empty</param>
        private DependencyObject InitializeGridTreeForLocale(DependencyObject obj, string prefix = null)
        {
        	// Path fragment added to prefix for each child. It is empty for a named element, whose
        	// name replaces the path, and the type name plus child index, such as Grid0, for an
        	// unnamed one.
        	string Ext = null;

        	if (obj != null)
            {
                // Matching uses the exact runtime type name, so a control derived from TextBlock,
                // Button or CheckBox is not translated, although its children are still walked.
                switch(obj.GetType().Name)
                {
                    case "TextBlock":
                        if (((TextBlock)obj).Text != null)
                        {
                            // InlineN and HyperlinkRunN are 1-based and count every inline, not
                            // just hyperlinks, so the numbers in a key match the inline's position
                            // in the block.
                            int InlineN = 0;
                            Dictionary<Object, string> options = new Dictionary<Object, string>();
                            int foundMatch = 0;

                            foreach(var inline in ((TextBlock)obj).Inlines)
                            {
                                InlineN++;
                                if(!(inline is Hyperlink))
                                {
                                    continue;
                                }
                                int HyperlinkRunN = 0;
                                foreach(var HyperlinkRun in ((Hyperlink)inline).Inlines)
                                {
                                    HyperlinkRunN++;
                                    if(!(HyperlinkRun is Run))
                                    {
                                        continue;
                                    }

                                    // Key for one run inside a hyperlink. For example, prefix
                                    // Panel_TextBlock2 with the second inline and its first run
                                    // gives Panel_TextBlock2_2_1.
                                    string currplace = String.Format("{0}_{1}_{2}", prefix, InlineN, HyperlinkRunN);
                                    string OverrideStr = Command.Locale.GetString(currplace);
                                    // A missing or empty translation stores a null marker for that
                                    // run and stops scanning the rest of this hyperlink's runs;
                                    // later hyperlinks in the block are still scanned.
                                    if(OverrideStr == "" || OverrideStr == null)
                                    {
                                        options.Add(HyperlinkRun, null);
                                        break;
                                    }
                                    // The dictionary keys are the Run objects themselves, so each
                                    // run can appear only once.
                                    options.Add(HyperlinkRun, OverrideStr);
                                }
                            }

                            // Only the first recorded run is examined. A null marker leaves every
                            // run unchanged; otherwise that run gets its translation and
                            // foundMatch becomes 1. Either way the loop stops after one entry.
                            foreach(var option in options.Keys)
                            {
                                if(options[option] == null)
                                {
                                    break;
                                }
                                ((Run)option).Text = options[option];
                                ++foundMatch;
                                break;
                            }

                            //This path seems to work
                            string key = Command.Locale.GetString(prefix);
                            // Together the two tests hold only when the lookup is non-empty and no
                            // hyperlink run was rewritten. The whole Text is then replaced, which
                            // in WPF also replaces the block's inlines, hyperlinks included.
                            if(!(key == null && ((TextBlock)obj).Text.Length > 0) &&
                                (key != null && key != "" && foundMatch == 0))
        	                {
        		        	    ((TextBlock)obj).Text = key;
        	                }
                        }
                        break;

                    case "Button":
                        //Send the class with the text overwrite method
                        if(((Button)obj).Content != null)
                        {
                            // Button keys are the element's own path, with no run suffix.
                            string key = Command.Locale.GetString(prefix);

                            // Content is replaced when the lookup is non-empty, or when it is null
                            // and the current content prints as an empty string, in which case the
                            // content becomes null. An empty lookup, or a null lookup over visible
                            // text, leaves the button unchanged.
                            if(!(key == null && ((Button)obj).Content.ToString().Length > 0) &&
                            key != "")
                            {
                                ((Button)obj).Content = key;
                            }

                        }
                        break;

                    case "CheckBox":
                        if(((CheckBox)obj).Content != null)
                        {
                            string key = Command.Locale.GetString(prefix);
                            // Same rule as for buttons. When the content is a TextBlock, its Text
                            // is set so the inner element and its styling stay in place; otherwise
                            // the whole content becomes the translated string.
                            if(!(key == null && ((CheckBox)obj).Content.ToString().Length > 0) &&
                            key != "")
                            {
                                //Check if modern xaml is being used
                                if(((CheckBox)obj).Content.GetType().Name == "TextBlock")
                                {
                                    ((TextBlock)((CheckBox)obj).Content).Text = key;
                                } else
                                {
                                    ((CheckBox)obj).Content = key;
                                }

                            }
                        }
                        break;
                }

                //Go teams!  Scan all the controls and subcontrols for this early demo!
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    // Each visual child is translated and then walked recursively under its own
                    // path.
                    var child = VisualTreeHelper.GetChild(obj, i);
                    var chld = child as FrameworkElement;

                    // prefix is changed in place, so the underscore is added once and kept for the
                    // following siblings too.
                    if (prefix != null)
                    {
                        if (!prefix.EndsWith("_"))
                        {
                            prefix += "_";
                        }
                    }

                    // A named element resets the path to its own name, for this child and every
                    // later sibling in this loop. Example: under prefix Screen, children [unnamed
                    // Grid, named OkText, unnamed Button] get paths Screen_Grid0, OkText and
                    // OkText_Button2.
                    if(chld != null && chld.Name != "")
                    {
                        //This might be problematic but it gets around the issue of overfetching for bad xaml
                        //But depending on resource path underlay scheme obfuscator uses it might do the same
                        //Thing we're trying to avoid here
                        prefix = chld.Name;
                        Ext = "";
                    } else
                    {
                        // Unnamed elements, and children that are not FrameworkElements, are keyed
                        // by runtime type name and child index.
                        Ext = child.GetType().Name + i.ToString();
                    }

                    //Very good lord figuring this place out took forever it seems a bit inefficient recursively
                    //Holding the object in question passing it down to the next layer then checking along the way
                    //But I understand now, since new elements were discovered being found there the entire time
                    var which = InitializeGridTreeForLocale(VisualTreeHelper.GetChild(obj, i), prefix + Ext);

                    if (which != null)
                    {
                        return which;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the main language selection screen for selected locale usage.
        /// If none is found returns false and the install does not proceed.
        /// </summary>
        /// <returns></returns>
        private bool InitializeSelectedLanguage()
        {
            //Find the first choice of locale
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(LanguageSelectGrid); i++)
            {
                // Each row was built by InitializeLanguageSelectScreen as a Grid with the flag
                // image at index 0 and the radio button at index 1, which is why Children[1] is
                // read without a check.
                var child = VisualTreeHelper.GetChild(LanguageSelectGrid, i);
                var chld = child as Grid;
                if(((RadioButton)chld.Children[1]).IsChecked == true)
                {
                    // The checked button's label is matched back to its resource by scanning every
                    // static property of the Resources class whose name starts with Language and
                    // comparing that resource string with the label.
                    foreach (var prop in typeof(Bootstrap.Properties.Resources).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        if (prop.Name.StartsWith("Language"))
                        {
                            if (Bootstrap.Properties.Resources.ResourceManager.GetString(prop.Name) == (string)((RadioButton)chld.Children[1]).Content)
                            {
                                BootstrapPlugin LocalePlugin = new BootstrapPlugin("Locale");
                                // The culture code is the property name minus its 9-character
                                // Language_ prefix, with underscores turned into hyphens, so
                                // Language_en_us becomes en-us. The Locale plugin is loaded only
                                // long enough to build Command.Locale, which InitializeLocale then
                                // applies to the visual tree.
                                Command.Locale = LocalePlugin.invoke_Locale_Initialize(prop.Name.Substring(9).Replace('_', '-'));
                                InitializeLocale();
                                LocalePlugin.Unload();

                                // Telemetry - Record passed lang
                                talnenia.Controller.TelemetryController.installEvent.InstallLang = Command.Locale.RegistryCode;

                                // Returns at the first match, so the first checked row decides the
                                // language.
                                return true;
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }

            }

            // Reached when no row is checked, or when the checked label has no matching Language
            // resource, as with a row that fell back to showing its raw resource name.
            return false;
        }

        /// <summary>
        /// Called to initialize language separator screen
        /// </summary>
        private void InitializeTalneniaInstallScreen1(object sender, RoutedEventArgs e)
        {
            // The screen number is recorded even when the language check below fails and the
            // language screen stays up.
            lastScreenVisited = 3; //Screen1 Collapsed Path
            // Without a chosen language the method returns, the language screen stays visible, and
            // the same Next button can be pressed again.
            if (InitializeSelectedLanguage() == false) { return; }

            // These launch checkbox defaults are the reverse of the ones the upgrade path sets.
            LaunchCheckbox.IsChecked = true;
            LaunchCheckbox2.IsChecked = false;

            LanguageSelectionScreen.Visibility = Visibility.Collapsed;
            InstallScreen1.Visibility = Visibility.Visible;
            InstallScreen2.Visibility = Visibility.Collapsed;
            InstallScreen3.Visibility = Visibility.Collapsed;
            InstallScreen4.Visibility = Visibility.Collapsed;
            InstallScreen5.Visibility = Visibility.Collapsed;
            GoogleInstallScreen.Visibility = Visibility.Collapsed;
            // These handlers are attached on every successful pass through this method, so each
            // pass adds another subscription.
            InstallScreen1NextButton.Click += new RoutedEventHandler(InitializeTalneniaInstallScreen2);
            BrowseFolderButton.Click += new RoutedEventHandler(ShowBrowseFolderDialog);
        }

        /// <summary>
        /// Shows the first upgrade screen with the second launch checkbox set. Activate_Plugins
        /// calls it with null arguments, so it must not use sender or e.
        /// </summary>
        public void InitializeTalneniaUpgradeScreen1(object sender, RoutedEventArgs e)
        {
            lastScreenVisited = 8;
            LaunchCheckbox.IsChecked = false;
            LaunchCheckbox2.IsChecked = true;
            LanguageSelectionScreen.Visibility = Visibility.Collapsed;
            UpgradeScreen1.Visibility = Visibility.Visible;
            UpgradeScreen2.Visibility = Visibility.Collapsed;
            UpgradeScreen3.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Starts the uninstall as soon as this screen appears; this path has no confirmation step.
        /// </summary>
        public void InitializeTalneniaUninstallScreen1(object sender, RoutedEventArgs e)
        {
            lastScreenVisited = 11;
            LanguageSelectionScreen.Visibility = Visibility.Collapsed;
            // Hiding the close button keeps the window open while the uninstall runs;
            // InitializeTalneniaUninstallScreen3 shows it again.
            closeButton.Visibility = Visibility.Hidden;
            UninstallScreen2.Visibility = Visibility.Visible;
            UninstallScreen3.Visibility = Visibility.Collapsed;

            // The finish button on the last uninstall screen only closes the window; each call
            // adds one more such handler.
            UninstallCompleteButton.Click += (se, ev) => Close();

            Control C = new Control();
            C.ControlEvent += (Csender, Ce) => ControlEventTalneniaUninstallCallback(Csender, Ce);
            // Uninstall runs on a thread-pool task, so ControlEventTalneniaUninstallCallback is
            // called off the UI thread and must reach controls through their dispatchers.
            Task.Factory.StartNew(() => C.Uninstall(this.UNINSTALLP360));
        }
        /// <summary>
        /// Next names the flow to continue with: INSTALL, UNINSTALL or UPGRADE. Any other value
        /// shows the screen with no title change and no Next handler attached.
        /// </summary>
        public void InitializeLanguageSelectScreen(string Next="")
        {
            lastScreenVisited = 2;
            if (Command.Brand.ShortName == "IOLODEFAULT")
            {
                switch (Next)
                {
                    // Titles are fixed English strings because no locale has been chosen yet.
                    case "INSTALL": LanguageSelectTitle.Text = "Select a language to proceed with installation"; break;
                    case "UNINSTALL": LanguageSelectTitle.Text = "Select a language to proceed with uninstallation"; break;
                    case "UPGRADE": LanguageSelectTitle.Text = "Select a language to proceed with upgrade"; break;
                }
                //Start locale detection to try and select one of the available languages
                var CurrLocale = Thread.CurrentThread.CurrentCulture.ToString();

                // Rows are rebuilt from resources on every call, so rows from an earlier call do
                // not accumulate.
                LanguageSelectGrid.Children.Clear();

                //+1 CountryGrid
                foreach (var prop in typeof(Bootstrap.Properties.Resources).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    // Each resource property named Locale_xx_yy yields one row. basename is the
                    // part after the 7-character Locale_ prefix, such as en_us, and selects the
                    // flag Flag_en_us and the label Language_en_us.
                    if (prop.Name.StartsWith("Locale"))
                    {
                        //Locale is xx_XX arrange strings appropriately when placing them into language selection
                        if (!prop.Name.EndsWith("1"))
                        {
                            string basename = prop.Name.Substring(7);
                            Grid controlGrid = new Grid();
                            controlGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                            controlGrid.Margin = new Thickness(0,0,10,10);
                            //Flags
                            ColumnDefinition flagColumnDefinition = new ColumnDefinition();
                            flagColumnDefinition.Width = GridLength.Auto;
                            controlGrid.ColumnDefinitions.Add(flagColumnDefinition);
                            controlGrid.ColumnDefinitions.Add(new ColumnDefinition());

                            Image SelectImage = new Image { };
                            // The flag resource is a GDI bitmap, so it is written to a memory
                            // stream as BMP and read back as a WPF BitmapImage.
                            var img = Bootstrap.Properties.Resources.ResourceManager.GetObject("Flag_" + basename) as System.Drawing.Bitmap;
                    		BitmapImage btm = new BitmapImage();
                            MemoryStream ms = new MemoryStream();
                            img.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                            // Save leaves the stream positioned at its end; rewinding lets
                            // BitmapImage read the image from the start.
                            ms.Position = 0;
                            btm.BeginInit();
                            btm.StreamSource = ms;
                            btm.EndInit();

                            SelectImage.Source = btm;
                            SelectImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                            SelectImage.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                            SelectImage.Width = 15;
                            SelectImage.Height = 10;
                            SelectImage.Margin = new Thickness(0,2,10,0);
                            controlGrid.Children.Add(SelectImage);

                            RadioButton contentBox = new RadioButton();
                            string localename = "Language_" + basename;
                            string _content = Bootstrap.Properties.Resources.ResourceManager.GetString(localename);
                            // A missing label resource shows the raw resource name instead, and
                            // InitializeSelectedLanguage then cannot match that row.
                            if(_content!=null)
                            {
                                contentBox.Content = _content;
                            } else
                            {
                                contentBox.Content = "Language_" + basename;
                            }
                            contentBox.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                            // The radio button sits in column 1, beside the auto-width flag
                            // column, and is the second child of its row, the position
                            // InitializeSelectedLanguage relies on.
                            contentBox.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
                            contentBox.Height = 15;
                            contentBox.Width = 140;
                            // The shared group name makes the buttons mutually exclusive even
                            // though each sits in its own Grid.
                            contentBox.GroupName = "LanguageSelect";
                            // Only the row whose basename equals the current culture is
                            // preselected. If none matches, the user must pick one before Next can
                            // succeed.
                            if (basename == CurrLocale.ToLower().Replace('-', '_'))
                            {
                                contentBox.IsChecked = true;
                            }
                            controlGrid.Children.Add(contentBox);
                            LanguageSelectGrid.Children.Add(controlGrid);
                        }

                    }
                }

                // The branded layout is set up before the language screen is made visible.
                InitializeioloDefaultGUI();
                LanguageSelectionScreen.Visibility = Visibility.Visible;

                // Every call attaches another Next handler for the given flow.
                switch(Next)
                {
                    case "INSTALL":
                        LanguageSelectNextButton.Click += new RoutedEventHandler(InitializeTalneniaInstallScreen1);
                        break;
                    case "UPGRADE":
                        LanguageSelectNextButton.Click += new RoutedEventHandler(InitializeTalneniaUpgradeScreen1);
                        break;
                    case "UNINSTALL":
                        LanguageSelectNextButton.Click += new RoutedEventHandler(InitializeTalneniaUninstallScreen1);
                        break;
                }
            } else if (Command.Brand.ShortName == "DEFAULT")
            {
                //Show the install/uninstall Buttons
                IUButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { IUButton.Visibility = Visibility.Visible; }
                    ));

                // INSTALL leaves the button caption unchanged.
                switch (Next)
                {
                    case "INSTALL":
                        break;
                    case "UNINSTALL":
                        IUButton.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => IUButton.Content = "Uninstall"));
                        break;
                    case "UPGRADE":
                        IUButton.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => IUButton.Content = "Upgrade"));
                        break;
                }
            } else
            {
            	//Assume we witnessed some kind of crash set telemetry reason to generic out of bounds marker
				talnenia.Controller.TelemetryController.SendTelemetryData();
                // Any other brand name ends the process. After telemetry is sent and the event
                // recorded, a message is shown and the thread waits 4 seconds.
                Command.RecordTelemetryEvent("CRASH", "Invalid Brand Was Specified, Bootstrap Cannot Continue", "", false, false);
                MessageBox.Show("Invalid Brand Was Specified, Bootstrap Cannot Continue");
                System.Threading.Thread.Sleep(4000);
                // Shutdown(-1) sets the application's exit code, and Environment.Exit(-1) then
                // ends the process at once, so no caller of this method continues.
                System.Windows.Application.Current.Shutdown(-1);
                Environment.Exit(-1); //Talnenia Insurance
            }
        }

        /// <summary>
        /// Switches to the borderless branded layout and wires its chrome: dragging by the header,
        /// the close button, and the cancel overlay. Cancel shows the overlay; No, or the overlay's
        /// close button, hides it; Yes moves to the cancelled screen, whose close button runs
        /// AbortInstall. Several paths call this method, and each call adds the same handlers
        /// again.
        /// </summary>
        public void InitializeioloDefaultGUI()
        {
                DefaultBrandGrid.Visibility = Visibility.Collapsed;
                talneniaBrandGrid.Visibility = Visibility.Visible;
                // WindowStyle None removes the system title bar, which is why dragging is wired to
                // HeaderGrid.
                MasterWindow.WindowStyle = System.Windows.WindowStyle.None;
                MasterWindow.Visibility = Visibility.Visible;
                CanceledOverlay.Visibility = Visibility.Collapsed;

                //Drag window when mouse is moved and pressed
                HeaderGrid.MouseLeftButtonDown += delegate(object e, MouseButtonEventArgs s) { DragMove(); };

                //Close Button on Window
                closeButton.Click += delegate(object e, RoutedEventArgs s) { Close(); };
                closeButton_Copy.Click += Uncancel;
                CancelNoButton.Click += Uncancel;
                CancelYesButton.Click += InitializeInstallationCancelledScreen;
                CanceledCloseButton.Click += delegate(object e, RoutedEventArgs s) { AbortInstall(); };
                CancelButton.Click += new RoutedEventHandler(InitializeCancelScreen);

                // The title uses ProductName, so a call made after InitializeBrand shows the
                // brand's product name.
                MasterWindow.Title = String.Format("{0} {1} Installer", ProductName, Version.SystemMechanic);
        }

        /// <summary>
        /// Records the cancellation and the screen it happened on, then either opens a
        /// brand-specific page in the browser or just closes.
        /// </summary>
        public void AbortInstall()
        {
            talnenia.Controller.TelemetryController.installEvent.InstallResult = talnenia.Controller.InstallResult.Cancelled;
            talnenia.Controller.TelemetryController.installEvent.CancelPoint = lastScreenVisited;
 
            // The page is resolved from the brand's ecommerce and product ids, a fixed page id,
            // the first two letters of the locale name (en for en-US) and the version.
            string url = EntitlementController.GetUrl(Command.Brand.EcommID, Command.Brand.ProductID, "6D455E7D-2598-4101-896D-FCB8719127D4", Command.Locale.Name.Substring(0, 2), Version.SystemMechanic);
            // An empty result, or one containing IGNORED, means there is no page, so the window
            // closes without opening anything.
            if (url == String.Empty || url.Contains("IGNORED"))
            {
                Command.AppendToLog(String.Format("No URL Redirect Found For Ecomm: {0}, Product: {1}, PageID: AbortInstall, Language: {2}, Version: {3}", Command.Brand.EcommID, Command.Brand.ProductID, Command.Locale.Name.Substring(0, 2), Version.SystemMechanic));
                this.Close();
                return;
            }
            Command.AppendToLog("Browsing to " + url);
            // Process.Start with a URL opens it through the shell's default handler.
            Process.Start(url);
            // The UI thread pauses for 400 ms before the window closes.
            System.Threading.Thread.Sleep(400);
            this.Close();
        }

        /// <summary>
        /// Alternative layout that offers a .NET Framework install: Yes runs InstallDotNet462 and
        /// then closes the window, and No just closes it. It sets up the same borderless chrome as
        /// InitializeioloDefaultGUI, but of the cancel overlay handlers it wires only
        /// closeButton_Copy.
        /// </summary>
        public void InitializeDotNetInstaller()
        {
            talneniaBrandGrid.Visibility = Visibility.Visible;
            DefaultBrandGrid.Visibility = Visibility.Collapsed;
            this.MasterWindow.WindowStyle = System.Windows.WindowStyle.None;
            this.MasterWindow.Visibility = Visibility.Visible;
            CanceledOverlay.Visibility = Visibility.Collapsed;
            DotNetScreen.Visibility = Visibility.Visible;

            //Drag window when mouse is moved and pressed
            HeaderGrid.MouseLeftButtonDown += delegate(object e, MouseButtonEventArgs s)
            {
                DragMove();
            };

            //Close Button on Window
            closeButton.Click += delegate(object e, RoutedEventArgs s)
            {
                Close();
            };

            closeButton_Copy.Click += Uncancel;

            DotNetYesButton.Click += delegate(object e, RoutedEventArgs s)
            {
                Bootstrap.DotNetHelper.InstallDotNet462();
                Close();
            };

            DotNetNoButton.Click += delegate(object e, RoutedEventArgs s)
            {
                Close();
            };

            MasterWindow.Title = String.Format("{0} {1} DotNet Installer", ProductName, Version.SystemMechanic);
        }

        /// <summary>
        /// Sets Command.Brand, logging and ProductName, and records the brand ids in telemetry. An
        /// explicit _activebrand wins. Otherwise an existing Command.Brand is kept, and only when
        /// it is null is the Branding plugin loaded to create one.
        /// </summary>
        public void InitializeBrand(bool log = false, string logfile = null, object _activebrand = null)
        {
            if (_activebrand != null)
            {
                Command.Brand = (InstallerCommon.Brand)_activebrand;
            }
            if (Command.Brand == null)
            {
                BootstrapPlugin plugin = new BootstrapPlugin("Branding");
                Command.Brand = plugin.invoke_Branding_Initialize();
                plugin.Unload();
                plugin = null;
            }

            // Debug mode forces the DEFAULT layout whatever brand was loaded, and this changes the
            // brand object shared through Command.
            if (Command.DebugMode == true)
            {
                Command.Brand.ShortName = "DEFAULT";
            }

            // A log file is set only together with log; a logfile passed with log false is
            // ignored.
            if (log == true && logfile != null)
            {
                Command.Log = log;
                Command.LogFile = logfile;
            }
            else if (log == true)
            {
                Command.Log = log;
            }

            // Only the DEFAULT brand switches to the bordered default layout here. Other brands
            // keep their layout until InitializeioloDefaultGUI or a screen method runs.
            if (Command.Brand.ShortName == "DEFAULT")
            {
                talneniaBrandGrid.Visibility = Visibility.Collapsed;
                DefaultBrandGrid.Visibility = Visibility.Visible;
                this.MasterWindow.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
                this.MasterWindow.Visibility = Visibility.Visible;
            }

            try
            {
                var SaveOldProduct = ProductName;
                // The brand's ProductID is uppercased and compared with each known product id in
                // turn. The first match sets ProductName; no match keeps the current name.
                if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.DriveScrubber.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.DriveScrubber.Name;
                }
                else if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.SearchAndRecover.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.SearchAndRecover.Name;
                }
                else if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.SystemShield.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.SystemShield.Name;
                }
                else if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.SMPro.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.SMPro.Name;
                }
                else if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.SMStd.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.SMStd.Name;
                }
                else if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.PrivacyGuardian.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.PrivacyGuardian.Name;
                }
                else if (Command.Brand.ProductID.ToUpper() == InstallerCommon.Brand.Products.MalwareKiller.ProductId)
                {
                    ProductName = InstallerCommon.Brand.Products.MalwareKiller.Name;
                }

                // Only a changed name is registered as the ProductName replacement in the locale.
                if (ProductName != SaveOldProduct)
                {
                    Command.Locale.AddReplacement("ProductName", ProductName);
                }
            }
            catch
            {
                // Any failure in this block, such as a null ProductID throwing on ToUpper, only
                // shows this message; setup continues with the current ProductName.
                MessageBox.Show("Non-Critical Branding Initialization Error");
            }

			// Telemetry - Record brand and prod ids
        	talnenia.Controller.TelemetryController.installEvent.EcommID = new Guid(Command.Brand.EcommID);
			// Both ids are parsed as Guids outside the try above, so a null or malformed id throws
			// out of InitializeBrand.
			talnenia.Controller.TelemetryController.installEvent.ProductID = new Guid(Command.Brand.ProductID);

			// Screen number 1 marks that branding has finished.
			lastScreenVisited = 1;
        }

        //Event Handler For Chrome Accept Check Event
        private void ChromeAcceptCheck(object sender, RoutedEventArgs e)
        {
            // Makes the offer screen's accept button follow the checkbox. If the button is not
            // found, or the checkbox is indeterminate so its nullable value cannot be cast, the
            // exception is swallowed and nothing changes.
            try
            {
                ((Button)GoogleInstallScreen.FindName("acceptbutton")).IsEnabled = (bool)((CheckBox)sender).IsChecked;
            }
            catch
            {
                //Control isn't currently there
            }
        }

        //Event Handler For ShowBrowseFolderDialog
        private void ShowBrowseFolderDialog(object sender, RoutedEventArgs e)
        {
            // WinForms folder dialog, preset to the default path built from ProductName.
            var Dialog = new System.Windows.Forms.FolderBrowserDialog();
            Dialog.SelectedPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "talnenia technologies", ProductName);
            // Only OK with a path longer than 3 characters is accepted, so C:\ is refused and
            // C:\Apps is taken. A cancelled dialog also lands in the else branch and shows the
            // same refusal message.
            if (Dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && Dialog.SelectedPath.Length > 3)
            {
                BrowseFolderTextBlock.Text = Dialog.SelectedPath;
            }
            else
            {
                MessageBox.Show(Command.Locale.GetString("Root_Drive_Deny"));
            }
        }

        private void Uncancel(object sender, RoutedEventArgs e)
        {
            // Hides the cancel confirmation; the screen underneath keeps the state it had.
            CanceledOverlay.Visibility = Visibility.Collapsed;
        }

        private void InitializeInstallationCancelledScreen(object sender, RoutedEventArgs e)
        {
            // Marks the run as cancelled in telemetry. CancelPoint is set later by AbortInstall,
            // when the cancelled screen's close button is pressed.
            talnenia.Controller.TelemetryController.installEvent.InstallResult = talnenia.Controller.InstallResult.Cancelled;
            InstallCanceled.Visibility = Visibility.Visible;
            CanceledOverlay.Visibility = Visibility.Collapsed;

            // Every install, uninstall and upgrade screen is hidden, whichever flow was active.
            InstallScreen1.Visibility = Visibility.Collapsed;
            InstallScreen2.Visibility = Visibility.Collapsed;
            InstallScreen3.Visibility = Visibility.Collapsed;
            InstallScreen4.Visibility = Visibility.Collapsed;
            InstallScreen5.Visibility = Visibility.Collapsed;
            UninstallScreen2.Visibility = Visibility.Collapsed;
            UninstallScreen3.Visibility = Visibility.Collapsed;
            UpgradeScreen1.Visibility = Visibility.Collapsed;
            UpgradeScreen2.Visibility = Visibility.Collapsed;
            UpgradeScreen3.Visibility = Visibility.Collapsed;
        }

        private void InitializeCancelScreen(object sender, RoutedEventArgs e)
        {
            CanceledOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Called to initialize language separator screen
        /// </summary>
        private void InitializeTalneniaInstallScreen2(object sender, RoutedEventArgs e)
        {
            // Only install screens 1, 2 and 4 are touched; screens 3 and 5 keep their current
            // visibility.
            lastScreenVisited = 4;
            InstallScreen1.Visibility = Visibility.Collapsed;
            InstallScreen2.Visibility = Visibility.Visible;
            InstallScreen4.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Called to initialize language separator screen
        /// </summary>
        private void InitializeTalneniaInstallScreen3(object sender, RoutedEventArgs e)
        {
            // Unlike InitializeTalneniaInstallScreen2, this hides every other install screen.
            lastScreenVisited = 5;
            InstallScreen1.Visibility = Visibility.Collapsed;
            InstallScreen2.Visibility = Visibility.Collapsed;
            InstallScreen3.Visibility = Visibility.Visible;
            InstallScreen4.Visibility = Visibility.Collapsed;
            InstallScreen5.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Called to initialize language separator screen
        /// </summary>
        private void InitializeTalneniaInstallScreen4(object sender, RoutedEventArgs e)
        {
            // Shows the progress screen and starts the actual install on a worker task.
            lastScreenVisited = 6;
            InstallProgressDetail.Text = Command.Locale.GetString("ProgressInstallPreparing");

            InstallScreen1.Visibility = Visibility.Collapsed;
            InstallScreen2.Visibility = Visibility.Collapsed;
            InstallScreen3.Visibility = Visibility.Collapsed;
            InstallScreen4.Visibility = Visibility.Visible;
            InstallScreen5.Visibility = Visibility.Collapsed;
            // The close button stays hidden until InitializeTalneniaInstallScreen5 shows it at 100
            // percent.
            closeButton.Visibility = Visibility.Hidden;

            // The bar runs from 0 to 100 because ControlEvent percents are written into it
            // directly.
            InstallProgressBar.Maximum = 100;
            InstallProgressBar.Value = 0;

            Control C = new Control();
            C.ControlEvent += (Csender, Ce) => ControlEventTalneniaCallback(Csender, Ce);
            // The folder text is read here on the UI thread and captured, because the worker task
            // must not touch WPF controls.
            var installFolder = BrowseFolderTextBlock.Text;
            // Install runs on the thread pool, so ControlEventTalneniaCallback is called from that
            // thread.
            Task.Factory.StartNew(() => C.Install(false, installFolder, null));
        }

        private void InitializeTalneniaUninstallScreen3()
        {
            // Called from the uninstall callback on the worker thread, so each change goes through
            // a blocking dispatcher Invoke.
            lastScreenVisited = 13;
            UninstallScreen2.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        UninstallScreen2.Visibility = Visibility.Collapsed;
                    }
            ));

            UninstallScreen3.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        // Shows again the close button that InitializeTalneniaUninstallScreen1
                        // hid.
                        closeButton.Visibility = Visibility.Visible;
                        UninstallScreen3.Visibility = Visibility.Visible;
                    }
            ));
        }

        /// <summary>
        /// Shows the upgrade progress screen and starts the upgrade on a worker task; screen
        /// changes follow the progress events.
        /// </summary>
        private void InitializeTalneniaUpgradeScreen2(object sender, RoutedEventArgs e)
        {
            lastScreenVisited = 9;
            UpgradeProgressDetail.Text = Command.Locale.GetString("ProgressUpgradePreparing");

            UpgradeScreen1.Visibility = Visibility.Collapsed;
            UpgradeScreen2.Visibility = Visibility.Visible;
            UpgradeScreen3.Visibility = Visibility.Collapsed;
            // Close stays hidden until progress reaches 100.
            closeButton.Visibility = Visibility.Hidden;

            UpgradeProgressBar.Maximum = 100;
            UpgradeProgressBar.Value = 0;

            Control C = new Control();
            C.ControlEvent += (Csender, Ce) => ControlEventTalneniaUpgradeCallback(Csender, Ce);
            Task.Factory.StartNew(() => C.Upgrade(false));
        }
        private void InitializeTalneniaUpgradeScreen3(bool skipChromeOffer = false)
        {
            // Finishes the upgrade flow from the worker thread by swapping screens through
            // dispatcher Invokes.
            lastScreenVisited = 10;
            UpgradeScreen2.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        closeButton.Visibility = Visibility.Visible;
                        UpgradeScreen2.Visibility = Visibility.Collapsed;
                    }
            )); 

            UpgradeScreen3.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        UpgradeScreen3.Visibility = Visibility.Visible;
                    }
            ));
        }

        /// <summary>
        /// Turns upgrade ControlEvents into UI changes; it runs on the worker thread that runs
        /// Upgrade.
        /// </summary>
        private void ControlEventTalneniaUpgradeCallback(object sender, ControlEventArgs e)
        {
            // Detail text needs both Display set and a level of at least VerboseDisplay, which is
            // 4.
            if (e.Display == true)
            {
                if (e.DebugLevel >= VerboseDisplay)
                {
                    UpgradeProgressDetail.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => UpgradeProgressDetail.Text = e.Text)
                    );
                }
            }

            // A percent of 0 is ignored, so no event moves the bar back to zero. Any other value,
            // including a smaller one, is written as is.
            if (e.Percent != 0)
            {
                UpgradeProgressBar.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => UpgradeProgressBar.Value = e.Percent));
            }

            // Every event with exactly 100 switches to the final screen, so a repeated 100 repeats
            // the switch, while 99 never does.
            if (e.Percent == 100)
            {
                TelemetryType = "UPGRADE";
                InitializeTalneniaUpgradeScreen3();
            }

            // Logging is independent of display, so a level-6 event is logged even when Display is
            // false.
            if (e.DebugLevel >= VerboseLog)
            {
                Command.AppendToLog(e.Text);
            }
        }

        /// <summary>
        /// Same handling as the upgrade callback, applied to the uninstall screens.
        /// </summary>
        private void ControlEventTalneniaUninstallCallback(object sender, ControlEventArgs e)
        {
            if (e.Display == true)
            {
                if (e.DebugLevel >= VerboseDisplay)
                {
                    UninstallProgressDetail.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => UninstallProgressDetail.Text = e.Text)
                    );
                }
            }

            if (e.Percent != 0)
            {
                UninstallProgressBar.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => UninstallProgressBar.Value = e.Percent));
            }

            // At 100 the uninstall flow moves to its final screen.
            if (e.Percent == 100)
            {
                TelemetryType = "UNINSTALL";
                InitializeTalneniaUninstallScreen3();
            }

            if (e.DebugLevel >= VerboseLog)
            {
                Command.AppendToLog(e.Text);
            }
        }

        /// <summary>
        /// Same handling as the upgrade callback, applied to the install screens; Control.Install
        /// on the worker task raises these events.
        /// </summary>
        private void ControlEventTalneniaCallback(object sender, ControlEventArgs e)
        {
            if (e.Display == true)
            {
                if (e.DebugLevel >= VerboseDisplay)
                {
                    InstallProgressDetail.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => InstallProgressDetail.Text = e.Text)
                    );
                }
            }

            if (e.Percent != 0)
            {
                InstallProgressBar.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => InstallProgressBar.Value = e.Percent));
            }

            if (e.Percent == 100)
            {
                TelemetryType = "INSTALL";
                InitializeTalneniaInstallScreen5();
            }

            if (e.DebugLevel >= VerboseLog)
            {
                Command.AppendToLog(e.Text);
            }
        }

        private void InitializeTalneniaInstallScreen5(bool skipChromeOffer = false)
        {
            // Final install screen, reached from the install callback on the worker thread.
            lastScreenVisited = 7;
            InstallScreen4.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        closeButton.Visibility = Visibility.Visible;
                        InstallScreen4.Visibility = Visibility.Collapsed;
                    }
            ));

            InstallScreen5.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        InstallScreen5.Visibility = Visibility.Visible;
                    }
            ));
        }

        /// <summary>
        /// Called to initialize language separator screen
        /// </summary>
        private void RestoreTalneniaInstallScreen1(object sender, RoutedEventArgs e)
        {
            // Returns to the first install screen and resets the screen number to 3, without
            // attaching handlers again.
            lastScreenVisited = 3;
            InstallScreen1.Visibility = Visibility.Visible;
            InstallScreen2.Visibility = Visibility.Collapsed;
            InstallScreen3.Visibility = Visibility.Collapsed;
            InstallScreen4.Visibility = Visibility.Collapsed;
            InstallScreen5.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Audits the machine through the Cleanup plugin, adapts the locale and install folder to
        /// an installed product, and, when initializeScreens is true, chooses the first screen.
        /// Returns false when the run should stop (already installed, or an exception) and true
        /// otherwise, including when a conflicting product is shown.
        /// </summary>
        public bool Activate_Plugins(bool initializeScreens = true)
        {
            try
            {
                BootstrapPlugin CleanupPlugin = null;
                bool isInstalled = false;
                bool isSCInstalled = false;
                bool isUpToDate = false;
                // The version this installer carries; an installed SM product with exactly this
                // version string counts as up to date.
                string currentVersion = Version.SystemMechanic;
                bool initializeUpgradeStub = false;

                CleanupPlugin = new BootstrapPlugin("Cleanup");

                //Audit Main Products First
                List<InstallProduct> Products = CleanupPlugin.invoke_Cleanup_auditSystem(false);
                // An empty audit leaves every flag false, which leads to the fresh-install path
                // below.
                if (Products.Count == 0)
                {
                    UpdateInfoBox(String.Format("No Supported Products Were Detected On This System"));
                }
                else
                {
                    foreach (InstallProduct Product in Products)
                    {
                        UpdateInfoBox(String.Format("Detected Installation: {0} v{1}", Product.Name, Product.Version.ToString()));

                        // Names are tested with case-sensitive substrings in this order, so a name
                        // containing both ActiveCore and SM is handled only by the first branch.
                        if (Product.Name.Contains("ActiveCore"))
                        {
                            initializeUpgradeStub = true;
                            isInstalled = true;
                        }
                        else if (Product.Name.Contains("SM"))
                        {
                            isSCInstalled = true;
                            // If several SM products are found, the last one sets the version,
                            // location and locale.
                            installedVersion = Product.Version.ToString();
                            talnenia.Controller.TelemetryController.installEvent.VersionFrom = installedVersion;
                            if (Product.Version.ToString() == currentVersion)
                            {
                                isUpToDate = true;
                                //Just Send A Popup Saying Installed/Not Continue
                            }
                            else
                            {
                                initializeUpgradeStub = true;
                            }

                            // A known install location replaces the default folder, so an upgrade
                            // targets the existing install.
                            if (Product.InstallLocation != null)
                            {
                                talnenia.Controller.TelemetryController.installEvent.InstallLocation = Product.InstallLocation;
                                BrowseFolderTextBlock.Text = Product.InstallLocation;
                            }

                            var currLocale = Thread.CurrentThread.CurrentCulture.ToString();

                            // InstallLanguage is compared with the lowercased current culture,
                            // such as en-us. On any difference, the locale is rebuilt from the
                            // product's language and pushed into the visual tree.
                            if (Product.InstallLanguage != currLocale.ToLower())
                            {
                                BootstrapPlugin LocalePlugin = new BootstrapPlugin("Locale");
                                Command.Locale = LocalePlugin.invoke_Locale_Initialize(Product.InstallLanguage);
                                InitializeLocale();
                                LocalePlugin.Unload();
                            }
                        }
                        else if (Product.Name.Contains("SCU"))
                        {
                            //Cleanup uninstalls this for partner brands
                            Command.UninstallSCU = true;
                        }
                        else if (Product.Name.Contains("Norton Utilities Premium"))
                        {
                            // A conflicting product stops the audit: the conflict screen is shown
                            // and the method returns true at once, so no other screen is set up.
                            Command.RecordTelemetryEvent("CANCELLEDINSTALL", String.Format("Install Cannot Proceed, {0} Is Installed", Product.Name), "", false, false);
                            ConflictDesc.Text = string.Format("You must uninstall {0} before you can install System Mechanic.", Product.Name);
                            DefaultBrandGrid.Visibility = Visibility.Collapsed;
                            talneniaBrandGrid.Visibility = Visibility.Visible;
                            this.MasterWindow.WindowStyle = System.Windows.WindowStyle.None;
                            this.MasterWindow.Visibility = Visibility.Visible;
                            ConflictDetected.Visibility = Visibility.Visible;

                            ConflictCloseButton.Click += delegate(object e, RoutedEventArgs s) { Close(); };
                            return true;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }

                CleanupPlugin.Unload();

                // With initializeScreens false, only the audit side effects above take place, and
                // the button handler below is still attached.
                if (initializeScreens == true)
                {
                    // initializeUpgradeStub is set by an ActiveCore product, or by an SM product
                    // whose version differs from the current one.
                    if (initializeUpgradeStub == true)
                    {
                        talnenia.Controller.TelemetryController.installEvent.InstallType = talnenia.Controller.InstallType.Update;
                        // Trials are activated in the current folder, which the audit may have set
                        // to the existing install location.
                        Control.ActivateTrials(this.BrowseFolderTextBlock.Text);

                        // An SM product already at the current version stops the run here, even
                        // when an ActiveCore product asked for the upgrade.
                        if (isUpToDate == true)
                        {
                            talnenia.Controller.TelemetryController.installEvent.InstallResult = talnenia.Controller.InstallResult.AlreadyInstalled;
                            Command.RecordTelemetryEvent("CANCELLEDUPGRADE", "Upgrade Cannot Proceed, This Version Of The Application Is Already Installed", "", false, false);
                            System.Windows.MessageBox.Show(Command.Locale.GetString("Upgrade_Already_Installed"));
                            return false;
                            //Just Send A Popup Saying Installed/Not Continue
                        }
                        else if (!isSCInstalled && !isInstalled)
                        {
                            Command.RecordTelemetryEvent("CANCELLEDUPGRADE", "Upgrade Cannot Proceed, Application Is Not Installed", "", false, false);
                            System.Windows.MessageBox.Show(Command.Locale.GetString("Upgrade_Not_Installed"));
                            return false;
                            //Just Send A Popup Saying Can't Upgrade Not Installed
                        }

                        // The upgrade GUI starts at the first upgrade screen and skips language
                        // selection.
                        InitializeioloDefaultGUI();
                        InitializeTalneniaUpgradeScreen1(null, null);
                    }
                    else
                    {
                        // Reaching here with isSCInstalled means the SM product is at the current
                        // version, since any other version takes the upgrade branch above.
                        if (isSCInstalled == true)
                        {
                            Command.AppendToLog(String.Format("System Mechanic Detected"));
                            // The DEFAULT brand goes straight to the uninstall flow, which starts
                            // the uninstall at once.
                            if (Command.Brand.ShortName == "DEFAULT")
                            {
                                //stub out for partner install - it pukes because it has no Next button stored for it
                                InitializeioloDefaultGUI();
                                InitializeTalneniaUninstallScreen1(null, null);
                            }
                            else
                            {
                                talnenia.Controller.TelemetryController.installEvent.InstallType = talnenia.Controller.InstallType.Update;
                                Control.ActivateTrials(this.BrowseFolderTextBlock.Text);
                                // A version ending in 9999 is let through even when up to date,
                                // and continues into the upgrade screens.
                                if (isUpToDate == true && !Version.SystemMechanic.EndsWith("9999"))
                                {
                                    talnenia.Controller.TelemetryController.installEvent.InstallResult = talnenia.Controller.InstallResult.AlreadyInstalled;
                                    Command.RecordTelemetryEvent("CANCELLEDINSTALL", "Install Cannot Proceed, This Version Of The Application Is Already Installed", "", false, false);
                                    System.Windows.MessageBox.Show(Command.Locale.GetString("Install_Already_Installed"));
                                    return false;
                                    //Just Send A Popup Saying Installed/Not Continue
                                } 
                                else
                                {
                                    Command.AppendToLog(String.Format("Initializing Upgrade Mode GUI"));
                                    //Show GUI but stub out lines to go to upgrade inside the install
                                    InitializeioloDefaultGUI();
                                    InitializeTalneniaUpgradeScreen1(null, null);
                                }
                            }
                        }
                        else
                        {
                            // Nothing relevant is installed, so this is a fresh install that
                            // begins at language selection.
                            talnenia.Controller.TelemetryController.installEvent.InstallType = talnenia.Controller.InstallType.Install;
                            InitializeLanguageSelectScreen("INSTALL");
                        }
                    }
                }

                //Silly Stub Function Registration
                IUButton.Click += new RoutedEventHandler(SMStubClick);

                return true;
            }
            catch (Exception ex)
            {
                // Only the stack trace is shown, not the exception message; the method then
                // returns false.
                UpdateInfoBox(String.Format("Caught Exception While Invoking Plugin: {0}", ex.StackTrace));
            }

            return false;
        }

        //Stub Function Used Exclusively: {e, s => {PluginInvokeSFunc();}});
        //So it cannot be put into the form of System.Windows.RoutedEventHandler(InitializeTalneniaInstallScreen1);
        private void SMStubClick(object sender, RoutedEventArgs e)
        {
            //Disable Button Click
            IUButton.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => IUButton.IsEnabled = false));

            // The clicked button's caption picks the operation: Uninstall, Install or Upgrade. Any
            // other caption leaves the button disabled.
            var senderButton = sender as Button;
            Control C = new Control();
            // Events from this Control go to ControlEventCallback, which shows them in the info
            // box.
            C.ControlEvent += (Csender, Ce) => ControlEventCallback(Csender, Ce);
            if ((string)senderButton.Content == "Uninstall")
            {
                UpdateInfoBox("Preparing To Uninstall " + ProductName);
                // Runs inside the click handler itself, on the UI thread, before the caption is
                // flipped.
                C.Uninstall(this.UNINSTALLP360);

                // After an uninstall the button offers Install, whatever the outcome of the
                // operation.
                IUButton.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => IUButton.Content = "Install"));
                IUButton.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => IUButton.IsEnabled = true));
            }
            else if ((string)senderButton.Content == "Install")
            {
                UpdateInfoBox("Preparing To Install " + ProductName);
                C.Install(false);

                IUButton.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => IUButton.Content = "Uninstall"));
                IUButton.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => IUButton.IsEnabled = true));
            }
            else if ((string)senderButton.Content == "Upgrade")
            {
                UpdateInfoBox("Preparing To Upgrade " + ProductName);
                // A result of -1 keeps the Upgrade caption so the upgrade can be tried again. Any
                // other result, success or error, turns the button into Uninstall.
                int upgradeResult = C.Upgrade(false);

                //Installed Upgrade Version, Or An Error, so reset button states
                if(upgradeResult != -1)
                {
                    IUButton.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => IUButton.Content = "Uninstall"));
                    IUButton.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => IUButton.IsEnabled = true));
                }
                else
                {
                    IUButton.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => IUButton.IsEnabled = true));
                }
            }
        }

        /// <summary>
        /// Enter runs HELP, AUDIT, INSTALL or UNINSTALL, matched without regard to case; Tab prints
        /// a hint.
        /// </summary>
        private void CommandBox_Return(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (!String.IsNullOrEmpty(CommandBox.Text))
                {
                    Control C = new Control();
                    C.ControlEvent += (Csender, Ce) => ControlEventCallback(Csender, Ce);

                    // HELP is a prefix test, so the rest of the text, leading space included, is
                    // passed as the topic: HELP AUDIT passes " AUDIT".
                    if (CommandBox.Text.ToUpper().StartsWith("HELP"))
                    {
                        C.PrintCommandHelp(CommandBox.Text.Substring(4));
                        CommandBox.Text = "";
                    }
                    else if (CommandBox.Text.ToUpper().StartsWith("AUDIT"))
                    {
                        // The target is the text after AUDIT, uppercased and trimmed, so audit sm
                        // gives SM; a bare AUDIT passes an empty string.
                        string which = CommandBox.Text.Substring(5).ToUpper().Trim();
                        // Only a result of 0 clears the box; otherwise the text stays so it can be
                        // edited.
                        if (C.Audit(which) == 0) //This function already handles Cleanup.PrintSystemAudit();
                            CommandBox.Text = "";
                        else
                            UpdateInfoBox(String.Format("Unable To Audit [{0}], try HELP AUDIT", which));
                        UpdateInfoBox("");
                        // Returns early, so AUDIT never changes the install button.
                        return;
                    }
                    else if (CommandBox.Text.ToUpper() == "UNINSTALL")
                    {
                        // INSTALL and UNINSTALL must match the whole text. The button caption
                        // serves as the record of whether the product is installed.
                        if (IUButton.Content.Equals("Uninstall"))
                        {
                            UpdateInfoBox("Preparing To Uninstall " + ProductName);
                            C.Uninstall(this.UNINSTALLP360);
                        }
                        else
                        {
                            UpdateInfoBox(ProductName + " Is Not Installed");
                        }

                        // The box is cleared and the caption set to Install even when nothing was
                        // uninstalled.
                        CommandBox.Text = "";
                        IUButton.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => IUButton.Content = "Install"));
                        IUButton.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => IUButton.IsEnabled = true));

                    }
                    else if (CommandBox.Text.ToUpper() == "INSTALL")
                    {
                        if (IUButton.Content.Equals("Install"))
                        {
                            UpdateInfoBox("Preparing To Install " + ProductName);
                            C.Install(false);
                        }
                        else
                        {
                            UpdateInfoBox(ProductName + " Is Already Installed");
                        }

                        // Mirrors the UNINSTALL branch: the caption becomes Uninstall whether or
                        // not an install ran.
                        CommandBox.Text = "";
                        IUButton.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => IUButton.Content = "Uninstall"));
                        IUButton.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => IUButton.IsEnabled = true));
                    }
                    else
                    {
                        // An unknown command leaves its text in the box and prints the general
                        // help.
                        UpdateInfoBox(String.Format("Unknown Command: {0}", CommandBox.Text));
                        C.PrintCommandHelp("");
                    }
                }
            }
            else if (e.Key == Key.Tab)
            {
                // Tab only prints a hint, and the event is marked handled so no later handler acts
                // on it.
                UpdateInfoBox("Sorry, Tab Handler Not Yet Implemented Try: HELP");
                e.Handled = true;
            }
        }

        private void NukeButtonClick(object sender, RoutedEventArgs e)
        {
            // Activate_Plugins sets the window's controls, so it runs on the UI thread.
            Activate_Plugins();
        }

        /// <summary>
        /// Opens hyperlinks from the XAML. Links tagged eula, privacyPolicy or salesPolicy get a
        /// brand- and locale-specific page in place of their own Uri; all others open their own
        /// absolute Uri.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            string encodedURI = e.Uri.AbsoluteUri;
            Hyperlink link;

            // For a Hyperlink sender, its Tag selects one of the fixed page ids; any other tag
            // keeps the original Uri.
            if ((link = sender as Hyperlink) != null)
            {
                if (link.Tag.Equals("eula"))
                {
                    encodedURI = EntitlementController.GetUrl(Command.Brand.EcommID, Command.Brand.ProductID, "548E2B8A-4889-416B-95C2-ACEFC12AEF58", Command.Locale.Name.Substring(0, 2), Version.SystemMechanic);
                }
                else if (link.Tag.Equals("privacyPolicy"))
                {
                    encodedURI = EntitlementController.GetUrl(Command.Brand.EcommID, Command.Brand.ProductID, "746D724A-5B98-4CDF-9DDA-3CAA4116CB80", Command.Locale.Name.Substring(0, 2), Version.SystemMechanic);
                }
                else if (link.Tag.Equals("salesPolicy"))
                {
                    encodedURI = EntitlementController.GetUrl(Command.Brand.EcommID, Command.Brand.ProductID, "80EFF38B-5AD1-483A-9895-214B36C8FC4D", Command.Locale.Name.Substring(0, 2), Version.SystemMechanic);
                }
            }

            // A resolved page containing IGNORED is not opened, but the event is still marked
            // handled.
            if (!encodedURI.Contains("IGNORED"))
            {
                Process.Start(new ProcessStartInfo(encodedURI));
            }

            // Marking the event handled stops further handling of this navigation request.
            e.Handled = true;
        }
    }
}
