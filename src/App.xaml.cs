using System.Windows;

namespace DorviTia
{
    public partial class App : Application
    {
    }
}
