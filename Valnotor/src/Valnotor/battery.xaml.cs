/*
 * Shows a one-day "battery" that drains from the last time a USB hub whose DeviceID ends in a
 * segment starting with "BN" was seen. Check runs at construction and every four seconds. It
 * refreshes that time when the device is present, turns the elapsed time into a fraction, picks
 * one of five images through the bound Src, and raises Tick. The time is stored as hexadecimal
 * Unix seconds, loaded at construction and saved on Dispose.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valnotor
{
	/// <summary>
	/// Battery.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class Battery : UserControl, INotifyPropertyChanged, IDisposable
	{
		private readonly AppData appData = new AppData(@"Valnotor\lastCameraConnect.txt");

		/// <summary>
		///	1일
		/// </summary>
		private const int CAPACITY = 86400;

		public double batteryValue;
		private long lastCameraConnect;
		private DispatcherTimer timer;

		public Battery()
		{
			InitializeComponent();
			this.DataContext = this;
			LoadLastCameraConnect();

			timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
			timer.Tick += (sender, e) => { Check(); };
			timer.Start();

			Check();
		}

		private void LoadLastCameraConnect()
		{
			try
			{
				var text = appData.ReadAllText();
				// Parsed as base 16. Any read or parse failure leaves 0, which puts the battery
				// far below empty.
				lastCameraConnect = Convert.ToInt64(text, 16);
			}
			catch
			{
				lastCameraConnect = 0;
			}
		}

		private void SaveLastCameraConnect()
		{
			try
			{
				appData.WriteAllText(lastCameraConnect.ToString("x"));
			}
			catch
			{
			}
		}

		public void Check()
		{
			var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

			if (IsValnotorCameraConnected())
			{
				lastCameraConnect = now;
			}

			// Remaining fraction falls linearly over CAPACITY seconds, e.g. a connection 21600 s
			// ago gives -21600/86400+1 = 0.75.
			batteryValue = (lastCameraConnect - now) / (double)CAPACITY + 1;

			int index;
			// Bounds are exclusive, so exactly 0.75 falls to index 1 and 0.0 or below gives index
			// 4.
			if(batteryValue > 0.75)
			{
				index = 0;
			}
			else if(batteryValue > 0.5)
			{
				index = 1;
			}
			else if(batteryValue > 0.25)
			{
				index = 2;
			}
			else if(batteryValue > 0.0)
			{
				index = 3;
			}
			else
			{
				index = 4;
			}

			Src = "/resources/battery" + index + ".png";
			// Tick receives true while any charge remains.
			Tick?.Invoke(batteryValue > 0.0);
		}

		private string src;

		public string Src
		{
			get => src;
			set
			{
				if (src != value)
				{
					src = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Src)));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public event Action<bool> Tick;

		#region ToolTip

		protected override void OnToolTipOpening(System.Windows.Controls.ToolTipEventArgs e)
		{
			base.OnToolTipOpening(e);

			if (batteryValue > 0.0)
			{
				// For example, 0.5 gives 43200 s, shown as 12시간 0분.
				int sec = (int)(batteryValue * CAPACITY);

				string expiration = $"{sec / 60 / 60}시간 ";
				expiration += $"{sec / 60 % 60}분";

				ToolTip = $"{batteryValue * 100:f2}%({expiration}) 남았습니다.";
			}
			else
			{
				ToolTip = "카메라를 연결하여 충전할 수 있습니다.";
			}
		}

		#endregion

		public static bool IsValnotorCameraConnected()
		{
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_USBHub");

			foreach (ManagementObject usb in searcher.Get())
			{
				string[] IDs = usb.GetPropertyValue("DeviceID").ToString().Split('\\');

				// Only the last backslash-separated segment of DeviceID is tested.
				if (IDs[IDs.Length - 1].StartsWith("BN"))
				{
					return true;
				}
			}

			return false;
		}

		#region IDisposable

		public void Dispose()
		{
			// Persists the time before the timer stops so the next run resumes the drain.
			SaveLastCameraConnect();
			timer.Stop();

			timer = null;
			src = null;
		}

		#endregion
	}
}
