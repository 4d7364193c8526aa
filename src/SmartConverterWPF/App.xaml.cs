using System.Windows;

namespace SmartConverterWPF
{
    public partial class App : Application
    {
    }
}
