// Stand-in for the vendor's talnenia.Common library: the folder names the bootstrap builds its
// paths from.
namespace talnenia.Common
{
    public static class TalneniaFolderPaths
    {
        public const string CompanyNameFolder = "talnenia technologies";

        /// <summary>
        /// The product's folder below the company folder in Program Files.
        /// </summary>
        public const string CompanyNameProduct = "talnenia product";
    }
}
