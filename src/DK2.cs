using System.Windows.Forms;
using System.Runtime.InteropServices;

//Used to format a DK2_32 error to string
using System.Text;//used to convert bytearray to string: Encoding.UTF8.GetString

using System;


/// <summary>
/// Each method branches on _is64Bit to the matching import class. DK2_32 and DK2_64 must declare
/// the same entry points with the same signatures, or one bitness breaks.
/// </summary>
public class DK2 
{

	/// <summary>
	/// Shared by all instances and public, so any code that writes it changes which DLL every
	/// wrapper method calls.
	/// </summary>
	public static bool _is64Bit = false;
	
	//
	//CONSTRUCTOR / Initialization Section. 
	//
	// Be aware that this class is not a static class. You must instantiate 
	// an instance of this class in order to use it.
	//
	// The dk2win32.dll must to be placed in the same folder 
	// as the executable indented to use this driver wrapper or the Windows DLL Search path
	//
	public DK2()
	{
		// IntPtr.Size is 8 only in a 64-bit process, so this picks the DLL by process bitness, not
		// by Windows bitness. The field is static: each new instance rewrites the same shared
		// value. Before any instance exists it stays false, so every call goes to the 32-bit DLL.
		_is64Bit = (IntPtr.Size == 8);
	}
	
	public bool DriverInstalled(){
        if (!_is64Bit)
        {
            return DK2_32.DriverInstalled();
        }
        else
        {
            return DK2_64.DriverInstalled();
        }
    }
	
	/// <summary>
	/// Both arrays are passed as raw pointers with no length argument.
	/// </summary>
	public ushort Find(byte[] DK2Id, byte[] DK2PKey) {
        if (!_is64Bit)
        {
            return DK2_32.Find(DK2Id, DK2PKey);
        }
        else
        {
            return DK2_64.Find(DK2Id, DK2PKey);
        }
    }
	
	
	
	/// <summary>
	/// Buffer is passed as a bare pointer together with Count, so the array must hold at least
	/// Count bytes; the marshaller does not compare the two.
	/// </summary>
	public void RandomNumbers(UInt16 DataReg, byte[] DK2Id, UInt16 Seed, byte[] Buffer, UInt16 Count) {
        if (!_is64Bit)
        {
            DK2_32.ReadRandomNumbers(DataReg, DK2Id, Seed, Buffer, Count);
        }
        else
        {
            DK2_64.ReadRandomNumbers(DataReg, DK2Id, Seed, Buffer, Count);
        }
    }
	
	
	/// <summary>
	/// Same buffer rule as RandomNumbers: Buffer must hold at least Count bytes.
	/// </summary>
	public void ThroughEncryption(ushort DataReg, byte[] DK2Id, ushort Seed, byte[] Buffer, ushort Count){
        if (!_is64Bit)
        {
            DK2_32.ThroughEncryption(DataReg, DK2Id, Seed, Buffer, Count);
        }
        else
        {
            DK2_64.ThroughEncryption(DataReg, DK2Id, Seed, Buffer, Count);
        }
    }

    /// <summary>
    /// MemoryBuffer must hold at least Count bytes for the same reason.
    /// </summary>
    public void ReadMemory(ushort DataReg, byte[] DK2Id, ushort Seed, ushort Address, byte[] MemoryBuffer, ushort Count) {
        if (!_is64Bit)
        {
            DK2_32.ReadMemory(DataReg, DK2Id, Seed, Address, MemoryBuffer, Count);
        }
        else
        {
            DK2_64.ReadMemory(DataReg, DK2Id, Seed, Address, MemoryBuffer, Count);
        }
    }
    
    /// <summary>
    /// Password is passed as a raw byte pointer alongside the memory buffer, with no length
    /// argument of its own.
    /// </summary>
    public void WriteMemory(ushort DataReg, byte[] DK2Id, ushort Seed, ushort Address, byte[] MemoryBuffer, ushort Count, byte[] Password) {
        if (!_is64Bit)
        {
            DK2_32.WriteMemory(DataReg, DK2Id, Seed, Address, MemoryBuffer, Count, Password);
        }
        else
        {
            DK2_64.WriteMemory(DataReg, DK2Id, Seed, Address, MemoryBuffer, Count, Password);
        }
    }
    
    /// <summary>
    /// No length is passed for DownCounter, so the array size alone cannot be checked against what
    /// the native call expects.
    /// </summary>
    public void ReadDownCounter(ushort DataReg, byte[] DK2Id, byte[] DownCounter) {
        if (!_is64Bit)
        {
            DK2_32.ReadDownCounter(DataReg, DK2Id, DownCounter); 
        }
        else
        {
            DK2_64.ReadDownCounter(DataReg, DK2Id, DownCounter); 
        }
    }
	
// REMOTE UPDATE FUNCTIONS
	
	public bool Success(){
        // The wrapped calls that return void give no status of their own. This is the call that
        // returns a bool.
        if (!_is64Bit)
        {
            return DK2_32.Success(); 
        }
        else
        {
            return DK2_64.Success();
        }
    }
	
	public uint GetLastError(){
        if (!_is64Bit)
        {
            return DK2_32.GetLastError();
        }
        else
        {
            return DK2_64.GetLastError();
        }
    }
	
	//This DK2_32.RemoteUpdateFromFileUnicode() function allow you to remote update the DK2. 
	public uint RemoteUpdateFromFileUnicode(string Filename){
        // The file name is marshalled as a UTF-16 LPWStr, matching the Unicode entry point, so
        // non-ANSI paths reach the DLL as they are.
        if (!_is64Bit)
        {
            return DK2_32.RemoteUpdateFromFileUnicode(Filename);
        }
        else
        {
            return DK2_64.RemoteUpdateFromFileUnicode(Filename);
        }
    }

    /// <summary>
    /// dwErrorCode is usually a value taken from GetLastError or RemoteUpdateFromFileUnicode.
    /// </summary>
    public string FormatError(uint dwErrorCode){
		// The buffer length is passed as nMaxLen, which lets the native side limit its write to
		// these 200 bytes.
		byte[] tmpArr = new byte[200];
        if (!_is64Bit)
        {
            DK2_32.FormatError(dwErrorCode, tmpArr, tmpArr.Length);
        }
        else
        {
            DK2_64.FormatError(dwErrorCode, tmpArr, tmpArr.Length);
        }
        // The native text ends at its first NUL; the unused rest of the 200 bytes is cut off there.
        return Encoding.UTF8.GetString(tmpArr).Split('\0')[0];
    }

    /// <summary>
    /// wFlags is a signed 16-bit value, matching the Int16 in both imports.
    /// </summary>
    public void SetAccessFlags(Int16 wFlags) {
        if (!_is64Bit)
        {
            DK2_32.SetAccessFlags(wFlags);
        }
        else
        {
            DK2_64.SetAccessFlags(wFlags);
        }
    }

}


//
// The DK2_32 class contains the DLL Imports for the native 32-bit dk2win32.dll
// 
public class DK2_32 {


	//Read the descriptions in the API book in the appendix about the Win32 driver. 
	[DllImport("dk2win32.dll", EntryPoint="DK2DriverInstalled")]
	public static extern bool  DriverInstalled();

	// Read about the FindDK2() function in the .h file, or API book. 
	[DllImport("dk2win32.dll", EntryPoint="FindDK2")]
	public static extern ushort Find([MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2PKey);


	[DllImport("dk2win32.dll", EntryPoint="DK2ReadRandomNumbers")]
	public static extern void ReadRandomNumbers(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, [MarshalAs(UnmanagedType.LPArray)] byte[] RandBuffer, ushort ByteCount);

	//Read the descriptions in the API book in the appendix about the Win32 driver. 
	[DllImport("dk2win32.dll",CharSet=CharSet.Ansi, EntryPoint = "DK2ThroughEncryption")]
	public static extern void ThroughEncryption(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, [MarshalAs(UnmanagedType.LPArray)] byte[] EncBuffer, ushort ByteCount);

	[DllImport("dk2win32.dll",CharSet=CharSet.Ansi, EntryPoint = "DK2ReadMemory")]
	public static extern void ReadMemory(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, ushort Address, [MarshalAs(UnmanagedType.LPArray)] byte[] ReadMemoryBuffer, ushort ByteCount);

	/// <summary>
	/// DK2Password is passed as a raw byte pointer with no length argument.
	/// </summary>
	[DllImport("dk2win32.dll",CharSet=CharSet.Ansi, EntryPoint = "DK2WriteMemory")]
	public static extern void WriteMemory(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, ushort Address, [MarshalAs(UnmanagedType.LPArray)] byte[] WriteMemoryBuffer ,ushort ByteCount, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Password);

	[DllImport("dk2win32.dll", EntryPoint="DK2ReadDownCounter")]
	public static extern void ReadDownCounter(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, [MarshalAs(UnmanagedType.LPArray)] byte[] DownCounter);

	[DllImport("dk2win32.dll", EntryPoint="DK2Success")]
	public static extern bool Success();

	[DllImport("dk2win32.dll", EntryPoint="DK2GetLastError")]
	public static extern uint GetLastError();

	/// <summary>
	/// LPWStr here must stay paired with the Unicode entry point name.
	/// </summary>
	[DllImport("dk2win32.dll", EntryPoint="DK2RemoteUpdateFromFileUnicode")]
	public static extern uint RemoteUpdateFromFileUnicode([MarshalAs(UnmanagedType.LPWStr)] string Filename);

	/// <summary>
	/// nMaxLen is declared int in both imports and must agree with the native parameter width.
	/// </summary>
	[DllImport("dk2win32.dll", EntryPoint = "DK2FormatError")]
	public static extern void FormatError(uint dwErrorCode, [MarshalAs(UnmanagedType.LPArray)] byte[] ErrorText, int nMaxLen);

	[DllImport("dk2win32.dll", EntryPoint = "DK2SetAccessFlags")]
	public static extern void SetAccessFlags(Int16 wFlag);

}

//
// The DK2_64 class contains the DLL Imports for the native 64-bit dk2win64.dll
// 
public class DK2_64 {

	// Read the descriptions in the API book in the appendix about the Win32 driver. 
	[DllImport("dk2win64.dll", EntryPoint="DK2DriverInstalled")]
	public static extern bool  DriverInstalled();

	// Read about the FindDK2() function in the .h file, or API book. 
	[DllImport("dk2win64.dll", EntryPoint="FindDK2")]
	public static extern ushort Find([MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2PKey);

	/// <summary>
	/// Entry point names are identical to DK2_32; only the DLL file differs.
	/// </summary>
	[DllImport("dk2win64.dll", EntryPoint="DK2ReadRandomNumbers")]
	public static extern void ReadRandomNumbers(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, [MarshalAs(UnmanagedType.LPArray)] byte[] RandBuffer, ushort ByteCount);

	// Read the descriptions in the API book in the appendix about the Win32 driver. 
	[DllImport("dk2win64.dll",CharSet=CharSet.Ansi, EntryPoint = "DK2ThroughEncryption")]
	public static extern void ThroughEncryption(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, [MarshalAs(UnmanagedType.LPArray)] byte[] EncBuffer, ushort ByteCount);

	[DllImport("dk2win64.dll",CharSet=CharSet.Ansi, EntryPoint = "DK2ReadMemory")]
	public static extern void ReadMemory(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, ushort Address, [MarshalAs(UnmanagedType.LPArray)] byte[] ReadMemoryBuffer, ushort ByteCount);

	[DllImport("dk2win64.dll",CharSet=CharSet.Ansi, EntryPoint = "DK2WriteMemory")]
	public static extern void WriteMemory(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, ushort Seed, ushort Address, [MarshalAs(UnmanagedType.LPArray)] byte[] WriteMemoryBuffer ,ushort ByteCount, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Password);

	[DllImport("dk2win64.dll", EntryPoint="DK2ReadDownCounter")]
	public static extern void ReadDownCounter(ushort DataReg, [MarshalAs(UnmanagedType.LPArray)] byte[] DK2Id, [MarshalAs(UnmanagedType.LPArray)] byte[] DownCounter);

	[DllImport("dk2win64.dll", EntryPoint="DK2Success")]
	public static extern bool Success();

	[DllImport("dk2win64.dll", EntryPoint="DK2GetLastError")]
	public static extern uint GetLastError();

	[DllImport("dk2win64.dll", EntryPoint="DK2RemoteUpdateFromFileUnicode")]
	public static extern uint RemoteUpdateFromFileUnicode([MarshalAs(UnmanagedType.LPWStr)] string Filename);

	[DllImport("dk2win64.dll", EntryPoint = "DK2FormatError")]
	public static extern void FormatError(uint dwErrorCode, [MarshalAs(UnmanagedType.LPArray)] byte[] ErrorText, int nMaxLen);

	[DllImport("dk2win64.dll", EntryPoint = "DK2SetAccessFlags")]
	public static extern void SetAccessFlags(Int16 wFlag);


}
