using System.Threading;
using Xunit;

namespace CVABackEnd.Tests
{
	public class LinkTests
	{
		[Fact]
		public void WiFiConnectReconnectDisconnect()
		{
			Device device = StandIn.Connected();
			Assert.True(device.Connected);
			// The port is the one in the WiFiLink setting, where StandIn listens.
			Assert.Equal("Connected using - 127.0.0.1,52417", device.ConnectionString());
			Assert.True(device.Disconnect());
			Assert.False(device.Connected);
			Assert.True(device.Reconnect());
			Assert.True(device.Connected);
			device.StartPowerSaving(5);
			// Waiting for the command shows the reconnected link still carries commands.
			StandIn.WaitFor(() => StandIn.Device.Commands.Count == 1);
			device.Disconnect();
		}

		[Fact]
		public void WiFiPassThrough()
		{
			Device device = StandIn.Connected();
			// An empty pass-through request is refused.
			Assert.False(device.IssueRequestWiFiPassThru(""));
			Assert.True(device.IssueRequestWiFiPassThru("get wlan\r"));
			StandIn.WaitFor(() => device.PollResponseWiFiPassThruString() == "get wlan\r");
			device.WriteString("show rssi\r");
			StandIn.WaitFor(() => device.ReadString() == "show rssi\r");
			// more queued than the 10000-byte read buffer: read in two parts
			device.WriteString(new string('x', 12000) + "\r");
			Thread.Sleep(300);
			Assert.Equal(10000, device.ReadString().Length);
			Assert.Equal(2001, device.ReadString().Length);
			device.Disconnect();
		}

		[Fact]
		public void DriverExceptionCarriesStatus()
		{
			var inner = new System.Exception("open");
			var error = new DriverException(Enumerations.ExceptionEnum.FailedToOpenDevice, "no device", inner);
			Assert.Equal(Enumerations.ExceptionEnum.FailedToOpenDevice, error.Status);
			Assert.Same(inner, error.InnerException);
			// Without a message or inner exception the status is still kept.
			Assert.Equal(Enumerations.ExceptionEnum.CollectionFailedAfterRetriesExceededEx,
						 new DriverException(Enumerations.ExceptionEnum.CollectionFailedAfterRetriesExceededEx).Status);
		}

		[Fact]
		public void UsbConnectAndCollect()
		{
			string libraryEnd, deviceEnd;
			using (var socat = StandIn.PtyPair(out libraryEnd, out deviceEnd))
			{
				StandIn.Reset();
				StandIn.Device.ServePty(deviceEnd);
				Device device = new Device();
				Assert.True(device.Connect(true, libraryEnd));
				// The serial link reports 230400 and RTS/CTS in its connection string.
				Assert.Equal("Connected using - " + libraryEnd + ",230400,RTS/CTS", device.ConnectionString());
				device.ConfigureRequest(0, 2, 0, false, false, 0, 0, false, 0);
				Assert.True(StandIn.Collect(device));
				Assert.Equal(1024, device.ReceivedSamples.Length);
				Assert.True(device.IssueRequestWiFiPassThru("get wlan\r"));
				StandIn.WaitFor(() => device.PollResponseWiFiPassThruString() == "get wlan\r");
				device.Disconnect();
				// Stopping socat closes both pty ends before the process object is disposed.
				socat.Kill();
			}
		}

		[Fact]
		public void ConnectFailsWhenNothingAnswers()
		{
			Assert.False(new Device().Connect(true, "/nonexistent/tty"));
			DeviceLinkTCP link = new DeviceLinkTCP("127.0.0.1,1");
			// Nothing listens on port 1, so Connect returns 0.
			Assert.Equal(0, link.Connect());
		}
	}
}
