// Stand-in for the vendor's talnenia.Controller library. Its install engine can't be had: Control
// records, upgrades and removes the product where the audit finds it, with progress events, and
// no more. The telemetry and entitlement servers can't be had either: telemetry goes to the
// bootstrap's log, and no entitlement page is known.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using talnenia.Branding;
using talnenia.Common;
using talnenia.InstallerCommon;

namespace talnenia.Controller
{
    public class ControlEventArgs : EventArgs
    {
        public ControlEventArgs(string text, int percent, int debugLevel, bool display)
        {
            Text = text;
            Percent = percent;
            DebugLevel = debugLevel;
            Display = display;
        }

        public string Text { get; }
        public int Percent { get; }
        public int DebugLevel { get; }
        public bool Display { get; }
    }

    public class Control
    {
        private const string EntinfKey = @"Software\" + TalneniaFolderPaths.CompanyNameFolder + @"\entinf\";

        public event EventHandler<ControlEventArgs> ControlEvent;

        public InstallTools InstallTools { get; } = new InstallTools();

        private static string ShortCode
        {
            get { return Brand.Products.All.First(product => product.ProductId == BrandController.ProductID).Name; }
        }

        private static string RunningVersion
        {
            get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Creates the folder (the default product folder when none is given) and records the
        /// product and the brand. The flag and options are the engine's; this stand-in ignores them.
        /// </summary>
        public int Install(bool flag, string installFolder = null, string options = null)
        {
            string location = installFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                TalneniaFolderPaths.CompanyNameFolder, TalneniaFolderPaths.CompanyNameProduct);
            Raise("Creating Folder " + location, 30);
            Directory.CreateDirectory(location);

            Raise("Recording Installation Of " + ShortCode, 60);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Cleanup.UninstallKey + @"\" + ShortCode))
            {
                key.SetValue("DisplayName", ShortCode);
                key.SetValue("DisplayVersion", RunningVersion);
                key.SetValue("InstallLocation", location);
                key.SetValue("InstallLanguage", CultureInfo.CurrentCulture.ToString().ToLower());
            }

            RecordBrand();
            Raise("Install Complete", 100);
            return 0;
        }

        /// <summary>
        /// Rewrites each recorded product's version to the running one, and with registerBrand
        /// records the brand too. Returns -1 when nothing is installed.
        /// </summary>
        public int Upgrade(bool registerBrand)
        {
            List<InstallProduct> products = RecordedProducts();
            if (products.Count == 0)
            {
                Raise("Upgrade Cannot Proceed, Application Is Not Installed", 0);
                return -1;
            }

            foreach (InstallProduct product in products)
            {
                Raise(string.Format("Upgrading {0} v{1}", product.DisplayName, product.Version), 50);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Cleanup.UninstallKey + @"\" + product.Name, true))
                {
                    key.SetValue("DisplayVersion", RunningVersion);
                }
            }

            if (registerBrand)
            {
                RecordBrand();
            }

            Raise("Upgrade Complete", 100);
            return 0;
        }

        /// <summary>
        /// Removes what Install recorded; an install folder goes only while it is empty. The flag is
        /// the engine's; this stand-in ignores it.
        /// </summary>
        public int Uninstall(bool flag)
        {
            foreach (InstallProduct product in RecordedProducts())
            {
                Raise("Removing " + product.DisplayName, 50);
                if (Directory.Exists(product.InstallLocation) && !Directory.EnumerateFileSystemEntries(product.InstallLocation).Any())
                {
                    Directory.Delete(product.InstallLocation);
                }

                Registry.LocalMachine.DeleteSubKey(Cleanup.UninstallKey + @"\" + product.Name, false);
            }

            Registry.LocalMachine.DeleteSubKey(EntinfKey + BrandController.ProductID, false);
            Raise("Uninstall Complete", 100);
            return 0;
        }

        /// <summary>
        /// Reports the files under which when it is a folder, else the detected products whose name
        /// contains it. Returns 0 when something was reported.
        /// </summary>
        public int Audit(string which)
        {
            if (Directory.Exists(which))
            {
                Raise(Cleanup.AuditFilePathToXML(which), 0);
                return 0;
            }

            List<InstallProduct> products = Cleanup.AuditSystem().DetectedProducts.FindAll(product => product.Name.ToUpper().Contains(which.ToUpper()));
            foreach (InstallProduct product in products)
            {
                Raise(string.Format("Detected Installation: {0} v{1}\n{2}", product.DisplayName, product.Version, product.RegistryXML), 0);
            }

            return products.Count > 0 ? 0 : 1;
        }

        public void PrintCommandHelp(string topic)
        {
            switch (topic.Trim().ToUpper())
            {
                case "AUDIT":
                    Raise("AUDIT [name|folder]: lists the installed products whose name contains name, or the files under folder", 0);
                    break;
                case "INSTALL":
                    Raise("INSTALL: installs the application", 0);
                    break;
                case "UNINSTALL":
                    Raise("UNINSTALL: uninstalls the application", 0);
                    break;
                default:
                    Raise("Commands: HELP [command], AUDIT [name|folder], INSTALL, UNINSTALL", 0);
                    break;
            }
        }

        /// <summary>
        /// Stands for the vendor's trial activation service, which can't be had: activates nothing.
        /// </summary>
        public static void ActivateTrials(string installLocation)
        {
        }

        /// <summary>
        /// Stands for the vendor's support chat, which can't be had: opens nothing.
        /// </summary>
        public void LaunchChatRelativeTo(System.Diagnostics.Process process)
        {
        }

        private static List<InstallProduct> RecordedProducts()
        {
            return Cleanup.AuditSystem().DetectedProducts.FindAll(product => Brand.Products.All.Any(brandProduct => brandProduct.Name == product.Name));
        }

        private static void RecordBrand()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EntinfKey + BrandController.ProductID))
            {
                key.SetValue("eeci", BrandController.ECommID);
            }
        }

        private void Raise(string text, int percent)
        {
            ControlEvent?.Invoke(this, new ControlEventArgs(text, percent, 6, true));
        }
    }

    public enum InstallResult
    {
        Success,
        Cancelled,
        AlreadyInstalled
    }

    public enum InstallType
    {
        Install,
        Update,
        Uninstall
    }

    public class InstallEvent
    {
        public InstallResult InstallResult;
        public int CancelPoint;
        public string VersionFrom;
        public InstallType InstallType;
        public string InstallLang;
        public Guid EcommID;
        public Guid ProductID;
        public string InstallLocation;
    }

    public static class TelemetryController
    {
        public static InstallEvent installEvent = new InstallEvent();

        /// <summary>
        /// Logs the event as one line through Telemetry.RaiseLogEvent; false when no handler is set.
        /// </summary>
        public static bool SendTelemetryData()
        {
            if (Telemetry.RaiseLogEvent == null)
            {
                return false;
            }

            Telemetry.RaiseLogEvent(string.Format(
                "Telemetry: Type {0}, Result {1}, CancelPoint {2}, VersionFrom {3}, Language {4}, Ecomm {5}, Product {6}, Location {7}",
                installEvent.InstallType, installEvent.InstallResult, installEvent.CancelPoint, installEvent.VersionFrom,
                installEvent.InstallLang, installEvent.EcommID, installEvent.ProductID, installEvent.InstallLocation));
            return true;
        }
    }

    public static class EntitlementController
    {
        /// <summary>
        /// The entitlement server can't be had, so no page is known: String.Empty.
        /// </summary>
        public static string GetUrl(string ecommId, string productId, string pageId, string language, string version)
        {
            return String.Empty;
        }
    }
}
