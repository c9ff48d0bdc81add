/*
 * Registers a window through user32 for device-change messages about USB device interfaces, and
 * unregisters it again. Only the handle from the latest registration is kept, in a static field,
 * so a second RegisterUsbDeviceNotification call overwrites the first handle and only the latest
 * registration can be unregistered.
 */
using System;
using System.Runtime.InteropServices;

namespace Valnotor
{
	/// <summary>
	/// Registers a window for USB device arrival and removal messages (WM_DEVICECHANGE).
	/// </summary>
	static class UsbNotification
	{
		private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
		private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
		private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

		private static IntPtr notificationHandle;

		[StructLayout(LayoutKind.Sequential)]
		private struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public int Size;
			public int DeviceType;
			public int Reserved;
			public Guid ClassGuid;
			public short Name;
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

		[DllImport("user32.dll")]
		private static extern bool UnregisterDeviceNotification(IntPtr handle);

		public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
		{
			var filter = new DEV_BROADCAST_DEVICEINTERFACE
			{
				DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
				ClassGuid = GUID_DEVINTERFACE_USB_DEVICE,
			};
			// Size must hold the marshalled size before the struct is copied out.
			filter.Size = Marshal.SizeOf(filter);
			IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
			try
			{
				Marshal.StructureToPtr(filter, buffer, true);
				// The flag says the recipient is a window handle; a failed registration returns
				// IntPtr.Zero, and a later unregister call then does nothing.
				notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		public static void UnregisterUsbDeviceNotification()
		{
			if (notificationHandle != IntPtr.Zero)
			{
				UnregisterDeviceNotification(notificationHandle);
				// Reset, so a second call does nothing.
				notificationHandle = IntPtr.Zero;
			}
		}
	}
}
