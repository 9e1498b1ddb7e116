/*
 * Stand-in for the DK2 dongle and its driver (dk2win32.dll / dk2win64.dll); not the maker's driver.
 * Built as libdk2win32.so and libdk2win64.so so that DK2.cs runs on a machine without the device.
 * It simulates one DK2 in its own memory, attached only while DK2_STUB_ID is set (its Id);
 * DK2_STUB_PASSWORD is its write password and DK2_STUB_COUNTER its down counter, in decimal.
 * The environment is read at each call.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MEMORY_SIZE 256
#define FOUND_DATAREG 0x2D4B

enum { DK2_OK, DK2_NOT_FOUND, DK2_BAD_ADDRESS, DK2_ACCESS_DENIED, DK2_FILE_UNREADABLE, DK2_FILE_TOO_LONG };

static const char *messages[] = {
	"No error",
	"No DK2 found",
	"Bad address: the range lies outside the DK2 memory",
	"Access denied: wrong password",
	"The update file can't be read",
	"The update file is longer than the DK2 memory",
};

static uint32_t last_error;
static uint16_t found_datareg;
static unsigned char memory[MEMORY_SIZE];
static int16_t access_flags;

/* Keeps code as the last error; true when it is DK2_OK. */
static int set_error(uint32_t code)
{
	last_error = code;
	return code == DK2_OK;
}

/* Whether bytes start with the bytes of the environment variable name; false when it is unset. */
static int starts_with_env(const unsigned char *bytes, const char *name)
{
	const char *value = getenv(name);
	return bytes != NULL && value != NULL && memcmp(bytes, value, strlen(value)) == 0;
}

static int is_found(uint16_t DataReg, const unsigned char *Id)
{
	return set_error(DataReg != 0 && DataReg == found_datareg && starts_with_env(Id, "DK2_STUB_ID") ? DK2_OK : DK2_NOT_FOUND);
}

static int in_memory(uint16_t Address, uint16_t Count)
{
	return set_error(Address + Count <= MEMORY_SIZE ? DK2_OK : DK2_BAD_ADDRESS);
}

/* xorshift32 seeded by Seed, one byte a step, written over Buffer or XORed into it. */
static void generate(uint16_t Seed, unsigned char *Buffer, uint16_t Count, int xor_into)
{
	uint32_t state = Seed * 2654435761u + 1;
	for (uint16_t i = 0; i < Count; i++) {
		state ^= state << 13;
		state ^= state >> 17;
		state ^= state << 5;
		Buffer[i] = (xor_into ? Buffer[i] : 0) ^ (unsigned char)(state >> 24);
	}
}

int DK2DriverInstalled(void)
{
	set_error(DK2_OK);
	return 1;
}

uint16_t FindDK2(const unsigned char *Id, const unsigned char *PKey)
{
	(void)PKey;
	found_datareg = starts_with_env(Id, "DK2_STUB_ID") ? FOUND_DATAREG : 0;
	set_error(found_datareg ? DK2_OK : DK2_NOT_FOUND);
	return found_datareg;
}

void DK2ReadRandomNumbers(uint16_t DataReg, const unsigned char *Id, uint16_t Seed, unsigned char *Buffer, uint16_t Count)
{
	if (is_found(DataReg, Id))
		generate(Seed, Buffer, Count, 0);
}

/* A second pass with the same Seed XORs the same bytes out again. */
void DK2ThroughEncryption(uint16_t DataReg, const unsigned char *Id, uint16_t Seed, unsigned char *Buffer, uint16_t Count)
{
	if (is_found(DataReg, Id))
		generate(Seed, Buffer, Count, 1);
}

void DK2ReadMemory(uint16_t DataReg, const unsigned char *Id, uint16_t Seed, uint16_t Address, unsigned char *Buffer, uint16_t Count)
{
	(void)Seed;
	if (is_found(DataReg, Id) && in_memory(Address, Count))
		memcpy(Buffer, memory + Address, Count);
}

void DK2WriteMemory(uint16_t DataReg, const unsigned char *Id, uint16_t Seed, uint16_t Address, const unsigned char *Buffer, uint16_t Count, const unsigned char *Password)
{
	(void)Seed;
	if (is_found(DataReg, Id) && in_memory(Address, Count)
	    && set_error(starts_with_env(Password, "DK2_STUB_PASSWORD") ? DK2_OK : DK2_ACCESS_DENIED))
		memcpy(memory + Address, Buffer, Count);
}

void DK2ReadDownCounter(uint16_t DataReg, const unsigned char *Id, unsigned char *DownCounter)
{
	const char *value = getenv("DK2_STUB_COUNTER");
	uint32_t counter = value ? (uint32_t)strtoul(value, NULL, 10) : 0;
	if (is_found(DataReg, Id))
		for (int i = 0; i < 4; i++)
			DownCounter[i] = (unsigned char)(counter >> (8 * i));
}

int DK2Success(void)
{
	return last_error == DK2_OK;
}

uint32_t DK2GetLastError(void)
{
	return last_error;
}

/* Filename is UTF-16; fopen takes it as UTF-8. */
uint32_t DK2RemoteUpdateFromFileUnicode(const uint16_t *Filename)
{
	char path[4096];
	size_t n = 0;
	for (; *Filename && n + 4 < sizeof path; Filename++) {
		uint32_t c = *Filename;
		if (c >= 0xD800 && c < 0xDC00 && Filename[1] >= 0xDC00 && Filename[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++Filename - 0xDC00);
		if (c < 0x80)
			path[n++] = (char)c;
		else {
			int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			path[n++] = (char)((0xFF00 >> (extra + 1)) | (c >> (6 * extra)));
			while (extra--)
				path[n++] = (char)(0x80 | ((c >> (6 * extra)) & 0x3F));
		}
	}
	path[n] = 0;

	unsigned char content[MEMORY_SIZE + 1];
	FILE *file = NULL;
	if (set_error(getenv("DK2_STUB_ID") ? DK2_OK : DK2_NOT_FOUND)
	    && set_error((file = fopen(path, "rb")) ? DK2_OK : DK2_FILE_UNREADABLE)) {
		size_t length = fread(content, 1, sizeof content, file);
		int unreadable = ferror(file);
		fclose(file);
		if (set_error(unreadable ? DK2_FILE_UNREADABLE : length > MEMORY_SIZE ? DK2_FILE_TOO_LONG : DK2_OK))
			memcpy(memory, content, length);
	}
	return last_error;
}

void DK2FormatError(uint32_t Code, unsigned char *Text, int MaxLen)
{
	const char *message = Code < sizeof messages / sizeof *messages ? messages[Code] : "Unknown DK2 error";
	if (MaxLen > 0)
		snprintf((char *)Text, (size_t)MaxLen, "%s", message);
}

void DK2SetAccessFlags(int16_t Flags)
{
	access_flags = Flags;
}

/* Not a driver entry point: lets the test of SetAccessFlags see what arrived. */
int16_t DK2StubAccessFlags(void)
{
	return access_flags;
}
