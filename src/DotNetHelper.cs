using System.Diagnostics;

namespace Bootstrap
{
    static class DotNetHelper
    {
        /// <summary>
        /// Opens the .NET Framework 4.6.2 download page.
        /// </summary>
        public static void InstallDotNet462()
        {
            Process.Start("https://dotnet.microsoft.com/download/dotnet-framework/net462");
        }
    }
}
