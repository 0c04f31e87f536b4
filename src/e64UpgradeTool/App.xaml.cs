using System.Windows;

namespace e64UpgradeTool
{
    public partial class App : Application
    {
    }
}
