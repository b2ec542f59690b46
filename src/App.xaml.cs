using System.Windows;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Models;
using ChronoCCGLauncher.Services;

namespace ChronoCCGLauncher;

public partial class App : Application
{
}
