using System.Windows;

namespace GardaNo;

public partial class App : Application
{
}
