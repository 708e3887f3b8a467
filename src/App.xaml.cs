using System.Windows;

namespace DalmeMex;

public partial class App : Application
{
}
