using System.Windows;

namespace TesoVoiceLauncher;

public partial class App : Application
{
}
