using System;
using System.Windows.Media.Imaging;

namespace SmartConverterWPF
{
    /// <summary>
    /// Pictures built into the program under Resources.
    /// </summary>
    public static class AppResources
    {
        public static BitmapImage LoadBitmapImage(string name)
        {
            return new BitmapImage(new Uri("pack://application:,,,/Resources/" + name));
        }
    }
}
