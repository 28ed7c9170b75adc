using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SyviRen.Usb
{
	/// <summary>
	/// Feature report in which byte 1 carries the command and byte 2 the reply status.
	/// </summary>
	public class FeatureReport : Buffer
	{
		private int hidHandle;
		private Dictionary <int, string> errMessages;

		private int command;

		// Milliseconds that Get waits for the reply that echoes the command.
		private const int ReplyTimeout = 5000;

		// reference to usbHid instance to access Info 
		private UsbHid usbHid;

		public FeatureReport(int hidHandle, int size, Dictionary <int, string> errMessages, UsbHid usbHid) : base(size)
		{
			this.hidHandle = hidHandle;
			this.errMessages = errMessages;
			this.usbHid = usbHid;
		}

		public bool Set()
		{
			if(!usbHid.Info.Connected)
				return false;

			if(Size>0)
			{
				// The command is remembered so that Get can wait for a reply that echoes it.
				command = data[1];
				return HidApi.HidD_SetFeature(hidHandle, ref data[0], Size);
			}

			return false;
		}

		public int Get()
		{
			int replyStatus=0;

			if(Size>0)
			{
				// After Set, data[1] still holds the command. Zeroing it keeps an unfilled read
				// from matching at once.
				data[1] = 0;
				data[2] = 0;

				// Polls until the command is echoed. Returns 0 if the device disconnects first, and
				// -1 if a read fails or no echo comes within ReplyTimeout.
				int start = Environment.TickCount;
				do {
					if(!usbHid.Info.Connected)
						return replyStatus;

                    if(!HidApi.HidD_GetFeature(hidHandle, ref data[0], Size) || Environment.TickCount - start > ReplyTimeout)
						return -1;
                } while( data[1] != command );

				replyStatus = data[2];

                // Only a nonzero status that is a key in errMessages is shown.
                if(errMessages != null && replyStatus != 0 && errMessages.ContainsKey(replyStatus))
				{
					MessageBox.Show("Command: " + data[1].ToString() + "\nError: "  + errMessages[replyStatus],"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			return replyStatus;
		}

		public bool Exchange()
		{
			return Set() && Get() == 0;
		}
	}
}
