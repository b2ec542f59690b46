using System.Windows;

namespace ChronoCCGLauncher;

public partial class App : Application
{
}
