using System.Reflection;

namespace Bootstrap
{
    /// <summary>
    /// The running bootstrap's version string, the one Command compares as ThisVersion.
    /// </summary>
    static class Version
    {
        public static readonly string SystemMechanic = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
