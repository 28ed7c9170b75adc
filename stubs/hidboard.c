/*
 * Stand-in for the USB HID input/output board, for machines that have none. It is not the
 * board's firmware: it exports the hid.dll and kernel32 calls that src/HidApi.cs declares
 * (SyviRen.Usb.dll.config maps both DLLs here under Mono), opens the one device path
 * STUB_DEVICE_PATH, and answers the feature report commands that ArcazeCommand sends,
 * holding the board's state. The stub_* calls at the end are for tests alone.
 *
 * Request: byte 0 report id 0, byte 1 command id, parameters from byte 2.
 * Reply:   byte 1 the command id, byte 2 the status (0 ok, 1 unknown command, 2 bad
 *          parameter), data from byte 3.
 */
#include <stdio.h>
#include <string.h>

#define STUB_DEVICE_PATH "stub-board"
#define STUB_HANDLE      0x5eed
#define REPORT_SIZE      65
#define RAM_SIZE         4096
#define NUM_SECTORS      8
#define NUM_PINS         40
#define PINS_PER_PORT    20
#define NUM_ADC          6
#define NUM_ENCODERS     20
#define NUM_DISPLAYS     16
#define TLC5926_BYTES    60
#define TLC5946_BYTES    48

#define NO_CONFIG        0xff
#define VALID_CONFIG     0xfe
#define INVALID_CONFIG   0xfc

static const char serialNumber[] = "STUB-0001";
static int opened;
static unsigned char reply[REPORT_SIZE];

/* The board's state; stub_reset returns it to power-on. */
static struct {
	int initialised;
	unsigned char ram[RAM_SIZE];
	unsigned char flash[NUM_SECTORS][RAM_SIZE];
	int configState;
	int macrosRunning, timerIrq, configNumber;
	unsigned char pinOutput[NUM_PINS], pinLevelOut[NUM_PINS], pinLevelIn[NUM_PINS];
	unsigned char lastReadLevel[8], seenLevel[8];
	int history;
	unsigned short adc[NUM_ADC];
	short encoder[NUM_ENCODERS];
	unsigned char max7219[NUM_DISPLAYS][16];
	unsigned char tlc5926Shift[TLC5926_BYTES], tlc5926Latch[TLC5926_BYTES];
	int tlc5926Enabled;
	unsigned char tlc5946Shift[TLC5946_BYTES], tlc5946Latch[TLC5946_BYTES];
	int silent; /* 1: feature reads fail; 2: they never echo the command */
} b;

static void initialise(void)
{
	if (b.initialised)
		return;
	memset(b.flash, 0xff, sizeof(b.flash));
	b.configState = NO_CONFIG;
	/* Inputs are pulled up: a released input reads high. */
	memset(b.pinLevelIn, 1, NUM_PINS);
	memset(b.lastReadLevel, 1, 8);
	memset(b.seenLevel, 1, 8);
	b.initialised = 1;
}

static int level(int pin)
{
	return b.pinOutput[pin] ? b.pinLevelOut[pin] : b.pinLevelIn[pin];
}

/* Marks each of inputs 0..7 whose level changed since it was last looked at. */
static void noteLevels(void)
{
	int i;

	for (i = 0; i < 8; i++) {
		if (level(i) != b.seenLevel[i])
			b.history |= 1 << i;
		b.seenLevel[i] = level(i);
	}
}

static int readU16(const unsigned char *p)
{
	return p[0] | (p[1] << 8);
}

static unsigned int readU32(const unsigned char *p)
{
	return p[0] | (p[1] << 8) | (p[2] << 16) | ((unsigned int)p[3] << 24);
}

static void putLevels(unsigned char *p)
{
	int i;

	for (i = 0; i < NUM_PINS; i++)
		p[i] = (unsigned char)level(i);
}

/* Carries out one command; returns the reply status. */
static int execute(const unsigned char *req, unsigned char *data)
{
	int i, n, addr;
	unsigned int bits;

	switch (req[1]) {
	case 2: /* ReadRam: address; reply address, count in byte 5, data from 6 */
		addr = readU16(req + 2);
		n = addr < RAM_SIZE ? RAM_SIZE - addr : 0;
		if (n > REPORT_SIZE - 6)
			n = REPORT_SIZE - 6;
		data[0] = req[2];
		data[1] = req[3];
		data[2] = (unsigned char)n;
		memcpy(data + 3, b.ram + addr, n);
		return 0;
	case 3: /* WriteToRam: address, count, data */
		addr = readU16(req + 2);
		n = req[4];
		if (addr + n > RAM_SIZE || 5 + n > REPORT_SIZE)
			return 2;
		memcpy(b.ram + addr, req + 5, n);
		return 0;
	case 4: /* CopyFlashToRam: sector */
		if (req[2] >= NUM_SECTORS)
			return 2;
		memcpy(b.ram, b.flash[req[2]], RAM_SIZE);
		return 0;
	case 5: /* ClearFlash */
		memset(b.flash, 0xff, sizeof(b.flash));
		b.configState = NO_CONFIG;
		return 0;
	case 6: /* ProgRamToFlash: sector */
		if (req[2] >= NUM_SECTORS)
			return 2;
		memcpy(b.flash[req[2]], b.ram, RAM_SIZE);
		return 0;
	case 7: /* ClearRam */
		memset(b.ram, 0, RAM_SIZE);
		return 0;
	case 8: /* ReadPorts: changed mask of inputs 0..7 since the last read, then 40 levels */
		for (i = 0; i < 8; i++) {
			if (level(i) != b.lastReadLevel[i])
				data[0] |= 1 << i;
			b.lastReadLevel[i] = (unsigned char)level(i);
		}
		putLevels(data + 1);
		return 0;
	case 12: /* ValidateConfig: 16-byte hash */
		b.configState = VALID_CONFIG;
		return 0;
	case 13: /* InvalidateConfig */
		b.configState = INVALID_CONFIG;
		return 0;
	case 15: /* ReadBootSerialNumber */
		strcpy((char *)data, serialNumber);
		return 0;
	case 17: /* ReadStatus */
		data[0] = (unsigned char)b.configState;
		return 0;
	case 21: /* StartMacros */
		b.macrosRunning = 1;
		return 0;
	case 22: /* StopMacros */
		b.macrosRunning = 0;
		return 0;
	case 23: /* PrintMacros */
		fprintf(stderr, "board: macros %s, timer irq %s, configuration %d\n",
			b.macrosRunning ? "running" : "stopped", b.timerIrq ? "on" : "off", b.configNumber);
		return 0;
	case 24: /* SetTimerIRQ: enabled */
		b.timerIrq = req[2];
		return 0;
	case 25: /* PrintInReports */
		fprintf(stderr, "board: inputs ");
		for (i = 0; i < NUM_PINS; i++)
			fputc('0' + level(i), stderr);
		fputc('\n', stderr);
		return 0;
	case 26: /* PrintADC */
		fprintf(stderr, "board: adc");
		for (i = 0; i < NUM_ADC; i++)
			fprintf(stderr, " %d", b.adc[i]);
		fputc('\n', stderr);
		return 0;
	case 27: /* ReadADC: 6 values of 16 bits */
		for (i = 0; i < NUM_ADC; i++) {
			data[2 * i] = b.adc[i] & 0xff;
			data[2 * i + 1] = b.adc[i] >> 8;
		}
		return 0;
	case 28: /* SetConfig: number */
		b.configNumber = req[2];
		return 0;
	case 29: /* SetPinDirection: pin, direction (nonzero: output) */
	case 30: /* SetPin: pin, level */
		if (req[2] >= NUM_PINS)
			return 2;
		if (req[1] == 29)
			b.pinOutput[req[2]] = req[3] != 0;
		else
			b.pinLevelOut[req[2]] = req[3] != 0;
		noteLevels();
		return 0;
	case 31: /* SetPortDirection: port, 20-bit mask of outputs */
	case 32: /* SetPort: port, 20-bit value, action On, Off or Set */
		if (req[2] > 1)
			return 2;
		bits = readU32(req + 3);
		for (i = 0; i < PINS_PER_PORT; i++) {
			unsigned char *pin = req[1] == 31 ? &b.pinOutput[req[2] * PINS_PER_PORT + i]
			                                   : &b.pinLevelOut[req[2] * PINS_PER_PORT + i];
			int bit = (bits >> i) & 1;
			if (req[1] == 31 || req[7] == 2)
				*pin = bit;
			else if (bit)
				*pin = req[7] == 0;
		}
		noteLevels();
		return 0;
	case 33: /* Max7219DisplayInit: display, decode mode, intensity, scan limit */
		if (req[2] >= NUM_DISPLAYS)
			return 2;
		b.max7219[req[2]][9] = req[3];
		b.max7219[req[2]][10] = req[4];
		b.max7219[req[2]][11] = req[5];
		b.max7219[req[2]][12] = 1;
		return 0;
	case 34: /* Max7219WriteReg: display, register, value */
		if (req[2] >= NUM_DISPLAYS)
			return 2;
		b.max7219[req[2]][req[3] & 0x0f] = req[4];
		return 0;
	case 35: /* Max7219ReadReg: display, register, count */
		if (req[2] >= NUM_DISPLAYS || req[3] + req[4] > 16)
			return 2;
		memcpy(data, &b.max7219[req[2]][req[3]], req[4]);
		return 0;
	case 36: /* Max7219WriteDigits: display, 8 digits, digits mask */
		if (req[2] >= NUM_DISPLAYS)
			return 2;
		memcpy(&b.max7219[req[2]][1], req + 3, 8);
		return 0;
	case 37: /* Tlc5926Init: modules, intensity, clear outputs */
		if (req[4]) {
			memset(b.tlc5926Shift, 0, TLC5926_BYTES);
			memset(b.tlc5926Latch, 0, TLC5926_BYTES);
		}
		b.tlc5926Enabled = 1;
		return 0;
	case 38: /* Tlc5926WriteLeds: modules, auto strobe, 6 bytes a module */
		if (req[2] > 10)
			return 2;
		memcpy(b.tlc5926Shift, req + 4, req[2] * 6);
		if (req[3])
			memcpy(b.tlc5926Latch, b.tlc5926Shift, TLC5926_BYTES);
		return 0;
	case 39: /* Tlc5926StrobeEnable: strobe pulse, enable */
		if (req[2])
			memcpy(b.tlc5926Latch, b.tlc5926Shift, TLC5926_BYTES);
		b.tlc5926Enabled = req[3] != 0;
		return 0;
	case 40: /* Tlc5946Init: modules, intensity, clear outputs */
		if (req[4]) {
			memset(b.tlc5946Shift, 0, TLC5946_BYTES);
			memset(b.tlc5946Latch, 0, TLC5946_BYTES);
		}
		return 0;
	case 42: /* Tlc5946WriteLeds8Bit: auto strobe, 48 bytes */
		memcpy(b.tlc5946Shift, req + 3, TLC5946_BYTES);
		if (req[2])
			memcpy(b.tlc5946Latch, b.tlc5946Shift, TLC5946_BYTES);
		return 0;
	case 43: /* Tlc5946Strobe: strobe pulse */
		if (req[2])
			memcpy(b.tlc5946Latch, b.tlc5946Shift, TLC5946_BYTES);
		return 0;
	case 44: /* ReadQuadratureEncoders: 20 counts of 16 bits */
		for (i = 0; i < NUM_ENCODERS; i++) {
			data[2 * i] = b.encoder[i] & 0xff;
			data[2 * i + 1] = (b.encoder[i] >> 8) & 0xff;
		}
		return 0;
	case 45: /* ReadPortsWithHistory: inputs 0..7 that changed since the last read, then 40 levels */
		noteLevels();
		data[0] = (unsigned char)b.history;
		b.history = 0;
		putLevels(data + 1);
		return 0;
	}
	return 1;
}

int CreateFile(const char *fileName, unsigned int access, unsigned int share, void *security,
	unsigned int disposition, unsigned int flags, int templateFile)
{
	if (fileName == NULL || strcmp(fileName, STUB_DEVICE_PATH) != 0)
		return -1;
	initialise();
	opened = 1;
	return STUB_HANDLE;
}

int CloseHandle(int handle)
{
	if (handle != STUB_HANDLE || !opened)
		return 0;
	opened = 0;
	return 1;
}

unsigned char HidD_GetPreparsedData(int handle, void **preparsedData)
{
	if (handle != STUB_HANDLE || !opened)
		return 0;
	*preparsedData = (void *)&opened;
	return 1;
}

unsigned char HidD_FreePreparsedData(void *preparsedData)
{
	return preparsedData == (void *)&opened;
}

/* HIDP_CAPS: Usage, UsagePage, then the input, output and feature report lengths. */
int HidP_GetCaps(void *preparsedData, unsigned short *caps)
{
	if (preparsedData != (void *)&opened)
		return (int)0xc0110001;
	memset(caps, 0, 64);
	caps[4] = REPORT_SIZE;
	return 0x00110000;
}

unsigned char HidD_SetFeature(int handle, unsigned char *buffer, int length)
{
	unsigned char request[REPORT_SIZE] = {0};

	if (handle != STUB_HANDLE || !opened || length < 2)
		return 0;
	memcpy(request, buffer, length < REPORT_SIZE ? length : REPORT_SIZE);
	memset(reply, 0, REPORT_SIZE);
	reply[1] = request[1];
	reply[2] = (unsigned char)execute(request, reply + 3);
	return 1;
}

unsigned char HidD_GetFeature(int handle, unsigned char *buffer, int length)
{
	if (handle != STUB_HANDLE || !opened || b.silent == 1)
		return 0;
	memcpy(buffer, reply, length < REPORT_SIZE ? length : REPORT_SIZE);
	if (b.silent == 2)
		buffer[1] = 0;
	return 1;
}

/* For tests alone: power-on state, what reaches the board from outside, and what it was sent. */
void stub_reset(void)
{
	memset(&b, 0, sizeof(b));
	initialise();
}

void stub_set_input(int pin, int high)
{
	b.pinLevelIn[pin] = high != 0;
	noteLevels();
}

void stub_set_silent(int mode)
{
	b.silent = mode;
}

void stub_set_adc(int channel, int value)
{
	b.adc[channel] = (unsigned short)value;
}

void stub_set_encoder(int index, int count)
{
	b.encoder[index] = (short)count;
}

int stub_port_output(int port)
{
	int i, bits = 0;

	for (i = 0; i < PINS_PER_PORT; i++)
		bits |= b.pinLevelOut[port * PINS_PER_PORT + i] << i;
	return bits;
}

void stub_settings(int *macros, int *timer, int *config)
{
	*macros = b.macrosRunning;
	*timer = b.timerIrq;
	*config = b.configNumber;
}

int stub_max7219_reg(int display, int reg)
{
	return b.max7219[display][reg];
}

/* The LED data latched to the outputs; the TLC5926 shows none while disabled. */
int stub_tlc5926_led_byte(int index)
{
	return b.tlc5926Enabled ? b.tlc5926Latch[index] : 0;
}

int stub_tlc5946_led_byte(int index)
{
	return b.tlc5946Latch[index];
}
