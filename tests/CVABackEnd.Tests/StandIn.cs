using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CVABackEnd.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CVABackEnd.Tests
{
	// The one device stand-in of the test run, on the port of the Wi-Fi setting.
	static class StandIn
	{
		public static readonly int Port = int.Parse(ConfigurationManager.AppSettings["WiFiLink"].Split(',')[1]);
		public static readonly DeviceStandIn Device = Start();

		static DeviceStandIn Start()
		{
			DeviceStandIn device = new DeviceStandIn();
			device.ListenTcp(Port);
			return device;
		}

		// a fresh stand-in state
		public static void Reset(double frequency = 1000, double amplitude = 8000)
		{
			Device.ToneFrequency = frequency;
			Device.ToneAmplitude = amplitude;
			Device.AmplitudeStep = 0;
			Device.Silent = false;
			Device.SpoilPacket = -1;
			lock (Device.Commands)
				Device.Commands.Clear();
		}

		// a fresh stand-in state and a device connected to it over Wi-Fi
		public static CVABackEnd.Device Connected(double frequency = 1000, double amplitude = 8000)
		{
			Reset(frequency, amplitude);
			CVABackEnd.Device device = new CVABackEnd.Device();
			Assert.True(device.Connect(false, ""));
			return device;
		}

		public static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < 10000, "timed out waiting");
				Thread.Sleep(5);
			}
		}

		// polls as a front end does; false when the device timed out
		public static bool Collect(CVABackEnd.Device device)
		{
			device.Request();
			while (!device.CollectionComplete())
			{
				if (device.HasTimedOut())
					return false;
				Thread.Sleep(1);
			}
			return true;
		}

		// a socat pty pair: the first end for the library, the second for the stand-in
		public static Process PtyPair(out string libraryEnd, out string deviceEnd)
		{
			string folder = Path.Combine(Path.GetTempPath(), "cva-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			libraryEnd = Path.Combine(folder, "library");
			deviceEnd = Path.Combine(folder, "device");
			Process socat = Process.Start(new ProcessStartInfo("socat",
				"pty,raw,echo=0,link=" + libraryEnd + " pty,raw,echo=0,link=" + deviceEnd) { UseShellExecute = false });
			string a = libraryEnd, b = deviceEnd;
			WaitFor(() => File.Exists(a) && File.Exists(b));
			return socat;
		}
	}
}
