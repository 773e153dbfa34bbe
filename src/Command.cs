/*
 * Parses the installer's command line into a mode string and a set of static settings, then
 * Process carries out that mode either silently through Control or by opening the installer
 * window. The constructor registers the documented switches, validates the arguments and reads
 * switches in a fixed order, so a later switch can overwrite the Mode set by an earlier one. It
 * then audits the system for installed products and creates the shared Control. Process,
 * Activate_Plugins and ThisBrandAlreadyInstalled combine the detected-product list, the branding
 * data and a registry entry to decide whether install, upgrade or uninstall may go ahead,
 * recording telemetry and showing a message when they refuse. When the window closes, the app is
 * launched, completion telemetry is sent, the installer's own files may be scheduled for deletion
 * and the process exits; all paths log through AppendToLog, which a mutex serialises.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using talnenia.Common;
using talnenia.InstallerCommon;
using InstallerWindow = Bootstrap.MainWindow_NUP;
using Microsoft.Win32;
using talnenia.Controller;
using STDHash;
using MessageBox = System.Windows.MessageBox;

namespace Bootstrap
{
  /// <summary>
  /// Most state is static so that window callbacks such as WindowClosed and InitializeFirstScreen,
  /// which run outside any instance, can read the mode, brand, window and detection results; the
  /// instance fields hold only parsed flags and what Process finds.
  /// </summary>
  internal class Command : CommandLine
  {
    /// <summary>
    /// Holds the value given after -a; only the AUDITPATH mode reads it, passing it to
    /// Control.Audit in Process.
    /// </summary>
    public string Arg = "";
    public bool GUI;
    public bool StartApp;

    /// <summary>
    /// Starts as the current thread culture name, for example "en-US"; a -language value replaces
    /// it before InitializeLocale runs.
    /// </summary>
    public static string LanguageCode = Thread.CurrentThread.CurrentCulture.ToString();
    /// <summary>
    /// Remains null until InitializeLocale or Activate_Plugins loads a locale, so
    /// SetLanguageForTelemetry checks it before use.
    /// </summary>
    public static Locale Locale = null;

    /// <summary>
    /// When false, AppendToLog writes nothing; -h and every refusal path in Process turn it off.
    /// </summary>
    public static bool Log = true;

    /// <summary>
    /// Default log path under the common application data folder; -l replaces it, and RedirectLog
    /// moves the file to the temp folder.
    /// </summary>
    public static string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      TalneniaFolderPaths.CompanyNameFolder, "logs", "bootstrap.log");

    public static bool DebugMode = false;
    /// <summary>
    /// Seconds to wait before starting the app; 0 makes Launch start it at once, any other value
    /// goes through LaunchDelayed.
    /// </summary>
    public static int StartDelay = 0;
    public static bool UninstallSCU = false;
    public static InstallProduct LegacySRProduct = null;

    /// <summary>
    /// Telemetry1Sent guards the one-time work done for the first typed event; Telemetry2Sent
    /// guards the single final send made with a null type.
    /// </summary>
    public static bool Telemetry1Sent = false;
    public static bool Telemetry2Sent = false;

    /// <summary>
    /// An unnamed mutex, local to this process, that lets only one thread append to the log file at
    /// a time.
    /// </summary>
    private static Mutex logReadyMutex = new Mutex();
    /// <summary>
    /// Threshold for ControlEventCallback: only events whose DebugLevel is 6 or more reach the log.
    /// </summary>
    private static int VerboseLog = 6;

    /// <summary>
    /// Created by InitializeControl; Process and Launch build their own local Control instances
    /// instead of using this one.
    /// </summary>
    public static Control C;

    /// <summary>
    /// Destruct compares the installer's directory name against this suffix to decide whether to
    /// remove that whole folder.
    /// </summary>
    public const string UninstallGUID = "{95129D61-FF52-4FA8-A403-3E31FC5D9696}";
    public const string UninstallerName = "bootstrap.exe";
    public static Brand Brand;
    public static BootstrapPlugin CleanupPlugin;

    /// <summary>
    /// Filled by the cleanup plugin's audit and null until InitializeCleanupPlugin runs, which is
    /// why Activate_Plugins and RecordTelemetryEvent initialise it lazily.
    /// </summary>
    public static List<InstallProduct> DetectedProductsList;

    /// <summary>
    /// A single window shared by InitializeGUI or DisplayWindow, InitializeFirstScreen and
    /// WindowClosed; WindowClosed reads its Canceled flag to pick the exit code.
    /// </summary>
    private static InstallerWindow wnd;
    public static bool IsStaging;

    /// <summary>
    /// ThisBrandInstalled comes from the registry check, ThisVersionInstalled from a version match,
    /// and conflictingProduct holds "DisplayName Version" text; a non-null conflictingProduct makes
    /// the first screen the conflict screen.
    /// </summary>
    private static bool ThisBrandInstalled = false;
    private static bool ThisVersionInstalled = false;
    private static string conflictingProduct = null;

    private static bool ChromeOffered = false;
    private static bool ChromeAccepted = false;

    /// <summary>
    /// Raw values from the /e* switches; InitializeBrand copies each non-empty one onto the
    /// matching Brand property.
    /// </summary>
    public static string EPI = "";
    public static string EECI = "";
    public static string ESRC = "";
    public static string EAK = "";
    public static string ARGS = "";

    /// <summary>
    /// Used as the message box caption; InitializeBrand replaces it with Brand.ProductName when
    /// that is non-empty and different.
    /// </summary>
    public static string ProductName = "System Mechanic Ultimate Defense";
    /// <summary>
    /// Defaults to Program Files\&lt;company folder&gt;\&lt;product folder&gt;; -i, or a detected
    /// product's InstallLocation once an SM17 product has been seen, overrides it.
    /// </summary>
    public static string InstallationTarget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      TalneniaFolderPaths.CompanyNameFolder, TalneniaFolderPaths.CompanyNameProduct);

    /// <summary>
    /// Takes the values NONE, AUDIT, AUDITPATH, INSTALL, UPGRADE, UNINSTALL or HANDLED; Process
    /// acts only on AUDIT, AUDITPATH, INSTALL, UNINSTALL and UPGRADE.
    /// </summary>
    public static string Mode = "NONE";
    /// <summary>
    /// When true, WindowClosed calls Destruct before shutting the application down.
    /// </summary>
    public static bool SelfDestruct = false;

    /// <summary>
    /// Version of the last "SM" product that Activate_Plugins saw; ExitTelemetry passes it as the
    /// previous version.
    /// </summary>
    private static String installedVersion = "";

    // Wrapper
    public class HandlerHelper<T> where T : EventArgs
    {
      private readonly EventHandler m_HandlerToCall;

      /// <summary>
      /// Adapts a plain EventHandler so it can be subscribed where a handler taking a T argument is
      /// expected.
      /// </summary>
      public HandlerHelper(EventHandler handler_to_call)
      {
        this.m_HandlerToCall = handler_to_call;
      }

      /// <summary>
      /// Because T derives from EventArgs, args can be passed straight to the wrapped handler
      /// without conversion.
      /// </summary>
      public void Handle(object sender, T args)
      {
        this.m_HandlerToCall(sender, args);
      }
    }

    // Free the current console
    [DllImport("kernel32.dll")]
    public static extern bool FreeConsole();

    /// <summary>
    /// Runs the cleanup plugin's system audit; every later decision about install, upgrade and
    /// uninstall is based on the list it returns.
    /// </summary>
    public static void InitializeCleanupPlugin()
    {
      CleanupPlugin = new BootstrapPlugin("Cleanup");
      DetectedProductsList = CleanupPlugin.invoke_Cleanup_auditSystem(false);
    }

    /// <summary>
    /// Routes the shared Control's events to ControlEventCallback, so its messages reach the log
    /// filtered by VerboseLog.
    /// </summary>
    public static void InitializeControl()
    {
      C = new Control();

      // ...and add an event handler to report the progress
      C.ControlEvent += delegate (object sender, ControlEventArgs e)
      {
        // Report the progress
        ControlEventCallback(sender, e);
      };
    }

    /// <summary>
    /// The version of the executing assembly as a four-part string; Process compares it as plain
    /// text with the version of each detected SM17 product.
    /// </summary>
    public string ThisSystemMechanicVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// Filled by the loop in Process over DetectedProductsList and then copied into the ForceCheck
    /// flags there.
    /// </summary>
    private bool SystemMechanic17Installed = false;
    private bool ActiveCoreInstalled = false;
    private bool SystemMechanicInstalled = false;
    private bool ThisSystemMechanicInstalled = false;

    /// <summary>
    /// Switches are read one after another, so for Mode the last match wins: "-i -x" ends in
    /// UNINSTALL, "-a -i" ends in INSTALL, and any /e* or /staging switch forces INSTALL. The
    /// switches read below that are never registered with AddParameter are checked with ?., so a
    /// null parameter counts as not specified. Only a failed validation or -h skips the audit and
    /// the creation of Control at the end.
    /// </summary>
    public Command(string[] ArgList) : base()
    {
      // Add command line parameters - here we specify the command line switches we're expecting
      AddParameter(
        "-h",
        "",
        "",
        "Prints this usage guide and exits. If this flag is specified all other flags except -l are ignored."
      );

      AddParameter(
        "-g",
        "",
        "",
        "Starts the installer in GUI mode. Used in conjunction with -i and -x flags, otherwise ignored."
      );

      AddParameter(
        "-l",
        "",
        "",
        "Outputs a log to the specified file. If the path to log file is not specified the default path will be used."
      );

      AddParameter(
        "-a",
        "",
        "",
        "Audits installation details for supported products."
      );

      AddParameter(
        "-i",
        "",
        "",
        "Installs the application at a specified path. If the path is not provided the application will be installed at default location.\nIf -g flag is not specified the installation will be done silently.\nCAUTION! Avoid installing the application in system folders."
      );

      AddParameter(
        "-u",
        "",
        "",
        "Upgrades the application."
      );

      AddParameter(
        "-x",
        "",
        "",
        "Uninstalls the application. If -g flag is not specified the installation will be done silently."
      );

      AddParameter(
        "-d",
        "",
        "",
        "Delays starting the application for the specified number of seconds."
      );

      AddParameter(
        "-start",
        "",
        "",
        "Starts the application after installing."
      );

      AddParameter(
        "-language",
        "",
        "",
        "Initializes the installer in the specified language."
      );

      // Validate command line
      if (!Validate(ArgList))
      {
        // The command line format is invalid, report that and return
        AppendToLog("Validation of command line arguments failed. See usage below.\n\n" + FormatGuide());

        // Returning here leaves Mode at NONE and skips the audit and Control creation; Process
        // checks IsValid first and returns 0.
        return;
      }

      // Validation succeeded, process the command line
      // Check if we have specified a log file here
      Command.Parameter P = GetParameter("-l");
      // Read before every other switch so that later AppendToLog calls write to the custom path;
      // an -l given without a value keeps the default.
      if (P?.IsSpecified == true)
      {
        // Some of the parameters may be missing the value data (see "Help" above)
        // so make sure this one isn't just having a default null value
        if (!String.IsNullOrEmpty(P.Value))
        {
          LogFile = P.Value;
        }
      }

      // Process "-h" switch - "help"
      P = GetParameter("-h");
      if (P?.IsSpecified == true)
      {
        // Print the usage guide and return
        AppendToLog("Command line usage guide\n\n" + FormatGuide());
        // After printing the guide, logging is turned off and the constructor returns before any
        // audit runs.
        Mode = "NONE";
        Log = false;

        return;
      }

      // Process -g - gui install
      P = GetParameter("-g");
      if (P?.IsSpecified == true)
      {
        // GUI only changes which branch Process takes; /eieci and /eipi turn it on as well.
        GUI = true;
      }

      // Process "-a" switch - "audit installation"
      P = GetParameter("-a");
      if (P?.IsSpecified == true)
      {
        Mode = "AUDIT";

        // Check for product specified after the "-a" switch
        if (!String.IsNullOrEmpty(P.Value))
        {
          Arg = P.Value;
          // For example "-a C:\data" gives AUDITPATH with Arg set to "C:\data", and Process then
          // calls Control.Audit with that path.
          Mode = "AUDITPATH";
        }
      }

      // Process "-i" switch - "install"
      P = GetParameter("-i");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          InstallationTarget = P.Value;
          // For example "-i D:\Apps" becomes D:\Apps\<product folder>, while a path that already
          // ends with the product folder name is kept; the comparison is case-sensitive.
          if (!InstallationTarget.EndsWith(TalneniaFolderPaths.CompanyNameProduct))
          {
            InstallationTarget = Path.Combine(InstallationTarget, TalneniaFolderPaths.CompanyNameProduct);
          }
        }

        Mode = "INSTALL";
      }

      // Process "-u" switch - "upgrade"
      P = GetParameter("-u");
      if (P?.IsSpecified == true)
      {
        Mode = "UPGRADE";
      }

      // Process "-x" switch - "uninstall"
      P = GetParameter("-x");
      if (P?.IsSpecified == true)
      {
        Mode = "UNINSTALL";
      }

      // Process "-d" switch - "start delay"
      P = GetParameter("-d");

      {
        int value;
        // An empty or non-numeric -d value leaves StartDelay at 0; "-d 30" gives 30.
        if (P?.IsSpecified == true && !String.IsNullOrEmpty(P.Value) && Int32.TryParse(P.Value, out value))
        {
          StartDelay = value;
        }
      }

      // Process "-start" switch - "start application"
      P = GetParameter("-start");
      if (P?.IsSpecified == true)
      {
        StartApp = true;
      }

      // Process "-language" switch - "language"
      P = GetParameter("-language");
      if (P?.IsSpecified == true)
      {
        // Get the language
        if (!String.IsNullOrEmpty(P.Value))
        {
          // Locale is loaded here only when -language has a value. Otherwise the start loads the
          // current language's locale.
          LanguageCode = P.Value;
          InitializeLocale();
        }
      }

      // DebugMode makes InitializeBrand show a message and end the process with exit code -1.
      P = GetParameter("-debug");
      if (P?.IsSpecified == true)
      {
        DebugMode = true;
      }

      P = GetParameter("-testhashing");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          // TestHashing sets Mode to HANDLED, but the branding switches read after it can still
          // reset Mode to INSTALL.
          TestHashing(P.Value);
        }
      }

      // Process "/E*" switches - Production Branding
      P = GetParameter("/eieci");
      // The "i" variants also force the GUI, while /eeci and /epi leave GUI as -g set it; product
      // and ecomm IDs are upper-cased, but the source code and key are kept exactly as given.
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          EECI = P.Value.ToUpper();
          GUI = true;
          Mode = "INSTALL";
        }
      }

      P = GetParameter("/eipi");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          EPI = P.Value.ToUpper();
          GUI = true;
          Mode = "INSTALL";
        }
      }

      P = GetParameter("/eeci");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          EECI = P.Value.ToUpper();
          Mode = "INSTALL";
        }
      }

      P = GetParameter("/epi");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          EPI = P.Value.ToUpper();
          Mode = "INSTALL";
        }
      }

      P = GetParameter("/esrc");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          ESRC = P.Value;
          Mode = "INSTALL";
        }
      }

      P = GetParameter("/ekey");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          EAK = P.Value;
          Mode = "INSTALL";
        }
      }

      P = GetParameter("/args");
      if (P?.IsSpecified == true)
      {
        if (!String.IsNullOrEmpty(P.Value))
        {
          ARGS = P.Value;
          Mode = "INSTALL";
        }
      }

      // /staging needs no value and forces INSTALL on its own.
      P = GetParameter("/staging");
      if (P?.IsSpecified == true)
      {
        IsStaging = true;
        Mode = "INSTALL";
      }

      // Runs after parsing on every valid command line that is not -h, so the audit happens before
      // Process is ever called.
      Command.InitializeCleanupPlugin();
      Command.InitializeControl();
    }

    /// <summary>
    /// Hashes every file in the top level of the folder, without subfolders, once per algorithm in
    /// the order SHA1, SHA256, MD5. Each pass is timed and its elapsed milliseconds are reported
    /// through ControlEventCallback; the hash values themselves are not kept.
    /// </summary>
    internal void TestHashing(string folder)
    {
      var FullTestTimer = Stopwatch.StartNew();
      ControlEventArgs e = null;
      var dir = new DirectoryInfo(folder);
      var fileList = dir.GetFiles();
      foreach (var method in new string[] {"SHA1", "SHA256", "MD5"})
      {
        var testTimer = System.Diagnostics.Stopwatch.StartNew();
        e = new ControlEventArgs(
          string.Format("Preparing {0} Hash Test Of Folder {1}, {2} Files", method, folder, fileList.Length), 0, 10, false);
        Command.ControlEventCallback(null, e);
        foreach (var file in fileList)
        {
          Hashing.HashOfFile(file.FullName, method);
        }

        testTimer.Stop();
        e = new ControlEventArgs(string.Format("Execution Time: {0}ms", testTimer.ElapsedMilliseconds), 0, 10, false);
        Command.ControlEventCallback(null, e);
      }

      FullTestTimer.Stop();
      e = new ControlEventArgs(string.Format("Total Execution Time: {0}ms", FullTestTimer.ElapsedMilliseconds), 0, 10, false);
      Command.ControlEventCallback(null, e);

      // HANDLED matches no case in Process, so a run that only tests hashing ends there with 0.
      Command.Mode = "HANDLED";
    }

    /// <summary>
    /// Returns true only when HKLM\Software\talnenia technologies\entinf\&lt;ProductID&gt; exists and
    /// holds an eeci value. A key without eeci counts as not installed. Brand must already be set.
    /// </summary>
    public bool ThisBrandAlreadyInstalled()
    {
      // Check registry for this brand already installed
      string registryKey = @"Software\talnenia technologies\entinf\" + Brand.ProductID;
      // The default registry view means a 32-bit process reads the redirected 32-bit branch of
      // HKLM on a 64-bit system.
      using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
      {
        var entinfKey = baseKey.OpenSubKey(registryKey);
        if (entinfKey == null)
        {
          AppendToLog(string.Format("This Brand {0} Not Detected As Installed", Brand.ShortName));
          return false;
        }

        if (entinfKey != null)
        {
          if ((string) entinfKey.GetValue("eeci") == null)
          {
            AppendToLog(string.Format("This Brand {0} Not Detected As Installed", Brand.ShortName));
            return false;
          }
        }
      }

      AppendToLog(string.Format("This Brand {0} Detected As Already Installed", Brand.ShortName));
      return true;
    }

    /// <summary>
    /// Returns 1 only when the GUI has been opened and the caller must keep the process running; an
    /// invalid command line, refusals, silent runs and unhandled modes all return 0. The order is
    /// brand setup, scan of the detected products, registry brand check, then either the GUI branch
    /// or the silent branch.
    /// </summary>
    public int Process()
    {
      if (!IsValid)
      {
        return 0;
      }

      string SystemMechanicVersion = "";
      bool SystemScanUninstallFlag = false;

      // Brand must exist before ThisBrandAlreadyInstalled and telemetry read its IDs;
      // InitializeBrand also applies the /e* overrides.
      if (Command.Brand == null)
      {
        Command.InitializeBrand();
      }

      switch (Mode)
      {
        case "AUDIT":
        case "AUDITPATH":
        case "INSTALL":
        case "UNINSTALL":
        case "UPGRADE":
          // This local Control replaces the static field C inside this method, so the event wiring
          // below applies only to it.
          Control C = new Control();
          C.ControlEvent += delegate (object sender, ControlEventArgs e)
          {
            ControlEventCallback(sender, e);
          };

          // With no products found, only AUDIT prints anything; the other modes carry on with
          // every detection flag false, so a silent install proceeds and an upgrade is refused.
          if (DetectedProductsList.Count == 0)
          {
            if (Mode == "AUDIT")
            {
              Console.WriteLine("");
              Console.WriteLine(string.Format("No Supported Products Were Detected On This System"));
            }
          }
          else
          {
            foreach (InstallProduct SupportedProduct in DetectedProductsList)
            {
              if (Mode == "AUDIT")
              {
                // Report audit findings
                Console.WriteLine(string.Format("Detected Installation: {0} v{1}", SupportedProduct.DisplayName,
                  SupportedProduct.Version));
                Console.WriteLine(string.Format("Registry XML:\n{0}", SupportedProduct.RegistryXML));
              }

              // Alert any matches to Uninstall System Scan package after continuing
              if (SupportedProduct.Name.Contains("SCU"))
              {
                SystemScanUninstallFlag = true;
              }

              // Matching is by substring, so a name containing "SM17" also enters the "SM" block
              // below. Its version, compared as a string, marks this version installed only when
              // it equals this assembly's version and is not "18.7.0.9999".
              if (SupportedProduct.Name.Contains("SM17"))
              {
                SystemMechanicInstalled = true;
                SystemMechanic17Installed = true;
                if (SupportedProduct.Version.ToString() != "18.7.0.9999" &&
                    SupportedProduct.Version.ToString() == ThisSystemMechanicVersion)
                {
                  ThisSystemMechanicInstalled = true;
                  ThisVersionInstalled = true;
                }
              }

              if (SupportedProduct.Name.Contains("SM"))
              {
                SystemMechanicInstalled = true;
                SystemMechanicVersion = SupportedProduct.Version.ToString();
                // When several SM products are found, the last one in list order sets VersionFrom.
                TelemetryController.installEvent.VersionFrom = SystemMechanicVersion;
              }

              if (Cleanup.ConflictingProducts.Contains(SupportedProduct.DisplayName))
              {
                // If Version is null the text ends with a trailing space after the name.
                conflictingProduct = SupportedProduct.DisplayName + " " + SupportedProduct.Version?.ToString();
              }

              // SM17's registry has a bad install location that overwritted the registry we need to look at for evoking it.
              if (SystemMechanic17Installed && SupportedProduct.InstallLocation != null)
              {
                InstallationTarget = SupportedProduct.InstallLocation;
              }
            }
          }

          if (Mode == "AUDITPATH")
          {
            C.Audit(Arg);
            Console.WriteLine("");
          }

          // ForceCheckThisBrand means the exact version matched; the "already installed" refusals
          // also need the registry entry that ThisBrandInstalled reports.
          bool ForceCheckThisBrand = ThisSystemMechanicInstalled;
          bool ForceCheckBootstrap = SystemMechanicInstalled;
          bool ForceCheckActiveCore = SystemMechanicInstalled || ActiveCoreInstalled;
          ThisBrandInstalled = ThisBrandAlreadyInstalled();

          // In GUI mode this branch only decides whether to refuse or change Mode; the actual work
          // later runs from the window's callbacks.
          if (GUI == true)
          {
            switch (Mode)
            {              
              case "UPGRADE":
                TelemetryController.installEvent.InstallType = InstallType.Update;
                if (ForceCheckThisBrand == true && ThisBrandInstalled == true)
                {
                  TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
                  RecordTelemetryEvent("CANCELLEDUPGRADE",
                    "Upgrade Cannot Proceed, This Version Of The Application Is Already Installed");
                  MessageBox.Show("Upgrade Cannot Proceed, This Version Of The Application Is Already Installed",
                    ProductName);
                  Log = false;
                  Mode = "NONE";

                  return 0;
                }

                // An upgrade needs some SM or ActiveCore product; without one, logging is turned
                // off and the GUI never opens.
                if (!ForceCheckActiveCore)
                {
                  RecordTelemetryEvent("CANCELLEDUPGRADE", "Upgrade Cannot Proceed, Application Is Not Installed");
                  MessageBox.Show("Upgrade Cannot Proceed, Application Is Not Installed", ProductName);
                  Log = false;
                  Mode = "NONE";
                  return 0;
                }
                break;

              case "UNINSTALL":
                TelemetryController.installEvent.InstallType = InstallType.Uninstall;
                break;

              case "INSTALL":
                TelemetryController.installEvent.InstallType = InstallType.Install;
                // A conflict here records telemetry but does not return; InitializeFirstScreen
                // then shows the conflict screen because conflictingProduct is set.
                if (conflictingProduct != null)
                {
                  TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
                  RecordTelemetryEvent("CANCELLEDINSTALL",
                    string.Format("Install Cannot Proceed, {0} Is Installed", conflictingProduct));
                }

                if (ForceCheckThisBrand == true && ThisBrandInstalled == true)
                {
                  TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
                  Control.ActivateTrials(InstallationTarget);
                  RecordTelemetryEvent("CANCELLEDINSTALL",
                    "Install Cannot Proceed, This Version Of The Application Is Already Installed");
                  MessageBox.Show("Install Cannot Proceed, This Version Of The Application Is Already Installed",
                    ProductName);
                  Log = false;
                  Mode = "NONE";

                  return 0;
                }

                // Any detected SM product turns a GUI install into an upgrade, after trials are
                // activated at the current InstallationTarget.
                if (ForceCheckBootstrap == true)
                {
                  Control.ActivateTrials(InstallationTarget);
                  Mode = "UPGRADE";
                }
                break;
            }
            // All pre-install package operations that can fail complete, we can open the GUI
            InitializeGUI(Mode);
            return 1;
          } // Display GUI

          if (Mode == "INSTALL")
          {
            TelemetryController.installEvent.InstallType = InstallType.Install;
            if (conflictingProduct != null)
            {
              TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
              RecordTelemetryEvent("CANCELLEDINSTALL",
                string.Format("Install Cannot Proceed, {0} Is Installed", conflictingProduct));
              MessageBox.Show(string.Format("Install Cannot Proceed, {0} Is Installed", conflictingProduct),
                ProductName);
              Log = false;
              Mode = "NONE";

              return 0;
            }

            // A silent install runs only when no SM product was detected; otherwise it prints a
            // message and stops, whereas the GUI path switches to upgrade.
            if (ForceCheckBootstrap == false)
            {
              C.Install(false, InstallationTarget, null);
              RecordTelemetryEvent("INSTALL", "Silent Install Complete");

              if (StartApp == true)
              {
                Launch(false);
              }
            }
            else
            {
              TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
              RecordTelemetryEvent("CANCELLEDINSTALL", "INSTALL Cannot Proceed, Application Is Already Installed");
              System.Console.WriteLine("INSTALL Cannot Proceed, Application Is Already Installed");
            }
          } // Install

          if (Mode == "UNINSTALL")
          {
            TelemetryController.installEvent.InstallType = InstallType.Uninstall;
            C.Uninstall(false);
            RecordTelemetryEvent("UNINSTALL", "Silent Uninstall Complete");
          } // Uninstall

          if (Mode == "UPGRADE")
          {
            if (ForceCheckActiveCore == true)
            {
              TelemetryController.installEvent.InstallType = InstallType.Update;
              // Upgrade receives true when the registry check found no entry for this brand and
              // false when it did.
              if (ThisBrandInstalled == false)
              {
                C.Upgrade(true);
              }
              else
              {
                C.Upgrade(false);
              }

              RecordTelemetryEvent("UPGRADE", "Silent Upgrade Complete", SystemMechanicVersion);

              if (StartApp == true)
              {
                Launch(false);
              }
            }
            else
            {
              RecordTelemetryEvent("CANCELLEDUPGRADE", "UPGRADE Cannot Continue, Application Is Not Installed");
              System.Console.WriteLine("UPGRADE Cannot Continue, Application Is Not Installed");
            }
          } // Upgrade
          break;
      }

      // AUDIT, AUDITPATH, the silent modes and any Mode outside the switch all end here with 0.
      return 0;
    }

    /// <summary>
    /// Sets Locale.RegistryCode first, but the culture-based code then overwrites it whenever the
    /// switch completes. "pt-BR" and "zh-TW" are kept whole, while any other culture is cut to two
    /// letters, so "de-DE" becomes "de". Exceptions inside the try are swallowed, and the null
    /// check afterwards applies the two-letter fallback.
    /// </summary>
    public static void SetLanguageForTelemetry()
    {
      try
      {
        // Set language code for telemetry
        if (Locale != null)
        {
          TelemetryController.installEvent.InstallLang = Locale.RegistryCode;
        }

        string language = null;
        switch (Thread.CurrentThread.CurrentCulture.ToString().ToLower())
        {
          case "pt-br": //"Português do Brasil"
            language = "pt-BR";
            break;
          case "zh-tw": //"中文 (繁體)"
            language = "zh-TW";
            break;
          default:
            language = Thread.CurrentThread.CurrentCulture.ToString().Substring(0, 2);
            break;
        }

        TelemetryController.installEvent.InstallLang = language;
      }
      catch
      {
      }

      if (TelemetryController.installEvent.InstallLang == null)
      {
        TelemetryController.installEvent.InstallLang = Thread.CurrentThread.CurrentCulture.ToString().Substring(0, 2);
      }
    }

    /// <summary>
    /// A call with a null type performs the one final send, and the first call with a non-null type
    /// does the one-time preparation; after that, typed calls only refresh the language.
    /// </summary>
    public static void RecordTelemetryEvent(string telemetryType = null, string message = "",
      string previousVersion = "",
      bool ChromeOffered = false, bool ChromeAccepted = false)
    {
      SetLanguageForTelemetry();

      if (Telemetry2Sent == false && telemetryType == null)
      {
        try
        {
          bool _isThisTelemetrySent = TelemetryController.SendTelemetryData();

          if (_isThisTelemetrySent == true)
          {
            AppendToLog("Telemetry Data Sent");
          }
          else
          {
            AppendToLog("Failed to send telemetry data");
          }

          // Set even when the send returned false, so a failed send is not retried, while an
          // exception leaves it false and the next null-type call tries again.
          Telemetry2Sent = true;
        }
        catch (Exception e)
        {
          AppendToLog(string.Format("Telemetry Exception: {0}", e));
        }
      }

      if (Telemetry1Sent == false && telemetryType != null)
      {
        try
        {
          string _Entinf = @"Software\" + TalneniaFolderPaths.CompanyNameFolder + @"\entinf"
                           + @"\" + Brand.ProductID;

          // With no previous version given, the version of the last "SM" product in the detected
          // list is used.
          if (previousVersion == "")
          {
            if (DetectedProductsList == null)
            {
              InitializeCleanupPlugin();
            }

            foreach (InstallProduct SupportedProduct in DetectedProductsList)
            {
              if (SupportedProduct.Name.Contains("SM"))
              {
                previousVersion = SupportedProduct.Version.ToString();
              }
            }
          }

          using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
          {
            using (var registryKey = baseKey.OpenSubKey(_Entinf))
            {
              try
              {
                if (registryKey != null)
                {
                  registryKey.GetValue("epi")?.ToString();
                  registryKey?.GetValue("eak")?.ToString();
                  registryKey.GetValue("eeci")?.ToString();
                  registryKey.GetValue("ebi")?.ToString();
                }
              }
              catch
              {
              }
            }
          }

          // Hooks the telemetry library's logging into AppendToLog only when no handler has been
          // set yet.
          if (talnenia.InstallerCommon.Telemetry.RaiseLogEvent == null)
          {
            talnenia.InstallerCommon.Telemetry.RaiseLogEvent = new talnenia.InstallerCommon.Telemetry.TelemetryControlLogEventHandler(AppendToLog);
          }

          Telemetry1Sent = true;
        }
        catch (Exception e)
        {
          // An exception leaves Telemetry1Sent false, so the next typed call repeats the
          // preparation.
          SMCommon.Telemetry.Active.TrackException(e);
          AppendToLog(string.Format("Telemetry Exception: {0}", e));
        }
      }
    }


    // Static initialization procedure
    public static void InitializeBrand()
    {
      // The branding plugin is loaded, read and unloaded only once; later calls reuse Brand but
      // still reapply the overrides below.
      if (Command.Brand == null)
      {
        BootstrapPlugin B = new BootstrapPlugin("Branding");
        Brand = B.invoke_Branding_Initialize();
        B.Unload();
      }

      if (DebugMode == true)
      {
        // Reached on every call while DebugMode is set, ending the process with code -1 before any
        // branding overrides are applied.
        MessageBox.Show("Debug Mode Not Yet Implemented", ProductName);
        Environment.Exit(-1);
      }

      // Or add command line branding overides here using try-catch
      // e.g. for prompt simulated branded installers
      try
      {
        // Only non-empty command-line values replace the plugin's values, so an empty /epi never
        // clears a product ID.
        if (!String.IsNullOrEmpty(EPI))
        {
          Brand.ProductID = EPI;
        }

        if (!String.IsNullOrEmpty(EECI))
        {
          Brand.EcommID = EECI;
        }

        if (!String.IsNullOrEmpty(ESRC))
        {
          Brand.SourceCode = ESRC;
        }

        if (!String.IsNullOrEmpty(EAK))
        {
          Brand.SerialKey = EAK;
        }

        // Override Product Name from branding (if it exists)
        string ProductNameOverride = Brand.ProductName;
        if (ProductName != ProductNameOverride && !String.IsNullOrEmpty(ProductNameOverride))
        {
          ProductName = ProductNameOverride;
          Locale.AddReplacement("ProductName", ProductName);
        }

        // Logs the final product name and the product ID after any overrides have been applied.
        AppendToLog(String.Format("Product {0} Determined From {1}", Command.ProductName, Command.Brand.ProductID));
      }
      catch
      {
        MessageBox.Show("Non-Critical Branding Initialization Error", ProductName);
      }

      try
      {
        // An ID that is not a valid GUID makes the constructor throw; the empty catch then leaves
        // the telemetry IDs as they were.
        TelemetryController.installEvent.EcommID = new Guid(Brand.EcommID);
        TelemetryController.installEvent.ProductID = new Guid(Brand.ProductID);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Scans the detected products again to log them, set telemetry, load the locale of an existing
    /// install and note conflicts. With initializeScreens set it also picks Mode and may refuse
    /// with a message. Returns false on a refusal or on any exception, and DisplayWindow then
    /// exits.
    /// </summary>
    public static bool Activate_Plugins(bool initializeScreens = true)
    {
      try
      {
        string ThisVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        bool UpgradeNeeded = false;
        bool ActiveCoreInstalled = false;
        bool SystemMechanicInstalled = false;
        bool ThisSystemMechanicInstalled = false;
        string aInstallLocation = null;

        if (Command.DetectedProductsList == null)
        {
          InitializeCleanupPlugin();
        }

        if (DetectedProductsList.Count == 0)
        {
          AppendToLog(string.Format("No Supported Products Were Detected On This System"));
        }
        else
        {
          foreach (InstallProduct SupportedProduct in DetectedProductsList)
          {
            AppendToLog(string.Format("Detected Installation: {0} v{1}", SupportedProduct.DisplayName,
              SupportedProduct.Version));
            // The else-if chain puts each product into exactly one group, checking ActiveCore
            // first, so a conflicting product whose name also contains "SM" or "SCU" is not
            // flagged here.
            if (SupportedProduct.Name.Contains("ActiveCore"))
            {
              UpgradeNeeded = true;
              ActiveCoreInstalled = true;
            }
            else if (SupportedProduct.Name.Contains("SM"))
            {
              SystemMechanicInstalled = true;
              installedVersion = SupportedProduct.Version.ToString();
              TelemetryController.installEvent.VersionFrom = installedVersion;
              if (SupportedProduct.Version.ToString() == ThisVersion)
              {
                ThisSystemMechanicInstalled = true;
                ThisVersionInstalled = true;
              }
              else
              {
                UpgradeNeeded = true;
              }

              if (SupportedProduct.InstallLocation != null)
              {
                aInstallLocation = SupportedProduct.InstallLocation;
                TelemetryController.installEvent.InstallLocation = SupportedProduct.InstallLocation;
              }

              string currentLanguage = Thread.CurrentThread.CurrentCulture.ToString();
              // The stored install language is compared with the lower-cased culture name, for
              // example "en-us"; on a mismatch the locale of that install is loaded in place of
              // the current one.
              if (SupportedProduct.InstallLanguage != currentLanguage.ToLower())
              {
                // Initialize the language for this installation
                BootstrapPlugin L = new BootstrapPlugin("Locale");
                Locale = L.invoke_Locale_Initialize(SupportedProduct.InstallLanguage);
                L.Unload();
              }
            }
            else if (SupportedProduct.Name.Contains("SCU"))
            {
              UninstallSCU = true;
            }
            else if (Cleanup.ConflictingProducts.Contains(SupportedProduct.DisplayName))
            {
              RecordTelemetryEvent("CANCELLEDINSTALL",
                string.Format("Install Cannot Proceed, {0} Is Installed", SupportedProduct.DisplayName));
              conflictingProduct = SupportedProduct.DisplayName + " " + SupportedProduct.Version?.ToString();
            }
          }
        }


        if (initializeScreens == true)
        {
          // Reached whenever ActiveCore is present or an SM version differs; a matching version
          // found earlier in the list still triggers the refusal below.
          if (UpgradeNeeded)
          {
            TelemetryController.installEvent.InstallType = InstallType.Update;
            Control.ActivateTrials(aInstallLocation);
            if (ThisSystemMechanicInstalled)
            {
              TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
              RecordTelemetryEvent("CANCELLEDUPGRADE",
                "Upgrade Cannot Proceed, This Version Of The Application Is Already Installed");
              MessageBox.Show(Locale.GetString("Upgrade_Already_Installed"), ProductName);
              return false;
            }

            if (!SystemMechanicInstalled && !ActiveCoreInstalled)
            {
              RecordTelemetryEvent("CANCELLEDUPGRADE", "Upgrade Cannot Proceed, Application Is Not Installed");
              MessageBox.Show(Locale.GetString("Upgrade_Not_Installed"), ProductName);
              return false;
            }

            Command.Mode = "UPGRADE";
          }
          else if (SystemMechanicInstalled)
          {
            AppendToLog(string.Format("System Mechanic Detected"));
            // Reached only when SM is installed at this same version and nothing needs an upgrade;
            // the DEFAULT brand then switches to uninstall.
            if (Command.Brand.ShortName == "DEFAULT")
            {
              Command.Mode = "UNINSTALL";
            }
            else
            {
              TelemetryController.installEvent.InstallType = InstallType.Update;
              Control.ActivateTrials(aInstallLocation);
              // An assembly version ending in "9999" is allowed to go on to upgrade even when the
              // same version is installed.
              if (ThisSystemMechanicInstalled && !Assembly.GetExecutingAssembly().GetName().Version.ToString().EndsWith("9999"))
              {
                TelemetryController.installEvent.InstallResult = InstallResult.AlreadyInstalled;
                RecordTelemetryEvent("CANCELLEDINSTALL",
                  "Install Cannot Proceed, This Version Of The Application Is Already Installed");
                MessageBox.Show(Locale.GetString("Install_Already_Installed"), ProductName);
                return false;
              }

              AppendToLog(string.Format("Initializing Upgrade Mode GUI"));
              Command.Mode = "UPGRADE";
            }
          }
          else
          {
            TelemetryController.installEvent.InstallType = InstallType.Install;
            Command.Mode = "INSTALL";
          }
        }
        
        return true;
      }
      catch (Exception ex)
      {
        // Only the stack trace is logged, not the exception message.
        AppendToLog(string.Format("Caught Exception While Invoking Plugin: {0}", ex.StackTrace));
        return false;
      }
    }

    public static void InitializeLocale()
    {
      // Loads the locale for LanguageCode; the locale plugin instance is not unloaded here.
      BootstrapPlugin L = new BootstrapPlugin("Locale");
      Locale = L.invoke_Locale_Initialize(LanguageCode);
    }

    /// <summary>
    /// Mode is set before Activate_Plugins(false) runs so that call cannot change it; the window
    /// must receive its callbacks and locale before InitializeUI, and its first screen after that.
    /// </summary>
    private void InitializeGUI(string _mode = null)
    {
      if (_mode != null)
      {
        Mode = _mode;
      }

      Activate_Plugins(false);
      wnd = new InstallerWindow(Brand,
        Assembly.GetExecutingAssembly().GetName().Version.ToString());

      wnd.InstallFolder = InstallationTarget;
      wnd.InitializeLogCallback(new InstallerWindow.LogCallback(AppendToLog));
      wnd.Initialize_ClosedCallback(new InstallerWindow.ClosedCallback(Command.WindowClosed));
      wnd.InitializeLocale(Command.Locale);
      wnd.InitializeUI();

      InitializeFirstScreen();

      // Render the window
      wnd.Show();
      wnd.Activate();
      wnd.Focus();
    }

    /// <summary>
    /// A conflicting product overrides the mode and shows its own screen. Otherwise each mode wires
    /// a new Control's events to the window and registers the matching operation as the window's
    /// callback. AUDIT and AUDITPATH set up no screen.
    /// </summary>
    private static void InitializeFirstScreen()
    {
      Control C = new Control();
      if (conflictingProduct != null)
      {
        wnd.InitializeConflictingProductScreen(conflictingProduct);
      }
      else
      {
        // Initialize initial screen based on Mode we've (previously) determined
        switch (Mode)
        {
          case "UPGRADE":
            C.ControlEvent += delegate(object Csender, ControlEventArgs Ce)
            {
              // Process the event
              wnd.ControlEventCallback(Csender, Ce);
            };

            if (!ThisVersionInstalled)
            {
              // When this exact version is not installed, the upgrade callback is told the brand
              // is installed, whatever the registry check found.
              ThisBrandInstalled = true;
            }

            wnd.InitializeUpgradeCallback(new InstallerWindow.UpgradeCallback(C.Upgrade), ThisBrandInstalled);
            wnd.InitializeInstallScreen1(Brand.ProductID == talnenia.InstallerCommon.Brand.Products.SMFree.ProductId);
            break;
          // NONE is treated as an install, so a window opened without a mode starts on the install
          // screen.
          case "NONE":
          case "INSTALL":
            C.ControlEvent += delegate(object Csender, ControlEventArgs Ce)
            {
              // Process the event
              wnd.ControlEventCallback(Csender, Ce);
            };
            wnd.InitializeInstallCallback(new InstallerWindow.InstallCallback(C.Install));
            wnd.InitializeInstallScreen1(Brand.ProductID == talnenia.InstallerCommon.Brand.Products.SMFree.ProductId);
            break;
          case "UNINSTALL":
            C.ControlEvent += delegate(object Csender, ControlEventArgs Ce)
            {
              // Process the event
              wnd.ControlUninstallEventCallback(Csender, Ce);
            };
            wnd.InitializeUninstallCallback(new InstallerWindow.UninstallCallback(C.Uninstall));
            wnd.InitializeUninstallScreen(false);
            break;
        }
      }
    }

    /// <summary>
    /// Unlike InitializeGUI, this entry lets Activate_Plugins(true) choose Mode, and it exits with
    /// code 0 when that call refuses.
    /// </summary>
    public static void DisplayWindow()
    {
      InitializeBrand();
      wnd = new InstallerWindow(Brand,
        Assembly.GetExecutingAssembly().GetName().Version.ToString());

      wnd.InstallFolder = InstallationTarget;
      wnd.InitializeLogCallback(new InstallerWindow.LogCallback(AppendToLog));
      wnd.Initialize_ClosedCallback(new InstallerWindow.ClosedCallback(WindowClosed));
      wnd.InitializeLocale(Locale);

      if (Activate_Plugins(true))
      {
        wnd.InitializeUI();
        InitializeFirstScreen();
        // Render the window
        wnd.Show();
        wnd.Activate();
        wnd.Focus();
      }
      else
      {
        Bootstrap_Exit(0);
      }
    }

    /// <summary>
    /// Starts the installed executable from InstallationTarget with no arguments, either hidden at
    /// once or through a delayed batch. When chat is requested it waits 2 s before opening chat
    /// next to the process and 1 s after. Exceptions are logged and not thrown.
    /// </summary>
    private static void Launch(bool launchChat = true)
    {
      try
      {
        System.Diagnostics.Process _Process = null;
        string _Arguments = string.Empty;
        string _Executable = Path.Combine(InstallationTarget, CommonConstants.ApplicationExeName);
        Control _Control = new Control();
        _Control.ControlEvent += delegate(object Csender, ControlEventArgs Ce)
        {
          // Process the event
          ControlEventCallback(Csender, Ce);
        };

        AppendToLog(string.Format("Launching Product: {0} {1}", _Executable, _Arguments));
        if (StartDelay == 0)
        {
          _Process = _Control.InstallTools.ExecuteProcess(_Executable, _Arguments, false, 8, ProcessWindowStyle.Hidden);
        }
        else
        {
          LaunchDelayed(_Executable);
        }

        if (launchChat)
        {
          System.Threading.Thread.Sleep(2000);
          _Control.LaunchChatRelativeTo(_Process);
          System.Threading.Thread.Sleep(1000);
        }
      }
      catch (Exception e)
      {
        AppendToLog(string.Format("ExitAndLaunch Exception: {0}", e));
      }
    }

    /// <summary>
    /// For example, StartDelay 30 writes "timeout /T 30 /nobreak" before the start line. The
    /// batch is written afresh in the temp folder.
    /// </summary>
    private static void LaunchDelayed(string executable)
    {
      string filename = Path.Combine(Path.GetTempPath(), "delaylaunch.bat");

      using (var File = System.IO.File.CreateText(filename))
      {
        File.WriteLine(string.Format("timeout /T {0} /nobreak", StartDelay));
        // Percent signs are doubled so cmd does not expand them, and the empty "" is the window
        // title start expects before a quoted path.
        File.WriteLine("start /b \"\" \"" + executable.Replace("%", "%%") + "\"");
      }

      System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo();
      // cmd /C runs the batch and then deletes it; the outer pair of quotes keeps cmd's /C quote
      // stripping from breaking the quoted file names.
      Info.Arguments = "/C \"\"" + filename + "\" & Del \"" + filename + "\"\"";
      Info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
      Info.CreateNoWindow = true;
      Info.FileName = "cmd.exe";
      System.Diagnostics.Process.Start(Info);
    }

    /// <summary>
    /// Order matters: cancel telemetry or app launch, then completion telemetry, then optional
    /// self-deletion, then shutdown. An uninstall never launches the app, and the exit code is 1
    /// when the window was canceled and 0 otherwise.
    /// </summary>
    public static void WindowClosed(object sender, EventArgs args)
    {
      if (wnd.Canceled == true)
      {
        TelemetryController.installEvent.InstallResult = InstallResult.Cancelled;
        TelemetryController.installEvent.CancelPoint = 1;
      }
      else if (Mode != "UNINSTALL")
      {
        // Launch app when not canceled
        Launch();
      }

      ExitTelemetry();

      if (SelfDestruct == true)
      {
        Destruct();
      }

      System.Windows.Application.Current.Shutdown(0);
      Environment.Exit(wnd.Canceled == true ? 1 : 0);
    }

    /// <summary>
    /// Records the typed completion event for UPGRADE, UNINSTALL or INSTALL, then always makes the
    /// null-type call that performs the final send.
    /// </summary>
    static void ExitTelemetry()
    {
      // Record completion telemetry
      switch (Mode)
      {
        case "UPGRADE":
          RecordTelemetryEvent("UPGRADE", "Upgrade Complete", installedVersion, ChromeOffered, ChromeAccepted);
          break;
        case "UNINSTALL":
          RecordTelemetryEvent("UNINSTALL", "Uninstall Complete", installedVersion, ChromeOffered, ChromeAccepted);
          break;
        case "INSTALL":
          RecordTelemetryEvent("INSTALL", "Install Complete", installedVersion, ChromeOffered, ChromeAccepted);
          break;
      }

      RecordTelemetryEvent(null, "", "", false, false);
    }

    /// <summary>
    /// Writes a temp batch that checks every 3 seconds whether this process's PID is still listed;
    /// the "no tasks" message contains a colon, so find succeeds only once the process has gone. It
    /// then deletes the executable, its folder if that ends with the product folder name or the
    /// uninstall GUID, the parent folder if it ends with the company folder name, and the company
    /// folder under common application data.
    /// </summary>
    public static void Destruct()
    {
      FileInfo Info = new FileInfo(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

      string batFilePath = Path.Combine(Path.GetTempPath(), "PidDel.bat");
      using (var File = System.IO.File.CreateText(batFilePath))
      {
        File.WriteLine(":Loop");
        File.WriteLine("Tasklist /fi \"PID eq " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "\" | find \":\"");
        File.WriteLine("if Errorlevel 1 (");
        File.WriteLine("  Timeout /T 3 /Nobreak");
        File.WriteLine("  Goto Loop");
        File.WriteLine(")");
        File.WriteLine("del /f /q /s \"" + Info.FullName.Replace("%", "%%") + "\"");

        var dir = Info.Directory.FullName;
        if (dir.EndsWith(TalneniaFolderPaths.CompanyNameProduct, StringComparison.OrdinalIgnoreCase)
            || dir.EndsWith(Command.UninstallGUID, StringComparison.OrdinalIgnoreCase))
        {
          File.WriteLine("del /f /q /s \"" + dir.Replace("%", "%%") + "\\*.*\"");
          File.WriteLine("rmdir /q /s \"" + dir.Replace("%", "%%") + "\"");
        }

        dir = Info.Directory.Parent.FullName;
        if (dir.EndsWith(TalneniaFolderPaths.CompanyNameFolder, StringComparison.OrdinalIgnoreCase))
        {
          File.WriteLine("del /f /q /s \"" + dir.Replace("%", "%%") + "\\*.*\"");
          File.WriteLine("rmdir /q /s \"" + dir.Replace("%", "%%") + "\"");
        }

        File.WriteLine("rmdir /q /s \"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
          TalneniaFolderPaths.CompanyNameFolder) + "\"");
      }

      System.Diagnostics.ProcessStartInfo Info2 = new System.Diagnostics.ProcessStartInfo();
      Info2.Arguments = "/C \"\"" + batFilePath + "\" & Del \"" + batFilePath + "\"\"";
      Info2.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
      Info2.CreateNoWindow = true;
      Info2.FileName = "cmd.exe";
      System.Diagnostics.Process.Start(Info2);
    }

    /// <summary>
    /// After a successful move, AppendToLog writes to the temp file, which lies outside every
    /// folder Destruct removes; an existing temp log is replaced, and on failure LogFile keeps its
    /// old value.
    /// </summary>
    public static void RedirectLog()
    {
      string tempPath = Path.Combine(Path.GetTempPath(), "talnenia_bootstrap.log");
      try
      {
        File.Delete(tempPath);
        File.Move(LogFile, tempPath);
        LogFile = tempPath;
      }
      catch
      {
      }
    }

    private static void ControlEventCallback(object sender, ControlEventArgs e)
    {
      // For example an event with DebugLevel 6 or higher is logged, and lower levels are dropped.
      if (e.DebugLevel >= VerboseLog)
      {
        // Report the progress & events if debug messages are on
        AppendToLog(e.Text);
      }
    }

    /// <summary>
    /// Blocks until the mutex is free, creates the directory and a header on first use, then
    /// appends a timestamped line. Every exception is swallowed, so logging never throws, and the
    /// mutex is released after the try in every case.
    /// </summary>
    public static void AppendToLog(string text)
    {
      logReadyMutex.WaitOne();
      {
        try
        {
          if (Command.Log == true && Command.LogFile != null)
          {
            string directory = System.IO.Path.GetDirectoryName(LogFile);
            // A bare file name has an empty directory part, which is skipped so the file is
            // created in the working directory.
            if ((directory.Length > 0) && (System.IO.Directory.Exists(directory) == false))
            {
              System.IO.Directory.CreateDirectory(directory);
            }

            if ((System.IO.File.Exists(Command.LogFile) == false))
            {
              using (var File = System.IO.File.CreateText(Command.LogFile))
              {
                File.WriteLine("Bootstrap LogFile");
                File.WriteLine("-----------------");
              }
            }

            using (var File = System.IO.File.AppendText(Command.LogFile))
            {
              try
              {
                File.WriteLine(string.Format("[{0}]: {1}", DateTime.Now.ToString(), text));
                File.Flush();
              }
              catch
              {
                File.Flush();
                File.Close();
              }
            }
          }
        }
        catch
        {
          // No action needed
        }
      }
      logReadyMutex.ReleaseMutex();
    }

    /// <summary>
    /// Flushes telemetry and waits 2 seconds before detaching the console, then passes the same
    /// code to both the WPF shutdown and Environment.Exit.
    /// </summary>
    public static void Bootstrap_Exit(int errorlevel = 0)
    {
      // Flush Telemetry
      SMCommon.Telemetry.Active.Flush();
      System.Threading.Thread.Sleep(2000);

      FreeConsole();
      System.Windows.Application.Current.Shutdown(errorlevel);
      Environment.Exit(errorlevel);
    }
  }
}
