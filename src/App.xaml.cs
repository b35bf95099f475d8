using System.Windows;

namespace Emberfall.Launcher;

public partial class App : Application;
