using System.Windows;
using System.Windows.Controls;

namespace SmartConverterWPF
{
    /// <summary>
    /// The status line: a message, and a progress bar beside it while converting.
    /// </summary>
    public partial class StatusMessage : UserControl
    {
        public StatusMessage()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return (string)label.Content; }
            set { label.Content = value; }
        }

        public bool ShowProgress
        {
            get { return progressBar.Visibility == Visibility.Visible; }
            set { progressBar.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// From 0.0 to 1.0.
        /// </summary>
        public double Progress
        {
            get { return progressBar.Value; }
            set { progressBar.Value = value; }
        }
    }
}
