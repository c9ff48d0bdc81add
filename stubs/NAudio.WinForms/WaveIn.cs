// Replacement of the part of NAudio 2.2.1 that is not served here (NAudio.WinForms): the static
// members of WaveIn that Say's Record tab calls, handed on to NAudio.WinMM's WaveInEvent.
namespace NAudio.Wave
{
	public static class WaveIn
	{
		public static int DeviceCount => WaveInEvent.DeviceCount;

		public static WaveInCapabilities GetCapabilities(int deviceNumber) => WaveInEvent.GetCapabilities(deviceNumber);
	}
}
