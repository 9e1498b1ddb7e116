using System;
using System.Text;

//
// Runs each DK2 job once on the DK2 with the given Id and prints its result.
// The Id and password go to the driver NUL-terminated, since it is given no length for them.
//
public class Example
{
	static DK2 dk2 = new DK2();

	// Calls that return nothing are judged by the last error alone.
	static void Check(string Step)
	{
		if (!dk2.Success())
		{
			Console.WriteLine(Step + " failed: " + dk2.FormatError(dk2.GetLastError()));
			Environment.Exit(1);
		}
	}

	public static int Main(string[] args)
	{
		if (args.Length < 3)
		{
			Console.WriteLine("Usage: Example <Id> <Password> <Text>");
			return 1;
		}
		byte[] id = Encoding.UTF8.GetBytes(args[0] + "\0");
		byte[] text = Encoding.UTF8.GetBytes(args[2]);
		ushort count = (ushort)text.Length;

		Console.WriteLine("DriverInstalled: " + dk2.DriverInstalled());
		ushort dataReg = dk2.Find(id, null);
		Check("Find");
		Console.WriteLine("Find: DataReg " + dataReg);

		byte[] random = new byte[8];
		dk2.RandomNumbers(dataReg, id, 1234, random, 8);
		Check("RandomNumbers");
		Console.WriteLine("RandomNumbers: " + BitConverter.ToString(random));

		byte[] buffer = (byte[])text.Clone();
		dk2.ThroughEncryption(dataReg, id, 77, buffer, count);
		Check("ThroughEncryption");
		Console.WriteLine("ThroughEncryption: " + BitConverter.ToString(buffer));
		dk2.ThroughEncryption(dataReg, id, 77, buffer, count);
		Check("ThroughEncryption");
		Console.WriteLine("ThroughEncryption again: " + Encoding.UTF8.GetString(buffer));

		dk2.WriteMemory(dataReg, id, 0, 0, text, count, Encoding.UTF8.GetBytes(args[1] + "\0"));
		Check("WriteMemory");
		byte[] memory = new byte[count];
		dk2.ReadMemory(dataReg, id, 0, 0, memory, count);
		Check("ReadMemory");
		Console.WriteLine("ReadMemory: " + Encoding.UTF8.GetString(memory));

		byte[] counter = new byte[4];
		dk2.ReadDownCounter(dataReg, id, counter);
		Check("ReadDownCounter");
		Console.WriteLine("ReadDownCounter: " + BitConverter.ToUInt32(counter, 0));
		return 0;
	}
}
