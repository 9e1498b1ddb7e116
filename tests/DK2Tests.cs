/*
 * Tests a DK2 object against the driver DLLs. The Id, password and down counter come from
 * environment variables set before each DK2 is built. xUnit creates a new class instance for each
 * test, so the constructor's Find gives every test its own dataReg. Most calls return nothing, so
 * the tests judge them by Success or GetLastError. The two imports read the access flags back from
 * each DLL, to show which DLL a SetAccessFlags call reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

//
// Runs DK2 against the stand-in driver in stubs/, with a DK2 attached through its environment.
//
public class DK2Tests
{
	static readonly byte[] Id = Encoding.ASCII.GetBytes("Q9");
	static readonly byte[] Password = Encoding.ASCII.GetBytes("secret");

	[DllImport("dk2win32.dll", EntryPoint = "DK2StubAccessFlags")]
	static extern Int16 AccessFlags32();

	[DllImport("dk2win64.dll", EntryPoint = "DK2StubAccessFlags")]
	static extern Int16 AccessFlags64();

	DK2 dk2;
	ushort dataReg;

	public DK2Tests()
	{
		// These are set before Find, so the attached DK2 has Id Q9, password secret and a counter
		// of 5, as the later asserts expect.
		Environment.SetEnvironmentVariable("DK2_STUB_ID", "Q9");
		Environment.SetEnvironmentVariable("DK2_STUB_PASSWORD", "secret");
		Environment.SetEnvironmentVariable("DK2_STUB_COUNTER", "5");
		dk2 = new DK2();
		dataReg = dk2.Find(Id, null);
	}

	/// <summary>
	/// Reads Count bytes at Address, passing 0 after the Id as every memory call here does.
	/// </summary>
	byte[] Read(ushort Address, ushort Count)
	{
		byte[] buffer = new byte[Count];
		dk2.ReadMemory(dataReg, Id, 0, Address, buffer, Count);
		return buffer;
	}

	[Fact]
	public void DriverInstalled()
	{
		Assert.True(dk2.DriverInstalled());
	}

	[Fact]
	public void FindGivesADataRegForTheAttachedIdOnly()
	{
		Assert.NotEqual(0, dataReg);
		Assert.True(dk2.Success());
		Assert.Equal(0, dk2.Find(Encoding.ASCII.GetBytes("X1"), null));
		Assert.False(dk2.Success());
	}

	[Fact]
	public void RandomNumbersFollowTheSeedAndFillCountBytes()
	{
		// first has 12 bytes but only 8 are asked for, so its last 4 must stay zero. Seed 7 twice
		// must give equal bytes, and seed 8 must differ.
		byte[] first = new byte[12], again = new byte[8], other = new byte[8];
		dk2.RandomNumbers(dataReg, Id, 7, first, 8);
		dk2.RandomNumbers(dataReg, Id, 7, again, 8);
		dk2.RandomNumbers(dataReg, Id, 8, other, 8);
		Assert.True(dk2.Success());
		Assert.Equal(again, first.Take(8));
		Assert.Equal(new byte[4], first.Skip(8));
		Assert.NotEqual(again, other);
	}

	[Fact]
	public void ThroughEncryptionTwiceWithOneSeedRestoresTheText()
	{
		byte[] text = Encoding.ASCII.GetBytes("Hello DK2");
		byte[] buffer = (byte[])text.Clone();
		dk2.ThroughEncryption(dataReg, Id, 42, buffer, (ushort)buffer.Length);
		Assert.NotEqual(text, buffer);
		dk2.ThroughEncryption(dataReg, Id, 42, buffer, (ushort)buffer.Length);
		Assert.Equal(text, buffer);
	}

	[Fact]
	public void WriteMemoryNeedsThePasswordAndReadMemoryGivesItBack()
	{
		byte[] data = Guid.NewGuid().ToByteArray();
		dk2.WriteMemory(dataReg, Id, 0, 100, data, (ushort)data.Length, Password);
		Assert.True(dk2.Success());
		Assert.Equal(data, Read(100, 16));

		// A write with the wrong password must fail and leave the 16 bytes at 100 unchanged.
		dk2.WriteMemory(dataReg, Id, 0, 100, new byte[16], 16, Encoding.ASCII.GetBytes("wrong"));
		Assert.False(dk2.Success());
		Assert.Equal(data, Read(100, 16));
	}

	[Fact]
	public void MemoryRangePastTheEndFails()
	{
		byte[] buffer = new byte[8];
		// Address 250 plus 8 bytes runs past the end, so both the read and the write must fail.
		dk2.ReadMemory(dataReg, Id, 0, 250, buffer, 8);
		Assert.False(dk2.Success());
		dk2.WriteMemory(dataReg, Id, 0, 250, buffer, 8, Password);
		Assert.False(dk2.Success());
	}

	[Fact]
	public void ReadDownCounter()
	{
		byte[] counter = new byte[4];
		dk2.ReadDownCounter(dataReg, Id, counter);
		Assert.Equal(5u, BitConverter.ToUInt32(counter, 0));
	}

	[Fact]
	public void FormatErrorEndsTheTextAtItsNul()
	{
		dk2.Find(Encoding.ASCII.GetBytes("X1"), null);
		string text = dk2.FormatError(dk2.GetLastError());
		Assert.NotEqual(0u, dk2.GetLastError());
		Assert.NotEmpty(text);
		Assert.DoesNotContain('\0', text);
	}

	[Fact]
	public void RemoteUpdateFromFileUnicodeWritesTheFileIntoMemory()
	{
		// The non-ASCII name checks that the Unicode path reaches the driver intact.
		string file = Path.Combine(Path.GetTempPath(), "dk2-update-äöü-日本.bin");
		byte[] data = Guid.NewGuid().ToByteArray();
		File.WriteAllBytes(file, data);
		try
		{
			Assert.Equal(0u, dk2.RemoteUpdateFromFileUnicode(file));
			Assert.Equal(data, Read(0, 16));
		}
		finally
		{
			File.Delete(file);
		}
		// Once the file is deleted, the same call must return a nonzero error.
		Assert.NotEqual(0u, dk2.RemoteUpdateFromFileUnicode(file));
	}

	[Fact]
	public void SetAccessFlagsPassesANegativeValue()
	{
		dk2.SetAccessFlags(-12345);
		// The signed Int16 must come back from the 64-bit DLL as -12345.
		Assert.Equal(-12345, AccessFlags64());
	}

	[Fact]
	public void BitnessPicksTheDll()
	{
		Assert.Equal(IntPtr.Size == 8, DK2._is64Bit);
		dk2.SetAccessFlags(64);
		// 64 went to dk2win64.dll first; with _is64Bit forced false, 32 must go to dk2win32.dll,
		// so each DLL holds its own value.
		DK2._is64Bit = false;
		try
		{
			dk2.SetAccessFlags(32);
		}
		finally
		{
			new DK2();
		}
		Assert.Equal(32, AccessFlags32());
		Assert.Equal(64, AccessFlags64());
	}
}
