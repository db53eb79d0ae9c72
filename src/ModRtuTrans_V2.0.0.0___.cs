using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using StringResources;
using ClientContext;
using PlcDriverBridge;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Utilities;
using TransRtu;
namespace TransRtu
{
	/// <summary>
	/// Front end for Modbus links. Every public call returns a short status code: 0 means success,
	/// negative values are errors. -99 means the license check failed, -70 means the memory area
	/// does not allow the operation, and -80 to -83 are link setup errors.
	/// </summary>
	public class PlcClient
	{
		/// <summary>
		/// Value types used to interpret register data. The numbers are passed through to the
		/// driver and converters.
		/// </summary>
		public enum DataType
		{
			INT16 = 1,
			UINT16 = 2,
			DINT32 = 3,
			HEX32 = 4,
			REAL32 = 5,
			BIN16 = 6
		}

		/// <summary>
		/// Modbus memory areas: DI for discrete inputs, DQ for coils, DR for input registers, and
		/// HR for holding registers. Only DQ, DR and HR can be written.
		/// </summary>
		public enum PlcMemory
		{
			DI = 1,
			DQ = 4,
			DR = 5,
			HR = 7
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public PlcClient()
		{
			Placeholder.Initialize();
		}

		/// <summary>
		/// 0 selects live network calls. 1 and 2 select frame-only mode, with byte-array or
		/// hex-string frames respectively.
		/// </summary>
		public ushort InforParseMode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return SessionState.ParseMode;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				SessionState.ParseMode = value;
			}
		}

		/// <summary>
		/// Per-link flags, stored in driver tables indexed by the link handle. The handle must come
		/// from a successful EntLink so that GetHandleIndex can resolve it.
		/// </summary>
		[IndexerName("ReadExchangeByte")]
		public bool this[[In] IntPtr Handle]
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return ModbusDriver.ReadExchangeByteFlags[(int)ModbusDriver.GetHandleIndex(Handle)];
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				ModbusDriver.ReadExchangeByteFlags[(int)ModbusDriver.GetHandleIndex(Handle)] = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool get_ReadExchangeWord([In] IntPtr Handle)
		{
			return ModbusDriver.ReadExchangeWordFlags[(int)ModbusDriver.GetHandleIndex(Handle)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void set_ReadExchangeWord([In] IntPtr Handle, bool value)
		{
			ModbusDriver.ReadExchangeWordFlags[(int)ModbusDriver.GetHandleIndex(Handle)] = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool get_WriteExchangeByte([In] IntPtr Handle)
		{
			return ModbusDriver.WriteExchangeByteFlags[(int)ModbusDriver.GetHandleIndex(Handle)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void set_WriteExchangeByte([In] IntPtr Handle, bool value)
		{
			ModbusDriver.WriteExchangeByteFlags[(int)ModbusDriver.GetHandleIndex(Handle)] = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool get_WriteExchangeWord([In] IntPtr Handle)
		{
			return ModbusDriver.WriteExchangeWordFlags[(int)ModbusDriver.GetHandleIndex(Handle)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void set_WriteExchangeWord([In] IntPtr Handle, bool value)
		{
			ModbusDriver.WriteExchangeWordFlags[(int)ModbusDriver.GetHandleIndex(Handle)] = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short EntLink(string pcIP, ushort pcPort, string plcIP, ushort plcPort, string SN, IntPtr Handle)
		{
			checked
			{
				// ParseMode above 0 selects frame-only mode. In that mode the caller builds and
				// parses raw frames through the Get* methods, so no network link is opened and 0
				// is returned right away.
				if (SessionState.ParseMode > 0)
				{
					SessionState.StartTick = (int)SessionState.CurrentTicks();
					if (!Operators.CompareString(SN, StringTable.Get(274), TextCompare: false).Equals(0))
					{
						SessionState.UsageLimit = 100;
					}
					Handle = (IntPtr)9999;
					return 0;
				}
				// Checks run in order and stop at the first failure: network present (-80), local
				// IP valid (-81), controller IP valid (-82), and controller answers a ping within
				// 1000 ms (-83). The driver is only asked to connect after all four pass.
				if (!SessionState.IsNetworkAvailable())
				{
					return -80;
				}
				if (!SessionState.IsValidIp(pcIP))
				{
					return -81;
				}
				if (!SessionState.IsValidIp(plcIP))
				{
					return -82;
				}
				if (!SessionState.PingHost(plcIP, 1000))
				{
					return -83;
				}
				short num = ModbusDriver.Connect(pcIP, pcPort, plcIP, plcPort, ref Handle);
				// Negative driver codes are passed to the caller unchanged.
				if (num < 0)
				{
					return num;
				}
				SessionState.StartTick = (int)SessionState.CurrentTicks();
				SessionState.StartTick = (int)SessionState.CurrentTicks();
				// Any SN that does not match the stored string marks the copy unregistered and
				// caps usage at 1000 calls. This is the network-mode counterpart of the limit of
				// 100 set above.
				if (!Operators.CompareString(SN, StringTable.Get(274), TextCompare: false).Equals(0))
				{
					SessionState.Registered = false;
					SessionState.UsageLimit = 1000;
				}
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short DeLink([In] IntPtr Handle)
		{
			checked
			{
				short result = ModbusDriver.Disconnect(Handle);
				// The disconnect runs before the license check, so the link is closed even when
				// -99 is returned.
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					// The non-short-circuit & means PromptDialog is called on every failed check,
					// even for registered copies. Only unregistered copies see the message box.
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode > 0)
				{
					return 0;
				}
				return result;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short CmdRead([In] IntPtr Handle, [In] ushort Station, [In] PlcMemory Memory, [In] DataType ValType, [In] ushort Address, [In] ushort Count, ref object[] Redata)
		{
			checked
			{
				short result;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					result = -99;
				}
				else
				{
					if (SessionState.ParseMode > 0)
					{
						result = 0;
						return result;
					}
					result = (Memory switch
					{
						PlcMemory.DI => ModbusDriver.ReadInputs(Handle, Station, ValType, Address, Count, ref Redata), 
						PlcMemory.DQ => ModbusDriver.ReadCoils(Handle, Station, ValType, Address, Count, ref Redata), 
						PlcMemory.DR => ModbusDriver.ReadInputRegisters(Handle, Station, ValType, Address, Count, ref Redata), 
						PlcMemory.HR => ModbusDriver.ReadHoldingRegisters(Handle, Station, ValType, Address, Count, ref Redata), 
						_ => 0, 
					});
					if (SessionState.UsageLimit > 0 && result == 0)
					{
						// Only successful calls are counted, and only while a usage limit is set.
						// The unchecked add wraps at short.MaxValue instead of throwing inside the
						// checked block.
						SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					}
				}
				return result;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short CmdWrite([In] IntPtr Handle, [In] ushort Station, [In] PlcMemory Memory, [In] DataType ValType, [In] ushort Address, [In] ushort Count, ref object[] Data)
		{
			checked
			{
				short result;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					result = -99;
				}
				else
				{
					if (SessionState.ParseMode > 0)
					{
						result = 0;
						return result;
					}
					// DI inputs are read-only, so a write to DI returns -70. DR and HR both use
					// the same register-write path.
					result = (Memory switch
					{
						PlcMemory.DI => -70, 
						PlcMemory.DQ => ModbusDriver.WriteCoils(Handle, Station, ValType, Address, Count, Data), 
						PlcMemory.DR => ModbusDriver.WriteRegisters(Handle, Station, ValType, Address, Count, Data), 
						PlcMemory.HR => ModbusDriver.WriteRegisters(Handle, Station, ValType, Address, Count, Data), 
						_ => 0, 
					});
					if (SessionState.UsageLimit > 0 && result == 0)
					{
						SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					}
				}
				return result;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short Bit_Test([In] IntPtr Handle, [In] ushort Station, [In] PlcMemory Memory, [In] ushort Address, [In] ushort Bit, ref bool State)
		{
			checked
			{
				short num;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					num = -99;
				}
				else
				{
					if (SessionState.ParseMode > 0)
					{
						num = 0;
						return num;
					}
					num = SessionState.TestBit(Handle, Station, Memory, Address, Bit, ref State);
					if (SessionState.UsageLimit > 0 && num == 0)
					{
						SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					}
				}
				return num;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short Bit_Set([In] IntPtr Handle, [In] ushort Station, [In] PlcMemory Memory, [In] ushort Address, [In] ushort Bit)
		{
			checked
			{
				short num;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					num = -99;
				}
				else
				{
					if (SessionState.ParseMode > 0)
					{
						num = 0;
						return num;
					}
					num = SessionState.SetBit(Handle, Station, Memory, Address, Bit);
					if (SessionState.UsageLimit > 0 && num == 0)
					{
						SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					}
				}
				return num;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short Bit_Reset([In] IntPtr Handle, [In] ushort Station, [In] PlcMemory Memory, [In] ushort Address, [In] ushort Bit)
		{
			checked
			{
				short num;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					num = -99;
				}
				else
				{
					if (SessionState.ParseMode > 0)
					{
						num = 0;
						return num;
					}
					num = SessionState.ResetBit(Handle, Station, Memory, Address, Bit);
					if (SessionState.UsageLimit > 0 && num == 0)
					{
						SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					}
				}
				return num;
			}
		}

		/// <summary>
		/// Conversion does not touch the network, so it runs in every ParseMode.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public short DataConvert([In] DataType SourType, object SourData, [In] DataType DestType, ref object DestData)
		{
			checked
			{
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (!SessionState.Registered & SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					// A failed license check only blocks conversion for unregistered copies.
					// Registered copies fall through and convert anyway.
					if (!SessionState.Registered)
					{
						return -99;
					}
				}
				short num = ModbusDriver.ConvertData(SourType, RuntimeHelpers.GetObjectValue(SourData), DestType, ref DestData);
				if (SessionState.UsageLimit > 0 && num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return num;
			}
		}

		/// <summary>
		/// Builds a read request frame without sending it. The caller sends the frame and hands the
		/// reply to GetReadValue.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetReadSend([In] ushort Station, [In] PlcMemory Memory, [In] DataType ValType, [In] ushort Address, [In] ushort Count, ref object[] ReData)
		{
			checked
			{
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				// The frame builders and parsers work only in frame-only mode. With ParseMode 0
				// they return 0 and leave the output arrays untouched.
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				short num = Memory switch
				{
					PlcMemory.DI => ModbusDriver.BuildReadInputsFrame(Station, ValType, Address, Count, ref array), 
					PlcMemory.DQ => ModbusDriver.BuildReadCoilsFrame(Station, ValType, Address, Count, ref array), 
					PlcMemory.DR => ModbusDriver.BuildReadInputRegistersFrame(Station, ValType, Address, Count, ref array), 
					PlcMemory.HR => ModbusDriver.BuildReadHoldingRegistersFrame(Station, ValType, Address, Count, ref array), 
					_ => 0, 
				};
				if (num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					// ParseMode 1 returns the frame as one byte per array element. ParseMode 2
					// returns one element holding the whole frame as a hex string, using the
					// separator from the string table.
					if (SessionState.ParseMode == 1)
					{
						// UBound + 1 is the array length, so ReData gets exactly one slot per
						// frame byte.
						ReData = new object[unchecked(Information.UBound(array, 1) + 1)];
						int num2 = 0;
						ushort num3 = (ushort)Information.UBound(array, 1);
						for (int i = num2; i <= num3; i = unchecked(i + 1))
						{
							ReData[i] = array[i];
						}
					}
					if (SessionState.ParseMode == 2)
					{
						ReData = new object[1];
						ReData[0] = SessionState.BytesToHex(array, (short)unchecked(array.Length), StringTable.Get(486));
					}
				}
				else
				{
					return num;
				}
				if (SessionState.UsageLimit > 0 && num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return 0;
			}
		}

		/// <summary>
		/// Parses a raw read reply built for a request from GetReadSend. Data carries the reply in
		/// the same form that ParseMode uses for output.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetReadValue(ushort Station, PlcMemory Memory, DataType ValType, ushort Count, ref object[] Data, ref object[] ReData)
		{
			checked
			{
				short result = 0;
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				// In mode 1 each element of Data must be a byte value from the raw reply.
				// Conversions.ToByte throws for values that do not fit in a byte.
				if (SessionState.ParseMode == 1)
				{
					array = new byte[unchecked(Information.UBound(Data, 1) + 1)];
					int num = 0;
					int num2 = Information.UBound(Data, 1);
					for (int i = num; i <= num2; i = unchecked(i + 1))
					{
						byte b = (byte)Math.Round(Conversion.Val(RuntimeHelpers.GetObjectValue(Data[i])));
						if (b <= byte.MaxValue && b >= 0)
						{
							array[i] = Conversions.ToByte(Data[i]);
						}
						else
						{
							return -10;
						}
					}
				}
				// In mode 2 the whole reply is expected as hex text in Data[0], using the same
				// separator that the send methods produce.
				if (SessionState.ParseMode == 2)
				{
					array = SessionState.HexToBytes(Conversions.ToString(Data[0]), 0, StringTable.Get(486));
				}
				// Count and ValType must match the request that produced this reply, so the parser
				// can split the payload into values.
				result = Memory switch
				{
					PlcMemory.DI => ModbusDriver.ParseReadInputsReply(Station, ValType, Count, ref array, ref ReData), 
					PlcMemory.DQ => ModbusDriver.ParseReadCoilsReply(Station, ValType, Count, ref array, ref ReData), 
					PlcMemory.DR => ModbusDriver.ParseReadInputRegistersReply(Station, ValType, Count, ref array, ref ReData), 
					PlcMemory.HR => ModbusDriver.ParseReadHoldingRegistersReply(Station, ValType, Count, ref array, ref ReData), 
					_ => 0, 
				};
				if (SessionState.UsageLimit > 0 && result == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return result;
			}
		}

		/// <summary>
		/// Builds a write request frame for the caller to send. The reply is checked with
		/// GetWriteResult.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetWriteSend([In] ushort Station, [In] PlcMemory Memory, [In] DataType ValType, [In] ushort Address, [In] ushort Count, ref object[] Data, ref object[] Redata)
		{
			checked
			{
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				short num2 = Memory switch
				{
					PlcMemory.DI => -70, 
					PlcMemory.DQ => ModbusDriver.BuildWriteCoilsFrame(Station, ValType, Address, Count, Data, ref array), 
					PlcMemory.DR => ModbusDriver.BuildWriteRegistersFrame(Station, ValType, Address, Count, Data, ref array), 
					PlcMemory.HR => ModbusDriver.BuildWriteRegistersFrame(Station, ValType, Address, Count, Data, ref array), 
					_ => 0, 
				};
				if (num2 == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					if (SessionState.ParseMode == 1)
					{
						Redata = new object[unchecked(Information.UBound(array, 1) + 1)];
						int num3 = 0;
						short num4 = (short)Information.UBound(array, 1);
						for (int i = num3; i <= num4; i = unchecked(i + 1))
						{
							Redata[i] = array[i];
						}
					}
					if (SessionState.ParseMode == 2)
					{
						Redata = new object[1];
						Redata[0] = SessionState.BytesToHex(array, (short)unchecked(array.Length), StringTable.Get(486));
					}
				}
				else
				{
					return num2;
				}
				if (SessionState.UsageLimit > 0 && num2 == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetWriteResult(ushort Station, PlcMemory Memory, ref object[] Data)
		{
			checked
			{
				short result = 0;
				short num = 0;
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				if (SessionState.ParseMode == 1)
				{
					array = new byte[unchecked(Information.UBound(Data, 1) + 1)];
					for (; num <= Information.UBound(Data, 1); num = (short)unchecked(num + 1))
					{
						byte b = (byte)Math.Round(Conversion.Val(RuntimeHelpers.GetObjectValue(Data[num])));
						if (b <= byte.MaxValue && b >= 0)
						{
							array[num] = b;
						}
						else
						{
							return -10;
						}
					}
				}
				if (SessionState.ParseMode == 2)
				{
					array = SessionState.HexToBytes(Conversions.ToString(Data[0]), 0, StringTable.Get(486));
				}
				// DI cannot be written, so -70 is returned before any parsing. DR and HR replies
				// share one parser.
				switch (Memory)
				{
				case PlcMemory.DI:
					return -70;
				case PlcMemory.DQ:
					result = ModbusDriver.ParseWriteCoilsReply(Station, array);
					break;
				case PlcMemory.DR:
					result = ModbusDriver.ParseWriteRegistersReply(Station, array);
					break;
				case PlcMemory.HR:
					result = ModbusDriver.ParseWriteRegistersReply(Station, array);
					break;
				}
				if (SessionState.UsageLimit > 0 && result == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return result;
			}
		}

		/// <summary>
		/// Builds the request for a single-bit read. The matching reply goes to GetReadBitValue.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetReadBitSend([In] ushort Station, [In] PlcMemory Memory, [In] ushort Address, [In] ushort Bit, ref object[] ReData)
		{
			checked
			{
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				// A bit read always requests one UINT16 word at Address. The bit itself is picked
				// out of that word later by GetReadBitValue, so Bit is not part of the request
				// frame.
				short num = Memory switch
				{
					PlcMemory.DI => ModbusDriver.BuildReadInputsFrame(Station, DataType.UINT16, Address, 1, ref array), 
					PlcMemory.DQ => ModbusDriver.BuildReadCoilsFrame(Station, DataType.UINT16, Address, 1, ref array), 
					PlcMemory.DR => ModbusDriver.BuildReadInputRegistersFrame(Station, DataType.UINT16, Address, 1, ref array), 
					PlcMemory.HR => ModbusDriver.BuildReadHoldingRegistersFrame(Station, DataType.UINT16, Address, 1, ref array), 
					_ => 0, 
				};
				if (num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					if (SessionState.ParseMode == 1)
					{
						ReData = new object[unchecked(Information.UBound(array, 1) + 1)];
						int num2 = 0;
						ushort num3 = (ushort)Information.UBound(array, 1);
						for (int i = num2; i <= num3; i = unchecked(i + 1))
						{
							ReData[i] = array[i];
						}
					}
					if (SessionState.ParseMode == 2)
					{
						ReData = new object[1];
						ReData[0] = SessionState.BytesToHex(array, (short)unchecked(array.Length), StringTable.Get(486));
					}
				}
				else
				{
					return num;
				}
				if (SessionState.UsageLimit > 0 && num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetReadBitValue(ushort Station, PlcMemory Memory, ushort Bit, ref object[] Data, ref bool ReData)
		{
			checked
			{
				short result = 0;
				object[] array = null;
				byte[] array2 = null;
				array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				if (SessionState.ParseMode == 1)
				{
					array2 = new byte[unchecked(Information.UBound(Data, 1) + 1)];
					int num = 0;
					int num2 = Information.UBound(Data, 1);
					for (int i = num; i <= num2; i = unchecked(i + 1))
					{
						byte b = (byte)Math.Round(Conversion.Val(RuntimeHelpers.GetObjectValue(Data[i])));
						if (b <= byte.MaxValue && b >= 0)
						{
							array2[i] = Conversions.ToByte(Data[i]);
						}
						else
						{
							return -10;
						}
					}
				}
				if (SessionState.ParseMode == 2)
				{
					array2 = SessionState.HexToBytes(Conversions.ToString(Data[0]), 0, StringTable.Get(486));
				}
				// Parses a one-word reply, matching the one-word request built by GetReadBitSend.
				// The word lands in array[0], which the bit test below reads.
				result = Memory switch
				{
					PlcMemory.DI => ModbusDriver.ParseReadInputsReply(Station, DataType.UINT16, 1, ref array2, ref array), 
					PlcMemory.DQ => ModbusDriver.ParseReadCoilsReply(Station, DataType.UINT16, 1, ref array2, ref array), 
					PlcMemory.DR => ModbusDriver.ParseReadInputRegistersReply(Station, DataType.UINT16, 1, ref array2, ref array), 
					PlcMemory.HR => ModbusDriver.ParseReadHoldingRegistersReply(Station, DataType.UINT16, 1, ref array2, ref array), 
					_ => 0, 
				};
				if (result == 0)
				{
					ushort num3 = Conversions.ToUShort(array[0]);
					// Tests one bit of the 16-bit word returned for the address. For example, a
					// word of 20 (binary 10100) with Bit 2 gives mask 4, and 20 & 4 = 4, so the
					// result is true. With Bit 3 the mask is 8, and 20 & 8 = 0, so the result is
					// false.
					ReData = ((long)num3 & (long)Math.Round(Math.Pow(2.0, Bit))) == Math.Pow(2.0, Bit);
				}
				if (SessionState.UsageLimit > 0 && result == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return result;
			}
		}

		/// <summary>
		/// Builds a single-coil write frame. The reply is checked with GetWriteBitResult.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetWriteBitSend([In] ushort Station, [In] PlcMemory Memory, [In] ushort Address, [In] bool Value, ref object[] Redata)
		{
			checked
			{
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				// Only coils (DQ) accept single-bit writes. The other areas return -70 without
				// building a frame.
				short num = Memory switch
				{
					PlcMemory.DI => -70, 
					PlcMemory.DQ => ModbusDriver.BuildWriteCoilFrame(Station, Address, Value, ref array), 
					PlcMemory.DR => -70, 
					PlcMemory.HR => -70, 
					_ => 0, 
				};
				if (num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
					if (SessionState.ParseMode == 1)
					{
						Redata = new object[unchecked(Information.UBound(array, 1) + 1)];
						int num2 = 0;
						short num3 = (short)Information.UBound(array, 1);
						for (int i = num2; i <= num3; i = unchecked(i + 1))
						{
							Redata[i] = array[i];
						}
					}
					if (SessionState.ParseMode == 2)
					{
						Redata = new object[1];
						Redata[0] = SessionState.BytesToHex(array, (short)unchecked(array.Length), StringTable.Get(486));
					}
				}
				else
				{
					return num;
				}
				if (SessionState.UsageLimit > 0 && num == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public short GetWriteBitResult([In] ushort Station, [In] PlcMemory Memory, [In] bool Value, ref object[] Data)
		{
			checked
			{
				short result = 0;
				short num = 0;
				byte[] array = null;
				if (!SessionState.CheckLicense())
				{
					string prompt = null;
					string title = StringTable.Get(320);
					if (SessionState.PromptDialog(ref prompt, ref title) == 0)
					{
						Interaction.MsgBox(StringTable.Get(332), MsgBoxStyle.Exclamation, StringTable.Get(320));
					}
					return -99;
				}
				if (SessionState.ParseMode == 0)
				{
					return 0;
				}
				if (SessionState.ParseMode == 1)
				{
					array = new byte[unchecked(Information.UBound(Data, 1) + 1)];
					for (; num <= Information.UBound(Data, 1); num = (short)unchecked(num + 1))
					{
						byte b = (byte)Math.Round(Conversion.Val(RuntimeHelpers.GetObjectValue(Data[num])));
						if (b <= byte.MaxValue && b >= 0)
						{
							array[num] = b;
						}
						else
						{
							return -10;
						}
					}
				}
				if (SessionState.ParseMode == 2)
				{
					array = SessionState.HexToBytes(Conversions.ToString(Data[0]), 0, StringTable.Get(486));
				}
				// Value is passed to the parser so the reply can be checked against the coil state
				// that was written.
				switch (Memory)
				{
				case PlcMemory.DI:
					return -70;
				case PlcMemory.DQ:
					result = ModbusDriver.ParseWriteCoilReply(Station, Value, array);
					break;
				case PlcMemory.DR:
					return -70;
				case PlcMemory.HR:
					return -70;
				}
				if (SessionState.UsageLimit > 0 && result == 0)
				{
					SessionState.CallCount = (short)unchecked(SessionState.CallCount + 1);
				}
				return result;
			}
		}
	}
}
