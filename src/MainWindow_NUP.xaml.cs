using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using Cleanup;
using Perceive;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using InstallerCommon;
using STDHash;
using Bootstrap;
using System.Security;

namespace Bootstrap
{
    /// <summary>
    /// Interaction logic for MainWindow_NUP.xaml
    /// </summary>
    public partial class MainWindow_NUP : Window
    {
    }
}
