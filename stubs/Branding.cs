// Stand-in for the vendor's talnenia.Branding library: the brand this build is made for.
using talnenia.InstallerCommon;

namespace talnenia.Branding
{
    public static class BrandController
    {
        public static readonly string ShortName = "TALNENIA";
        public static readonly string ECommID = "FC2EF820-70E7-4F64-BDDC-E0DFDDA98D0D";
        public static readonly string ProductID = Brand.Products.SMPro.ProductId;
        public static readonly string Department = "";
        public static readonly string Partner = "";
        public static readonly string Channel = "";
        public static readonly string Campaign = "";
        public static readonly string Language = "en-us";
    }
}
