using System;
using System.Windows;

namespace Bootstrap
{
    static class Program
    {
        /// <summary>
        /// With no arguments the setup window picks the mode from the audit; otherwise the switches
        /// do. The application runs only while a window is open.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(BootstrapPlugin.PluginResolveHandler);
            Application application = new Application();
            Command command = new Command(args);
            if (Command.Locale == null)
            {
                Command.InitializeLocale();
            }

            if (args.Length == 0)
            {
                // DisplayWindow exits the process itself when it shows no window.
                Command.DisplayWindow();
                return application.Run();
            }

            return command.Process() == 1 ? application.Run() : 0;
        }
    }
}
