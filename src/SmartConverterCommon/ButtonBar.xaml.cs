using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SmartConverterWPF;

namespace SmartConverterCommon {
	/// <summary>
	/// One toggle button for each destination; the chosen one stays down.
	/// </summary>
	public partial class ButtonBar : UserControl {
		private static readonly ConversionDestination[] destinations = {
			new ConversionDestination("iPhone", "iphone", true),
			new ConversionDestination("Apple TV", "appletv", true),
			new ConversionDestination("YouTube", "youtube", false),
			new ConversionDestination("MP3 Audio", "mp3", true)
		};
		private ConversionDestination chosen = null;

		public ButtonBar() {
			InitializeComponent();
		}

		public void init() {
			buttons.Children.Clear();
			foreach(ConversionDestination d in destinations) {
				ToggleButton button = new ToggleButton();
				button.Content = d.name;
				button.Tag = d;
				button.Margin = new Thickness(6);
				button.Click += Button_Click;
				buttons.Children.Add(button);
			}
		}

		/// <summary>
		/// Null until a destination is chosen.
		/// </summary>
		public ConversionDestination getDestination() {
			return chosen;
		}

		private void Button_Click(object sender, RoutedEventArgs e) {
			ToggleButton clicked = (ToggleButton)sender;
			foreach(ToggleButton button in buttons.Children) {
				button.IsChecked = (button == clicked);
			}
			chosen = (ConversionDestination)clicked.Tag;
			((MainWindow)Application.Current.MainWindow).destChanged();
		}
	}
}
