/*
 * WPF window code-behind that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartConverterWPF.My_Controls
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            // Builds the window's controls from its XAML markup.
            InitializeComponent();
        }
    }
}
