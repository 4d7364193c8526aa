/*
 * Drives a single-window media converter through a small state machine. Opening a file starts a
 * read, a finished read starts a thumbnail and a match against the chosen destination, and a
 * finished match enables Convert. Converting starts a job, polls its progress on a timer and ends
 * in success, error or a return to ready. The converter reports back through callback methods; the
 * *WithError variants queue the same handlers on the application dispatcher so they run on the UI
 * thread. The shared fields `state`, `bIsMatched` and `cd` decide what the single Convert button
 * shows and does, and `updateButtons` re-derives the button and status text from them after every
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

using ShedConverterLib;
using SmartConverterCommon;
		
namespace SmartConverterWPF
{
	public partial class MainWindow : Window, ConverterCallback
    {
	    /// <summary>
	    /// Has the same shape as the string-argument callbacks, so `BeginInvoke` can post any of
	    /// them to the dispatcher with a one-element argument array.
	    /// </summary>
	    public delegate void MyDelegate(string myArg2);
         
	    /// <summary>
	    /// NotReady covers reading or matching in progress, Ready means a match succeeded, and
	    /// ReadError marks a file that cannot be converted. Error leaves the file convertible
	    /// again, while Success makes the button reveal the output.
	    /// </summary>
	    private enum ConvertState { NotReady, Ready, Converting, Success, Error, ReadError };
	    
		/// <summary>
		/// Created in the constructor with this window as its callback target; every read, match,
		/// thumbnail and conversion request goes through it.
		/// </summary>
		private ConverterInterface converter;
		/// <summary>
		/// Full path of the file currently loaded; stays null until the first open, which keeps
		/// `destChanged` from starting a match.
		/// </summary>
		private String filename;
		/// <summary>
		/// Temp JPEG the converter writes the thumbnail into; null for audio-only files.
		/// </summary>
		private String thumbfile;
		/// <summary>
		/// True only after a successful match for the current file and destination; Convert does
		/// nothing while it is false.
		/// </summary>
		private bool bIsMatched = false;
		private bool bCanSend = false;
        /// <summary>
        /// Destination last read from `destButtons` by `updateButtons`, so it is refreshed on every
        /// button update.
        /// </summary>
        private ConversionDestination cd = null;

        /// <summary>
        /// Path of the append-only log that all `Console` output is redirected to.
        /// </summary>
        private string logfile;

        /// <summary>
        /// Starts at NotReady, the enum's first value, so Convert is disabled until a file is read
        /// and matched.
        /// </summary>
        private ConvertState state;
		
		/// <summary>
		/// Tracks which of the two cross-faded panels is showing; it flips on every thumbnail
		/// click.
		/// </summary>
		private bool bShowingInfo = false;
		
		public MainWindow()
        {
            // Both handlers are hooked before anything else runs, so exceptions thrown during the
            // rest of start-up still reach the log.
            this.Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // The converter library is initialised before the XAML loads and before the first
            // `ConverterInterface` is built.
            ConverterInterface.initialise();
			
			InitializeComponent();

            // Settings are upgraded before any control or ad code reads them.
            updateSettings();
			
			// Set width and height
			this.Width = menu1.Width;
			// Sizes the window from the menu and grid so it fits the layout exactly.
			this.Height = grid.Height + menu1.Height;

            // The destination buttons must be initialised before `updateButtons` asks them for a
            // destination.
            destButtons.init();
            converter = new ConverterInterface(this);
            updateButtons();

            // The log lives under the user's local application data, and the folder is created on
            // first run.
            String logdir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\DaldeBex\\SmartConverter";
            logfile = logdir + "\\DaldebexLog.txt";
            if (!Directory.Exists(logdir))
            {
                Directory.CreateDirectory(logdir);
            }
            // Appends rather than truncates, so logs from earlier runs are kept. ReadWrite sharing
            // lets the log be opened elsewhere while the app holds it.
            FileStream stream = new FileStream(logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter debugstream = new StreamWriter(stream);
            // AutoFlush writes each line out immediately, so the log is complete up to the point
            // of a crash.
            debugstream.AutoFlush = true;
            // From here on, every `Console.WriteLine` in this class goes to the log file instead
            // of a console.
            Console.SetOut(debugstream);

            Console.WriteLine("*****************************");
            Console.WriteLine("Starting Smart Converter");
            Console.WriteLine("  Version: {0}", Daldebex.Common.BuildInfo.getFullVersionString());
            Console.WriteLine("  Windows Version: {0}", Daldebex.Common.BuildInfo.OSVersion());
            Console.WriteLine("*****************************");

            Daldebex.Common.Registration registration = Daldebex.Common.Registration.getInstance();
            registration.LogStartup();

            // Points the update checker at its feed and starts it; `Window_Closing` calls the
            // matching cleanup.
            WinSparkle.win_sparkle_set_appcast_url("https://cdn.converter.example/smartconverter/windows/scwupdate.xml");
            WinSparkle.win_sparkle_init();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the exception only; nothing here changes whether the process survives.
            Exception ex = (Exception)e.ExceptionObject;
            Console.WriteLine("!! Unhandled app Exception: \n{0}\n{1}", ex.Message, ex.StackTrace.ToString());
        }

        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // `Handled` is left unset, so this only logs and the dispatcher's default handling
            // still follows.
            Console.WriteLine("!! Unhandled Exception: \n{0}\n{1}", e.Exception.Message, e.Exception.StackTrace.ToString());
        }

	    /// <summary>
	    /// Maps `state` to the Convert button's caption and enabled flag, then refreshes `cd`.
	    /// `bNeedsToRead` marks the states whose status line should show the destination prompt. In
	    /// Converting, Success and Error the status text is left alone, so messages like
	    /// "Conversion Successful" stay visible.
	    /// </summary>
	    private void updateButtons()
		{
            bool bNeedsToRead = false;

            switch(state)
            {
                case ConvertState.NotReady: btnConvert.Content = "Convert";
                                            btnConvert.IsEnabled = false;
                                            bNeedsToRead = true;
                                            break;

                case ConvertState.Ready:    btnConvert.Content = "Convert";
                                            btnConvert.IsEnabled = true;
                                            bNeedsToRead = true;
                                            break;

                // Converting, Success and Error keep whatever enabled flag the button already had,
                // so it stays clickable for Cancel, Show File or a retry.
                case ConvertState.Converting: btnConvert.Content = "Cancel";
                                              break;

                case ConvertState.Success:  btnConvert.Content = "Show File";
                                            break;

                case ConvertState.Error:    btnConvert.Content = "Convert";
                                            break;

                case ConvertState.ReadError:    btnConvert.Content = "Convert";
                                                btnConvert.IsEnabled = false;
                                                bNeedsToRead = true;
                                                break;
            }

            // Read on every update, so any later check of `cd` sees the current selection.
            cd = destButtons.getDestination();
            
            // With no destination chosen the button is always disabled, whatever the state.
            if(cd == null)
            {
                if (bNeedsToRead)
                {
                    txtStatus.Message = "Select a conversion type";
                }
                btnConvert.IsEnabled = false;
                return;
            }
            
            bCanSend = cd.biTunes;

            if (bNeedsToRead)
            {
                txtStatus.Message = "Convert for " + cd.name;
            }
		}

		/// <summary>
		/// Runs after the converter reads a file's header. On success it prepares a thumbnail
		/// (video only), shows the duration and hands over to `destChanged` to start matching. On
		/// failure it moves to ReadError.
		/// </summary>
		public void finishedRead(string err)
		{
            if (err == null)
            {
                Console.WriteLine("Finished Read Duration = " + converter.getDuration());
                if (converter.isAudioOnlyFile())
                {
                    thumbnailBox.setIsAudio(true);
                    thumbfile = null;
                }
                else
                {
                    // Picks the first temp name that can be cleared. If thumbfile1.jpg cannot be
                    // deleted (for example, it is still locked), the loop tries thumbfile2.jpg,
                    // and so on. Deleting a file that does not exist does not throw, so a fresh
                    // name ends the loop at once.
                    int tries = 1;

                    while(true)
                    { 
                        // Try to get the thumbnail
                        thumbfile = Path.Combine(Path.GetTempPath(), "thumbfile" + tries + ".jpg");
                        try
                        {
                            System.IO.File.Delete(thumbfile);
                        }
                        catch(Exception e)
                        {
                            Console.WriteLine("Error Deleting thumbnail file - " + e.Message);
                            tries++;
                            continue;
                        }
                        break;
                    }
                    converter.startThumbnail(thumbfile);
                }

                txtDuration.Content = SmartConverterCommon.Formatting.formatSeconds(converter.getDuration());

                // Starts the match for the current destination; Convert stays disabled until
                // `finishedMatch` reports back.
                destChanged();
            }
            else
            {
                Console.WriteLine("Finished Read Error = " + err);
                // ReadError sticks: `destChanged` and `finishedMatch` never move out of it, so
                // Convert stays disabled until another file is opened.
                state = ConvertState.ReadError;
                SetSpeed(false, "Cannot Convert");
                updateButtons();
            }
		}

        /// <summary>
        /// Extra-file reads need no UI work in this window.
        /// </summary>
        public void finishedReadExtraFile(int filenumber, string error)
        {
        }

        public void finishedReadWithError(string err)
        {
            object[] args = { err };
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new MyDelegate(finishedRead), args);
        }
        
        public void finishedMatchWithError(string err)
        {
            object[] args = { err };
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new MyDelegate(finishedMatch), args);
        }

	    /// <summary>
	    /// Completes a match. Success is only accepted if the file has not already failed to read
	    /// or thumbnail; otherwise it is treated as an error. Exceptions are logged rather than
	    /// thrown, so a failed UI update cannot escape the dispatcher callback.
	    /// </summary>
	    public void finishedMatch(string err)
        {
            try
            {
                if (err == null && state != ConvertState.ReadError)
                {
                    Console.WriteLine("Finished Match : Audio={0}Video={1}", converter.needsAudioConversion(), converter.needsVideoConversion());
                    // The speed hint depends on whether video, audio or both need re-encoding, and
                    // the help icon is shown beside it.
                    SetSpeed(true, "Conversion Speed: " + SmartConverterCommon.Formatting.formatSpeed(converter.needsVideoConversion(), converter.needsAudioConversion()));
                    bIsMatched = true;
                    state = ConvertState.Ready;
                }
                else
                {
                    SetSpeed(false, "Cannot Convert");
                    Console.WriteLine("Finished Match Error = " + err);
                    state = ConvertState.ReadError;
                }

                updateButtons();
            }
            catch(Exception e)
            {
                Console.WriteLine("******************* Exception Caught in matching ***************");
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Sets the speed label and, when asked, places the help icon just after the text. The text
        /// is measured with the label's own font. For example, a left margin of 20 and a text width
        /// of 150 put the icon's left margin at 178.
        /// </summary>
        private void SetSpeed(bool bShowHelp, string text)
        {
            txtSpeed.Content = text;
            if(bShowHelp)
            {
                FormattedText ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(txtSpeed.FontFamily, txtSpeed.FontStyle, txtSpeed.FontWeight, txtSpeed.FontStretch), txtSpeed.FontSize, txtSpeed.Foreground);
                Thickness mo = helpImage.Margin;
                mo.Left = txtSpeed.Margin.Left + ft.Width + 8;
                helpImage.Margin = mo;
                helpImage.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                helpImage.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Queues the conversion handler on the UI thread, since it updates controls.
        /// </summary>
        public void finishedConversionWithError(string err)
        {
            object[] args = { err };
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new MyDelegate(finishedConversion), args);
        }

        /// <summary>
        /// Ends a conversion. A null error means success. The string "aborted" is a user cancel and
        /// returns to Ready without a message. Anything else becomes Error, which still leaves
        /// Convert enabled for a retry.
        /// </summary>
        public void finishedConversion(string err)
		{
            txtStatus.ShowProgress = false;

            if(err == null)
            {
                Console.WriteLine("Finished Conversion : FinalFile = " + converter.getFinalFile());
                txtStatus.Message = "Conversion Successful";
                state = ConvertState.Success;
            }
            else if (err.Equals("aborted"))
            {
                state = ConvertState.Ready;
            }
            else
            {
                Console.WriteLine("Finished Conversion Error = " + err);
                txtStatus.Message = "Conversion Error";
                state = ConvertState.Error;
            }

            // Must run before `updateButtons`, although `hideAd` may leave a recently opened ad
            // showing.
            hideAd();

            updateButtons();

            // The destination was changed during the conversion, so it is matched now.
            if(!bIsMatched)
            {
                destChanged();
            }
		}

        public void finishedThumbnailWithError(string err)
        {
            object[] args = { err };
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new MyDelegate(finishedThumbnail), args);
        }

		/// <summary>
		/// Shows the thumbnail, or the audio icon for audio-only files. Any failure to load the
		/// image is treated like a read failure and blocks conversion. The `err` value is only
		/// logged; success is judged by whether the temp file exists and loads.
		/// </summary>
		public void finishedThumbnail(string err)
		{
		    bool bNeedErr = true;

		    if(converter.isAudioOnlyFile())
            {
                thumbnailBox.setIsAudio(true);
                bNeedErr = false;
            }
            else if (System.IO.File.Exists(thumbfile))
            {
                try
                {
                    thumbnailBox.setImage(thumbfile);
                    bNeedErr = false;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception settng thumbnail: " + e.Message);
                }
            }

            if(bNeedErr)
            {
                thumbnailBox.setError();
                Console.WriteLine("Thumbnail Error = " + err);
                // A missing thumbnail makes the file unconvertible, in the same way as a failed
                // read.
                state = ConvertState.ReadError;
                SetSpeed(false, "Cannot Convert");
                updateButtons();
            }
        }

        public void FileOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnFileOpen();
        }

        /// <summary>
        /// Shared by the menu item and the start-screen button; cancelling the dialog changes
        /// nothing.
        /// </summary>
        void OnFileOpen()
        {
            var openFileDialog = new OpenFileDialog();
            var result = openFileDialog.ShowDialog();

            if (result == true)
            {
                Console.WriteLine("File Selected = " + openFileDialog.FileName);
                openFile(openFileDialog.FileName);  
            }
        }

        /// <summary>
        /// Resets the UI for a new file and starts the asynchronous read; the rest of the pipeline
        /// continues in `finishedRead`.
        /// </summary>
        private void openFile(string fname)
        {
            // A running conversion is cancelled or finished before another file is opened.
            if(state == ConvertState.Converting)
            {
                return;
            }
            state = ConvertState.NotReady;

            filename = fname;
            panelStart.Visibility = System.Windows.Visibility.Hidden;

            // The file panel takes the start panel's place on the canvas.
            Canvas.SetLeft(panelFile, Canvas.GetLeft(panelStart));
            Canvas.SetTop(panelFile, Canvas.GetTop(panelStart));
            panelFile.Visibility = System.Windows.Visibility.Visible;

            Canvas.SetTop(panelInfo, 20);
            Canvas.SetTop(panelExtraInfo, 20);

            txtFilename.Content = Path.GetFileName(filename);
            txtDuration.Content = "";
            SetSpeed(false, "Conversion Speed: Calculating...");
            // Cleared before the read starts, so a match left from the previous file cannot enable
            // Convert.
            bIsMatched = false;
            thumbnailBox.setImage(null);

            converter.startRead(filename);
        }
		
		void File_Click(object sender, System.Windows.RoutedEventArgs e)
		{

		}
		
		void btnSelect_Click(object sender, System.Windows.RoutedEventArgs e)
		{
            OnFileOpen();
		}

        /// <summary>
        /// Returns the output folder: the user's Videos folder, or the Desktop when that folder
        /// does not exist.
        /// </summary>
        internal String getLocation()
        {
            String location = null;

            if (location == null || !Directory.Exists(location))
            {
                location = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos);
                if (!Directory.Exists(location))
                {
                    location = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                }
                Properties.Settings.Default.Save();
            }
            return location;
        }

		/// <summary>
		/// One button, three roles chosen by `state`. In Ready or Error it starts a conversion, but
		/// only once a match exists. During Converting it cancels. After Success it opens Explorer
		/// with the output file selected. In NotReady and ReadError a click does nothing.
		/// </summary>
		void btnConvert_Click(object sender, System.Windows.RoutedEventArgs e)
		{ 

			if(state == ConvertState.Ready || state == ConvertState.Error)
			{
				if(filename != null && converter != null && bIsMatched)
				{
                    // Only the first video and audio stream are described in the usage record.
                    string vstream = "";
                    if(converter.videoStreamCount() > 0)
                    {
                        vstream += converter.videoCodec(0) + "(" + converter.videoCodecInfo(0) + ")";
                    }

                    string astream = "";
                    if (converter.audioStreamCount() > 0)
                    {
                        astream += converter.audioCodec(0) + "(" + converter.audioCodecInfo(0) + ")";
                    }

                    Dictionary<string, string> additional = new Dictionary<string, string>();
                    additional["filename"] = Path.GetFileName(filename);
                    additional["destination"] = cd.code; 
                    additional["video"] = vstream;
                    additional["audio"] = astream;

                    Daldebex.Common.Registration registration = Daldebex.Common.Registration.getInstance();
                    registration.LogUsage("conversion", additional);

                    // Set before the job starts, so `updateButtons` below shows Cancel and
                    // `openFile` refuses new files.
                    state = ConvertState.Converting;
                    converter.startConversion(getLocation(), Path.GetFileNameWithoutExtension(filename));

                    showAd();

                    // Each conversion gets its own timer, which polls progress every 100 ms and
                    // stops itself in `Progress_Tick` once the converter reports it is finished.
                    DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(100);
                    timer.Tick += new EventHandler(Progress_Tick);
                    txtStatus.Progress = 0.0;
                    txtStatus.Message = "Converting";
                    txtStatus.ShowProgress = true;
                    timer.Start();
                }
                // Also runs when Convert is clicked without a match, which simply re-renders the
                // current state.
                updateButtons();
            }
            else if(state == ConvertState.Converting)
            {
                // The job is not stopped here; `finishedConversion` later receives "aborted" and
                // returns to Ready.
                converter.cancelConversion();
            }
            else if(state == ConvertState.Success)
            {
                string finalFile = converter.getFinalFile();
                string argument = string.Format("/Select, \"{0}\"", finalFile);

                var ps = new System.Diagnostics.ProcessStartInfo("Explorer.exe", argument);

                Process.Start(ps);
            }
		}

		/// <summary>
		/// Copies the converter's progress value to the status bar. The first tick after the
		/// converter reports finished stops the timer that raised it.
		/// </summary>
		void Progress_Tick(object sender, EventArgs e)
        {
            if (converter.isFinished())
            {
                DispatcherTimer timer = (DispatcherTimer)sender;
                timer.Stop();
                return;
            }

            double progress = converter.getProgress();

            txtStatus.Progress = progress;
		}

		/// <summary>
		/// Called after a read and whenever the user picks another destination. For any state other
		/// than ReadError, it drops back to NotReady before re-matching.
		/// </summary>
		internal void destChanged()
		{
            // A new destination needs its own match before Convert is enabled again. A running
            // conversion keeps its match; the new destination is matched when it ends.
            bIsMatched = false;
            if(state == ConvertState.Converting)
            {
                return;
            }
            if(state != ConvertState.ReadError)
            {
                state = ConvertState.NotReady;
            }
			// Must come before the `cd` check below, because `updateButtons` is what reloads `cd`
			// from the destination buttons.
			updateButtons();

			if(cd != null && filename != null)
			{
				SetSpeed(false, "Conversion Speed: Calculating...");
				converter.startMatch(cd.code);
			}
			else
			{
				SetSpeed(false, "Select a conversion type");
			}
		}

        private void Window_Drop(object sender, DragEventArgs e)
        {
            try
            {
                object filearray = e.Data.GetData(DataFormats.FileDrop);
                string[] files = (string[])filearray;
                // Only the first dropped file is opened; `openFile` ignores the drop while a
                // conversion runs.
                string file = files[0];

                openFile(file);
            }
            catch(Exception)
            {
                // It didnt't work... no problem.. just ignore
            }
        }

        private void About_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            My_Controls.AboutBox dlg = new My_Controls.AboutBox();
            dlg.ShowDialog();
        }

        private void Help_Click(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowHelp();
        }

        /// <summary>
        /// Opens the online user guide in a modal window with an embedded browser; failures are
        /// only logged. Also reached from the help icon beside the speed text.
        /// </summary>
        private void ShowHelp()
        {
            try
            {
                My_Controls.HelpWindow helpwindow = new My_Controls.HelpWindow();
                Uri u = new Uri("http://converter.example/smart-converter-user-guide");
                Console.WriteLine("uri = " + u.ToString() + " (" + u.IsFile + ")");
                helpwindow.webBrowser.Navigate(u);
                helpwindow.ShowDialog();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed - " + e.ToString());
            }
        }

        void helpImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ShowHelp();
        }

        void FileExit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing is refused while a conversion runs. Otherwise the updater is shut down before
        /// the window goes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(state == ConvertState.Converting)
            {
                MessageBox.Show("Please stop converting before quitting", "Conversion in Progress", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                e.Cancel = true;
            }
            else
            {
                WinSparkle.win_sparkle_cleanup();
            }
        }
		
        /// <summary>
        /// Fills the extra-info panel. Video details go on the left, and audio goes on the right if
        /// there is video, otherwise on the left. The sample rate is shown in kHz with the
        /// culture's number format; in a culture with two decimal digits, 44100 Hz is shown as
        /// 44.10 kHz. Any converter exception is logged and leaves the labels partly filled.
        /// </summary>
        private void setDetails()
        {
            try
            {
                bool hasvideo = false;

                if (converter.videoStreamCount() > 0)
                {
                    string vidinfo = string.Format("Video Details\n\n{0}\n{1:d} x {2:d} pixels\n{3,2:n} fps",
                                                        SmartConverterCommon.Formatting.formatCodec(converter.videoCodec(0)),
                                                        converter.videoWidth(0),
                                                        converter.videoHeight(0),
                                                        converter.videoFPS(0));

                    extraLeft.Content = vidinfo;
                    hasvideo = true;
                }
                else
                {
                    extraRight.Content = "";
                }

                if (converter.audioStreamCount() > 0)
                {
                    string audinfo = string.Format("Audio Details\n\n{0}\n{1:d} Channels\n{2,1:n} kHz",
                                                        SmartConverterCommon.Formatting.formatCodec(converter.audioCodec(0)),
                                                        converter.audioChannels(0),
                                                        (converter.audioSampleRate(0) / 1000.0));
                    if(hasvideo)
                    {
                        extraRight.Content = audinfo;
                    }
                    else
                    {
                        extraLeft.Content = audinfo;
                    }
                }
                else
                {
                    extraRight.Content = "";
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Cross-fades between the main info panel and the details panel over 300 ms each time the
        /// thumbnail is clicked. Details are rebuilt first, so they always describe the current
        /// file.
        /// </summary>
        internal void ThumbClicked()
		{
            int msec = 300;
            setDetails();
		    
			if(bShowingInfo)
			{
                panelInfo.ApplyAnimationClock(OpacityProperty, new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(msec))).CreateClock());
                panelExtraInfo.ApplyAnimationClock(OpacityProperty, new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(msec))).CreateClock());
			}
			else
			{
                panelInfo.ApplyAnimationClock(OpacityProperty, new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(msec))).CreateClock());
                panelExtraInfo.ApplyAnimationClock(OpacityProperty, new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(msec))).CreateClock());
            }
            // Both panels stay visible; opacity alone decides which one is seen.
            panelInfo.Visibility = System.Windows.Visibility.Visible;
            panelExtraInfo.Visibility = System.Windows.Visibility.Visible;
            bShowingInfo = !bShowingInfo;

            thumbnailBox.ShowingInfo = bShowingInfo;
        }

        /// <summary>
        /// Requests the shared ad manager once the window has loaded.
        /// </summary>
        void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Ads.AdManager mgr = Ads.AdManager.SharedInstance();
        }

        /// <summary>
        /// Opens Explorer with the output folder selected.
        /// </summary>
        void FileReveal_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process myProcess = new Process();

            myProcess.StartInfo.FileName = "explorer.exe";
            myProcess.StartInfo.Arguments = "/select,\"" + getLocation() + "\"";
            myProcess.Start();
        }

        /// <summary>
        /// Hides the ad at the end of a conversion, unless it has been open for less than
        /// `max_interval` seconds. For example, an ad open for 4 s stays and one open for 12 s is
        /// hidden. An open time of 0 or less also hides it.
        /// </summary>
        private void hideAd()
        {
            if(adview.IsVisible)
            {
                double max_interval = 10.0; // seconds, this is the maximum amount of time a user needs to be annoyed by the launch of an ad
                double opentime = adview.openTime();

                Console.WriteLine("Ad Time = {0}", opentime);

                if(opentime > 0.0 && opentime < max_interval)
                {
                    return; // not enough time seems to have elapsed, leave the ad open
                }
                adview.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Counts this conversion in the saved settings and opens the ad view. The `showad` flag
        /// passed to `Setup` decides the content; the view itself is always made visible.
        /// </summary>
        private void showAd()
        {
            int adcount = Properties.Settings.Default.ad_count;
            int adrun = Properties.Settings.Default.run_count;

            Properties.Settings.Default.ad_count = ++adcount;
            Properties.Settings.Default.Save();

            bool showad = true;

            // initially open a few so we can get some feedback
            if (adrun <= 2 || adcount <= 2)
            {
                Console.WriteLine("Should be skipping ads");
                showad = false;
            }

            Dictionary<string, object> adprops = new Dictionary<string, object>();
            adprops["runcount"] = adrun;
            adprops["adcount"] = adcount;
            adprops["dest_code"] = cd.code; ;
            adprops["extension"] = Path.GetExtension(filename);

            string destcode = cd.code;
            if(destcode == null) destcode = "unknown";
            if(Path.GetExtension(filename) == null) filename = "unknown.???";

            adview.Setup(adprops, showad);
            adview.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Opens Explorer with the log file selected.
        /// </summary>
        void FileRevealLog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process myProcess = new Process();

            myProcess.StartInfo.FileName = "explorer.exe";
            myProcess.StartInfo.Arguments = "/select,\"" + logfile + "\"";
            myProcess.Start();
        }

        void updateCheck(object sender, System.Windows.RoutedEventArgs e)
        {
            WinSparkle.win_sparkle_check_update_with_ui();
        }

        /// <summary>
        /// The flag is cleared and saved right after `Upgrade`, so the upgrade runs only once for
        /// each settings store.
        /// </summary>
        private void updateSettings()
        {
            // Upgrade the settings if this is the first time we've been run
            if(Properties.Settings.Default.updateSettings)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.updateSettings = false;
                Properties.Settings.Default.Save();
                Console.WriteLine("Updated settings");
            }
        }
	}
}
