using SmartConverterWPF.Ads;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SmartConverterWPF
{
    /// <summary>
    /// Interaction logic for AdView.xaml
    /// </summary>
    public partial class AdView : UserControl
    {
        private DateTime setuptime;
        private System.Security.Policy.Url click_link;
        /// <summary>
        /// The ad view shows the ad in front of all content.
        /// It builds a semitransparent (alpha=120) dark (0) background
        /// darkening the main application content, clicking the close
        /// button hides the ad.
        /// </summary>
        public AdView()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext dc)
        {
            Rect drawArea = new Rect(this.RenderSize);
            // Alpha 120 of 255 gives about 47% black over the whole control, dimming the content
            // behind it.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null, drawArea);
        }
        /// <summary>
        /// If showAd == false the ad is hidden, but the display time is still recorded.
        /// If showAd == true the ad is shown.
        /// </summary>
        /// <param name="info">Ad manager info</param>
        /// <param name="showAd">If true shows</param>
        public void Setup(Dictionary<string, object> info, bool showAd)
        {
            var manager = AdManager.SharedInstance();

            var ad_index = manager.getNextAd(info);
            // A negative index means the manager has no ad to show, so the built-in image is used,
            // with no link to open.
            if (ad_index < 0)
            {
                this.click_link = null;
                var file = new BitmapImage();
                file.BeginInit();
                // OnLoad decodes the whole image at EndInit, so the pack resource is not read
                // again later.
                file.CacheOption = BitmapCacheOption.OnLoad;
                file.UriSource = new Uri("pack://application:,,,/Resources/smartconverter_ad.png");
                file.EndInit();

                image.Source = file;
                image.Stretch = Stretch.Uniform;
                // The timer starts even when showAd is false, so openTime also measures hidden
                // ads.
                this.setuptime = DateTime.Now;

                image.Visibility = (showAd) ? (Visibility.Visible) : (Visibility.Hidden);
                closeImage.Visibility = (showAd) ? (Visibility.Visible) : (Visibility.Hidden);
                return;
                
            }

            var image_location = manager.getImage(ad_index);
            var ad_name = manager.getName(ad_index);
            var url = manager.getURL(ad_index);
            this.click_link = url;
            
            Console.WriteLine("Tring to load " + image_location);
            
            var file2 = new BitmapImage();
            file2.BeginInit();
            // The image file must exist and be readable, or FileStream throws and no timer or
            // visibility is set. OnLoad decodes it at EndInit, so the file is closed right after.
            file2.CacheOption = BitmapCacheOption.OnLoad;
            file2.StreamSource = new FileStream(image_location, FileMode.Open, FileAccess.Read);
            file2.EndInit();
            file2.StreamSource.Close();
            image.Source = file2;
            image.Stretch = Stretch.Uniform;
            // This start time is reset on every Setup call, so openTime always covers the latest
            // ad only.
            this.setuptime = DateTime.Now;

            image.Visibility = (showAd) ? (Visibility.Visible) : (Visibility.Hidden);
            closeImage.Visibility = (showAd) ? (Visibility.Visible) : (Visibility.Hidden);
        }
        /// <summary>
        /// Adview calculates how much time the user spent reading the ad.
        /// </summary>
        /// <returns>The time</returns>
        internal double openTime()
        {
            DateTime endTime = DateTime.Now;
            // This returns milliseconds, so an ad shown for 2.5 seconds gives 2500. Before any
            // Setup, setuptime is DateTime.MinValue, which gives a very large value.
            return endTime.Subtract(this.setuptime).TotalMilliseconds;
        }
        /// <summary>
        /// Handles closing the ad by clicking the close button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The control is hidden too, so the dark backdrop from OnRender goes with the ad.
            image.Visibility = Visibility.Hidden;
            closeImage.Visibility = Visibility.Hidden;
            this.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Handles clicking ad opens the advertiser URL.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.click_link == null)
                return;
            System.Diagnostics.Process.Start(this.click_link.Value);
        }
    }
}
