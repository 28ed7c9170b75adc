using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRen.Usb {
    public class ArcazeCommand : StdCommand {
        private const int CmdIdReadRam              = 2;
        private const int CmdIdWriteToRam           = 3;
        private const int CmdIdCopyFlashToRam       = 4;
        private const int CmdIdClearFlash           = 5;
        private const int CmdIdProgRamToFlash       = 6;
        private const int CmdIdClearRam             = 7;
        private const int CmdIdReadPorts            = 8;
        private const int CmdIdSetPadMode           = 9;
        private const int CmdIdReadDebugInfo        = 10;
        private const int CmdIdValidateConfig       = 12;
        private const int CmdIdInvalidateConfig     = 13;
        private const int CmdIDEnumerate            = 14;
        private const int CmdIdReadBootSerialNumber = 15;
        private const int CmdIdReadConfigSerialNumber = 16;
        private const int CmdIdReadStatus           = 17;
        private const int CmdIdReadConfigNumber     = 18;
        private const int CmdIdGetPadMode           = 20;
        private const int CmdIdStartMacros          = 21;
        private const int CmdIdStopMacros           = 22;
        private const int CmdIdPrintMacros          = 23;
        private const int CmdIdSetTimerIRQ          = 24;
        private const int CmdIdPrintInReports       = 25;
        private const int CmdIdPrintADC             = 26;
        private const int CmdIdReadADC              = 27;
        private const int CmdIdSetConfig            = 28;
        private const int CmdIdSetPinDirection      = 29;
        private const int CmdIdSetPin               = 30;
        private const int CmdIdSetPortDirection     = 31;
        private const int CmdIdSetPort              = 32;
        private const int CmdIdMax7219DisplayInit   = 33;
        private const int CmdIdMax7219WriteReg      = 34;
        private const int CmdIdMax7219ReadReg       = 35;
        private const int CmdIdMax7219WriteDigits   = 36;
        private const int CmdIdTlc5926Init          = 37;
        private const int CmdIdTlc5926WriteLeds     = 38;
        private const int CmdIdTlc5926StrobeEnable  = 39;
        private const int CmdIdTlc5946Init          = 40;
        private const int CmdIdTlc5946WriteLeds12Bit= 41;
        private const int CmdIdTlc5946WriteLeds8Bit = 42;
        private const int CmdIdTlc5946Strobe        = 43;
        private const int CmdIdReadQuadratureEncoders = 44;
        private const int CmdIdReadPortsWithHistory = 45;

        /// <summary>
        /// Maximum amount of data to be transfered to the device in one HID report.
        /// </summary>
        public const int MaxDataSize = 50;
        public const int NumInputs = 40;            // Number of possible inputs
        public const int NumDigitalInputs = 40;
        public const int NumDigitalPorts = 40;
        public const int NumAnalogInputs = 6;
        public const int NumQuadratureEncoderInputs = 20;
        public const int FlashRamSize = 4096;       // Size of flash sector & RAM buffer, bytes.  (4096)
        public const int ConfigOffset = 0x100;

        public enum ConfigState : int {
            NoConfig = 0xff,
            ValidConfig = 0xfe,
            InValidConfig = 0xfc
        };

        public enum ResultWriteRam : int {
            Succeed   = 0,
            ListTooLong
        };

        public enum ExtModuleType : int {
            InternalIo    = 0,
            DisplayDriver = 1,
            LedDriver2    = 2,
            LedDriver3    = 3
        }

        public enum OutputOperators : int {
            PlainWrite,
            And,
            Or,
            Xor
        }

        public enum PortAction : int {
            On,
            Off,
            Set
        }


        public enum Logic : int {
            NotInverted,
            Inverted
        };


        public struct ExtModuleParamSet {
            public ExtModuleType moduleType;
            public int connectorsPerModule;     /// Number of connectors/ports per module
            public int portsPerModule;          // No. output ports per external module
            public int portsPerConnector;       // no. output ports per module connector (port)
            public int maxNumModules;           // max number of modules supported (dependent on shift register timing)
            public uint defaultLowValue;        // value for low level state
            public uint defaultHighValue;       // value for high level state

            public ExtModuleParamSet(ExtModuleType type, int connModule, int portsModule, int portsConn, int maxModules, uint defaultLow, uint defaultHigh) {
                moduleType = type;
                connectorsPerModule = connModule;
                portsPerModule = portsModule;
                portsPerConnector = portsConn;
                maxNumModules = maxModules;
                defaultLowValue = defaultLow;
                defaultHighValue = defaultHigh;
            }
        }		 


        public struct Tlc5926AddrEntry {
            public int bitAddress;
            public byte bitMask;

            public Tlc5926AddrEntry(int addr, byte mask) {
                bitAddress = addr;
                bitMask = mask;
            }
        }


        /// <summary>
        /// Entries are indexed by the ExtModuleType value, so their order must match the enum.
        /// </summary>
        private static ExtModuleParamSet[] ExtModuleParamSets = new ExtModuleParamSet[] {
            new ExtModuleParamSet(ExtModuleType.InternalIo,    2, 40, 20,  0, 0x00000000, 0x00000001),
            new ExtModuleParamSet(ExtModuleType.DisplayDriver, 1,  8,  8, 16, 0x00000000, 0x00000001),
            new ExtModuleParamSet(ExtModuleType.LedDriver2,    3, 48, 20, 10, 0x00000000, 0x00000001),
            new ExtModuleParamSet(ExtModuleType.LedDriver3,    3, 48, 20, 10, 0x00000000, 0x00000400),
        };


        /// <summary>
        /// There is one entry per module port, 48 in all. Each entry gives the byte index (0 to 5)
        /// within the module's 6 bytes and the bit inside that byte.
        /// </summary>
        public static Tlc5926AddrEntry[] Tlc5926OutputAddressToBitMask = new Tlc5926AddrEntry[] {
            new Tlc5926AddrEntry(5, 1<<7),
            new Tlc5926AddrEntry(5, 1<<6),
            new Tlc5926AddrEntry(5, 1<<5),
            new Tlc5926AddrEntry(5, 1<<4),
            new Tlc5926AddrEntry(5, 1<<3),
            new Tlc5926AddrEntry(5, 1<<2),
            new Tlc5926AddrEntry(5, 1<<1),
            new Tlc5926AddrEntry(5, 1<<0),
            new Tlc5926AddrEntry(4, 1<<7),
            new Tlc5926AddrEntry(4, 1<<6),
            new Tlc5926AddrEntry(4, 1<<5),
            new Tlc5926AddrEntry(4, 1<<4),
            new Tlc5926AddrEntry(4, 1<<3),
            new Tlc5926AddrEntry(4, 1<<2),
            new Tlc5926AddrEntry(4, 1<<1),
            new Tlc5926AddrEntry(4, 1<<0),
            new Tlc5926AddrEntry(1, 1<<7),
            new Tlc5926AddrEntry(1, 1<<6),
            new Tlc5926AddrEntry(1, 1<<5),
            new Tlc5926AddrEntry(1, 1<<4),
            new Tlc5926AddrEntry(0, 1<<3),
            new Tlc5926AddrEntry(0, 1<<2),
            new Tlc5926AddrEntry(0, 1<<1),
            new Tlc5926AddrEntry(0, 1<<0),
            new Tlc5926AddrEntry(3, 1<<7),
            new Tlc5926AddrEntry(3, 1<<6),
            new Tlc5926AddrEntry(3, 1<<5),
            new Tlc5926AddrEntry(3, 1<<4),
            new Tlc5926AddrEntry(3, 1<<3),
            new Tlc5926AddrEntry(3, 1<<2),
            new Tlc5926AddrEntry(3, 1<<1),
            new Tlc5926AddrEntry(3, 1<<0),
            new Tlc5926AddrEntry(2, 1<<7),
            new Tlc5926AddrEntry(2, 1<<6),
            new Tlc5926AddrEntry(2, 1<<5),
            new Tlc5926AddrEntry(2, 1<<4),
            new Tlc5926AddrEntry(2, 1<<3),
            new Tlc5926AddrEntry(2, 1<<2),
            new Tlc5926AddrEntry(2, 1<<1),
            new Tlc5926AddrEntry(2, 1<<0),
            new Tlc5926AddrEntry(1, 1<<3),
            new Tlc5926AddrEntry(1, 1<<2),
            new Tlc5926AddrEntry(1, 1<<1),
            new Tlc5926AddrEntry(1, 1<<0),
            new Tlc5926AddrEntry(0, 1<<7),
            new Tlc5926AddrEntry(0, 1<<6),
            new Tlc5926AddrEntry(0, 1<<5),
            new Tlc5926AddrEntry(0, 1<<4),

        };

        struct CurrentExtModuleConfig {
            public ExtModuleType moduleType;
            public int           numModules;
            public int           bitsPerPort;
        };

        CurrentExtModuleConfig CurrExtModuleConfig;

        /// <summary>
        /// The previous encoder positions are kept per ArcazeCommand instance, that is per device.
        /// </summary>
        short[] LastEncoderValues = new short[NumQuadratureEncoderInputs];
        bool ReadQuadratureEncodersFirstCall = true;
        
        uint[] lastOutputData;
        uint[] nextOutputData;

        public ArcazeCommand(UsbHid usbHid) : base (usbHid) {
            // Each single output port is represented as uint entry in an array.
            // Example: I1,C1,2,5,Output : 2 modules, first module, connector 2, port 5 is an output
            // A port can have more than one bit, i.e. there is one uint for each port.
            lastOutputData = new uint[NumDigitalPorts];
            nextOutputData = new uint[NumDigitalPorts];
            CurrExtModuleConfig.moduleType = ExtModuleType.InternalIo;
            CurrExtModuleConfig.numModules = 0;
            CurrExtModuleConfig.bitsPerPort = 1;
        }
        #region raw commands

        // This command returns the boot loader serial number in ASCII format.
        
        public string CmdReadBootSerialNumber() {
                 
            string s = "";
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadBootSerialNumber);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            // The string reply starts at byte 3 of the report.
            usbHid.FeatureReport.ReadPos = 3;
            usbHid.FeatureReport.ReadString(ref s);
            
            return s;
            
        }

        // Reads one chunk of the Arcaze's RAM buffer starting at the given address.
        public List<Byte> CmdReadRam(int addr) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadRam);
            usbHid.FeatureReport.WriteUInt16(addr);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            // Byte 5 of the reply gives how many data bytes follow it.
            int numBytes = usbHid.FeatureReport.ReadUInt8(5);
            return usbHid.FeatureReport.ReadList(numBytes);
        }

        // Reads all digital inputs into the given array and returns the changed-input mask.
        public int CmdReadPort(ref int[] inputs, Logic logic) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadPorts);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            int changedMask = usbHid.FeatureReport.ReadUInt8(3);
            for (int i = 0; i < NumDigitalInputs; i++) {
                if (logic == Logic.Inverted) {
                    // Inverted maps a non-zero raw byte to 1, while NotInverted maps it to 0. The
                    // inputs array must hold at least 40 entries.
                    inputs[i] = usbHid.FeatureReport.ReadUInt8() > 0 ? 1 : 0;
                } else {
                    inputs[i] = usbHid.FeatureReport.ReadUInt8() > 0 ? 0 : 1;
                }
            }
            return changedMask;
        }

        // Returns the changed-input mask only.
        public int CmdReadChangedInput() {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadPorts);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            return usbHid.FeatureReport.ReadUInt8(3);
        }

        public void CmdPrintMacros() {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdPrintMacros);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        // Enables or disables the timer interrupt
        public void CmdSetTimerIRQ (bool enabled)
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetTimerIRQ);
            usbHid.FeatureReport.WriteUInt8(enabled ? 1 : 0);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }
    
        // Reads the input report contents from the device to the console
        public void CmdPrintInReports() {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdPrintInReports);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }
        
        public void CmdPrintADC() {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdPrintADC);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public int[] CmdReadADC()
        {
            int[] values = new int[NumAnalogInputs];

            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadADC);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            usbHid.FeatureReport.ReadPos = 3;
            for (int i = 0; i < NumAnalogInputs; i++) {
                values[i] = usbHid.FeatureReport.ReadUInt16();
            }
            return values;
        }

        public void CmdSetConfig(int numConfig) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetConfig);
            usbHid.FeatureReport.WriteUInt8(numConfig);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdSetPinDirection(int port, int pin, int direction) {
            // The pin number is flat across the two 20-pin connectors, e.g. port 1, pin 3 gives
            // pin 23.
            int numPin = port * (NumDigitalPorts / 2) + pin;
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetPinDirection);
            usbHid.FeatureReport.WriteUInt8(numPin);
            usbHid.FeatureReport.WriteUInt8(direction);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdSetPin(int port, int pin, int value) {
            int numPin = port * (NumDigitalPorts / 2) + pin;
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetPin);
            usbHid.FeatureReport.WriteUInt8(numPin);
            usbHid.FeatureReport.WriteUInt8(value);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdSetPortDirection(int port, int value) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetPortDirection);
            usbHid.FeatureReport.WriteUInt8(port);
            usbHid.FeatureReport.WriteUInt32(value);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdSetPort(int port, int value, PortAction action) {
            // Ports above 1 go to the output cache rather than straight to the device; bit n of
            // value becomes one of 20 consecutive ports starting at connector port 0.
            if (port > 1) {
                WriteOutputPortsBitMask(0, port, 0, (ulong)value, NumDigitalInputs / 2, OutputOperators.PlainWrite, true);
                return;
            }
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdSetPort);
            usbHid.FeatureReport.WriteUInt8(port);
            usbHid.FeatureReport.WriteUInt32(value);
            usbHid.FeatureReport.WriteUInt8((int)action);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public int CmdReadPort(int port) {
            int inputData = 0;

            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadPorts);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();

            if (port < 2) {
                // Port data starts at byte 4, and each connector occupies 20 bytes. A set byte
                // reads as 0 in the result, so bit i is 1 when input i reports 0. Ports above 1
                // return 0.
                usbHid.FeatureReport.ReadPos = 4 + port * NumDigitalInputs / 2;
                for (int i = 0; i < (NumDigitalInputs / 2); i++) {
                    inputData |= ((usbHid.FeatureReport.ReadUInt8() > 0 ? 0 : 1) << i);
                }
            }
            return inputData;
        }

        public void CmdMax7219DisplayInit(int devAddress, int decodeMode, int brightness, int scanLimit) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdMax7219DisplayInit);
            usbHid.FeatureReport.WriteUInt8(devAddress);
            usbHid.FeatureReport.WriteUInt8(decodeMode);
            usbHid.FeatureReport.WriteUInt8(brightness);
            usbHid.FeatureReport.WriteUInt8(scanLimit);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdMax7219WriteReg(int devAddress, int regAddress, int value) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdMax7219WriteReg);
            usbHid.FeatureReport.WriteUInt8(devAddress);
            usbHid.FeatureReport.WriteUInt8(regAddress);
            usbHid.FeatureReport.WriteUInt8(value);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdMax7219ReadReg(int devAddress, int regAddress, int numBytes) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdMax7219ReadReg);
            usbHid.FeatureReport.WriteUInt8(devAddress);
            usbHid.FeatureReport.WriteUInt8(regAddress);
            usbHid.FeatureReport.WriteUInt8(numBytes);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdMax7219WriteDigits(int DevAddress, List<byte> Digits, int DigitsMask) {
            int numDigits = Digits.Count;
            // Shorter lists are padded with zeros up to 8 digits, and this modifies the caller's
            // list. Only 8 entries are sent.
            if (numDigits < 8) {
                for (int i=0; i<8-numDigits; i++) {
                    Digits.Add(0x00);
                }
            }

            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdMax7219WriteDigits);
            usbHid.FeatureReport.WriteUInt8(DevAddress);
            usbHid.FeatureReport.WriteList(Digits, 8);
            usbHid.FeatureReport.WriteUInt8(DigitsMask);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }


        public void CmdMax7219WriteDigits(int DevAddress, List<UInt32> Digits, int DigitsMask) {
            List<byte> list = new List<byte>();
            foreach (UInt32 val in Digits) {
                // Only the low byte of each value is kept, e.g. 0x1234 is sent as 0x34.
                list.Add((byte)(val & 0xFF));
            }
            CmdMax7219WriteDigits(DevAddress, list, DigitsMask);
        }

        public void CmdTlc5926Init(int NumModules, int Intensity, int ClearOutputs) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdTlc5926Init);
            usbHid.FeatureReport.WriteUInt8(NumModules);
            usbHid.FeatureReport.WriteUInt8(Intensity);
            usbHid.FeatureReport.WriteUInt8(ClearOutputs);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdTlc5926WriteLedsPhysical(int NumModules, int AutoStrobe, List<byte> LedData) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdTlc5926WriteLeds);
            usbHid.FeatureReport.WriteUInt8(NumModules);
            usbHid.FeatureReport.WriteUInt8(AutoStrobe);
            usbHid.FeatureReport.WriteList(LedData, 60);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public bool CmdTlc5926WriteLeds(int NumModules, int AutoStrobe, List<UInt32> LedData) {
            ExtModuleParamSet moduleParamSet = ExtModuleParamSets[(int)ExtModuleType.LedDriver2];
            int portsPerModule = moduleParamSet.portsPerModule;

            // The buffer covers the maximum of 10 modules * 48 ports / 8 = 60 bytes, which matches
            // the 60 sent by CmdTlc5926WriteLedsPhysical.
            List<byte> tlc5926Data = new List<byte>(moduleParamSet.maxNumModules * portsPerModule / 8);
            for (int i = 0; i < tlc5926Data.Capacity; i++) {
                tlc5926Data.Add(0);
            }
			

            if (NumModules > moduleParamSet.maxNumModules) {
                return false;
            }
        
            for (int moduleNum = 0; moduleNum<NumModules; moduleNum++) {
                for (int portNum = 0; portNum < portsPerModule; portNum++) {
                    if (LedData[moduleNum * portsPerModule + portNum] != 0) {
                        // Each module occupies 6 bytes, and the table maps logical port n to the
                        // byte and bit it drives in that module. LedData must hold NumModules * 48
                        // entries.
                        tlc5926Data[moduleNum * 6 + Tlc5926OutputAddressToBitMask[portNum].bitAddress] |= Tlc5926OutputAddressToBitMask[portNum].bitMask;
                    } else {
                        tlc5926Data[moduleNum * 6 + Tlc5926OutputAddressToBitMask[portNum].bitAddress] &= (byte)(~Tlc5926OutputAddressToBitMask[portNum].bitMask & 0xFF);
                    }
                }
            }
            CmdTlc5926WriteLedsPhysical(NumModules, AutoStrobe, tlc5926Data);
            return true;
        }

        public void CmdTlc5926StrobeEnable(int StrobePulse, int Enable) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdTlc5926StrobeEnable);
            usbHid.FeatureReport.WriteUInt8(StrobePulse);
            usbHid.FeatureReport.WriteUInt8(Enable);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdTlc5946Init(int NumModules, int Intensity, int ClearOutputs) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdTlc5946Init);
            usbHid.FeatureReport.WriteUInt8(NumModules);
            usbHid.FeatureReport.WriteUInt8(Intensity);
            usbHid.FeatureReport.WriteUInt8(ClearOutputs);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }


        /// <summary>
        /// Each output port address addresses one BYTE
        /// </summary>
        public void CmdTlc5946WriteLeds8BitPhysical(int AutoStrobe, List<byte> LedData) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdTlc5946WriteLeds8Bit);
            usbHid.FeatureReport.WriteUInt8(AutoStrobe);
			usbHid.FeatureReport.WriteList(LedData, 16 * 3);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        public void CmdTlc5946WriteLeds8Bit(int AutoStrobe, List<byte> LedData) {
            CmdTlc5946WriteLeds8BitPhysical(AutoStrobe, LedData);
        }
    
        public void CmdTlc5946Strobe(int StrobePulse) {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdTlc5946Strobe);
            usbHid.FeatureReport.WriteUInt8(StrobePulse);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        // Read the current positions/values of up to 20 quadrature encoders, relative to the last read
        // Inputs:
        //    None
        // Outputs:
        //    Relative encoder values
        //        range is from -32768 to 32767
        //        values are supplied in inputs 0 through 4, 8 through 12, 16 through 20, 24 through 28, and 32 through 36
        public void CmdReadQuadratureEncodersRelative(ref short[] EncoderValues)
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadQuadratureEncoders);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            usbHid.FeatureReport.ReadPos = 3;
            for (int i=0; i<NumQuadratureEncoderInputs; i++) {
                short Val = (short)usbHid.FeatureReport.ReadUInt16();
                // On the first call no earlier position exists, so every delta is reported as 0.
                // Later calls subtract in 16-bit arithmetic, which wraps, e.g. 32767 followed by
                // -32768 gives +1.
                if (!ReadQuadratureEncodersFirstCall) {
                    EncoderValues[i] = (short)(Val - LastEncoderValues[i]);
                } else {
                    EncoderValues[i] = 0;
                }
                LastEncoderValues[i] = Val;
            }
            ReadQuadratureEncodersFirstCall = false;
        }

        // Read the current absolute positions/values of up to 20 quadrature encoders
        // Inputs:
        //    None
        // Outputs:
        //    Absolute encoder values
        //        range is from -32768 to 32767
        //        values are supplied in inputs 0 through 4, 8 through 12, 16 through 20, 24 through 28, and 32 through 36
        public void CmdReadQuadratureEncodersAbsolute(ref short[] EncoderValues)
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadQuadratureEncoders);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            usbHid.FeatureReport.ReadPos = 3;
            for (int i=0; i<NumQuadratureEncoderInputs; i++) {
                EncoderValues[i] = (short)usbHid.FeatureReport.ReadUInt16();
            }
        }

        // Read input ports 0 and 1 (40 bits total)
        // Also returns an 8-bit wide "history" mask that indicates whether each input has changed state since the last read
        //   bit 7 (MSb) is 1 if button 7 has changed state
        //   bit 6               is 1 if button 6 has changed state
        //   bit 5               is 1 if button 5 has changed state
        //   bit 4               is 1 if button 4 has changed state
        //   bit 3               is 1 if button 3 has changed state
        //   bit 2               is 1 if button 2 has changed state
        //   bit 1               is 1 if button 1 has changed state
        //   bit 0 (LSb)         is 1 if button 0 has changed state
        //
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   Input Data - pointer to an object which can hold an array
        //      of at least 40 byte objects
        //   
        // Return value:
        //   History - 8-bit wide history mask:
        //     bit 7 (MSb) is 1 if button 7 has changed state
        //     bit 6               is 1 if button 6 has changed state
        //     bit 5               is 1 if button 5 has changed state
        //     bit 4               is 1 if button 4 has changed state
        //     bit 3               is 1 if button 3 has changed state
        //     bit 2               is 1 if button 2 has changed state
        //     bit 1               is 1 if button 1 has changed state
        //     bit 0 (LSb)         is 1 if button 0 has changed state
        //
        //   Input data is an array of bytes where the index indicates
        //     the input and the first element of the array
        //     represents button #01. The following values are read:
        //     
        //    +--------+--------+--------+--------+--------+--------+
        //    |Elem. #0| Elem.#1| Elem.#2| Elem.#3| Elem.#4| Elem.#5|
        //    +--------+--------+--------+--------+--------+--------+
        //    |Button#1|Button#2|Button#3|Button#4|Button#5|Button#6|
        //    | values |  values|  values|  values|  values|  values|
        //    +--------+--------+--------+--------+--------+--------+
        public int CmdReadPortsWithHistory(ref byte[] InputData)
        {
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadPortsWithHistory);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            usbHid.FeatureReport.ReadPos = 3;
            int history = usbHid.FeatureReport.ReadUInt8();
            for (int i = 0; i < NumDigitalInputs; i++) {
                InputData[i] = (byte)usbHid.FeatureReport.ReadUInt8();
            }
            return history;
        }


        public void CmdInitExtensionPort(ExtModuleType extModuleType, int numModules, int bitsPerPort, int globalBrightness) {
            CurrExtModuleConfig.moduleType = extModuleType;
            CurrExtModuleConfig.numModules = numModules;
            CurrExtModuleConfig.bitsPerPort = bitsPerPort;

            // The cache holds the 40 internal ports first, then portsPerModule entries for each
            // external module, so 2 display modules give 40 + 2 * 8 = 56 entries.
            int numOutputs = ExtModuleParamSets[(int)ExtModuleType.InternalIo].portsPerModule +
                ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule * CurrExtModuleConfig.numModules;

            // Reinitialising replaces both caches with zeroed arrays, so every previously cached
            // output state is discarded.
            lastOutputData = new uint[numOutputs];
            nextOutputData = new uint[numOutputs];

            switch (extModuleType) {
                case ExtModuleType.DisplayDriver:
                    for (int i=0; i<numModules; i++) {
                        // The display driver takes the upper nibble of globalBrightness, e.g. 0xA7
                        // becomes 0x0A. The scan limit passed is the module's port count, 8.
                        CmdMax7219DisplayInit(i, 0x00, (globalBrightness >> 4) & 0x0F, ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule);
                    }
                    break;

                case ExtModuleType.LedDriver2:
                    CmdTlc5926Init(numModules, globalBrightness & 0xFF, 1);
                    break;

                case ExtModuleType.LedDriver3:
                    // LedDriver3 receives bits 2 to 7 of globalBrightness as a 6-bit value, e.g.
                    // 0xFF becomes 0x3F. LedDriver2 receives the full low byte.
                    CmdTlc5946Init(numModules, (globalBrightness >> 2) & 0x3F, 1);
                    break;
            }
        }

        /// <summary>
        /// Computes the cache address for output writes.
        /// The module, the connector and a port is encoded in the variables.
        /// </summary>
        /// <param name="moduleNum">Index of the external module, 0 = internal</param>
        /// <param name="connectorNum">Index of the connector in internal I/O module. Ignored, when moduleNum > 0.</param>
        /// <param name="portNum">Index of the port in the connector.</param>
        /// <returns></returns>
        public int GetOutputCacheAddr(int moduleNum, int connectorNum, int portNum) {
            int addr;

            // Internal ports map to connector * 20 + port. Any other address lands after the 40
            // internal ports; for example module 1, connector 1, port 3 on a LedDriver2 gives 40 +
            // 0 * 48 + 20 + 3 = 63.
            if ((moduleNum == 0) && (((connectorNum + 1) * portNum) < ExtModuleParamSets[(int)ExtModuleType.InternalIo].portsPerModule)) {
                addr = ExtModuleParamSets[(int)ExtModuleType.InternalIo].portsPerConnector * connectorNum + portNum;
            } else {
                addr = ExtModuleParamSets[(int)ExtModuleType.InternalIo].portsPerModule + (moduleNum - 1) * ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule
                    + connectorNum * ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerConnector + portNum;
            }
            return addr;
        }

        /// <summary>
        /// writes an output port and optionally triggers the data transfer
        /// valid are only ONLY outputs!!
        /// </summary>
        public void WriteOutputPort(int portCacheAddr, uint data, OutputOperators outputOperator, bool triggerTransfer) { 
            // Addresses past the cache are ignored without any error.
            if (portCacheAddr >= lastOutputData.Length) {
                return;
            }

            switch (outputOperator) {
                case OutputOperators.PlainWrite:
                    nextOutputData[portCacheAddr] = data;
                    break;

                case OutputOperators.And:
                    nextOutputData[portCacheAddr] = nextOutputData[portCacheAddr] & data;
                    break;

                case OutputOperators.Or:
                    nextOutputData[portCacheAddr] = nextOutputData[portCacheAddr] | data;
                    break;

                case OutputOperators.Xor:
                    nextOutputData[portCacheAddr] = nextOutputData[portCacheAddr] ^ data;
                    break;
            }
            if (triggerTransfer) {
                UpdateOutputPorts();
            }
        }


        /// <summary>
        /// writes an output port of a connector and optionally triggers the data transfer
        /// valid are only ONLY outputs!!
        /// </summary>
        /// <param name="moduleNum">module in which the port is</param>
        /// <param name="connectorNum">connector in which the port is</param>
        /// <param name="portNum">index of the port in the connector</param>
        /// <param name="data">datum for the port</param>
        /// <param name="triggerTransfer">immediately update port setting in the Arcaze device</param>
        public void WriteOutputPort(int moduleNum, int connectorNum, int portNum, uint data, OutputOperators outputOperator, bool triggerTransfer) { 
            WriteOutputPort(GetOutputCacheAddr(moduleNum, connectorNum, portNum), data, outputOperator, triggerTransfer);
        }


        /// <summary>
        /// Writes the output ports valid are only valid for OUTPUTS!
        /// Caution when writing to more than one external module!!
        /// </summary>
        /// <param name="moduleNum">Address of the module or 0 for internal connector</param>
        /// <param name="data">Sequence of datum</param>
        /// <param name="outputOperator">Operator for combining new data with values in cache</param>
        /// <returns>Success</returns>
        public bool WriteOutputPorts(int moduleNum, int connectorNum, int portNum, List<uint> data, OutputOperators outputOperator, bool triggerTransfer) {
            int portCacheAddr = GetOutputCacheAddr(moduleNum, connectorNum, portNum);
            for (int i=0; i<data.Count; i++) {
                // Stops at the first address outside the cache; ports written before that stay
                // changed in the cache and are not sent.
                if ((portCacheAddr + i) >= lastOutputData.Length) {     // Address out of range
                    return false;
                }
                WriteOutputPort(portCacheAddr + i, data[i], outputOperator, false);                
            }
            if (triggerTransfer) {
                UpdateOutputPorts();
            }
            return true;
        }


        public void WriteOutputPortsBitMask(int moduleNum, int connectorNum, int portNum, ulong data, int numBits, OutputOperators outputOperator, bool triggerTransfer) {
            uint hiVal = ExtModuleParamSets[(int)ExtModuleType.InternalIo].defaultHighValue;
            // Bit n of data sets port n to the internal high value 1 or to 0, so numBits can be at
            // most 64.
            List<uint> outData = new List<uint>(numBits);

            ulong mask = 1;
            for (int bitNum=0; bitNum<numBits; bitNum++) {
                if ( (data & mask) != 0) {
                    outData.Add(hiVal);
                } else {
                    outData.Add(0);
                }
                mask <<= 1;
            }
            WriteOutputPorts(moduleNum, connectorNum, portNum, outData, outputOperator, triggerTransfer);
        }


        /// <summary>
        /// Outputs are sent only where the cache differs from the last state sent. The internal
        /// connectors go first as one 20-bit mask each, then each external module as one block.
        /// </summary>
        public bool UpdateOutputPorts() {
            uint InVal, BitMask;
            bool Modified;
            int portCacheAddr = 0;

            for (int connectorNum=0; connectorNum < ExtModuleParamSets[(int)ExtModuleType.InternalIo].connectorsPerModule; connectorNum++) {
                InVal = 0;
                BitMask = 1;
                Modified = false;

                for (int portNum = 0; portNum < ExtModuleParamSets[(int)ExtModuleType.InternalIo].portsPerConnector; portNum++) {
                    // A port counts as on whenever its value is non-zero, and port n of the
                    // connector becomes bit n of the mask.
                    if (nextOutputData[portNum + portCacheAddr] > 0) {
                        InVal += BitMask;
                    }
                    BitMask <<= 1;

                    if (lastOutputData[portNum + portCacheAddr] != nextOutputData[portNum + portCacheAddr]) {
                        Modified = true;
                        lastOutputData[portNum + portCacheAddr] = nextOutputData[portNum + portCacheAddr];
                    }
                }
                if (Modified) {
                    CmdSetPort(connectorNum, (int)InVal, PortAction.Set);
                }   
                portCacheAddr += ExtModuleParamSets[(int)ExtModuleType.InternalIo].portsPerConnector;
            }


            // portCacheAddr already points past the 40 internal ports here, so module n starts at
            // 40 + n * portsPerModule.
            for (int moduleNum = 0; moduleNum < CurrExtModuleConfig.numModules; moduleNum++) {
                Modified = false;
                for (int portNum=0; portNum < ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule; portNum++) {
                    if (lastOutputData[portNum + portCacheAddr] != nextOutputData[portNum + portCacheAddr]) {
                        Modified = true;
                        break;
                    }
                }
                if (Modified) {
                    List<uint> data = new List<uint>(ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule);
                    for (int portNum = 0; portNum < ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule; portNum++) {
                        data.Add(nextOutputData[portNum + portCacheAddr]);
                        lastOutputData[portNum + portCacheAddr] = nextOutputData[portNum + portCacheAddr];
                    }

                    switch (CurrExtModuleConfig.moduleType) {
                        // For LedDriver3 the cache is marked as sent even though nothing is
                        // written to the device.
                        case ExtModuleType.LedDriver3:
                            break;

                        case ExtModuleType.DisplayDriver:
                            CmdMax7219WriteDigits(moduleNum, data, ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule);
                            break;

                        case ExtModuleType.LedDriver2:
                            data.Clear();
                            // LedDriver2 sends every external port of every module in a single
                            // call, starting at cache index 40, then returns so the remaining
                            // modules are not visited again.
                            for (int i=NumDigitalInputs; i<nextOutputData.Length; i++) {
                                data.Add(nextOutputData[i]);
                            }
                            CmdTlc5926WriteLeds(CurrExtModuleConfig.numModules, 1, data);
                            return true;
                    }
                } 
                portCacheAddr += ExtModuleParamSets[(int)CurrExtModuleConfig.moduleType].portsPerModule;
            }
            return true;
        }


        #endregion
        
        #region high-level commands
        // This command can be used to write data to the Arcaze's RAM buffer. Note that
        // a maximum of MaxDataSize bytes can be written in a single USB transfer. To write
        // more than that number of bytes, the time transfer can be broken up into multiple
        // write operations. Minimal error checking is done by this routine, so make
        // sure that the destAddr and maxBytes parameters are set properly!  This
        // function has built-in sanity checks which should make it about as safe
        // as this sort of thing gets.
        //
        // Input parameters (out):
        //   list - list containing the bytes to write to RAM
        //
        // Input parameters (in):
        //   maxBytes - maximum number of bytes to write
        //
        // Return value:
        //   number of bytes written
        public int CmdWriteRam(int destAddr, int sourceAddr, int maxBytes, List<Byte> list) {
            // The chunk is clamped three times: to MaxDataSize (50), to the end of the 4096-byte
            // RAM buffer, and to the bytes left in the list. For example destAddr 4080 gives at
            // most 16 bytes.
            int nbytes     = maxBytes;
            if (nbytes > MaxDataSize) {
                nbytes = MaxDataSize;
            }
            if ((destAddr + nbytes) > FlashRamSize) {
                nbytes = FlashRamSize - destAddr;
            }
            if (nbytes > (list.Count() - sourceAddr)) {
                nbytes = list.Count() - sourceAddr;
            }  
       
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdWriteToRam);
            usbHid.FeatureReport.WriteUInt16(destAddr);
            usbHid.FeatureReport.WriteUInt8(nbytes);
            // The returned value is what WriteList reports, and WriteRam adds it to its running
            // count of bytes written.
            int Result = usbHid.FeatureReport.WriteList(list.GetRange(sourceAddr, nbytes), nbytes);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            return Result;
        }


        // This utility function reads an entire flash memory sector into
        // the Arcaze's RAM buffer. Note that the data must be read out
        // of the RAM buffer using the CmdReadRam() function.
        //
        // Input parameters (out):
        //   sector - the sector number to read
        //
        // Input parameters (in):
        //   None

        public void CmdCopyFlashToRam(int sector) {
            
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdCopyFlashToRam);
            usbHid.FeatureReport.WriteUInt8(sector);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            
        }


        // This utility function programs an entire flash memory sector from
        // the Arcaze's RAM buffer. A fixed-size chunk of data is read
        // from the RAM buffer and programmed to the specified flash sector.
        //
        // Input parameters (out):
        //   sector - the sector number to read
        //
        // Input parameters (in):
        //   None
        public void CmdProgRamToFlash(int sector) {
            
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdProgRamToFlash);
            usbHid.FeatureReport.WriteUInt8(sector);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            
        }


        // This utility function erases all flash memory sectors currently being
        // used by the configuration.
        //
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   None
        public void CmdClearFlash() {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdClearFlash);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            
        }

        // This utility function clears the Arcaze's RAM buffer.
        //
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   None
        public void CmdClearRam() {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdClearRam);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }


        // This utility function is used to mark the Arcaze configuration as valid
        // following a successful firmware update. It can also be used to validate
        // a configuration that has already been loaded without the
        // CmdCopyFlashToRam() function, as that function also sets the valid
        // configuration tag in RAM.  Arcaze configurations flashed via this
        // method would have to update the RAM manually.
        //
        // Input parameters (out):
        //   hash - buffer containing the MD5 hash of the Arcaze
        //          configuration. This must be 16 bytes in size.
        //
        // Input parameters (in):
        //   None
        //
        // Return value:
        //   result code indicating success or failure
        public bool CmdValidateConfig(byte[] hash) {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdValidateConfig);
            usbHid.FeatureReport.WriteArray(hash, 0, hash.Length);
            usbHid.FeatureReport.Set();
            
            // A reply status of 0 counts as success; -1, no reply, does not.
            return usbHid.FeatureReport.Get() == 0;
            
        }


        // This utility function is used to mark the Arcaze configuration as NOT available
        // No configuration is loaded and all buttons and LEDs are disabled
        //
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   None
        public void CmdInvalidateConfig() {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdInvalidateConfig);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            
        }


        // This utility function is used to tell the Arcaze to begin
        // execution of all macros referenced by the configuration.
        //
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   None
        public void CmdStartMacros() {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdStartMacros);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        // This utility function is used to tell the Arcaze to stop execution
        // of all macros referenced by the configuration.
        //
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   None

        public void CmdStopMacros() {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdStopMacros);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
        }

        // This utility function reads the current basic Arcaze status that
        // determines if the Arcaze has a configuration or not.
        // 
        // Input parameters (out):
        //   None
        //
        // Input parameters (in):
        //   None
        public ConfigState CmdReadStatus() {
            
            usbHid.FeatureReport.Clear();
            usbHid.FeatureReport.WriteUInt8(0);
            usbHid.FeatureReport.WriteUInt8(CmdIdReadStatus);
            usbHid.FeatureReport.Set();
            usbHid.FeatureReport.Get();
            // The status byte at offset 3 is cast directly, so values other than 0xff, 0xfe and
            // 0xfc fall outside the named ConfigState values.
            return (ConfigState)usbHid.FeatureReport.ReadUInt8(3);
            
        }

        // This utility function copies a list of bytes into the Arcaze RAM buffer
        // in chunks, using CmdWriteRam() to do all the work.
        //
        // Input parameters (out):
        //   list - list of bytes which should be copied into RAM buffer
        //
        // Input parameters (in):
        //   destAddr - the destination address where the buffer data should be
        //              written to in RAM
        //   sourceAddr - the index of the first byte in the list
        //   maxBytes - maximum number of bytes to be written
        //
        // Return value:
        //   number of bytes written
        public int WriteRam(int destAddr, int sourceAddr, int maxBytes, List<Byte> list) {
            int count = 0;
            // The count is limited first by the bytes left in the list, then by maxBytes, then by
            // the end of the 4096-byte buffer; e.g. destAddr 4000 with 200 bytes gives 96.
            int numBytes = list.Count() - sourceAddr;

            if (numBytes > maxBytes) {
                numBytes = maxBytes;
            }

            if ((destAddr + numBytes) > FlashRamSize) {
                numBytes = FlashRamSize - destAddr;
            }
            
            // WriteRam clears the whole RAM buffer before writing, so any data already placed
            // there by an earlier call is lost.
            CmdClearRam();
            
            // The loop relies on every CmdWriteRam call returning a positive count; a return of 0
            // would repeat forever.
            while ((numBytes-count) > 0) {
                count += CmdWriteRam(destAddr + count, sourceAddr + count, numBytes - count, list);
            }
            
            return count;
        }

        // This utility function reads the Arcaze RAM buffer into a buffer in PC memory.
        // Note that we reuse CmdReadRam() to actually do all the work.
        // 
        // Input parameters (out):
        //   Nothing
        //
        // Input parameters (in):
        //   sourceAddr - the source address of the RAM buffer data to read
        //   count - number of bytes to be read
        //
        // Return value:
        //   list containing the data that has been read
        public List<Byte> ReadRam(int sourceAddr, int count) {
            List<Byte> list = new List<Byte>(count);
            // Each chunk adds whatever the device returns; a chunk of zero bytes ends the read
            // early. The last chunk can overshoot, which is why the result is trimmed to count.
            while (list.Count < count) {
                List<Byte> chunk = CmdReadRam(sourceAddr + list.Count);
                if (chunk.Count == 0) {
                    break;
                }
                list.AddRange(chunk);
            }
            return list.GetRange(0, Math.Min(count, list.Count));
        }

        public bool FlashSector(List<byte> list) {
            CmdClearFlash();
            int count = WriteRam(0, 0, FlashRamSize, list);
            CmdProgRamToFlash(0);
            return count == list.Count();
        }

        // This function programs flash memory with the specified configuration image,
        // one sector at a time.
        //
        // Input parameters (out):
        //   None
        //          
        // Input parameters (in):
        //   Nothing
        //
        // Return value:
        //   true
        public bool FlashConfig(List<byte> list) {
            int count = 0;
            int sector = 0;
            
            // All configuration sectors are erased once before any sector is programmed; each pass
            // then clears RAM, fills it and programs one sector.
            CmdClearFlash();
            do {
                // Erase RAM buffer, write a chunk of data to the buffer,
                // CmdProgRamToFlash will program the chunk to the target sector
                CmdClearRam();
                // The source offset advances by one full FlashRamSize per sector, e.g. sector 2
                // copies list bytes from 8192 onward into RAM address 0. The loop runs at least
                // once, so even an empty list programs sector 0.
                count += WriteRam(0, sector * FlashRamSize, FlashRamSize, list);
                CmdProgRamToFlash(sector);
                sector++;
            } while (count < list.Count());
            
            return true;
        }

        // Get the configuration size from the device.  The config size is stored in the
        // first two bytes at ConfigOffset of the first flash sector.
        //
        // Input parameters (in):
        //   Nothing
        //
        // Return value:
        //   Calculated dimension value of the Arcaze ConfigurationBanks
        public int GetConfigSize() {
            List<byte> planeLengths;
                                    
            CmdCopyFlashToRam(0);
            planeLengths = CmdReadRam(ConfigOffset);
            if (planeLengths.Count < 4) {
                return 0;
            }
            // The size is stored little-endian in the first two bytes read at ConfigOffset; for
            // example bytes 0x34, 0x12 give 0x1234 = 4660. At least four bytes must come back or 0
            // is returned.
            return planeLengths[0] + (planeLengths[1] << 8);
        }

        // This function restores the Arcaze configuration from flash for saving to
        // a file on disk.  This function also checks the validity of the configuration.
        //
        // Input parameters (out):
        //   config - list receiving the configuration bytes
        //
        // Input parameters (in): none
        //
        // Return value:
        //   Validity of the Arcaze Configuration
        public ConfigState ReadConfig(ref List<byte> config) {
            int sector = 0;
            int numBytes = 0;

            // first, see if the Arcaze config is OK
            // it would be poor form to try and store a bogus configuration
            if (CmdReadStatus() != ConfigState.ValidConfig) {
                return ConfigState.InValidConfig;
            }

            int configSize = GetConfigSize();
            // Flash sector 0 holds ConfigOffset (0x100) bytes ahead of the configuration, so a
            // 1000-byte configuration needs 1256 bytes read before those leading bytes are
            // removed.
            int readSize = configSize + ConfigOffset;
            do {
                // make sure our read size doesn't exceed the RAM buffer size
                // CmdCopyFlashToRam can always read a whole RAM buffer size
                // so numBytes may be greater than readSize
                numBytes = readSize;
                if (numBytes > FlashRamSize) {
                    numBytes = FlashRamSize;
                }

                // read a sector from flash
                CmdCopyFlashToRam(sector++);
                // read from the RAM buffer, add the new bytes to the array.  
                config.AddRange(ReadRam(0, numBytes));
                // how many bytes left in configuration
                readSize = configSize + ConfigOffset - config.Count();
            } while (readSize > 0);             // while bytes left to read...
            
            // remove the leading bytes before the configuration data
            config.RemoveRange(0, ConfigOffset);
            return ConfigState.ValidConfig;
        }

        #endregion
    }
}
