using System;
using System.Linq;
using System.Net.Sockets;
using TransRtu;
using static TransRtu.PlcClient;

namespace Example
{
	/// <summary>
	/// A caller's part: links to the controller from 127.0.0.1:PC_PORT with a trial serial number, runs
	/// each job in network mode, then builds frames in frame-only mode and carries them itself.
	/// </summary>
	internal static class Program
	{
		private static void Show(string call, short code, params object[] values)
		{
			Console.WriteLine(call + " -> " + code + (values.Length > 0 ? ": " + string.Join(" ", values) : ""));
		}

		private static int Main(string[] args)
		{
			string plcIP = args[0];
			ushort plcPort = ushort.Parse(args[1]), pcPort = ushort.Parse(args[2]);
			PlcClient client = new PlcClient();
			IntPtr handle = (IntPtr)1;
			object[] data = null, values = null;
			object converted = null;
			bool state = false;
			Show("EntLink", client.EntLink("127.0.0.1", pcPort, plcIP, plcPort, "TRIAL", handle));
			data = new object[] { 1.5f, -2.25f };
			Show("CmdWrite HR 0 REAL32", client.CmdWrite(handle, 1, PlcMemory.HR, DataType.REAL32, 0, 2, ref data), data);
			Show("CmdRead HR 0 REAL32", client.CmdRead(handle, 1, PlcMemory.HR, DataType.REAL32, 0, 2, ref values), values);
			data = new object[] { -20, 300 };
			Show("CmdWrite HR 10 INT16", client.CmdWrite(handle, 1, PlcMemory.HR, DataType.INT16, 10, 2, ref data), data);
			Show("CmdRead HR 10 INT16", client.CmdRead(handle, 1, PlcMemory.HR, DataType.INT16, 10, 2, ref values), values);
			Show("CmdRead DR 0 UINT16", client.CmdRead(handle, 1, PlcMemory.DR, DataType.UINT16, 0, 1, ref values), values);
			Show("CmdRead DI 0 BIN16", client.CmdRead(handle, 1, PlcMemory.DI, DataType.BIN16, 0, 1, ref values), values);
			data = new object[] { "0000000000000101" };
			Show("CmdWrite DQ 0 BIN16", client.CmdWrite(handle, 1, PlcMemory.DQ, DataType.BIN16, 0, 1, ref data), data);
			Show("CmdRead DQ 0 UINT16", client.CmdRead(handle, 1, PlcMemory.DQ, DataType.UINT16, 0, 1, ref values), values);
			Show("Bit_Set HR 20.3", client.Bit_Set(handle, 1, PlcMemory.HR, 20, 3));
			Show("Bit_Test HR 20.3", client.Bit_Test(handle, 1, PlcMemory.HR, 20, 3, ref state), state);
			Show("Bit_Reset HR 20.3", client.Bit_Reset(handle, 1, PlcMemory.HR, 20, 3));
			Show("Bit_Test HR 20.3", client.Bit_Test(handle, 1, PlcMemory.HR, 20, 3, ref state), state);
			client.set_WriteExchangeWord(handle, true);
			data = new object[] { 1.5f };
			Show("CmdWrite HR 30 REAL32, WriteExchangeWord", client.CmdWrite(handle, 1, PlcMemory.HR, DataType.REAL32, 30, 1, ref data), data);
			Show("CmdRead HR 30 HEX32", client.CmdRead(handle, 1, PlcMemory.HR, DataType.HEX32, 30, 1, ref values), values);
			Show("DataConvert REAL32 1.5 to HEX32", client.DataConvert(DataType.REAL32, 1.5, DataType.HEX32, ref converted), converted);
			data = new object[] { 1 };
			Show("CmdWrite DI", client.CmdWrite(handle, 1, PlcMemory.DI, DataType.UINT16, 0, 1, ref data));
			Show("DeLink", client.DeLink(handle));

			client.InforParseMode = 1;
			Show("EntLink, InforParseMode 1", client.EntLink("127.0.0.1", pcPort, plcIP, plcPort, "TRIAL", handle));
			using (UdpClient udp = new UdpClient(pcPort))
			{
				udp.Client.ReceiveTimeout = 1000;
				udp.Connect(plcIP, plcPort);
				Func<byte[], byte[]> carry = bytes =>
				{
					System.Net.IPEndPoint from = null;
					udp.Send(bytes, bytes.Length);
					return udp.Receive(ref from);
				};
				Func<object[], object[]> carryBytes = frame => carry(frame.Select(b => (byte)b).ToArray()).Cast<object>().ToArray();
				object[] frame = null, reply;
				Show("GetReadSend HR 0 REAL32", client.GetReadSend(1, PlcMemory.HR, DataType.REAL32, 0, 2, ref frame), frame);
				reply = carryBytes(frame);
				Show("GetReadValue", client.GetReadValue(1, PlcMemory.HR, DataType.REAL32, 2, ref reply, ref values), values);
				data = new object[] { 7, 8 };
				Show("GetWriteSend HR 40 UINT16", client.GetWriteSend(1, PlcMemory.HR, DataType.UINT16, 40, 2, ref data, ref frame), frame);
				reply = carryBytes(frame);
				Show("GetWriteResult", client.GetWriteResult(1, PlcMemory.HR, ref reply));
				Show("GetReadBitSend HR 40.1", client.GetReadBitSend(1, PlcMemory.HR, 40, 1, ref frame), frame);
				reply = carryBytes(frame);
				Show("GetReadBitValue", client.GetReadBitValue(1, PlcMemory.HR, 1, ref reply, ref state), state);
				Show("GetWriteBitSend DQ 9 on", client.GetWriteBitSend(1, PlcMemory.DQ, 9, true, ref frame), frame);
				reply = carryBytes(frame);
				Show("GetWriteBitResult", client.GetWriteBitResult(1, PlcMemory.DQ, true, ref reply));

				// In mode 2 the frame is hex text; the separator stands between the first two hex pairs.
				client.InforParseMode = 2;
				Show("GetReadSend HR 40 UINT16, InforParseMode 2", client.GetReadSend(1, PlcMemory.HR, DataType.UINT16, 40, 2, ref frame));
				string text = (string)frame[0];
				string separator = text.Substring(2, text.IndexOfAny("0123456789ABCDEF".ToCharArray(), 2) - 2);
				byte[] answer = carry(text.Split(new[] { separator }, StringSplitOptions.None).Select(p => Convert.ToByte(p, 16)).ToArray());
				reply = new object[] { string.Join(separator, answer.Select(b => b.ToString("X2"))) };
				Show("GetReadValue", client.GetReadValue(1, PlcMemory.HR, DataType.UINT16, 2, ref reply, ref values), values);
			}
			return 0;
		}
	}
}
