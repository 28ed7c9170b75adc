using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace SyviRen.Usb.Example
{
	/// <summary>
	/// Opens a board, flashes a configuration from an Intel HEX file, reads it back and prints
	/// the inputs. Usage: Example.exe devicePath config.hex
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				Console.Error.WriteLine("usage: Example.exe devicePath config.hex");
				return 2;
			}

			UsbHid usbHid = new UsbHid(null);
			if(!usbHid.Open(args[0]))
			{
				Console.Error.WriteLine("cannot open " + args[0]);
				return 1;
			}
			ArcazeCommand board = new ArcazeCommand(usbHid);
			Console.WriteLine("Boot serial number: " + board.CmdReadBootSerialNumber());
			Console.WriteLine("Configuration state: " + board.CmdReadStatus());

			Buffer file = new Buffer(ArcazeCommand.FlashRamSize * 8);
			int fileSize = file.LoadHexFile(args[1]);
			List<byte> image = file.ReadList(0, fileSize);
			board.FlashConfig(image);
			board.CmdValidateConfig(MD5.Create().ComputeHash(image.ToArray()));

			List<byte> config = new List<byte>();
			ArcazeCommand.ConfigState state = board.ReadConfig(ref config);
			bool equal = config.SequenceEqual(image.Skip(ArcazeCommand.ConfigOffset));
			Console.WriteLine("Configuration read back: " + state + ", " + config.Count + " bytes, "
				+ (equal ? "equal to" : "different from") + " the file's");

			int[] inputs = new int[ArcazeCommand.NumDigitalInputs];
			board.CmdReadPort(ref inputs, ArcazeCommand.Logic.Inverted);
			Console.WriteLine("Inputs: " + string.Join("", inputs));
			Console.WriteLine("ADC: " + string.Join(" ", board.CmdReadADC()));

			usbHid.Close();
			return equal ? 0 : 1;
		}
	}
}
