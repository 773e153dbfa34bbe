// Stand-in for the vendor's talnenia.InstallerCommon library: the brand, locale and product
// types the bootstrap passes around, and the audit of what is installed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace talnenia.InstallerCommon
{
    public class Brand
    {
        public string ShortName { get; set; }
        public string EcommID { get; set; }
        public string ProductID { get; set; }
        public string Department { get; set; }
        public string Partner { get; set; }
        public string Channel { get; set; }
        public string Campaign { get; set; }
        public string Language { get; set; }
        public string SourceCode { get; set; }
        public string SerialKey { get; set; }
        public string ProductName { get; set; }

        public class Product
        {
            public Product(string productId, string name)
            {
                ProductId = productId;
                Name = name;
            }

            public string ProductId { get; }
            public string Name { get; }
        }

        public static class Products
        {
            public static readonly Product SMFree = new Product("A2643FC4-C12A-48AE-ACF6-6003248D7365", "SMFree");
            public static readonly Product DriveScrubber = new Product("6AEDBA0C-515B-40B6-B19E-98D698E087CE", "DriveScrubber");
            public static readonly Product SearchAndRecover = new Product("37BAB111-53F8-499F-8922-3AED488308C3", "SearchAndRecover");
            public static readonly Product SystemShield = new Product("55E24BB3-AD40-4DB7-B964-F733EB8AF83E", "SystemShield");
            public static readonly Product SMPro = new Product("D0C40802-8D22-4266-B155-B62255276789", "SMPro");
            public static readonly Product SMStd = new Product("6B3E80F7-2DEE-4100-AE3C-AAAEAD363A9B", "SMStd");
            public static readonly Product PrivacyGuardian = new Product("43892BDE-85FE-47E3-B894-BC8C76EFA07C", "PrivacyGuardian");
            public static readonly Product MalwareKiller = new Product("4FBAE37B-97C6-4CEA-978B-DC3F96BAED1C", "MalwareKiller");

            internal static readonly Product[] All =
            {
                SMFree, DriveScrubber, SearchAndRecover, SystemShield, SMPro, SMStd, PrivacyGuardian, MalwareKiller
            };
        }
    }

    /// <summary>
    /// A loaded locale plugin. Its strings are the plugin type's public string fields, named by key.
    /// </summary>
    public class Locale
    {
        private readonly Dictionary<string, string> replacements = new Dictionary<string, string>();

        public string Name { get; set; }
        public string RegistryCode { get; set; }
        public object LocaleControl { get; set; }
        public Type PluginType { get; set; }

        /// <summary>
        /// Every "{name}" in the strings GetString returns becomes value.
        /// </summary>
        public void AddReplacement(string name, string value)
        {
            replacements[name] = value;
        }

        /// <summary>
        /// Returns null when the plugin has no string for key.
        /// </summary>
        public string GetString(string key)
        {
            string text = PluginType.GetField(key)?.GetValue(LocaleControl) as string;
            if (text == null)
            {
                return null;
            }

            foreach (KeyValuePair<string, string> replacement in replacements)
            {
                text = text.Replace("{" + replacement.Key + "}", replacement.Value);
            }

            return text;
        }
    }

    public class ProductVersion
    {
        private readonly string version;

        public ProductVersion(string version)
        {
            this.version = version;
        }

        public override string ToString()
        {
            return version;
        }
    }

    public class InstallProduct
    {
        /// <summary>
        /// The product's short code, e.g. "SMPro"; a conflicting product's display name.
        /// </summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public ProductVersion Version { get; set; }
        public string RegistryXML { get; set; }
        public string InstallLocation { get; set; }
        public string InstallLanguage { get; set; }
    }

    public class Audit
    {
        public List<InstallProduct> DetectedProducts { get; } = new List<InstallProduct>();
    }

    public static class Cleanup
    {
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Display names of the programs that must be uninstalled before the product installs.
        /// </summary>
        public static readonly List<string> ConflictingProducts = new List<string> { "Norton Utilities Premium" };

        /// <summary>
        /// Lists the products recorded in the uninstall registry under their short code, and the
        /// installed programs whose display name is a conflicting product.
        /// </summary>
        public static Audit AuditSystem()
        {
            Audit audit = new Audit();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                {
                    return audit;
                }

                foreach (string keyName in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey key = uninstall.OpenSubKey(keyName))
                    {
                        string displayName = key?.GetValue("DisplayName") as string;
                        Brand.Product product = Brand.Products.All.FirstOrDefault(p => string.Equals(p.Name, keyName, StringComparison.OrdinalIgnoreCase));
                        if (key == null || (product == null && !ConflictingProducts.Contains(displayName)))
                        {
                            continue;
                        }

                        audit.DetectedProducts.Add(new InstallProduct
                        {
                            Name = product?.Name ?? displayName,
                            DisplayName = displayName,
                            Version = new ProductVersion(key.GetValue("DisplayVersion") as string),
                            RegistryXML = new XElement("Registry", new XAttribute("Key", key.Name),
                                key.GetValueNames().Select(name => new XElement("Value", new XAttribute("Name", name), key.GetValue(name)))).ToString(),
                            InstallLocation = key.GetValue("InstallLocation") as string,
                            InstallLanguage = key.GetValue("InstallLanguage") as string
                        });
                    }
                }
            }

            return audit;
        }

        public static string AuditFilePathToXML(string path)
        {
            return new XElement("Files", new XAttribute("Path", path),
                Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(file =>
                    new XElement("File", new XAttribute("Name", file), new XAttribute("Size", new FileInfo(file).Length)))).ToString();
        }
    }

    public class InstallTools
    {
        /// <summary>
        /// Starts file; with wait, waits up to timeoutSeconds for it to exit.
        /// </summary>
        public Process ExecuteProcess(string file, string arguments, bool wait, int timeoutSeconds, ProcessWindowStyle windowStyle)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { WindowStyle = windowStyle });
            if (wait)
            {
                process.WaitForExit(timeoutSeconds * 1000);
            }

            return process;
        }
    }

    public static class ProcessManager
    {
        public static void localProcessKillByName(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Ends the vendor's scan engine process.
        /// </summary>
        public static void KillZAM()
        {
            localProcessKillByName("zam");
        }
    }

    public static class CommonConstants
    {
        public const string ApplicationName = "TalneniaProduct";
        public const string ApplicationExeName = ApplicationName + ".exe";
    }

    public static class Telemetry
    {
        public delegate void TelemetryControlLogEventHandler(string text);

        /// <summary>
        /// Where telemetry lines are logged; null until the bootstrap sets it.
        /// </summary>
        public static TelemetryControlLogEventHandler RaiseLogEvent;
    }
}
