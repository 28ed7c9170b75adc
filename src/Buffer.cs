using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace SyviRen.Usb
{
	/// <summary>
	/// Byte buffer with separate read and write cursors. Multi-byte values are stored
	/// little-endian, so the low byte comes first.
	/// </summary>
	public class Buffer
	{
		private enum hexRecordType
		{
			Data = 0,
			Eof = 1,
			ExtSeg = 2,
			ExtLin = 4
		}

		private int hexBaseAddress = 0;
		/// <summary>
		/// Data buffer
		/// </summary>
		protected byte[] data;
		private int size;
		private int writePos = 0;
		private int readPos = 0;

		/// <summary>
		/// Buffer write position
		/// </summary>
		public int WritePos
		{
			get
			{
				return writePos;
			}
			set
			{
				writePos = value;
			}
		}
				
		/// <summary>
		/// Buffer read position
		/// </summary>
		public int ReadPos
		{
			get
			{
				return readPos;
			}
			set
			{
				readPos = value;
			}
		}

		/// <summary>
		/// Buffer size
		/// </summary>
		public int Size
		{
			get
			{
				return size;
			}
		}

		/// <summary>
		/// Buffer as byte array
		/// </summary>
		public byte[] Data
		{
			get
			{
				return data;
			}
			set
			{
				data = value;
			}
		}

		/// <summary>
		/// Buffer constructor
		/// </summary>
		public Buffer(int size)
		{
			data = new byte[size];
			this.size = size;
		}

		/// <summary>
		/// Fill with value
		/// </summary>
		public int Fill(int value, int numBytes)
		{
			// No bounds check here, unlike WriteUInt8. Filling past data.Length throws
			// IndexOutOfRangeException.
			for(int i=0;i<numBytes;i++)
				data[writePos++] = (byte)value;
			return numBytes;
		}

		/// <summary>
		/// Fill with value at a given position
		/// </summary>
		public int Fill(int addr, int value, int numBytes)
		{
			writePos = addr;
			return Fill(value, numBytes);
		}

		/// <summary>
		/// Clear with a value
		/// </summary>
		public void Clear(byte value)
		{
			// Only writePos is reset; readPos keeps its value.
			writePos = 0;
			for(int i=0;i<size;i++)
				data[i] = value;
		}

		/// <summary>
		/// Clear
		/// </summary>
		public void Clear()
		{
			Clear(0);
		}

		/// <summary>
		/// Write uint8 at a given address
		/// </summary>
		public int WriteUInt8(int addr, int Value)
		{
			writePos = addr;
			return WriteUInt8(Value);
		}

		/// <summary>
		/// Write uint16 at a given address
		/// </summary>
		public int WriteUInt16(int addr, int Value)
		{
			writePos = addr;
			return WriteUInt16(Value);
		}

		/// <summary>
		/// Write uint32 at a given address
		/// </summary>
		public int WriteUInt32(int addr, int Value)
		{	
			writePos = addr;
			return WriteUInt32(Value);
		}
		
		/// <summary>
		/// Write uint8 
		/// </summary>
		public int WriteUInt8(int Value)
		{
			// A write past the end is dropped and returns 0, so the multi-byte writers return how
			// many bytes actually fit.
			if(writePos<data.Length)
			{
				data[writePos++] = (byte)Value;
				return 1;
			}
			else
				return 0;
		}

		/// <summary>
		/// Write uint16
		/// </summary>
		public int WriteUInt16(int Value)
		{	
				// 0x1234 is written as 0x34 then 0x12.
				return WriteUInt8(Value) + WriteUInt8(Value >> 8);
		}

		/// <summary>
		/// Write uint32
		/// </summary>
		public int WriteUInt32(int Value)
		{
				return WriteUInt8(Value) + WriteUInt8(Value >> 8) + WriteUInt8(Value >> 16) + WriteUInt8(Value >> 24);
		}

		/// <summary>
		/// Read uint8
		/// </summary>
		public int ReadUInt8()
		{
			// A read past the end returns 0 instead of throwing. ReadString and SaveHexFile rely
			// on this.
			if(readPos<data.Length)
			{
				return data[readPos++];
			}
			else
				return 0;
		}

		/// <summary>
		/// Read uint8 at a given position
		/// </summary>
		public int ReadUInt8(int addr)
		{
			readPos = addr;
			return ReadUInt8();
		}

		/// <summary>
		/// Read uint16
		/// </summary>
		public int ReadUInt16()
		{	
			// C# evaluates operands left to right, so the first byte read is the low byte. Bytes
			// 0x34, 0x12 give 0x1234.
			return ReadUInt8() + (ReadUInt8() << 8);
		}

		/// <summary>
		/// Read uint16 at a given position
		/// </summary>
		public int ReadUInt16(int addr)
		{	
			readPos = addr;
			return ReadUInt16();
		}

		/// <summary>
		/// Read uint32
		/// </summary>
		public int ReadUInt32()
		{
			// The high half is shifted into a signed int, so bytes FF FF FF FF give -1.
			return ReadUInt16() + (ReadUInt16() << 16);
		}

		/// <summary>
		/// Read uint32 at a given address
		/// </summary>
		public int ReadUInt32(int addr)
		{
			readPos = addr;
			return ReadUInt32();
		}


		/// <summary>
		/// Read byte list at a given address
		/// </summary>
		public List<byte> ReadList(int addr, int numBytes)
		{
			readPos = addr;
			return ReadList(numBytes);
		}

		/// <summary>
		/// Read byte list
		/// </summary>
		public List<byte> ReadList(int numBytes)
		{
			List<byte> list = new List<byte>(100);
			for(int i=0;i<numBytes;i++)
				list.Add((byte)ReadUInt8());
			return list;
		}

		/// <summary>
		/// Write byte list
		/// </summary>
		public int WriteList(int addr, List<byte> list, int count)
		{
			writePos = addr;
			return WriteList(list, count);
		}

		/// <summary>
		/// Write byte list
		/// </summary>
		public int WriteList(List<byte> list, int count)
		{
			int bytesWritten = 0;

			 // A count of 0, or one larger than the list, writes the whole list.
			 if( (list.Count < count) || (count == 0) )
				 count = list.Count;

			 for(int i=0;i<count;i++)
				bytesWritten += WriteUInt8(list[i]);

			return bytesWritten;
		}

		/// <summary>
		/// Write string
		/// </summary>
		public int WriteString(int addr, string str, bool unicode)
		{
			writePos = addr;
			return WriteString(str, unicode);
		}

		/// <summary>
		/// Write string
		/// </summary>
		public int WriteString(string str, bool unicode)
		{
			int i;
			int step;

			if(unicode)
				step = 2;
			else
				step = 1;

			// Each char keeps only its low 8 bits. In unicode mode a zero high byte follows. No
			// terminator is written, and the return value is str.Length * step even if bytes were
			// dropped at the end.
			for(i=0;i<str.Length;i++)
			{
				WriteUInt8(str[i]);

				if(unicode)
					WriteUInt8(0);
			}

			return(str.Length * step);
		}

		/// <summary>
		/// Read string
		/// </summary>
		/// <returns>
		/// Number of bytes read
		/// </returns>
		public int ReadString(ref string str)
		{
			byte byteTemp;
			int start=readPos;
			str = "";
	
			// Stops at a zero byte or at the end of the buffer. The terminator is consumed and
			// counted: "AB\0" returns 3.
			do
			{
				byteTemp = (byte)ReadUInt8();
				if(byteTemp != 0)
					str += (char)byteTemp;			
			}
			while((byteTemp != 0));
			
			return readPos - start;
		}

		/// <summary>
		/// ToString from a given address and number of bytes
		/// </summary>
		public string ToString(int addr, int numBytes)
		{
			string str;
			char b;
			string str2;

			// The line looks like "0010: 41 42 " followed by "AB". Only bytes 33..127 are shown as
			// characters; space and the rest show as '.'.
			str = addr.ToString("X4") + ": ";
			str2 = "";

			for (int i=0;i<numBytes;i++)
			{
				str += data[addr+i].ToString("X2") + " ";
				b = (char)data[addr + i];
				if (b > 32 && b < 128)
					str2 += b;
				else
					str2 += ".";
			}

			return str + str2;
		}

		/// <summary>
		/// Write to listBox control
		/// </summary>
		public void WriteToListBox(ListBox lstBox, int addr, int numBytesLine, int numLines)
		{	
			int bytesToWrite;

			do
			{
				bytesToWrite = numBytesLine;
				// The last line is shortened to end at size. With size 20 and 16 bytes per line,
				// this gives a line at 0000 with 16 bytes and one at 0010 with 4.
				if(addr+bytesToWrite>size)
					bytesToWrite = size - addr;

				if(bytesToWrite>0)
					lstBox.Items.Add(ToString(addr, bytesToWrite));	

				addr += bytesToWrite;
			}
			while(bytesToWrite>0);
		}

		/// <summary>
		/// Export to C File
		/// </summary>
		public void ExportToFile(string filename, int addr, int numBytesLine, int numLines)
		{
			FileInfo FI = new FileInfo(filename);
			FileStream fs = FI.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			StreamWriter sw = new StreamWriter(fs);
	
			sw.WriteLine("#include " + '"'  + "config.h" + '"');
			sw.WriteLine("#include " + '"' + "arcazeconfig.h" + '"');
			sw.WriteLine("tMacro* ptrMacroTab = 0;");
			sw.WriteLine("const U8 MacroTab[] __attribute__((at(CONFIGSECTOR_ADDR))) =");
			sw.WriteLine("{");

			// Writes numLines * numBytesLine bytes from index 0, with a comma after every byte
			// except the very last.
			for (int j=0; j<numLines; j++)
			{
				sw.Write("  ");
				for (int i = 0; i < numBytesLine; i++)
				{
					sw.Write("0x" + data[j*numBytesLine + i].ToString("X2"));
					sw.Write((i == numBytesLine - 1) && (j == numLines - 1) ? "" : ",");
				}
				sw.WriteLine("");
			}

			sw.WriteLine("};");
			sw.Close();
		}

		/// <summary>
		/// Write bytes from array
		/// </summary>
		public int WriteArray(byte[] b, int startaddr, int length)
		{
			for(int i=0; i<length;i++)
				WriteUInt8(b[i + startaddr]);

			return length;
		}


		/// <summary>
		/// Write bytes from array at addr
		/// </summary>
		public int WriteArray(int addr, byte[] b, int startaddr, int length)
		{
			writePos = addr;
			return WriteArray(b, startaddr, length);
		}
		
		/// <summary>
		/// Save Intel Hex file
		/// </summary>
		public void SaveHexFile(string filename, int bytesPerLine)
		{
			FileInfo FI;
			FileStream fs;
			StreamWriter sw;
			string str;
			int b;
			int checksum;
			int addrupper;
			int addrupperbackup;
			int addrlower;

			addrupperbackup = 0;
			addrupper = 0;
			addrlower = 0;

			FI = new FileInfo(filename);
			fs = FI.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			sw = new StreamWriter(fs);
			
			// This moves readPos. A short final record is padded with zeros by ReadUInt8.
			readPos = 0;
			while (readPos < size)
			{
				checksum = 0;
				str = "";
		
				addrupperbackup = addrupper;
				addrupper = (readPos >> 16) & 0xFFFF;
				addrlower = (readPos & 0xFFFF);

				// A type 04 record is emitted only when the upper 16 address bits change. Below 64
				// KB none is written.
				if (addrupperbackup!=addrupper)
				{
					// 0x06 is the byte count 2 plus the record type 4. For addrupper 1 the sum is
					// 0x07 and the check byte is 0xF9, giving ":020000040001F9".
					checksum = 0x06 + (addrupper & 0xFF) + ((addrupper >> 8) & 0xFF);
					sw.WriteLine(":02000004" + ((addrupper & 0xFFFF).ToString("X4")) + ((-checksum) & 0xFF).ToString("X2"));
				}

				checksum = bytesPerLine + (addrlower >> 8) + (addrlower & 0xFF);
				for (b=0;b<bytesPerLine;b++)
				{
					int dat = ReadUInt8();
					checksum += dat;
					str += dat.ToString("X2");
				}			

				sw.WriteLine(":" + bytesPerLine.ToString("X2") + addrlower.ToString("X4") + "00" + str + ((-checksum) & 0xFF).ToString("X2"));
			}
			sw.WriteLine(":00000001FF");
			sw.Close();
		}

		/// <summary>
		/// Load from a Hex (Intel Hex Format) file
		/// </summary>
		public int LoadHexFile(string FileName)
		{	
			FileInfo FI;
			FileStream fs;
			StreamReader sr;
			int bytesWritten = 0;
			
			FI = new FileInfo(FileName);

			if(!FI.Exists)
				return 0;
			
			fs = FI.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			sr = new StreamReader(fs);
			hexBaseAddress = 0;
					
			// The return value is the total of the data bytes parsed, including any dropped past
			// the buffer end.
			try
			{
				while(!sr.EndOfStream)
					bytesWritten += WriteHexLine(sr.ReadLine());	
			}
			finally
			{
				sr.Close();	
			}
			return bytesWritten;
		}

		/// <summary>
		/// Write a line of Intel Hex Format 
		/// </summary>
		public int WriteHexLine(string strLine)
		{
			// hexBaseAddress persists across lines; LoadHexFile resets it. It changes only when a
			// type 04 record is read.
			string strNoBytes;
			string strAddr;
			string strData;
			string strRecordType;
			int noBytes;
			hexRecordType RecordType;

			if (strLine.Length > 0)
			{
				// [Start :][ByteCount(1B)][Address(2B)][RecordType(1B)][Data(ByteCount)][CheckSum(1B)]

				strRecordType  = strLine.Substring(7, 2);
				// Characters 7-8 hold the record type. Only types 00 and 04 have an effect here.
				RecordType = (hexRecordType)byte.Parse(strRecordType, System.Globalization.NumberStyles.HexNumber);

				strNoBytes = strLine.Substring(1, 2);
				noBytes = Int16.Parse(strNoBytes, System.Globalization.NumberStyles.HexNumber);

				strAddr = strLine.Substring(3, 4);
				// A line shorter than 9 + 2*count characters makes Substring throw.
				strData = strLine.Substring(9, 2*noBytes);

				if(RecordType == hexRecordType.Data)
				{
					// With base 0x10000 and offset 0x0020, writing starts at 0x10020.
					writePos = hexBaseAddress + UInt16.Parse(strAddr, System.Globalization.NumberStyles.HexNumber);

					for(int i=0 ; i<noBytes; i++)
						WriteUInt8( byte.Parse(strData.Substring( i*2, 2), System.Globalization.NumberStyles.HexNumber) );

					return noBytes;
				}
				else if(RecordType == hexRecordType.ExtLin)
				{
					// "0001" gives a base of 0x10000.
					hexBaseAddress = Int32.Parse(strData, System.Globalization.NumberStyles.HexNumber) << 16;
				}	
			}

			return 0;
		}
	}
}
