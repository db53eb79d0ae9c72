using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClientContext;
using PlcDriverBridge;
using PlcStub;
using StringResources;
using TransRtu;
using Xunit;
using static TransRtu.PlcClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each job through PlcClient against the controller stand-in on a free loopback port, with a trial serial.
	/// </summary>
	public class PlcClientTests : IDisposable
	{
		private readonly Controller Plc = new Controller("127.0.0.1", 0, 1);
		private readonly PlcClient Client = new PlcClient();
		private readonly IntPtr Handle = (IntPtr)1;
		private object[] Values;

		public PlcClientTests()
		{
			SessionState.ParseMode = 0;
			SessionState.CallCount = 0;
			SessionState.UsageLimit = 0;
			SessionState.Registered = true;
			Plc.Start();
		}

		public void Dispose()
		{
			ModbusDriver.Disconnect(Handle);
			Plc.Stop();
		}

		private short Link()
		{
			return Client.EntLink("127.0.0.1", 0, "127.0.0.1", (ushort)Plc.Port, "TRIAL", Handle);
		}

		private short Read(PlcMemory memory, DataType type, ushort address, ushort count)
		{
			return Client.CmdRead(Handle, 1, memory, type, address, count, ref Values);
		}

		private short Write(PlcMemory memory, DataType type, ushort address, params object[] data)
		{
			return Client.CmdWrite(Handle, 1, memory, type, address, (ushort)data.Length, ref data);
		}

		private object[] Carry(object[] frame)
		{
			return Plc.Answer(frame.Cast<byte>().ToArray()).Cast<object>().ToArray();
		}

		[Fact]
		public void EntLinkChecksAddressesThenLinks()
		{
			Assert.Equal(-81, Client.EntLink("127.0.0", 0, "127.0.0.1", 1, "TRIAL", Handle));
			Assert.Equal(-82, Client.EntLink("127.0.0.1", 0, "127.0.0.256", 1, "TRIAL", Handle));
			Assert.Equal(0, Link());
			Assert.Equal(0, ModbusDriver.GetHandleIndex(Handle));
		}

		[Fact]
		public void EntLinkInFrameModeOpensNoSocket()
		{
			Client.InforParseMode = 1;
			Assert.Equal(0, Link());
			Assert.Equal(-1, ModbusDriver.GetHandleIndex(Handle));
		}

		[Fact]
		public void DeLinkClosesTheLink()
		{
			Link();
			Assert.Equal(0, Client.DeLink(Handle));
			Assert.Equal(-1, Read(PlcMemory.HR, DataType.UINT16, 0, 1));
		}

		[Fact]
		public void CmdReadGivesWhatTheControllerHolds()
		{
			Plc.Seed("hr:5=700");
			Plc.Seed("ir:0=1234");
			Plc.Seed("di:1=1");
			Plc.Seed("co:17=1");
			Link();
			Assert.Equal(0, Read(PlcMemory.HR, DataType.UINT16, 5, 1));
			Assert.Equal((ushort)700, Values[0]);
			Assert.Equal(0, Read(PlcMemory.DR, DataType.INT16, 0, 1));
			Assert.Equal((short)1234, Values[0]);
			Assert.Equal(0, Read(PlcMemory.DI, DataType.UINT16, 0, 1));
			Assert.Equal((ushort)2, Values[0]);
			Assert.Equal(0, Read(PlcMemory.DQ, DataType.UINT16, 16, 1));
			Assert.Equal((ushort)2, Values[0]);
			Assert.Equal(-2, Client.CmdRead(Handle, 2, PlcMemory.HR, DataType.UINT16, 0, 1, ref Values));
		}

		[Fact]
		public void CmdWriteReadsBackAndRefusesDI()
		{
			Link();
			Assert.Equal(0, Write(PlcMemory.HR, DataType.REAL32, 2, 1.5f, "-2.25"));
			Assert.Equal(0x3FC0, Plc.HoldingRegisters[2]);
			Read(PlcMemory.HR, DataType.REAL32, 2, 2);
			Assert.Equal(new object[] { 1.5f, -2.25f }, Values);
			Assert.Equal(0, Write(PlcMemory.DQ, DataType.UINT16, 16, 0xA5F0));
			Assert.Equal(1, Plc.Coils[20]);
			Read(PlcMemory.DQ, DataType.UINT16, 16, 1);
			Assert.Equal((ushort)0xA5F0, Values[0]);
			Assert.Equal(-70, Write(PlcMemory.DI, DataType.UINT16, 0, 1));
		}

		[Fact]
		public void BitsChangeAloneOnHRAndDQ()
		{
			bool state = false;
			Plc.Seed("hr:4=20");
			Plc.Seed("co:8=1");
			Plc.Seed("co:10=1");
			Link();
			Assert.Equal(0, Client.Bit_Set(Handle, 1, PlcMemory.HR, 4, 0));
			Assert.Equal(0, Client.Bit_Reset(Handle, 1, PlcMemory.HR, 4, 2));
			Assert.Equal(17, Plc.HoldingRegisters[4]);
			Assert.Equal(0, Client.Bit_Test(Handle, 1, PlcMemory.HR, 4, 4, ref state));
			Assert.True(state);
			Assert.Equal(0, Client.Bit_Set(Handle, 1, PlcMemory.DQ, 5, 4));
			Assert.Equal(0, Client.Bit_Reset(Handle, 1, PlcMemory.DQ, 5, 3));
			Assert.Equal(new ushort[] { 0, 1, 1 }, Plc.Coils.Skip(8).Take(3));
			Assert.Equal(0, Client.Bit_Test(Handle, 1, PlcMemory.DQ, 5, 3, ref state));
			Assert.False(state);
		}

		[Fact]
		public void ExchangeFlagsSwapWordsAndBytes()
		{
			Link();
			Client.set_WriteExchangeWord(Handle, true);
			Write(PlcMemory.HR, DataType.REAL32, 0, 1.5f);
			Read(PlcMemory.HR, DataType.HEX32, 0, 1);
			Assert.Equal("00003FC0", Values[0]);
			Client.set_ReadExchangeWord(Handle, true);
			Read(PlcMemory.HR, DataType.REAL32, 0, 1);
			Assert.Equal(1.5f, Values[0]);
			Client.set_WriteExchangeByte(Handle, true);
			Write(PlcMemory.HR, DataType.INT16, 10, 0x0102);
			Read(PlcMemory.HR, DataType.INT16, 10, 1);
			Assert.Equal((short)0x0201, Values[0]);
			Client[Handle] = true;
			Read(PlcMemory.HR, DataType.INT16, 10, 1);
			Assert.Equal((short)0x0102, Values[0]);
		}

		[Fact]
		public void DataConvertKeepsTheBits()
		{
			object value = null;
			Link();
			Assert.Equal(0, Client.DataConvert(DataType.REAL32, 1.5, DataType.HEX32, ref value));
			Assert.Equal("3FC00000", value);
			Assert.Equal(0, Client.DataConvert(DataType.HEX32, value, DataType.REAL32, ref value));
			Assert.Equal(1.5f, value);
			Assert.Equal(0, Client.DataConvert(DataType.INT16, -1, DataType.UINT16, ref value));
			Assert.Equal((ushort)65535, value);
			Assert.Equal(0, Client.DataConvert(DataType.UINT16, "20", DataType.BIN16, ref value));
			Assert.Equal("0000000000010100", value);
			Assert.Equal(0, Client.DataConvert(DataType.DINT32, -2, DataType.HEX32, ref value));
			Assert.Equal("FFFFFFFE", value);
			Assert.Equal(-6, Client.DataConvert(DataType.UINT16, "twenty", DataType.INT16, ref value));
		}

		[Fact]
		public void FrameModeOneBuildsAndParsesFrames()
		{
			object[] frame = null;
			object[] data = { 0x8001 };
			bool state = false;
			Plc.Seed("hr:0=20");
			Client.InforParseMode = 1;
			Link();
			Assert.Equal(0, Client.GetReadSend(1, PlcMemory.HR, DataType.UINT16, 0, 1, ref frame));
			Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, frame.Cast<byte>());
			object[] reply = Carry(frame);
			Assert.Equal(0, Client.GetReadValue(1, PlcMemory.HR, DataType.UINT16, 1, ref reply, ref Values));
			Assert.Equal((ushort)20, Values[0]);
			Assert.Equal(0, Client.GetWriteSend(1, PlcMemory.DQ, DataType.UINT16, 32, 1, ref data, ref frame));
			reply = Carry(frame);
			Assert.Equal(0, Client.GetWriteResult(1, PlcMemory.DQ, ref reply));
			Assert.Equal(1, Plc.Coils[47]);
			Assert.Equal(0, Client.GetReadBitSend(1, PlcMemory.HR, 0, 2, ref frame));
			reply = Carry(frame);
			Assert.Equal(0, Client.GetReadBitValue(1, PlcMemory.HR, 2, ref reply, ref state));
			Assert.True(state);
			Assert.Equal(0, Client.GetWriteBitSend(1, PlcMemory.DQ, 7, true, ref frame));
			reply = Carry(frame);
			Assert.Equal(0, Client.GetWriteBitResult(1, PlcMemory.DQ, true, ref reply));
			Assert.Equal(-4, Client.GetWriteBitResult(1, PlcMemory.DQ, false, ref reply));
			Assert.Equal(1, Plc.Coils[7]);
		}

		[Fact]
		public void FrameModeTwoUsesHexText()
		{
			object[] frame = null;
			string separator = StringTable.Get(486);
			Plc.Seed("ir:3=4660");
			Client.InforParseMode = 2;
			Link();
			Assert.Equal(0, Client.GetReadSend(1, PlcMemory.DR, DataType.UINT16, 3, 1, ref frame));
			byte[] answer = Plc.Answer(((string)frame[0]).Split(new[] { separator }, StringSplitOptions.None).Select(p => Convert.ToByte(p, 16)).ToArray());
			object[] reply = { string.Join(separator, answer.Select(b => b.ToString("X2"))) };
			Assert.Equal(0, Client.GetReadValue(1, PlcMemory.DR, DataType.UINT16, 1, ref reply, ref Values));
			Assert.Equal((ushort)4660, Values[0]);
		}

		[Fact]
		public void TrialPastItsLimitAnswersMinus99WithoutASecondNotice()
		{
			object value = null;
			Link();
			SessionState.CallCount = SessionState.UsageLimit;
			using (Form notice = new Form { Text = StringTable.Get(320) })
			{
				notice.Show();
				int open = Application.OpenForms.Count;
				short[] codes = null;
				Thread calls = new Thread(() => codes = new[] { Read(PlcMemory.HR, DataType.UINT16, 0, 1), Client.DataConvert(DataType.INT16, 1, DataType.UINT16, ref value) }) { IsBackground = true };
				calls.Start();
				Assert.True(calls.Join(5000));
				Assert.Equal(new short[] { -99, -99 }, codes);
				Assert.Equal(open, Application.OpenForms.Count);
			}
		}

		[Fact]
		public void FrameModeTrialPastItsLimitStillConverts()
		{
			object value = null;
			Client.InforParseMode = 1;
			Link();
			SessionState.CallCount = SessionState.UsageLimit;
			Assert.Equal(-99, Read(PlcMemory.HR, DataType.UINT16, 0, 1));
			Assert.Equal(0, Client.DataConvert(DataType.INT16, -1, DataType.UINT16, ref value));
			Assert.Equal((ushort)65535, value);
		}

		[Fact]
		public void RepliesAreCheckedForCrcStationAndException()
		{
			object[] frame = null;
			Client.InforParseMode = 1;
			Link();
			Client.GetReadSend(1, PlcMemory.HR, DataType.UINT16, 0, 1, ref frame);
			object[] reply = Carry(frame);
			Assert.Equal(-4, Client.GetReadValue(2, PlcMemory.HR, DataType.UINT16, 1, ref reply, ref Values));
			reply[3] = (byte)1;
			Assert.Equal(-3, Client.GetReadValue(1, PlcMemory.HR, DataType.UINT16, 1, ref reply, ref Values));
			Client.GetReadSend(1, PlcMemory.HR, DataType.UINT16, 9999, 2, ref frame);
			reply = Carry(frame);
			Assert.Equal(-5, Client.GetReadValue(1, PlcMemory.HR, DataType.UINT16, 2, ref reply, ref Values));
		}
	}
}
