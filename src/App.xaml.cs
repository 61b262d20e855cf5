using System.Windows;

namespace PridaLor;

public partial class App : Application
{
}
