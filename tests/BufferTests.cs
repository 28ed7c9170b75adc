using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SyviRen.Usb.Tests
{
	public class BufferTests
	{
		private static string TempFile()
		{
			return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		}

		[Fact]
		public void WritesAndReadsValuesListsArraysAndStrings()
		{
			Buffer buffer = new Buffer(24);
			buffer.WriteUInt8(0x12);
			buffer.WriteUInt16(0x3456);
			buffer.WriteUInt32(0x789ABCDE);
			Assert.Equal(new byte[] { 0x12, 0x56, 0x34, 0xDE, 0xBC, 0x9A, 0x78 }, buffer.Data.Take(7));
			Assert.Equal(0x12, buffer.ReadUInt8(0));
			Assert.Equal(0x3456, buffer.ReadUInt16());
			Assert.Equal(0x789ABCDE, buffer.ReadUInt32());

			buffer.WriteList(8, new List<byte> { 1, 2, 3 }, 0);
			buffer.WriteArray(11, new byte[] { 9, 8, 7 }, 1, 2);
			Assert.Equal(new byte[] { 1, 2, 3, 8, 7 }, buffer.ReadList(8, 5));

			string text = null;
			buffer.WriteString(13, "AB", false);
			buffer.ReadPos = 13;
			Assert.Equal(3, buffer.ReadString(ref text));
			Assert.Equal("AB", text);

			buffer.Fill(20, 0xEE, 2);
			Assert.Equal(0xEEEE, buffer.ReadUInt16(20));
			// A value that runs past the end keeps only the bytes that fit.
			Assert.Equal(2, buffer.WriteUInt32(22, -1));
			Assert.Equal(0, buffer.ReadUInt8(24));

			buffer.Clear();
			Assert.All(buffer.Data, b => Assert.Equal(0, b));
			Assert.Equal(0, buffer.WritePos);
		}

		[Fact]
		public void SavesAndLoadsHexFilePast64K()
		{
			string file = TempFile();
			Buffer saved = new Buffer(0x10000 + 64);
			for (int i = 0; i < saved.Size; i++)
				saved.Data[i] = (byte)(i * 31 + (i >> 8));
			saved.SaveHexFile(file, 16);

			string[] lines = File.ReadAllLines(file);
			Assert.Contains(":020000040001F9", lines);
			Assert.Equal(":00000001FF", lines.Last());
			foreach (string line in lines)
			{
				int sum = 0;
				for (int i = 1; i < line.Length; i += 2)
					sum += System.Convert.ToInt32(line.Substring(i, 2), 16);
				Assert.Equal(0, sum & 0xFF);
			}

			Buffer loaded = new Buffer(saved.Size);
			Assert.Equal(saved.Size, loaded.LoadHexFile(file));
			Assert.Equal(saved.Data, loaded.Data);
			File.Delete(file);

			Assert.Equal(0, new Buffer(16).LoadHexFile(file));
		}

		[Fact]
		public void ExportsCTable()
		{
			string file = TempFile();
			Buffer buffer = new Buffer(8);
			for (int i = 0; i < 8; i++)
				buffer.WriteUInt8(i * 0x11);
			buffer.ExportToFile(file, 0, 4, 2);

			string[] lines = File.ReadAllLines(file);
			File.Delete(file);
			Assert.Equal("#include \"config.h\"", lines[0]);
			Assert.Equal("{", lines[4]);
			Assert.Equal("  0x00,0x11,0x22,0x33,", lines[5]);
			Assert.Equal("  0x44,0x55,0x66,0x77", lines[6]);
			Assert.Equal("};", lines[7]);
		}

		[Fact]
		public void DumpsHexLinesAsTextAndIntoListBox()
		{
			Buffer buffer = new Buffer(20);
			buffer.WriteString(0x10, "A b", false);
			Assert.Equal("0010: 41 20 62 00 A.b.", buffer.ToString(0x10, 4));

			using (ListBox listBox = new ListBox())
			{
				buffer.WriteToListBox(listBox, 0, 16, 2);
				Assert.Equal(2, listBox.Items.Count);
				Assert.Equal("0010: 41 20 62 00 A.b.", listBox.Items[1]);
			}
		}
	}
}
