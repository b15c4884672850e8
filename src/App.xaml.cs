using System.Windows;

namespace renveren;

public partial class App : Application
{
}
