using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using PlcDriverBridge;
using TransRtu;

namespace ClientContext
{
	/// <summary>
	/// State shared by every PlcClient: the parse mode, the trial counters, and the helpers that
	/// PlcClient calls around the driver.
	/// </summary>
	internal static class SessionState
	{
		internal static ushort ParseMode;
		internal static int StartTick;
		// 0 means no limit. EntLink sets a limit and clears Registered for a serial that does not match.
		internal static short UsageLimit;
		internal static short CallCount;
		internal static bool Registered = true;

		internal static long CurrentTicks()
		{
			return Environment.TickCount;
		}

		internal static bool IsNetworkAvailable()
		{
			return NetworkInterface.GetIsNetworkAvailable();
		}

		internal static bool IsValidIp(string ip)
		{
			string[] parts = (ip ?? "").Split('.');
			return parts.Length == 4 && parts.All(p => p.Length > 0 && p.Length <= 3 && p.All(c => c >= '0' && c <= '9') && int.Parse(p) <= 255);
		}

		internal static bool PingHost(string ip, int timeout)
		{
			try
			{
				using (Ping ping = new Ping())
				{
					return ping.Send(ip, timeout).Status == IPStatus.Success;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		internal static bool CheckLicense()
		{
			return UsageLimit == 0 || CallCount < UsageLimit;
		}

		/// <summary>
		/// Used as FindWindow: the handle of an open window whose Text is title, 0 when there is none.
		/// </summary>
		internal static int PromptDialog(ref string className, ref string title)
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
			{
				if ((className == null || form.GetType().Name == className) && form.Text == title)
				{
					return form.Handle.ToInt32();
				}
			}
			return 0;
		}

		internal static string BytesToHex(byte[] bytes, short length, string separator)
		{
			return string.Join(separator, bytes.Take(length).Select(b => b.ToString("X2")));
		}

		/// <summary>
		/// Reads the hex byte between each separator; count 0 reads them all. Text that is not hex gives
		/// an empty array.
		/// </summary>
		internal static byte[] HexToBytes(string text, int count, string separator)
		{
			string[] pieces = text.Split(new[] { separator }, StringSplitOptions.None);
			byte[] bytes = new byte[count == 0 ? pieces.Length : Math.Min(count, pieces.Length)];
			for (int i = 0; i < bytes.Length; i++)
			{
				if (!byte.TryParse(pieces[i], NumberStyles.AllowHexSpecifier, null, out bytes[i]))
				{
					return new byte[0];
				}
			}
			return bytes;
		}

		/// <summary>
		/// Reads the UINT16 value at Address from the area (for DI and DQ the 16 points from Address) and
		/// gives bit Bit of it.
		/// </summary>
		internal static short TestBit(IntPtr Handle, ushort Station, PlcClient.PlcMemory Memory, ushort Address, ushort Bit, ref bool State)
		{
			short num = ReadWord(Handle, Station, Memory, Address, out ushort word);
			if (num == 0)
			{
				State = ((word >> Bit) & 1) == 1;
			}
			return num;
		}

		internal static short SetBit(IntPtr Handle, ushort Station, PlcClient.PlcMemory Memory, ushort Address, ushort Bit)
		{
			return ChangeBit(Handle, Station, Memory, Address, Bit, true);
		}

		internal static short ResetBit(IntPtr Handle, ushort Station, PlcClient.PlcMemory Memory, ushort Address, ushort Bit)
		{
			return ChangeBit(Handle, Station, Memory, Address, Bit, false);
		}

		/// <summary>
		/// DQ writes the single coil Address + Bit; DR and HR read the word, change the bit and write the
		/// word back through the register write that CmdWrite uses.
		/// </summary>
		private static short ChangeBit(IntPtr Handle, ushort Station, PlcClient.PlcMemory Memory, ushort Address, ushort Bit, bool on)
		{
			checked
			{
				switch (Memory)
				{
				case PlcClient.PlcMemory.DI:
					return -70;
				case PlcClient.PlcMemory.DQ:
					return ModbusDriver.WriteCoil(Handle, Station, (ushort)(Address + Bit), on);
				}
				short num = ReadWord(Handle, Station, Memory, Address, out ushort word);
				if (num != 0)
				{
					return num;
				}
				int mask = 1 << Bit;
				object[] data = { (ushort)(on ? word | mask : word & ~mask) };
				return ModbusDriver.WriteRegisters(Handle, Station, PlcClient.DataType.UINT16, Address, 1, data);
			}
		}

		private static short ReadWord(IntPtr Handle, ushort Station, PlcClient.PlcMemory Memory, ushort Address, out ushort word)
		{
			object[] values = null;
			PlcClient.DataType type = PlcClient.DataType.UINT16;
			short num = Memory switch
			{
				PlcClient.PlcMemory.DI => ModbusDriver.ReadInputs(Handle, Station, type, Address, 1, ref values),
				PlcClient.PlcMemory.DQ => ModbusDriver.ReadCoils(Handle, Station, type, Address, 1, ref values),
				PlcClient.PlcMemory.DR => ModbusDriver.ReadInputRegisters(Handle, Station, type, Address, 1, ref values),
				_ => ModbusDriver.ReadHoldingRegisters(Handle, Station, type, Address, 1, ref values),
			};
			word = num == 0 ? (ushort)values[0] : (ushort)0;
			return num;
		}
	}
}
