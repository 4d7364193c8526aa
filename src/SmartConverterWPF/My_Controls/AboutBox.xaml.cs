using System.Windows;
using Daldebex.Common;

namespace SmartConverterWPF.My_Controls
{
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
            productName.Content = BuildInfo.getProductName();
            version.Content = "Version " + BuildInfo.getFullVersionString();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
