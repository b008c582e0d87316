// Device stand-in: a plain stand-in for the vibration analyser instrument, so that
// CVABackEnd runs and is tested without the hardware. It is not the instrument's firmware.
// It reads the command words that the library sends ("\r"-terminated, 2-character class,
// comma-separated 8-digit hex words, check digit last) over TCP on 127.0.0.1 or over one
// end of a pty pair, answers acquisitions with a tone, and records what it was told.
// Start: DeviceStandIn.exe PORT TONE_HZ TONE_COUNTS [PTY_PATH]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CVABackEnd.Stubs
{
	public class DeviceStandIn
	{
		static readonly int[] Gains = { 1, 2, 5, 10, 20, 50, 100, 200 };

		public double ToneFrequency { get; set; }
		public double ToneAmplitude { get; set; }
		// added to the tone's amplitude after each acquisition
		public double AmplitudeStep { get; set; }
		const int BatteryRaw = 1000;
		// firmware version in the low 15 bits, bit 15 set while charging
		const int FirmwareStatus = 0x8123;
		// stays silent on acquisitions
		public bool Silent { get; set; }
		// index of the packet whose header claims more payload than a packet holds; -1 for none
		public int SpoilPacket { get; set; } = -1;

		// register/value pairs of every class "00" command accepted, in order
		public List<Dictionary<int, long>> Commands { get; } = new List<Dictionary<int, long>>();
		public byte[] FirmwareImage { get; private set; }
		public bool FirmwareChecksumMatches { get; private set; }

		TcpListener listener;

		public int ListenTcp(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			// listens again on the port while earlier connections are still open
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			Start(() =>
			{
				while (true)
				{
					TcpClient client;
					try
					{
						client = listener.AcceptTcpClient();
					}
					catch (SocketException)
					{
						return;
					}
					Start(() =>
					{
						NetworkStream stream = client.GetStream();
						byte[] hello = Encoding.ASCII.GetBytes("*Hello*");
						stream.Write(hello, 0, hello.Length);
						Serve(stream, stream);
					});
				}
			});
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		// stops taking connections, as if no device answered
		public void StopTcp()
		{
			listener.Stop();
		}

		public void ServePty(string path)
		{
			FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			FileStream output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			Start(() => Serve(input, output));
		}

		static void Start(ThreadStart body)
		{
			new Thread(body) { IsBackground = true }.Start();
		}

		void Serve(Stream input, Stream output)
		{
			StringBuilder line = new StringBuilder();
			try
			{
				int b;
				while ((b = input.ReadByte()) >= 0)
				{
					if (b != '\r')
					{
						line.Append((char)b);
						continue;
					}
					string text = line.ToString();
					line.Clear();
					if (!text.StartsWith("00") && !text.StartsWith("01"))
					{
						// a command for the Wi-Fi module: echoed back
						Send(output, Encoding.ASCII.GetBytes(text + "\r"));
						continue;
					}
					string body = text.Substring(0, text.Length - 1);
					if (text.Length < 3 || Tools.CheckDigit(body) != text[text.Length - 1])
						continue;
					string[] words = body.Substring(2).TrimEnd(',').Split(',');
					if (text[1] == '1')
					{
						ReceiveFirmware(input, (int)Convert.ToInt64(words[0], 16), Convert.ToInt64(words[1], 16));
						continue;
					}
					Dictionary<int, long> registers = new Dictionary<int, long>();
					for (int i = 0; i + 1 < words.Length; i += 2)
						registers[(int)Convert.ToInt64(words[i], 16)] = Convert.ToInt64(words[i + 1], 16);
					lock (Commands)
						Commands.Add(registers);
					if (registers[0] == 3 && !Silent)
						Acquire(output, registers);
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		void ReceiveFirmware(Stream input, int length, long checksum)
		{
			byte[] image = new byte[length];
			for (int n = 0; n < length; )
			{
				int read = input.Read(image, n, length - n);
				if (read <= 0)
					throw new IOException("link closed during the image");
				n += read;
			}
			long sum = 0;
			foreach (byte item in image)
				sum += item;
			FirmwareChecksumMatches = (sum == checksum);
			FirmwareImage = image;
		}

		void Acquire(Stream output, Dictionary<int, long> registers)
		{
			int rate = (int)registers[1];
			int count = (int)registers[2];
			int gain = (int)registers[4];
			if (registers.ContainsKey(0x1B) && registers[0x1B] != 0 && registers[0x1C] != 0)
			{
				// autorange: the highest gain that keeps the tone inside +/-32500
				gain = 0;
				while (gain + 1 < Gains.Length && Math.Abs(ToneAmplitude) * Gains[gain + 1] < Device.RangePlus)
					gain++;
			}
			// bit 6 of the signal path clear: demodulation on, the tone's envelope is sent
			bool demodulate = (registers[3] & 64) == 0;
			byte[] data = new byte[(count + 3) * 2];
			for (int i = 0; i < count; i++)
			{
				double value = ToneAmplitude * Gains[gain] * Math.Sin(2 * Math.PI * ToneFrequency * i / rate);
				if (demodulate)
					value = Math.Abs(value);
				PutWord(data, i, (int)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value))));
			}
			ToneAmplitude += AmplitudeStep;
			PutWord(data, count, BatteryRaw);
			PutWord(data, count + 1, FirmwareStatus);
			PutWord(data, count + 2, gain);

			for (int offset = 0, n = 0; offset < data.Length; offset += Device.PayloadLength, n++)
			{
				int length = Math.Min(Device.PayloadLength, data.Length - offset);
				byte[] packet = new byte[Device.PacketLength];
				PutWord(packet, 0, (n == SpoilPacket) ? 0xFFFF : length);
				Array.Copy(data, offset, packet, Device.HeaderLength, length);
				Send(output, packet);
			}
		}

		static void PutWord(byte[] data, int index, int value)
		{
			data[index * 2] = (byte)value;
			data[index * 2 + 1] = (byte)(value >> 8);
		}

		static void Send(Stream output, byte[] bytes)
		{
			output.Write(bytes, 0, bytes.Length);
			output.Flush();
		}

		public static void Main(string[] args)
		{
			DeviceStandIn device = new DeviceStandIn
			{
				ToneFrequency = double.Parse(args[1]),
				ToneAmplitude = double.Parse(args[2])
			};
			Console.WriteLine("Device stand-in on 127.0.0.1," + device.ListenTcp(int.Parse(args[0])));
			if (args.Length > 3)
				device.ServePty(args[3]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
