// Stand-in for the controller, a PLC behind a serial-to-network converter: a device that isn't here.
// It answers each UDP datagram holding one Modbus RTU frame with one datagram holding the RTU reply,
// from its own 10000 coils, discrete inputs, input registers and holding registers.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PlcStub
{
	public class Controller
	{
		public readonly ushort[] Coils = new ushort[10000];
		public readonly ushort[] Inputs = new ushort[10000];
		public readonly ushort[] InputRegisters = new ushort[10000];
		public readonly ushort[] HoldingRegisters = new ushort[10000];
		private readonly UdpClient Socket;
		private readonly int Station;
		private volatile bool Stopped;

		public Controller(string ip, int port, int station)
		{
			Socket = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
			Station = station;
		}

		public int Port => ((IPEndPoint)Socket.Client.LocalEndPoint).Port;

		public void Start()
		{
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			Stopped = true;
			Socket.Close();
		}

		/// <summary>
		/// Sets one point or register from a seed such as di:3=1, ir:0=1234, co:5=1 or hr:2=7.
		/// </summary>
		public void Seed(string seed)
		{
			string[] parts = seed.Split(':', '=');
			ushort[] area = parts[0] == "co" ? Coils : parts[0] == "di" ? Inputs : parts[0] == "ir" ? InputRegisters : HoldingRegisters;
			area[int.Parse(parts[1])] = ushort.Parse(parts[2]);
		}

		private void Serve()
		{
			while (!Stopped)
			{
				try
				{
					IPEndPoint from = null;
					byte[] reply = Answer(Socket.Receive(ref from));
					if (reply != null)
					{
						Socket.Send(reply, reply.Length, from);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		public byte[] Answer(byte[] f)
		{
			int n = f.Length;
			if (n < 8 || f[0] != Station || Crc(f, n - 2) != (f[n - 2] | f[n - 1] << 8))
			{
				return null;
			}
			int fn = f[1], start = f[2] << 8 | f[3], count = f[4] << 8 | f[5];
			ushort[] area = fn == 1 || fn == 5 || fn == 15 ? Coils : fn == 2 ? Inputs : fn == 4 ? InputRegisters : HoldingRegisters;
			byte[] body;
			if (fn < 1 || (fn > 5 && fn != 15 && fn != 16))
			{
				return Reply(fn | 0x80, 1);
			}
			if ((fn == 5 ? start + 1 : start + count) > 10000)
			{
				return Reply(fn | 0x80, 2);
			}
			if (fn <= 2)
			{
				body = new byte[1 + (count + 7) / 8];
				for (int i = 0; i < count; i++)
				{
					body[1 + i / 8] |= (byte)(area[start + i] << (i % 8));
				}
			}
			else if (fn <= 4)
			{
				body = new byte[1 + 2 * count];
				for (int i = 0; i < count; i++)
				{
					body[1 + 2 * i] = (byte)(area[start + i] >> 8);
					body[2 + 2 * i] = (byte)area[start + i];
				}
			}
			else
			{
				for (int i = 0; i < (fn == 5 ? 1 : count); i++)
				{
					area[start + i] = (ushort)(fn == 5 ? f[4] >> 7 : fn == 15 ? f[7 + i / 8] >> (i % 8) & 1 : f[7 + 2 * i] << 8 | f[8 + 2 * i]);
				}
				return Reply(fn, f[2], f[3], f[4], f[5]);
			}
			body[0] = (byte)(body.Length - 1);
			return Reply(fn, body);
		}

		private byte[] Reply(int fn, params byte[] body)
		{
			byte[] reply = new byte[body.Length + 4];
			reply[0] = (byte)Station;
			reply[1] = (byte)fn;
			body.CopyTo(reply, 2);
			int crc = Crc(reply, reply.Length - 2);
			reply[reply.Length - 2] = (byte)crc;
			reply[reply.Length - 1] = (byte)(crc >> 8);
			return reply;
		}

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

		public static void Main(string[] args)
		{
			Controller controller = new Controller(args[0], int.Parse(args[1]), args.Length > 2 && !args[2].Contains(":") ? int.Parse(args[2]) : 1);
			foreach (string seed in args)
			{
				if (seed.Contains(":"))
				{
					controller.Seed(seed);
				}
			}
			Console.WriteLine("Controller stand-in on " + args[0] + ":" + controller.Port);
			controller.Serve();
		}
	}
}
