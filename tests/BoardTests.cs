using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using static SyviRen.Usb.ArcazeCommand;

namespace SyviRen.Usb.Tests
{
	/// <summary>
	/// Each test opens the stand-in board (stubs/hidboard.c) at power-on state, as a program would.
	/// </summary>
	public class BoardTests : IDisposable
	{
		private const string StubLibrary = "libhidboard.so";
		[DllImport(StubLibrary)] private static extern void stub_reset();
		[DllImport(StubLibrary)] private static extern void stub_set_input(int pin, int high);
		[DllImport(StubLibrary)] private static extern void stub_set_silent(int mode);
		[DllImport(StubLibrary)] private static extern void stub_set_adc(int channel, int value);
		[DllImport(StubLibrary)] private static extern void stub_set_encoder(int index, int count);
		[DllImport(StubLibrary)] private static extern int stub_port_output(int port);
		[DllImport(StubLibrary)] private static extern void stub_settings(out int macros, out int timer, out int config);
		[DllImport(StubLibrary)] private static extern int stub_max7219_reg(int display, int reg);
		[DllImport(StubLibrary)] private static extern int stub_tlc5926_led_byte(int index);
		[DllImport(StubLibrary)] private static extern int stub_tlc5946_led_byte(int index);

		private readonly UsbHid usbHid = new UsbHid(null);
		private readonly ArcazeCommand board;

		public BoardTests()
		{
			stub_reset();
			Assert.True(usbHid.Open("stub-board"));
			board = new ArcazeCommand(usbHid);
		}

		public void Dispose()
		{
			usbHid.Close();
		}

		private static List<byte> Pattern(int count)
		{
			return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + 1)).ToList();
		}

		// A call that would wait for ever fails the test instead.
		private static T Within<T>(Func<T> call)
		{
			Task<T> task = Task.Run(call);
			Assert.True(task.Wait(10000), "no return within 10 s");
			return task.Result;
		}

		[Fact]
		public void OpensBoardAndSendsNothingAfterClose()
		{
			Assert.True(usbHid.Info.Connected);
			Assert.Equal(65, usbHid.FeatureReport.Size);

			UsbHid other = new UsbHid(null);
			Assert.False(other.Open("no-such-board"));
			Assert.False(other.Info.Connected);

			usbHid.Close();
			Assert.False(usbHid.Info.Connected);
			Assert.False(usbHid.FeatureReport.Set());
			Assert.Equal(0, usbHid.FeatureReport.Get());
		}

		[Fact]
		public void FeatureReportReturnsReplyStatus()
		{
			FeatureReport report = usbHid.FeatureReport;
			report.Clear();
			report.WriteUInt8(0);
			report.WriteUInt8(99);
			Assert.True(report.Set());
			Assert.NotEqual(0, report.Get());
			Assert.False(report.Exchange());

			report.Clear();
			report.WriteUInt8(0);
			report.WriteUInt8(17);
			Assert.True(report.Exchange());
			Assert.Equal((int)ConfigState.NoConfig, report.ReadUInt8(3));

			// A status that the errMessages table lacks still comes back from Get.
			UsbHid withTable = new UsbHid(new Dictionary<int, string> { { 2, "Bad parameter" } });
			Assert.True(withTable.Open("stub-board"));
			withTable.FeatureReport.WriteUInt8(1, 99);
			Assert.True(withTable.FeatureReport.Set());
			Assert.Equal(1, withTable.FeatureReport.Get());

			// A board that never echoes the command: Get gives up.
			report.Clear();
			report.WriteUInt8(0);
			report.WriteUInt8(17);
			stub_set_silent(2);
			Assert.False(Within(() => report.Exchange()));
		}

		[Fact]
		public void ReadsBootSerialNumber()
		{
			Assert.Equal("STUB-0001", board.CmdReadBootSerialNumber());
		}

		[Fact]
		public void WritesAndReadsRam()
		{
			List<byte> data = Pattern(100);
			Assert.Equal(100, board.WriteRam(200, 0, 100, data));
			Assert.Equal(data, board.ReadRam(200, 100));

			// WriteRam clears the RAM first, then writes no more than maxBytes.
			Assert.Equal(10, board.WriteRam(0, 0, 10, data));
			Assert.Equal(data.Take(10).Concat(new byte[90]), board.ReadRam(0, 100));

			board.CmdClearRam();
			Assert.All(board.CmdReadRam(0), b => Assert.Equal(0, b));

			// Feature reads that fail end the read with what came back.
			stub_set_silent(1);
			Assert.Empty(Within(() => board.ReadRam(0, 100)));
		}

		[Fact]
		public void CmdWriteRamClampsChunk()
		{
			List<byte> data = Pattern(100);
			Assert.Equal(MaxDataSize, board.CmdWriteRam(0, 0, 100, data));
			Assert.Equal(16, board.CmdWriteRam(FlashRamSize - 16, 0, 50, data));
			Assert.Equal(5, board.CmdWriteRam(0, 95, 50, data));
			Assert.Equal(data.Take(16), board.ReadRam(FlashRamSize - 16, 16));
		}

		[Fact]
		public void FlashesConfigurationAndReadsItBack()
		{
			// ConfigOffset leading bytes, then a 5000-byte configuration whose first two bytes give its size.
			List<byte> image = new byte[ConfigOffset].Concat(Pattern(5000)).ToList();
			image[ConfigOffset] = 5000 & 0xFF;
			image[ConfigOffset + 1] = 5000 >> 8;

			Assert.True(board.FlashConfig(image));
			Assert.Equal(ConfigState.NoConfig, board.CmdReadStatus());
			Assert.True(board.CmdValidateConfig(MD5.Create().ComputeHash(image.ToArray())));
			Assert.Equal(ConfigState.ValidConfig, board.CmdReadStatus());
			Assert.Equal(5000, board.GetConfigSize());
			List<byte> config = new List<byte>();
			Assert.Equal(ConfigState.ValidConfig, board.ReadConfig(ref config));
			Assert.Equal(image.Skip(ConfigOffset), config);

			board.CmdInvalidateConfig();
			config.Clear();
			Assert.Equal(ConfigState.InValidConfig, board.ReadConfig(ref config));
			Assert.Empty(config);

			List<byte> sector = Pattern(300);
			Assert.True(board.FlashSector(sector));
			board.CmdClearRam();
			board.CmdCopyFlashToRam(0);
			Assert.Equal(sector, board.ReadRam(0, 300));
			Assert.False(board.FlashSector(image));
			board.CmdClearFlash();
			Assert.Equal(ConfigState.NoConfig, board.CmdReadStatus());

			stub_set_silent(1);
			Assert.False(Within(() => board.CmdValidateConfig(new byte[16])));
		}

		[Fact]
		public void ControlsMacrosTimerAndConfigurationNumber()
		{
			int macros, timer, config;
			board.CmdStartMacros();
			board.CmdSetTimerIRQ(true);
			board.CmdSetConfig(3);
			stub_settings(out macros, out timer, out config);
			Assert.Equal(new[] { 1, 1, 3 }, new[] { macros, timer, config });
			board.CmdStopMacros();
			stub_settings(out macros, out timer, out config);
			Assert.Equal(0, macros);

			foreach (Action print in new Action[] { board.CmdPrintMacros, board.CmdPrintInReports, board.CmdPrintADC })
			{
				print();
				Assert.Equal(0, usbHid.FeatureReport.ReadUInt8(2));
			}
		}

		[Fact]
		public void ReadsDigitalInputs()
		{
			int[] inputs = new int[NumDigitalInputs];
			stub_set_input(0, 0);
			stub_set_input(25, 0);
			Assert.Equal(0x01, board.CmdReadPort(ref inputs, Logic.Inverted));
			Assert.Equal(new[] { 0, 1 }, inputs.Take(2));
			Assert.Equal(0, board.CmdReadPort(ref inputs, Logic.NotInverted));
			Assert.Equal(new[] { 1, 0 }, inputs.Take(2));
			Assert.Equal(1 << 5, board.CmdReadPort(1));

			stub_set_input(1, 0);
			Assert.Equal(0x02, board.CmdReadChangedInput());

			// The history also keeps an input that changed and changed back.
			stub_set_input(2, 0);
			stub_set_input(2, 1);
			byte[] levels = new byte[NumDigitalInputs];
			Assert.Equal(0x07, board.CmdReadPortsWithHistory(ref levels));
			Assert.Equal(new byte[] { 0, 0, 1 }, levels.Take(3));
			Assert.Equal(0, board.CmdReadPortsWithHistory(ref levels));
		}

		[Fact]
		public void ReadsAnalogInputs()
		{
			stub_set_adc(0, 1023);
			stub_set_adc(5, 0x1234);
			int[] values = board.CmdReadADC();
			Assert.Equal(NumAnalogInputs, values.Length);
			Assert.Equal(1023, values[0]);
			Assert.Equal(0x1234, values[5]);
		}

		[Fact]
		public void ReadsEncodersAbsoluteAndRelativeWithWrap()
		{
			short[] values = new short[NumQuadratureEncoderInputs];
			stub_set_encoder(3, -5);
			stub_set_encoder(19, 32767);
			board.CmdReadQuadratureEncodersAbsolute(ref values);
			Assert.Equal(-5, values[3]);

			board.CmdReadQuadratureEncodersRelative(ref values);
			stub_set_encoder(3, 2);
			stub_set_encoder(19, -32768);
			board.CmdReadQuadratureEncodersRelative(ref values);
			Assert.Equal(7, values[3]);
			Assert.Equal(1, values[19]);
			Assert.Equal(0, values[0]);

			// A second command object starts from its own first read.
			stub_set_encoder(3, 9);
			new ArcazeCommand(usbHid).CmdReadQuadratureEncodersRelative(ref values);
			Assert.Equal(0, values[3]);
		}

		[Fact]
		public void SetsPinsAndPorts()
		{
			board.CmdSetPinDirection(1, 3, 1);
			board.CmdSetPin(1, 3, 0);
			Assert.Equal(1 << 3, board.CmdReadPort(1));

			board.CmdSetPortDirection(0, 0xFFFFF);
			board.CmdSetPort(0, 0x0F, PortAction.Set);
			board.CmdSetPort(0, 0x30, PortAction.On);
			board.CmdSetPort(0, 0x03, PortAction.Off);
			Assert.Equal(0x3C, stub_port_output(0));
			Assert.Equal(~0x3C & 0xFFFFF, board.CmdReadPort(0));

			board.CmdSetPort(1, 0x100, PortAction.On);
			Assert.Equal(0x100, stub_port_output(1));
		}

		[Fact]
		public void DrivesOutputsThroughCache()
		{
			board.CmdInitExtensionPort(ExtModuleType.InternalIo, 0, 1, 0);
			board.WriteOutputPort(0, 1, 2, 1, OutputOperators.PlainWrite, true);
			Assert.Equal(0x04, stub_port_output(1));

			// Connector 0 is unchanged in the cache, so what the board has there stays.
			board.CmdSetPort(0, 0x55, PortAction.Set);
			board.WriteOutputPort(board.GetOutputCacheAddr(0, 1, 3), 1, OutputOperators.Or, false);
			board.UpdateOutputPorts();
			Assert.Equal(0x55, stub_port_output(0));
			Assert.Equal(0x0C, stub_port_output(1));

			board.CmdInitExtensionPort(ExtModuleType.DisplayDriver, 2, 8, 0xA7);
			Assert.Equal(0x0A, stub_max7219_reg(1, 10));
			// A second command object, as for another device, leaves this one's modules alone.
			new ArcazeCommand(usbHid);
			Assert.True(board.WriteOutputPorts(2, 0, 0, new List<uint> { 0x1234, 0x05 }, OutputOperators.PlainWrite, true));
			Assert.Equal(new[] { 0x34, 0x05 }, new[] { stub_max7219_reg(1, 1), stub_max7219_reg(1, 2) });

			board.CmdInitExtensionPort(ExtModuleType.LedDriver2, 1, 1, 0x80);
			board.CmdSetPort(2, 0x01, PortAction.Set);
			board.WriteOutputPortsBitMask(1, 2, 0, 0x01, 1, OutputOperators.PlainWrite, true);
			Assert.Equal(0x80, stub_tlc5926_led_byte(5));
			Assert.Equal(0x08, stub_tlc5926_led_byte(1));
		}

		[Fact]
		public void OutputCacheAddressesAndBounds()
		{
			Assert.Equal(23, board.GetOutputCacheAddr(0, 1, 3));
			Assert.False(board.WriteOutputPorts(0, 1, 19, new List<uint> { 1, 1 }, OutputOperators.PlainWrite, true));

			board.CmdInitExtensionPort(ExtModuleType.LedDriver2, 2, 1, 0);
			Assert.Equal(40 + 48 + 20 + 3, board.GetOutputCacheAddr(2, 1, 3));
		}

		[Fact]
		public void DrivesMax7219Display()
		{
			board.CmdMax7219DisplayInit(3, 0xFF, 5, 7);
			board.CmdMax7219WriteReg(3, 0x0F, 1);
			board.CmdMax7219ReadReg(3, 9, 7);
			List<byte> registers = usbHid.FeatureReport.ReadList(3, 7);
			Assert.Equal(new byte[] { 0xFF, 5, 7 }, registers.Take(3));
			Assert.Equal(1, registers[6]);

			board.CmdMax7219WriteDigits(3, new List<byte> { 1, 2, 3 }, 0xFF);
			Assert.Equal(new[] { 1, 2, 3, 0 }, Enumerable.Range(1, 4).Select(r => stub_max7219_reg(3, r)));
			board.CmdMax7219WriteDigits(3, new List<uint> { 0x1FF }, 0xFF);
			Assert.Equal(0xFF, stub_max7219_reg(3, 1));
		}

		[Fact]
		public void DrivesTlc5926ThroughPortTable()
		{
			board.CmdTlc5926Init(2, 0x7F, 1);
			List<uint> leds = new List<uint>(new uint[96]);
			leds[0] = 1;
			leds[20] = 1;
			leds[48 + 47] = 1;
			Assert.True(board.CmdTlc5926WriteLeds(2, 0, leds));
			Assert.Equal(0, stub_tlc5926_led_byte(5));
			board.CmdTlc5926StrobeEnable(1, 1);
			Assert.Equal(0x80, stub_tlc5926_led_byte(5));
			Assert.Equal(0x08, stub_tlc5926_led_byte(0));
			Assert.Equal(0x10, stub_tlc5926_led_byte(6));

			board.CmdTlc5926WriteLedsPhysical(1, 1, new List<byte> { 0xAA });
			Assert.Equal(0xAA, stub_tlc5926_led_byte(0));
			Assert.False(board.CmdTlc5926WriteLeds(11, 1, new List<uint>(new uint[11 * 48])));
		}

		[Fact]
		public void DrivesTlc5946()
		{
			board.CmdTlc5946Init(1, 0x3F, 1);
			List<byte> leds = Pattern(48);
			board.CmdTlc5946WriteLeds8Bit(0, leds);
			Assert.Equal(0, stub_tlc5946_led_byte(0));
			board.CmdTlc5946Strobe(1);
			Assert.Equal(leds, Enumerable.Range(0, 48).Select(i => (byte)stub_tlc5946_led_byte(i)));

			board.CmdTlc5946WriteLeds8BitPhysical(1, new List<byte> { 0x42 });
			Assert.Equal(0x42, stub_tlc5946_led_byte(0));
		}
	}
}
