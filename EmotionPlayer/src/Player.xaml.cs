/*
 * Wraps an IPlayer audio backend in a WPF control with a play/pause button, a seek slider, a
 * volume slider and a mute button, and handles mouse and keyboard input on them. The seek slider
 * counts tenths of a second. A background thread wakes once a second and, on the UI thread, moves
 * the slider to the playback position and keeps playback inside the StartPos–EndPos window while
 * IsRepeating is set. The volume is read from a per-user file when the control is built and
 * written back in Dispose. Call Dispose to end the background loop.
 */
using EmotionPlayer.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Threading;

namespace EmotionPlayer
{
    public partial class Player : UserControl, IDisposable
    {
        /// <summary>
        /// Read by the background loop on each pass; set in Dispose to end the loop.
        /// </summary>
        private bool isDisposed = false;
        /// <summary>
        /// Text file under the roaming application-data folder that keeps the volume between runs.
        /// </summary>
        private string volpath;
        private bool isPlay;
        private Thread scrollUpdater;
        private bool isMuted;
        /// <summary>
        /// Every playback call and the three public media events go to this backend.
        /// </summary>
        readonly IPlayer mediaPlayer = new AudioPlayer();
        public event EventHandler MediaEnded
        {
            add { mediaPlayer.MediaEnded += value; }
            remove { mediaPlayer.MediaEnded -= value; }
        }
        public event EventHandler MediaOpened
        {
            add { mediaPlayer.MediaOpened += value; }
            remove { mediaPlayer.MediaOpened -= value; }
        }
        public event EventHandler<Exception> MediaFailed
        {
            add { mediaPlayer.MediaFailed += value; }
            remove { mediaPlayer.MediaFailed -= value; }
        }

        /// <summary>
        /// Last volume set through SetVolume, already clamped to 0..volSlider.Maximum; Dispose
        /// saves it.
        /// </summary>
        private double volume;
        public Player()
        {
            InitializeComponent();

            mediaPlayer.MediaEnded += MediaElement_MediaEnded;
            mediaPlayer.MediaOpened += mediaElement_MediaOpened;

            // Started at construction and runs until Dispose, so a Player that is never disposed
            // keeps this loop alive.
            scrollUpdater = new Thread(() => UpdateScrollLoop());
            scrollUpdater.Start();

            // Passing true for handledEventsToo sets the flag even when the slider itself has
            // already handled the mouse-down, so UpdateTimeLine stops moving the slider while the
            // user drags it.
            slider.AddHandler(PreviewMouseLeftButtonDownEvent, new RoutedEventHandler((sender, args) => { isSliderCatched = true; }), true);
            volSlider.AddHandler(PreviewMouseLeftButtonDownEvent, new RoutedEventHandler((sender, args) => { isVolSliderCatched = true; }), true);

            volpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Valnotor", "volume");

            try
            {
                // A missing file or text that is not a number throws, and the catch falls back to
                // a volume of 1.
                double vol = double.Parse(File.ReadAllText(volpath));

                if (vol < 0)
                {
                    vol = 0;
                }
                else if (vol > volSlider.Maximum)
                {
                    vol = volSlider.Maximum;
                }

                SetVolume(vol);
            }
            catch { SetVolume(1); }
        }

        /// <summary>
        /// Clamps the value and stores it in three places, the field, the backend and the slider,
        /// so they agree. Setting volSlider.Value raises volSlider_ValueChanged, which unmutes.
        /// </summary>
        private void SetVolume(double value)
        {
            if (value < 0)
            {
                value = 0;
            }
            else if (value > volSlider.Maximum)
            {
                value = volSlider.Maximum;
            }

            volume = value;
            mediaPlayer.Volume = value;
            volSlider.Value = volume;
        }

        public TimeSpan Length
        {
            get
            {
                try
                {
                    // NaturalDuration throws InvalidOperationException when no length is known
                    // yet. Length then reports TimeSpan.MaxValue.
                    return mediaPlayer.NaturalDuration.TimeSpan;
                }
                catch (InvalidOperationException) { return TimeSpan.MaxValue; }
            }
        }

        public TimeSpan Position
        {
            set => mediaPlayer.Position = value;
            get => mediaPlayer.Position;
        }
        public void Close() => mediaPlayer.Close();

        public void Open(string path) => mediaPlayer.Open(new Uri(path));

        public void Pause()
        {
            mediaPlayer.Pause();

            playButton.Data = playButton.Resources["playPath"] as Geometry;
            isPlay = false;
        }

        public void Play()
        {
            // With no source loaded, Play does nothing and the button keeps its play icon.
            if (mediaPlayer.Source == null) return;

            try
            {
                // If the last run stopped at the end, rewind to zero first. If the duration cannot
                // be read, return without playing or changing the icon.
                if (mediaPlayer.Position == mediaPlayer.NaturalDuration.TimeSpan)
                {
                    mediaPlayer.Position = TimeSpan.Zero;
                }
            }
            catch (InvalidOperationException) { return; }

            playButton.Data = playButton.Resources["pausePath"] as Geometry;
            isPlay = true;


            mediaPlayer.Play();
        }

        public void Stop()
        {
            mediaPlayer.Stop();

            playButton.Data = playButton.Resources["playPath"] as Geometry;
            timeBlock.Text = "00:00";
            isPlay = false;
        }

        public void SwitchPlay()
        {
            if (isPlay)
            {
                Pause();
                return;
            }

            Play();
        }
        public void IncVolume(double a) => SetVolume(volume + a);

        private bool isSliderCatched = false;
        private bool isVolSliderCatched = false;
        private bool isSliderKeyCatch = false;
        public bool IsRepeating;
        public TimeSpan StartPos;
        public TimeSpan EndPos;
        /// <summary>
        /// In repeat mode, jump back to StartPos and play again. Otherwise Pause only resets the
        /// button icon and the isPlay flag.
        /// </summary>
        private void MediaElement_MediaEnded(object sender, object e)
        {
            if (IsRepeating)
            {
                Position = StartPos;
                Play();
            }
            else
            {
                Pause();
            }
        }
        private void mediaElement_MediaOpened(object sender, EventArgs e)
        {
            // Every newly opened file starts paused.
            Pause();

            try
            {
                // Tenths of a second, e.g. 125,400 ms gives Maximum 1254. That rounds to 125 s,
                // shown as "02:05".
                slider.Maximum = mediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds / 100;

                long sec = (long)Math.Round(slider.Maximum / 10d);
                long min = sec / 60;
                sec %= 60;

                timeBlock2.Text = $"{min:d2}:{sec:d2}";

                // Reapplies the stored volume and mute state to the backend for the new media.
                SetVolume(volume);
                SetIsMuted(isMuted);
            }
            catch (InvalidOperationException) { }
            // Runs outside the try, so the slider returns to zero even when the duration is
            // unknown.
            slider.Value = 0;
        }
        private void Player_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                    SwitchPlay();
                    break;

                case Key.Left:
                    // Ctrl+arrow is left unhandled so the key event keeps routing to other
                    // handlers.
                    if((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;
                    // A delta of 50 slider units is 5 seconds.
                    Skip(-50);
                    e.Handled = true;
                    break;

                case Key.Right:
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;
                    Skip(50);
                    e.Handled = true;
                    break;

                case Key.Up:
                case Key.OemPlus:
                case Key.VolumeUp:
                    IncVolume(0.1);
                    e.Handled = true;
                    break;

                case Key.Down:
                case Key.OemMinus:
                case Key.VolumeDown:
                    IncVolume(-0.1);
                    e.Handled = true;
                    break;

                case Key.VolumeMute:
                    SwitchMute();
                    e.Handled = true;
                    break;

                case Key.MediaPlayPause:
                case Key.P:
                    SwitchPlay();
                    break;
                    
                case Key.MediaStop:
                case Key.S:
                case Key.W:
                    Stop();
                    break;
                // These keys are matched but do nothing here, and the event is not marked handled.
                case Key.MediaNextTrack:
                case Key.MediaPreviousTrack:
                    break;
            }
        }

        private void playButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SwitchPlay(); }

        private void Player_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                    // Moves focus to EmptyEl in the preview phase, before KeyDown runs for Space.
                    EmptyEl.Focus();
                    break;
            }
        }

        private void fullBar_MouseEnter(object sender, MouseEventArgs e) { UpdateTimeLine(); }

        private void PlayButton_MouseRightButtonDown(object sender, MouseButtonEventArgs e) { Stop(); }

        /// <summary>
        /// The first press syncs the slider to the current position, then each key repeat only
        /// moves the slider. For example, holding Right for three repeats adds 150 units (15 s).
        /// Player_KeyUp then seeks once.
        /// </summary>
        public void Skip(int delta)
        {
            // While an arrow key is held, the timeline stops following playback; Player_KeyUp
            // applies the new position and clears the flag.
            if (!isSliderKeyCatch)
            {
                UpdateTimeLine();
                isSliderKeyCatch = true;
            }

            slider.Value += delta;
        }

        public void UpdateTimeLine()
        {
            // Skipped while a mouse drag or an arrow-key hold owns the slider, so the user's
            // pending position is not overwritten.
            if (!isSliderCatched && !isSliderKeyCatch) slider.Value = mediaPlayer.Position.TotalMilliseconds / 100d;
        }

        public void SwitchMute()
        {
            if (isMuted) SetIsMuted(false);
            else SetIsMuted(true);
        }

        private void UpdateScrollLoop()
        {
            while (!isDisposed)
            {
                Thread.Sleep(1000);
                try
                {     
                    // The backend and the controls are touched only through the dispatcher, not on
                    // this thread. If Application.Current is null, the NullReferenceException ends
                    // the loop.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                        new Action(() =>
                        {
                            if (IsRepeating)
                            {
                                // Checked at most once a second, so playback can run up to about a
                                // second past EndPos before it is moved back.
                                if (Position < StartPos || Position > EndPos)
                                {
                                    Position = StartPos;
                                }
                            }

                            UpdateTimeLine();
                        }
                    ));
                }
                catch (NullReferenceException) { break; }
            }
        }

        private void UpdateTimeBlock()
        {
            // Same conversion as in mediaElement_MediaOpened: slider value 754 rounds to 75 s and
            // reads "01:15".
            long sec = (long)Math.Round(slider.Value / 10d);
            long min = sec / 60;
            sec %= 60;

            timeBlock.Text = $"{min:d2}:{sec:d2}";
        }

        private void SetIsMuted(bool value)
        {
            isMuted = value;
            mediaPlayer.IsMuted = value;

            if (value)
            {
                volButt.Data = volButt.Resources["n-0"] as Geometry;
                return;
            }

            // Unmuting reapplies the slider's volume to the backend, then picks one of four icons
            // from that level.
            SetVolume(volSlider.Value);

            if (volSlider.Value > 2.1)
            {
                volButt.Data = volButt.Resources["n-3"] as Geometry;
            }
            else if (volSlider.Value > 1)
            {
                volButt.Data = volButt.Resources["n-2"] as Geometry;
            }
            else if (volSlider.Value > 0.01)
            {
                volButt.Data = volButt.Resources["n-1"] as Geometry;
            }
            else
            {
                volButt.Data = volButt.Resources["n-0"] as Geometry;
            }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { UpdateTimeBlock(); }

        private void slider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Seeks only to whole seconds. A slider value of 1257 becomes 126 s, while the
            // arrow-key path keeps tenths.
            mediaPlayer.Position = new TimeSpan(0, 0, (int)Math.Round(slider.Value / 10d));

            isSliderCatched = false;
        }

        private void volSlider_MouseUp(object sender, MouseButtonEventArgs e) { isVolSliderCatched = false; }

        private void slider_MouseMove(object sender, MouseEventArgs args)
        {
            // Shared by both sliders, so either capture flag allows the forwarding below.
            bool catched = isSliderCatched | isVolSliderCatched;

            if (args.LeftButton == MouseButtonState.Pressed & catched)
            {
                ((sender as Slider).Template.FindName("PART_Track",
                    sender as Slider) as System.Windows.Controls.Primitives.Track).Thumb.RaiseEvent(new MouseButtonEventArgs(args.MouseDevice, args.Timestamp, MouseButton.Left)
                    { RoutedEvent = MouseLeftButtonDownEvent, Source = args.Source });
            }
        }

        /// <summary>
        /// Any change to the volume slider, including one made by SetVolume, unmutes. The call back
        /// into SetVolume with the same value does not change the slider again, so the two handlers
        /// stop after one round.
        /// </summary>
        private void volSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { SetIsMuted(false); }

        private void Player_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left:
                case Key.Right:
                    // Converts tenths back to milliseconds, e.g. 1257 gives 125,700 ms.
                    mediaPlayer.Position = new TimeSpan(0, 0, 0, 0, (int)Math.Floor(slider.Value * 100));
                    isSliderKeyCatch = false;
                    break;
            }
        }

        private void volButt_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SwitchMute(); }

        public void Dispose()
        {
            Close();
            isDisposed = true;
            // The loop also checks isDisposed after each sleep. Abort ends it without waiting out
            // the rest of the second.
            scrollUpdater?.Abort();
            try
            {
                // Creates the folder first so the write works on the first run. Any failure to
                // save is ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(volpath));
                File.WriteAllText(volpath, volume.ToString());
            }
            catch
            { }
        }

        private void MakeEndless(object sender, RoutedEventArgs e)
        {
            endlessButton.Visibility = System.Windows.Visibility.Visible;
            endmoreButton.Visibility = System.Windows.Visibility.Hidden;
            EndlessChanging?.Invoke(true);

            IsRepeating = true;
            StartPos = TimeSpan.Zero;
            // If the duration is not known yet, Length returns TimeSpan.MaxValue, so the loop
            // never treats the position as past the end.
            EndPos = Length;
        }

        /// <summary>
        /// Raised with true when repeat turns on and with false when it turns off, before
        /// IsRepeating changes.
        /// </summary>
        public event Action<bool> EndlessChanging;

        public void MakeEndmore()
        {
            endlessButton.Visibility = System.Windows.Visibility.Hidden;
            endmoreButton.Visibility = System.Windows.Visibility.Visible;
            EndlessChanging?.Invoke(false);
            IsRepeating = false;
        }

        private void MakeEndmore(object sender, RoutedEventArgs e)
        {
            MakeEndmore();
        }
    }
}
