using System;

namespace SyviRen.Usb
{
	/// <summary>
	/// Base of the command sets: holds the connection the commands are sent through.
	/// </summary>
	public class StdCommand
	{
		protected UsbHid usbHid;

		public StdCommand(UsbHid usbHid)
		{
			this.usbHid = usbHid;
		}
	}
}
