/*
 * Displays a thumbnail that it paints itself in OnRender rather than through the XAML tree.
 * Callers choose what is shown with setImage, setIsAudio or setError. Each of these sets a flag or
 * the bitmap and calls InvalidateVisual. OnRender then reads those fields to draw a centred crop
 * of the image, a fallback message, or an info badge. Mouse enter and leave toggle the hover
 * badge, and a left-button release forwards the click to the main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using SmartConverterWPF;

namespace SmartConverterCommon {
	/// <summary>
	/// Interaction logic for ThumbControl.xaml
	/// </summary>
	public partial class ThumbControl : UserControl {
		BitmapImage thumb = null;
		private bool bIsAudio = false;
		private bool bInfoOverlay = false;
		private bool bDisableInfo = false;
		private bool bShowingInfo = false;
		private bool bIsError = false;
		/// <summary>
		/// Shared by all instances and bumped on each call to getNextThumbFile, so the first call
		/// yields thumbfile1.jpg and the next thumbfile2.jpg.
		/// </summary>
		static int thumbindex = 1;
		public bool ShowingInfo {
			get { return bShowingInfo; }
			set {
				bShowingInfo = value;
				this.InvalidateVisual();
			}
		}


		/// <summary>
		/// Constructor
		/// </summary>
		public ThumbControl() {
			InitializeComponent();
		}

		/// <summary>
		/// Only builds a name in the user's temp folder; no file is created here.
		/// </summary>
		public static String getNextThumbFile() {
			String tmpFolder = System.IO.Path.GetTempPath();
			return System.IO.Path.Combine(tmpFolder, String.Format("thumbfile{0:d}.jpg", thumbindex++));
		}

		/// <summary>
		/// Show the Error View right now (before Setting Image)
		/// </summary>
		public void setError() {
			bIsError = true;
			this.InvalidateVisual();
		}

		/// <summary>
		/// Show the Audio Image (to be called before setImage())
		/// </summary>
		public void setIsAudio(bool b) {
			bIsAudio = b;
			this.InvalidateVisual();
			// Cleared after invalidating, which is harmless because OnRender runs later and, while
			// bIsAudio is set, reloads the music image into thumb.
			thumb = null;
		}

		/// <summary>
		/// Set the Thumbnail Image from the Path
		/// </summary>
		public void setImage(String path) {
			this.bIsError = false;
			if(path == null) {
				thumb = null;
				bIsAudio = false;
			} else {
				// Loading a real image always leaves audio mode, so an earlier setIsAudio(true) no
				// longer replaces this bitmap at render time.
				this.bIsAudio = false;
				try {
					thumb = new BitmapImage();
					thumb.BeginInit();
					// OnLoad decodes the whole image into memory at EndInit instead of on first
					// use.
					thumb.CacheOption = BitmapCacheOption.OnLoad;
					thumb.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
					thumb.EndInit();
				} catch(Exception e) {
					Console.WriteLine("Thumb:: exception setting image:\n" + e.Message);
				}
			}
			this.InvalidateVisual();
		}

		/// <summary>
		/// We need to draw the image ourselves
		/// </summary>
		protected override void OnRender(DrawingContext dc) {
			Rect r = new Rect(this.RenderSize);
			if(this.Clip != null) {
				Console.WriteLine("Clip = " + this.Clip.ToString());
			}
			// Audio mode swaps in the bundled music image on every render, replacing whatever
			// setImage loaded.
			if(this.bIsAudio) {
				thumb = AppResources.LoadBitmapImage("music_drop.png");
			}
			if(thumb != null && !bIsError) {
				try {
					double pad = 0;
					double lpad = 0;
					double right_pad = 3;
					double vpad = 3;
					double w = r.Width - 2 * pad;
					double h = r.Height - 2 * lpad;
					// Control aspect ratio; the crop below keeps this ratio so the image is not
					// stretched.
					double a = w / h;
					if(thumb.PixelHeight > thumb.PixelWidth) { // TALL thumb
						// For tall images this is the crop height: a 300x400 image in a 120x90
						// control (a = 1.33) keeps 225 rows, starting at row (400-225)/2 = 87, so
						// the middle is shown.
						double fixed_w = thumb.PixelWidth / a;
						if(fixed_w > thumb.PixelHeight) {
							fixed_w = thumb.PixelHeight;
						}
						// The destination is inset 3 on every side, leaving room for the border.
						Rect dest = new Rect(pad + right_pad, lpad + vpad, w - right_pad * 2, h - vpad * 2);
						CroppedBitmap cb = new CroppedBitmap(thumb, new Int32Rect(0, (int)((thumb.PixelHeight - fixed_w) / 2), thumb.PixelWidth, (int)fixed_w));
						dc.DrawImage(cb, dest);
					} else { // WIDE thumb
						// For wide images this is the crop width: a 400x200 image in a 120x90
						// control keeps 200*1.33 = 266 columns from column 66; the cap keeps the
						// full width when the image is narrower than that.
						double fixed_h = thumb.PixelHeight * a;
						if(fixed_h > thumb.PixelWidth) {
							fixed_h = thumb.PixelWidth;
						}
						CroppedBitmap cb = new CroppedBitmap(thumb, new Int32Rect((int)((thumb.PixelWidth - fixed_h) / 2), 0, (int)fixed_h, thumb.PixelHeight));
						dc.DrawImage(cb, new Rect(pad + right_pad, lpad + vpad, w - right_pad * 2, h - vpad * 2));
					}

					// Draw a border
					dc.DrawRectangle(null, new Pen(new SolidColorBrush(Colors.Black), 1), new Rect(pad + right_pad - 0.5, lpad + vpad - 0.5, w - right_pad * 2, h - vpad * 2));
				} catch(Exception e) {
					Console.WriteLine("Exception Drawing Thumb - " + e.Message);
					thumb = null;
					bIsError = true;
				}
			}

			// Reached when there is nothing to draw or drawing failed; without an error the text
			// is empty, so nothing visible is drawn.
			if(thumb == null || bIsError) {
				Console.WriteLine("Drawing Message");
				this.OpacityMask = null;
				String etext = "";
				if(this.bIsError) {
					etext = "Error";
				}
				FormattedText ft = new FormattedText(etext, System.Globalization.CultureInfo.CurrentCulture,
						System.Windows.FlowDirection.LeftToRight,
						new Typeface("Arial"), 15, Brushes.White);
				dc.DrawText(ft, new Point((r.Width - ft.Width) / 2, (r.Height - ft.Height) / 2));
			}

			// Badges appear only over a drawn image, and ShowingInfo takes priority over the hover
			// badge.
			if(thumb != null && !bDisableInfo) {
				if(bShowingInfo) {
					BitmapImage sbi = AppResources.LoadBitmapImage("info-undo.png");
					double ssi = sbi.Width;
					double sii = sbi.Height;
					dc.DrawImage(sbi, new Rect((r.Width / 2) - ssi / 2, (r.Height / 2) - sii / 2, ssi, sii));
				} else {
					// Draw the little 'i' if needed
					if(bInfoOverlay) {
						BitmapImage bi = AppResources.LoadBitmapImage("info.png");
						double width = bi.Width;
						double height = bi.Height;
						dc.DrawImage(bi, new Rect((r.Width / 2) - width / 2, (r.Height / 2) - height / 2, width, height));
					}
				}
			}
		}

		private void UserControl_MouseEnter(object sender, MouseEventArgs e) {
			this.bInfoOverlay = true;
			this.InvalidateVisual();
		}

		private void UserControl_MouseLeave(object sender, MouseEventArgs e) {
			this.bInfoOverlay = false;
			this.InvalidateVisual();
		}

		private void Grid_MouseDown(object sender, MouseButtonEventArgs e) {
		}

		private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			MainWindow mainWindow = ((MainWindow)Application.Current.MainWindow);
			// Invoke runs ThumbClicked synchronously on the application's dispatcher; the cast
			// throws if the main window is not a MainWindow.
			Application.Current.Dispatcher.Invoke(new ThumbClickDelegate(mainWindow.ThumbClicked));
		}
	}
}
