using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.VisualBasic.CompilerServices;
using static TransRtu.PlcClient;

namespace PlcDriverBridge
{
	/// <summary>
	/// Modbus RTU frames, reply checks and value conversion, and the UDP links of network mode. Status
	/// codes: -1 link not open, -2 no reply within 1000 ms, -3 CRC wrong, -4 reply does not fit the
	/// request, -5 exception reply, -6 a value or type that can't be converted.
	/// </summary>
	internal static class ModbusDriver
	{
		private const int Links = 16;
		private static readonly IntPtr[] Handles = new IntPtr[Links];
		private static readonly UdpClient[] Sockets = new UdpClient[Links];
		internal static bool[] ReadExchangeByteFlags = new bool[Links];
		internal static bool[] ReadExchangeWordFlags = new bool[Links];
		internal static bool[] WriteExchangeByteFlags = new bool[Links];
		internal static bool[] WriteExchangeWordFlags = new bool[Links];

		internal static int GetHandleIndex(IntPtr Handle)
		{
			for (int i = 0; i < Links; i++)
			{
				if (Sockets[i] != null && Handles[i] == Handle)
				{
					return i;
				}
			}
			return -1;
		}

		internal static short Connect(string pcIP, ushort pcPort, string plcIP, ushort plcPort, ref IntPtr Handle)
		{
			Disconnect(Handle);
			int slot = Array.IndexOf(Sockets, null);
			if (slot < 0)
			{
				return -1;
			}
			try
			{
				UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Parse(pcIP), pcPort));
				socket.Client.ReceiveTimeout = 1000;
				socket.Connect(plcIP, plcPort);
				Sockets[slot] = socket;
			}
			catch (Exception)
			{
				return -1;
			}
			Handles[slot] = Handle;
			ReadExchangeByteFlags[slot] = ReadExchangeWordFlags[slot] = WriteExchangeByteFlags[slot] = WriteExchangeWordFlags[slot] = false;
			return 0;
		}

		internal static short Disconnect(IntPtr Handle)
		{
			int slot = GetHandleIndex(Handle);
			if (slot < 0)
			{
				return -1;
			}
			Sockets[slot].Close();
			Sockets[slot] = null;
			return 0;
		}

		internal static short ReadCoils(IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, ref object[] Redata)
		{
			return Read(1, Handle, Station, ValType, Address, Count, ref Redata);
		}

		internal static short ReadInputs(IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, ref object[] Redata)
		{
			return Read(2, Handle, Station, ValType, Address, Count, ref Redata);
		}

		internal static short ReadHoldingRegisters(IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, ref object[] Redata)
		{
			return Read(3, Handle, Station, ValType, Address, Count, ref Redata);
		}

		internal static short ReadInputRegisters(IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, ref object[] Redata)
		{
			return Read(4, Handle, Station, ValType, Address, Count, ref Redata);
		}

		internal static short WriteCoils(IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, object[] Data)
		{
			return Write(15, Handle, Station, ValType, Address, Count, Data);
		}

		internal static short WriteRegisters(IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, object[] Data)
		{
			return Write(16, Handle, Station, ValType, Address, Count, Data);
		}

		/// <summary>
		/// Writes one coil with function 05, as Bit_Set and Bit_Reset do on DQ.
		/// </summary>
		internal static short WriteCoil(IntPtr Handle, ushort Station, ushort Address, bool Value)
		{
			byte[] request = null;
			BuildWriteCoilFrame(Station, Address, Value, ref request);
			short num = Exchange(GetHandleIndex(Handle), request, out byte[] reply);
			return num != 0 ? num : Check(Station, 5, reply, 8, request, 2);
		}

		private static short Read(int Function, IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, ref object[] Redata)
		{
			byte[] request = null;
			BuildRead(Function, Station, ValType, Address, Count, ref request);
			int slot = GetHandleIndex(Handle);
			short num = Exchange(slot, request, out byte[] reply);
			return num != 0 ? num : ParseRead(Function, Station, ValType, Count, reply, ReadExchangeByteFlags[slot], ReadExchangeWordFlags[slot], ref Redata);
		}

		private static short Write(int Function, IntPtr Handle, ushort Station, DataType ValType, ushort Address, ushort Count, object[] Data)
		{
			int slot = GetHandleIndex(Handle);
			if (slot < 0)
			{
				return -1;
			}
			byte[] request = null;
			short num = BuildWrite(Function, Station, ValType, Address, Count, Data, WriteExchangeByteFlags[slot], WriteExchangeWordFlags[slot], ref request);
			byte[] reply = null;
			if (num == 0)
			{
				num = Exchange(slot, request, out reply);
			}
			return num != 0 ? num : Check(Station, Function, reply, 8, request, 2);
		}

		/// <summary>
		/// Sends one frame as one datagram and takes the next datagram from the controller as its reply.
		/// </summary>
		private static short Exchange(int slot, byte[] request, out byte[] reply)
		{
			reply = null;
			if (slot < 0)
			{
				return -1;
			}
			try
			{
				IPEndPoint from = null;
				Sockets[slot].Send(request, request.Length);
				reply = Sockets[slot].Receive(ref from);
				return 0;
			}
			catch (SocketException)
			{
				return -2;
			}
		}

		internal static short BuildReadCoilsFrame(ushort Station, DataType ValType, ushort Address, ushort Count, ref byte[] frame)
		{
			return BuildRead(1, Station, ValType, Address, Count, ref frame);
		}

		internal static short BuildReadInputsFrame(ushort Station, DataType ValType, ushort Address, ushort Count, ref byte[] frame)
		{
			return BuildRead(2, Station, ValType, Address, Count, ref frame);
		}

		internal static short BuildReadHoldingRegistersFrame(ushort Station, DataType ValType, ushort Address, ushort Count, ref byte[] frame)
		{
			return BuildRead(3, Station, ValType, Address, Count, ref frame);
		}

		internal static short BuildReadInputRegistersFrame(ushort Station, DataType ValType, ushort Address, ushort Count, ref byte[] frame)
		{
			return BuildRead(4, Station, ValType, Address, Count, ref frame);
		}

		internal static short BuildWriteCoilsFrame(ushort Station, DataType ValType, ushort Address, ushort Count, object[] Data, ref byte[] frame)
		{
			return BuildWrite(15, Station, ValType, Address, Count, Data, false, false, ref frame);
		}

		internal static short BuildWriteRegistersFrame(ushort Station, DataType ValType, ushort Address, ushort Count, object[] Data, ref byte[] frame)
		{
			return BuildWrite(16, Station, ValType, Address, Count, Data, false, false, ref frame);
		}

		internal static short BuildWriteCoilFrame(ushort Station, ushort Address, bool Value, ref byte[] frame)
		{
			frame = Frame(Station, 5, Address, Value ? 0xFF00 : 0, null);
			return 0;
		}

		internal static short ParseReadCoilsReply(ushort Station, DataType ValType, ushort Count, ref byte[] frame, ref object[] ReData)
		{
			return ParseRead(1, Station, ValType, Count, frame, false, false, ref ReData);
		}

		internal static short ParseReadInputsReply(ushort Station, DataType ValType, ushort Count, ref byte[] frame, ref object[] ReData)
		{
			return ParseRead(2, Station, ValType, Count, frame, false, false, ref ReData);
		}

		internal static short ParseReadHoldingRegistersReply(ushort Station, DataType ValType, ushort Count, ref byte[] frame, ref object[] ReData)
		{
			return ParseRead(3, Station, ValType, Count, frame, false, false, ref ReData);
		}

		internal static short ParseReadInputRegistersReply(ushort Station, DataType ValType, ushort Count, ref byte[] frame, ref object[] ReData)
		{
			return ParseRead(4, Station, ValType, Count, frame, false, false, ref ReData);
		}

		internal static short ParseWriteCoilsReply(ushort Station, byte[] frame)
		{
			return Check(Station, 15, frame, 8, null, 6);
		}

		internal static short ParseWriteRegistersReply(ushort Station, byte[] frame)
		{
			return Check(Station, 16, frame, 8, null, 6);
		}

		internal static short ParseWriteCoilReply(ushort Station, bool Value, byte[] frame)
		{
			return Check(Station, 5, frame, 8, Frame(Station, 5, 0, Value ? 0xFF00 : 0, null), 4);
		}

		/// <summary>
		/// Keeps the bits of the source value and gives them the destination type: an INT16 is
		/// sign-extended, a 32-bit value keeps its low word for a 16-bit type.
		/// </summary>
		internal static short ConvertData(DataType SourType, object SourData, DataType DestType, ref object DestData)
		{
			object value = ToBits(SourType, SourData, out uint bits) ? FromBits(DestType, bits) : null;
			if (value == null)
			{
				return -6;
			}
			DestData = value;
			return 0;
		}

		private static short BuildRead(int Function, ushort Station, DataType ValType, ushort Address, ushort Count, ref byte[] frame)
		{
			frame = Frame(Station, Function, Address, Quantity(Function, ValType, Count), null);
			return 0;
		}

		private static short BuildWrite(int Function, ushort Station, DataType ValType, ushort Address, ushort Count, object[] Data, bool exchangeByte, bool exchangeWord, ref byte[] frame)
		{
			checked
			{
				int size = Size(ValType);
				int mask = Mask(Function, size, exchangeByte, exchangeWord);
				byte[] bytes = new byte[Count * size];
				if (Data == null || Data.Length < Count)
				{
					return -6;
				}
				for (int i = 0; i < Count; i++)
				{
					if (!ToBits(ValType, Data[i], out uint bits))
					{
						return -6;
					}
					for (int j = 0; j < size; j++)
					{
						bytes[i * size + (j ^ mask)] = unchecked((byte)(bits >> 8 * (size - 1 - j)));
					}
				}
				frame = Frame(Station, Function, Address, Quantity(Function, ValType, Count), bytes);
				return 0;
			}
		}

		private static short ParseRead(int Function, ushort Station, DataType ValType, ushort Count, byte[] frame, bool exchangeByte, bool exchangeWord, ref object[] ReData)
		{
			checked
			{
				int size = Size(ValType);
				int mask = Mask(Function, size, exchangeByte, exchangeWord);
				short num = Check(Station, Function, frame, 5 + Count * size, null, 6);
				if (num != 0)
				{
					return num;
				}
				object[] values = new object[Count];
				for (int i = 0; i < Count; i++)
				{
					uint bits = 0;
					for (int j = 0; j < size; j++)
					{
						bits = bits << 8 | frame[3 + i * size + (j ^ mask)];
					}
					values[i] = FromBits(ValType, bits);
					if (values[i] == null)
					{
						return -6;
					}
				}
				ReData = values;
				return 0;
			}
		}

		/// <summary>
		/// Checks a reply in this order: too short -4, CRC -3, station -4, exception -5, function, length,
		/// byte count and the echo of request bytes from..5 -4.
		/// </summary>
		private static short Check(ushort Station, int Function, byte[] frame, int length, byte[] request, int from)
		{
			if (frame == null || frame.Length < 5)
			{
				return -4;
			}
			if (Crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
			{
				return -3;
			}
			if (frame[0] != Station)
			{
				return -4;
			}
			if ((frame[1] & 0x80) != 0)
			{
				return -5;
			}
			if (frame[1] != Function || frame.Length != length || (Function <= 4 && frame[2] != length - 5))
			{
				return -4;
			}
			for (int i = from; i < 6; i++)
			{
				if (frame[i] != request[i])
				{
					return -4;
				}
			}
			return 0;
		}

		/// <summary>
		/// [station][function][address][quantity or value][byte count][data][CRC low][CRC high]; a frame
		/// without data has no byte count.
		/// </summary>
		private static byte[] Frame(ushort Station, int Function, ushort Address, int value, byte[] data)
		{
			byte[] frame = new byte[data == null ? 8 : 9 + data.Length];
			frame[0] = (byte)Station;
			frame[1] = (byte)Function;
			frame[2] = (byte)(Address >> 8);
			frame[3] = (byte)Address;
			frame[4] = (byte)(value >> 8);
			frame[5] = (byte)value;
			if (data != null)
			{
				frame[6] = (byte)data.Length;
				data.CopyTo(frame, 7);
			}
			int crc = Crc(frame, frame.Length - 2);
			frame[frame.Length - 2] = (byte)crc;
			frame[frame.Length - 1] = (byte)(crc >> 8);
			return frame;
		}

		/// <summary>
		/// CRC-16/MODBUS: start 0xFFFF, reflected polynomial 0xA001.
		/// </summary>
		private static int Crc(byte[] bytes, int length)
		{
			int crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= bytes[i];
				for (int k = 0; k < 8; k++)
				{
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
				}
			}
			return crc;
		}

		/// <summary>
		/// Coils and inputs: Count x 16 or 32 points; registers: Count x 1 or 2.
		/// </summary>
		private static int Quantity(int Function, DataType ValType, ushort Count)
		{
			return checked(Function == 1 || Function == 2 || Function == 15 ? Count * Size(ValType) * 8 : Count * Size(ValType) / 2);
		}

		private static int Size(DataType ValType)
		{
			return ValType >= DataType.DINT32 && ValType <= DataType.REAL32 ? 4 : 2;
		}

		/// <summary>
		/// Where byte j of a value (0 the most significant) lies in the data: byte j ^ mask. Points pack
		/// with the first point in bit 0; registers go high byte first and high word first, unless the
		/// exchange flags swap them.
		/// </summary>
		private static int Mask(int Function, int size, bool exchangeByte, bool exchangeWord)
		{
			if (Function == 1 || Function == 2 || Function == 15)
			{
				return size - 1;
			}
			return (exchangeByte ? 1 : 0) | (exchangeWord && size == 4 ? 2 : 0);
		}

		private static bool ToBits(DataType ValType, object value, out uint bits)
		{
			try
			{
				bits = ValType switch
				{
					DataType.INT16 => (uint)Conversions.ToShort(value),
					DataType.UINT16 => Conversions.ToUShort(value),
					DataType.DINT32 => (uint)Conversions.ToInteger(value),
					DataType.HEX32 => Convert.ToUInt32(Conversions.ToString(value), 16),
					DataType.REAL32 => BitConverter.ToUInt32(BitConverter.GetBytes(Conversions.ToSingle(value)), 0),
					DataType.BIN16 => Convert.ToUInt16(Conversions.ToString(value), 2),
					_ => throw new InvalidCastException(),
				};
				return true;
			}
			catch (Exception)
			{
				bits = 0;
				return false;
			}
		}

		private static object FromBits(DataType ValType, uint bits)
		{
			return ValType switch
			{
				DataType.INT16 => (short)bits,
				DataType.UINT16 => (ushort)bits,
				DataType.DINT32 => (int)bits,
				DataType.HEX32 => bits.ToString("X8"),
				DataType.REAL32 => BitConverter.ToSingle(BitConverter.GetBytes(bits), 0),
				DataType.BIN16 => Convert.ToString((int)(bits & 0xFFFF), 2).PadLeft(16, '0'),
				_ => null,
			};
		}
	}
}
