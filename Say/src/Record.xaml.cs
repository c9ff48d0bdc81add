/*
 * Drives one recording session for a script typed into the notepad, and paces the reading against
 * a time budget. Text edits update the character and word counts, which with the WPM value give
 * the reading time. The chosen actual reading time and its ratio to that reading time set how much
 * of the text is painted black. During recording, each MaximumCalculated event from the sample
 * aggregator recomputes the time left, repaints the red progress and stops the recorder once the
 * value from Div goes negative. When the recorder stops, the script and WPM are written into the
 * WAV file and RecordStopped hands its path to the host.
 */
using NAudio.Wave;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VoiceRecorder.Audio;

namespace Say {
    /// <summary>
    /// Record.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class Record : UserControl {
        /// <summary>
        /// Created with the control and shared by every session; BeginMonitoring must run before
        /// BeginRecording.
        /// </summary>
        IAudioRecorder recorder = new AudioRecorder();
        string recordPath;
        string lastDeviceName;

        /// <summary>
        /// Filled in the same loop as recordingDevices, so an index into the combo box is also an
        /// index into this array.
        /// </summary>
        WaveInCapabilities[] capabilitiesArray;
        ObservableCollection<string> recordingDevices;

        TimeSpan timeLeft;
        private double timeLeftRate;

        //글자 수, 단어 수
        int @char, word;
        /// <summary>
        /// Starts at 1, not 0, so updateReadingTime never divides by zero before the WPM box is
        /// parsed; wpmTextBox_TextChanged only accepts values above zero.
        /// </summary>
        int wpm = 1;

        TimeSpan readingTime;
        TimeSpan actualReadingTime;
        /// <summary>
        /// True only while the first combo box entry (automatic) is selected; it makes each new
        /// reading time also become the actual reading time.
        /// </summary>
        bool actualReadingTimeFollowsReadingTime = false;
        double actualReadingRate;

        /// <summary>
        /// RecordStopped carries the path of the WAV file just written.
        /// </summary>
        public event Action RecordStarted;
        public event Action<string> RecordStopped;

        public Record() {
            InitializeComponent();

            recordingDevices = new ObservableCollection<string>();
            deviceComboBox.ItemsSource = recordingDevices;
            InitDevicesComboBox();
            recorder.SampleAggregator.MaximumCalculated += SampleAggregator_MaximumCalculated;
            recorder.Stopped += Recorder_Stopped;
            polygonWaveFormControl.SampleAggregator = recorder.SampleAggregator;
            notepad.richTextBox.TextChanged += richTextBox_TextChanged;

            // Setting the text raises wpmTextBox_TextChanged, which sets Wpm to 100 and computes
            // the first reading time.
            wpmTextBox.Text = 100.ToString();
        }

        void InitDevicesComboBox() {
            // Capabilities are stored per device index so that recordButton_Click can pass them
            // with the selected index.
            int n = WaveIn.DeviceCount;
            capabilitiesArray = new WaveInCapabilities[n];
            recordingDevices.Clear();
            for (int i = 0; i < n; ++i) {
                WaveInCapabilities capabilities = WaveIn.GetCapabilities(i);
                capabilitiesArray[i] = capabilities;
                recordingDevices.Add(capabilities.ProductName);
            }

            //입력 장치 선택
            int index = recordingDevices.IndexOf(lastDeviceName);
            //마지막으로 쓴 장치가 없으면
            if (index == -1) {
                index = 0;
            }

            deviceComboBox.SelectedIndex = index;
        }

        private void recordButton_Click(object sender, RoutedEventArgs e) {
            try {
                int index = deviceComboBox.SelectedIndex;
                // An out-of-range index, such as -1 when nothing is selected, passes default
                // capabilities instead of throwing.
                recorder.BeginMonitoring(index, 0 <= index && index < capabilitiesArray.Length ? capabilitiesArray[index] : default);
            }
            catch (Exception ex) {
                MessageBox.Show("099:녹화 시작 중 오류가 발생했습니다. 자세한 내용은 다음과 같습니다.\n\n" + ex.ToString() + "\n\n창을 닫고 다시 시도해보십시오.");
                // On failure, the device list is rebuilt in case devices were added or removed,
                // and the UI stays unlocked.
                InitDevicesComboBox();
                return;
            }

            recordButton.IsEnabled = false;

            notepad.IsReadOnly = true;
            wpmTextBox.IsReadOnly = true;
            recordSettingExpander.IsEnabled = false;

            // A new GUID name under App.TMP gives each take its own file, so an earlier take is
            // never overwritten.
            recordPath = System.IO.Path.Combine(App.TMP, Guid.NewGuid().ToString() + ".wav");
            recorder.BeginRecording(recordPath);

            polygonWaveFormControl.IsEnabled = true;

            recordStopButton.IsEnabled = true;

            RecordStarted?.Invoke();
        }

        private void recordStopButton_Click(object sender, RoutedEventArgs e) {
            Stop();
        }

        private void Recorder_Stopped(object sender, EventArgs e) {
            // The tags are written before RecordStopped is raised, so the receiver gets a file
            // that already holds the script and WPM.
            TagLibHelper.WriteText(recordPath, notepad.Text);
            TagLibHelper.WriteWpm(recordPath, wpm);

            // The stop event may arrive off the UI thread, so all control updates are marshalled
            // through the dispatcher.
            this.Dispatcher.Invoke(() => {
                recordStopButton.IsEnabled = false;
                notepad.IsReadOnly = false;

                // Removes the red progress left by TimeLeftRate and leaves only the gray and black
                // layers.
                PaintByActualReadingRate();

                wpmTextBox.IsReadOnly = false;

                recordSettingExpander.IsEnabled = true;

                polygonWaveFormControl.Reset();
                recordButton.IsEnabled = true;

                RecordStopped?.Invoke(recordPath);
            });
        }

        TimeSpan TimeLeft {
            set {
                // Each setter here returns early on an unchanged value, so the chain of labels,
                // rates and repaints runs only on a real change.
                if (timeLeft == value) return;
                timeLeft = value;
                timeLeftLabel.Content = "남은 시간: " + value.Format();

                TimeLeftRate = timeLeft.Div(actualReadingTime);
            }
        }

        double TimeLeftRate {
            set {
                if (timeLeftRate == value) return;
                timeLeftRate = value;

                // A negative value means the recorded time has passed the actual reading time, so
                // recording is stopped automatically.
                if (timeLeftRate < 0) {
                    recordStopButton_Click(this, new RoutedEventArgs());
                    return;
                }

                // Paints gray over the whole text, then black up to actualReadingRate, then red
                // over the part already read: (1 - timeLeftRate) of the black span.
                notepad.richTextBox.Paint(Brushes.Gray, 1);
                notepad.richTextBox.Paint(Brushes.Black, actualReadingRate);
                notepad.richTextBox.Paint(Brushes.Red, (1 - timeLeftRate) * actualReadingRate);
            }
        }

        private void SampleAggregator_MaximumCalculated(object sender, MaxSampleEventArgs e) {
            this.Dispatcher.Invoke(() => {
                // Uses the aggregator's sample events as a clock, so the time left is refreshed as
                // often as audio data arrives.
                TimeLeft = actualReadingTime - recorder.RecordedTime;
            });
        }

        int Char {
            set {
                if (@char == value) return;
                @char = value;
                charLabel.Content = "글자수: " + value;
            }
        }

        int Word {
            set {
                if (word == value) return;
                word = value;
                wordLabel.Content = "단어수: " + value;
                updateReadingTime();
            }
        }

        private void richTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            // Skips text changes caused only by a font change, because the counts stay the same.
            if (notepad.FontChanging) return;

            string text = notepad.Text;
            // Line breaks are not counted as characters.
            Char = text.Count(x => x != '\n' && x != '\r');
            Word = text.GetWordCount();
        }

        int Wpm {
            set {
                if (wpm == value) return;
                wpm = value;
                updateReadingTime();
            }
        }

        private void wpmTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            if (int.TryParse(wpmTextBox.Text, out var val) && val > 0) {
                Wpm = val;
            }
        }

        void updateReadingTime() {
            // For example, 250 words at 100 WPM gives 2.5 minutes; the double cast keeps the
            // fraction that integer division would drop.
            ReadingTime = TimeSpan.FromMinutes((double)word / wpm);
        }

        TimeSpan ReadingTime {
            set {
                if (readingTime == value) return;
                readingTime = value;
                readingTimeLabel.Content = "전체 읽는 시간: " + value.Format();

                // In automatic mode the actual time tracks the computed time; in manual mode the
                // user's fixed time is kept.
                if (actualReadingTimeFollowsReadingTime) {
                    ActualReadingTime = readingTime;
                }
                updateActualReadingRate();
            }
        }

        TimeSpan ActualReadingTime {
            set {
                if (actualReadingTime == value) return;
                actualReadingTime = value;

                //length가 0이면 만들어봤자 소용없음
                recordButton.IsEnabled = actualReadingTime > TimeSpan.Zero;

                updateActualReadingRate();
            }
        }

        private void actualReadingTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            //자동 설정 : 글을 쓸 때마다 새로 설정됨
            if (actualReadingTimeComboBox.SelectedIndex == 0) {
                // Entry 0 means automatic; the actual time is set before the flag so that later
                // ReadingTime changes keep it in sync.
                ActualReadingTime = readingTime;
                actualReadingTimeFollowsReadingTime = true;
            }
            //사용자 설정 : 30초 단위
            else {
                // Entry n means n × 30 seconds; for example, entry 3 gives 90 seconds.
                ActualReadingTime = TimeSpan.FromSeconds(30 * actualReadingTimeComboBox.SelectedIndex);

                actualReadingTimeFollowsReadingTime = false;
            }
        }

        void updateActualReadingRate() {
            // Called from both the ReadingTime and ActualReadingTime setters, so a change to
            // either side repaints the black span.
            ActualReadingRate = actualReadingTime.Div(readingTime);
        }

        /// <summary>
        /// 실제 읽는 시간 / 전체 읽는 시간
        /// </summary>
        double ActualReadingRate {
            set {
                if (actualReadingRate == value) return;
                actualReadingRate = value;
                PaintByActualReadingRate();
            }
        }

        void PaintByActualReadingRate() {
            notepad.richTextBox.Paint(Brushes.Gray, 1);
            notepad.richTextBox.Paint(Brushes.Black, actualReadingRate);
        }

        private void devicesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            int index = ((ComboBox)sender).SelectedIndex;
            try {
                // -1 means nothing is selected; the volume control is released and the slider is
                // disabled.
                if (index == -1) {
                    recorder.TryGetVolumeControl(-1);
                    deviceVolumeSlider.IsEnabled = false;
                }
                else {
                    if (recorder.TryGetVolumeControl(deviceComboBox.SelectedIndex)) {
                        deviceVolumeSlider.IsEnabled = true;
                        deviceVolumeSlider.Value = recorder.MicrophoneLevel;
                    }
                    else {
                        deviceVolumeSlider.IsEnabled = false;
                    }
                    // Remembered so that InitDevicesComboBox can reselect this device after a
                    // refresh; errors from the device query are swallowed.
                    lastDeviceName = deviceComboBox.SelectedItem.ToString();
                }
            }
            catch { }

        }

        public void Stop() {
            // The UI is restored later in Recorder_Stopped, when the recorder raises Stopped.
            recorder.Stop();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e) {
            InitDevicesComboBox();
        }

        private void deviceVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            Slider slider = (Slider)sender;
            try {
                recorder.MicrophoneLevel = e.NewValue;
            }
            catch {
                // If the device rejects the level, the slider is disabled rather than left showing
                // a value that was not applied.
                slider.IsEnabled = false;
            }
        }
    }
}
