/*
 * Loads plugin assemblies that are stored as byte-array resources, finds a named control type in
 * them and creates an instance of it; the same resources back an assembly-resolve handler. Locale
 * setup picks a language from an argument, the registry or the thread culture, and loads the
 * matching locale plugin with an en-us fallback. The instance fields PluginType, MemberInfo and
 * Loaded are written by the module lookup and read right after it, so each load overwrites what
 * the previous one left. Branding and cleanup calls copy values from or forward to talnenia helper
 * types.
 */
using talnenia.InstallerCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using talnenia.Common;
using talnenia.Branding;
using System.Linq;


namespace Bootstrap {
    class BootstrapPlugin {
        /// <summary>
        /// Set from the loaded module on each plugin load; it is null when the module holds no type
        /// with the expected name.
        /// </summary>
        public Type PluginType;
        /// <summary>
        /// Every member the plugin type itself declares, public and non-public, instance and
        /// static.
        /// </summary>
        public MemberInfo[] MemberInfo;
        /// <summary>
        /// Becomes true once an assembly is found or loaded, and is never set back to false here.
        /// </summary>
        public bool Loaded;

        public string PluginName {
            get;
            set;
        }

        public void Unload() { }

        public BootstrapPlugin(string pluginName) {
            // The stored name always carries the "Plugin_" prefix, so "X" becomes "Plugin_X".
            PluginName = "Plugin_" + pluginName;
        }
        


        /// <summary>
        /// Static and shared by every instance; it is filled on the first resolve request and then
        /// reused.
        /// </summary>
        static List<string> ResourceNameCache;

        public static Assembly PluginResolveHandler(object source, ResolveEventArgs args)
        {
            // Requests for satellite resource assemblies return null at once, without looking in
            // the resource set.
            if (args.Name.Contains(".resources")) { return null; }
            try
            {

                // The resource set is read for the current UI culture, creating it if needed and
                // falling back to parent cultures.
                if (ResourceNameCache == null) {
                    ResourceNameCache = new List<string>();
                    System.Resources.ResourceSet resourceSet = Bootstrap.Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
                    foreach (DictionaryEntry entry in resourceSet) {
                        ResourceNameCache.Add(entry.Key.ToString());
                    }
                }

                string resourceName = new AssemblyName(args.Name).Name.Replace(".", "_");
                // InstallerSMUD and InstallerSMUDUI share the Installer and InstallerUI resources.
                if (resourceName == "InstallerSMUD") {
                    resourceName = "Installer";
                }
                if (resourceName == "InstallerSMUDUI") {
                    resourceName = "InstallerUI";
                }
                if (ResourceNameCache.Contains(resourceName)) {
                    return System.Reflection.Assembly.Load((byte[])Bootstrap.Properties.Resources.ResourceManager.GetObject(resourceName));
                } else {
                    // Unknown names throw into the empty catch, so any failure, including a bad
                    // resource, ends in a null return.
                    throw new Exception();
                }
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// With controltype omitted, the type name is built from the basename before hyphens become
        /// underscores: "Locale_en-us" yields module "Locale_en-us.dll" and type
        /// "Locale_en_us.Locale_en-usControl".
        /// </summary>
        private System.Reflection.Module InitializePluginBasicTypeModule(String basename, String controltype = null) {
            System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();

            System.Reflection.Assembly item = null;

            if (controltype == null) {
                controltype = basename + "Control";
            }

            // The loop does not stop at a match, so if several assemblies match, the last one
            // wins.
            foreach (System.Reflection.Assembly asm in assemblies) {
                if (asm.ManifestModule.ScopeName == basename + ".dll") {
                    item = asm;
                    Loaded = true;
                }
            }
			
			if (item == null) {
				// Not yet in the AppDomain, so the bytes come from the embedded resource; a
				// missing resource makes Assembly.Load throw.
				item = load_PluginFromPluginFiles( basename);
				Loaded = true;
			}
			
			

            System.Reflection.Module modItem = item.GetModule(basename + ".dll");
            basename = basename.Replace('-', '_');
            PluginType = modItem.GetType(basename + "." + controltype);

            return modItem;

        }

        /// <summary>
        /// Failures in finding the module or type propagate to the caller, but a failing
        /// constructor only shows a message box and returns null.
        /// </summary>
        private Object GetPluginInvocationInstance(String basename, String controltype = null) {
            InitializePluginBasicTypeModule(basename, controltype);
            MemberInfo = PluginType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            try {
                return Activator.CreateInstance(PluginType);
            }
            catch(Exception ex) {
				MessageBox.Show(string.Format("{0}: {1}", ex.Message, ex.StackTrace), Command.ProductName);
            }
            return null;

        }

        public string invoke_Cleanup_auditFilepathToXML(string PathToFiles) {
            return Cleanup.AuditFilePathToXML(PathToFiles);
        }

        public void invoke_InstallTools_Initialize() {
            new InstallTools();
        }

        public Locale invoke_Locale_Initialize(string _language = null) {
            Locale _locale = new Locale();


            // An explicit language skips the registry; an empty string counts as none.
            if (string.IsNullOrEmpty(_language)) {
                try {
                    string locKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                    // The keys are opened for reading only. A missing Uninstall key makes GetValue
                    // throw, which is swallowed and also skips the vendor keys below.
                    RegistryKey lclkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default).OpenSubKey(locKey);
                    Command.LanguageCode = lclkey.GetValue("InstallLanguage")?.ToString();

                    // When both vendor keys exist, the second one read overrides the Locale taken
                    // from the first.
                    lclkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default).OpenSubKey(@"Software\Phoenix360");
                    if (lclkey != null) {
                        _locale.RegistryCode = lclkey.GetValue("Locale")?.ToString();
                    }


                    lclkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default).OpenSubKey(@"Software\talnenia technologies");
                    if (lclkey != null) {
                        _locale.RegistryCode = lclkey.GetValue("Locale")?.ToString();
                    }
                }
                catch {
                }
            } else {
                Command.LanguageCode = _language;
            }

            if (Command.LanguageCode == null) {
                // The culture name is used as is, for example "en-US", and lowered on the next
                // line.
                Command.LanguageCode = Thread.CurrentThread.CurrentCulture.ToString();
            }

            Command.LanguageCode = Command.LanguageCode.ToLower();
            if (_locale.RegistryCode == "zh") {
                _locale.RegistryCode = "zh-TW";
            }


            try {
                // A missing locale resource or type throws here and triggers one retry with en-us;
                // if that also fails, the exception reaches the caller.
                _locale.LocaleControl = GetPluginInvocationInstance("Locale_" + Command.LanguageCode, "LocaleControl");
            }
            catch {
                Command.LanguageCode = "en-us";
                _locale.LocaleControl = GetPluginInvocationInstance("Locale_" + Command.LanguageCode, "LocaleControl");
            }
            // Copied after loading, so it reflects whichever attempt succeeded.
            _locale.PluginType = PluginType;




            _locale.Name = Command.LanguageCode;

            // A code found in the registry is kept; the language-based mapping below runs only
            // when none was found.
            if (_locale.RegistryCode != null) {
                return _locale;
            }

            switch (Command.LanguageCode) {
                case "pt-br":
                    _locale.RegistryCode = "pt-BR";
                    break;
                case "zh-tw":
                    _locale.RegistryCode = "zh-TW";
                    break;
                default:
                    // For example "de-de" gives "de"; a code shorter than two characters makes
                    // Substring throw.
                    _locale.RegistryCode = Command.LanguageCode.Substring(0, 2);
                    break;
            }

            return _locale;
        }

        private Assembly load_PluginFromPluginFiles(String basename) {
            // Resource keys use underscores, so "Locale_en-us" is looked up as "Locale_en_us".
            basename = basename.Replace('-', '_');
			return Assembly.Load((byte[])Bootstrap.Properties.Resources.ResourceManager.GetObject(basename));
        }

        public Brand invoke_Branding_Initialize() {
            Brand _brand = new Brand();
            // In debug mode only the short name is forced to "DEFAULT"; the other fields still
            // come from BrandController.
            if (Command.DebugMode) {
                _brand.ShortName = "DEFAULT";
            } else {
                _brand.ShortName = BrandController.ShortName;
            }
            _brand.EcommID = BrandController.ECommID;
            _brand.ProductID = BrandController.ProductID;
            _brand.Department = BrandController.Department;
            _brand.Partner = BrandController.Partner;
            _brand.Channel = BrandController.Channel;
            _brand.Campaign = BrandController.Campaign;
            _brand.Language = BrandController.Language;

            return _brand;
        }

        public List<InstallProduct> invoke_Cleanup_auditSystem(bool shutDownProducts = false) {
            // The audit runs before any process is stopped, so the returned list shows what was
            // detected beforehand.
            talnenia.InstallerCommon.Audit _audit = Cleanup.AuditSystem();
            if (shutDownProducts) {
                ProcessManager.KillZAM();
                ProcessManager.localProcessKillByName("PrivacyGuardianApplication");
                ProcessManager.localProcessKillByName("PrivacyGuardianFilter");
                ProcessManager.localProcessKillByName("Phoenix360");
                ProcessManager.localProcessKillByName("SystemMechanic");
                ProcessManager.localProcessKillByName(CommonConstants.ApplicationName);
            }
            return _audit.DetectedProducts;
        }


        /// <summary>
        /// The whole file is read into a buffer sized to its length with a single Read call, opened
        /// read-only and shared for reading.
        /// </summary>
        private static byte[] loadFile(string filename) {
            byte[] ret;
            using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                ret = new byte[fs.Length];
                fs.Read(ret, 0, ret.Length);
                fs.Close();
            }
            return ret;
        }

        /// <summary>
        /// This is not the talnenia.InstallerCommon.Audit type that AuditSystem returns.
        /// </summary>
        public class Audit {
            public string ProductName {
                get;
                set;
            }
            public string ProductVersion {
                get;
                set;
            }
            /// <summary>
            /// Holds the structured version next to the string form in ProductVersion.
            /// </summary>
            public talnenia.InstallerCommon.ProductVersion RawVersion {
                get;
                set;
            }
            public string RegistryXML {
                get;
                set;
            }
            public string UninstallString {
                get;
                set;
            }
            public string InstallLocation {
                get;
                set;
            }
            public string InstallLanguage {
                get;
                set;
            }
        }
    }
}
