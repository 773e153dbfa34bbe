namespace Locale_en_us
{
    /// <summary>
    /// The en-us strings, one public field per key that the bootstrap asks Locale.GetString for.
    /// "{ProductName}" stands for the product's name.
    /// </summary>
    public class LocaleControl
    {
        public string Upgrade_Already_Installed = "Upgrade Cannot Proceed, This Version Of The Application Is Already Installed";
        public string Upgrade_Not_Installed = "Upgrade Cannot Proceed, Application Is Not Installed";
        public string Install_Already_Installed = "Install Cannot Proceed, This Version Of The Application Is Already Installed";
        public string Root_Drive_Deny = "The Application Cannot Be Installed In The Root Of A Drive, Please Choose A Folder";
        public string ProgressInstallPreparing = "Preparing To Install {ProductName}";
        public string ProgressUpgradePreparing = "Preparing To Upgrade {ProductName}";
    }
}
