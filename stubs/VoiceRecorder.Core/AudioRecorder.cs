// Replacement of the VoiceRecorder library (not served here), on NAudio: the recorder and the
// peak sampler that Say's Record tab calls, written from its callers.
using System;
using System.Linq;
using NAudio.Mixer;
using NAudio.Wave;

namespace VoiceRecorder.Audio
{
	public interface IAudioRecorder
	{
		void BeginMonitoring(int recordingDevice, WaveInCapabilities capabilities);
		void BeginRecording(string path);
		void Stop();
		bool TryGetVolumeControl(int recordingDevice);
		double MicrophoneLevel { get; set; }
		TimeSpan RecordedTime { get; }
		SampleAggregator SampleAggregator { get; }
		event EventHandler Stopped;
	}

	public class MaxSampleEventArgs : EventArgs
	{
		public MaxSampleEventArgs(float maxValue, float minValue)
		{
			MaxSample = maxValue;
			MinSample = minValue;
		}

		public float MaxSample { get; }
		public float MinSample { get; }
	}

	/// <summary>
	/// Collects samples and reports the highest and lowest of each block of NotificationCount.
	/// </summary>
	public class SampleAggregator
	{
		private float maxValue;
		private float minValue;
		private int count;

		public int NotificationCount { get; set; } = 4410;

		public event EventHandler<MaxSampleEventArgs> MaximumCalculated;

		public void Add(float value)
		{
			maxValue = Math.Max(maxValue, value);
			minValue = Math.Min(minValue, value);
			if (++count >= NotificationCount)
			{
				MaximumCalculated?.Invoke(this, new MaxSampleEventArgs(maxValue, minValue));
				count = 0;
				maxValue = minValue = 0;
			}
		}
	}

	/// <summary>
	/// Monitors one input device and, once recording begins, writes what it hears to a WAV file.
	/// </summary>
	public class AudioRecorder : IAudioRecorder
	{
		private enum State { Stopped, Monitoring, Recording, Stopping }

		private WaveInEvent waveIn;
		private WaveFileWriter writer;
		private UnsignedMixerControl volumeControl;
		private State state = State.Stopped;

		public SampleAggregator SampleAggregator { get; } = new SampleAggregator();

		public event EventHandler Stopped;

		public TimeSpan RecordedTime => writer == null ? TimeSpan.Zero
			: TimeSpan.FromSeconds((double)writer.Length / writer.WaveFormat.AverageBytesPerSecond);

		public void BeginMonitoring(int recordingDevice, WaveInCapabilities capabilities)
		{
			if (state != State.Stopped)
			{
				throw new InvalidOperationException("Can't begin monitoring while " + state);
			}
			int channels = Math.Max(1, Math.Min(2, capabilities.Channels));
			waveIn = new WaveInEvent { DeviceNumber = recordingDevice, WaveFormat = new WaveFormat(44100, 16, channels) };
			SampleAggregator.NotificationCount = waveIn.WaveFormat.SampleRate * channels / 10;
			waveIn.DataAvailable += OnDataAvailable;
			waveIn.RecordingStopped += OnRecordingStopped;
			waveIn.StartRecording();
			state = State.Monitoring;
		}

		public void BeginRecording(string path)
		{
			if (state != State.Monitoring)
			{
				throw new InvalidOperationException("Can't begin recording while " + state);
			}
			writer = new WaveFileWriter(path, waveIn.WaveFormat);
			state = State.Recording;
		}

		public void Stop()
		{
			if (state == State.Recording || state == State.Monitoring)
			{
				state = State.Stopping;
				waveIn.StopRecording();
			}
		}

		private void OnDataAvailable(object sender, WaveInEventArgs e)
		{
			if (state == State.Recording)
			{
				writer.Write(e.Buffer, 0, e.BytesRecorded);
			}
			for (int index = 0; index + 1 < e.BytesRecorded; index += 2)
			{
				SampleAggregator.Add(BitConverter.ToInt16(e.Buffer, index) / 32768f);
			}
		}

		private void OnRecordingStopped(object sender, StoppedEventArgs e)
		{
			bool recorded = writer != null;
			writer?.Dispose();
			writer = null;
			waveIn.Dispose();
			waveIn = null;
			state = State.Stopped;
			if (recorded)
			{
				Stopped?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Looks up the volume control of the device's mixer line; -1 clears it.
		/// </summary>
		public bool TryGetVolumeControl(int recordingDevice)
		{
			volumeControl = null;
			if (recordingDevice < 0)
			{
				return false;
			}
			try
			{
				var line = new MixerLine((IntPtr)recordingDevice, 0, MixerFlags.WaveIn);
				volumeControl = line.Controls.FirstOrDefault(c => c.ControlType == MixerControlType.Volume) as UnsignedMixerControl;
			}
			catch (NAudio.MmException)
			{
			}
			return volumeControl != null;
		}

		/// <summary>
		/// The device's input level, 0 to 100.
		/// </summary>
		public double MicrophoneLevel
		{
			get => volumeControl?.Percent ?? 0;
			set
			{
				if (volumeControl == null)
				{
					throw new InvalidOperationException("No volume control");
				}
				volumeControl.Percent = value;
			}
		}
	}
}
