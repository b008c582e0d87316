using System.Linq;
using System.Threading;
using Xunit;

namespace CVABackEnd.Tests
{
	public class AcquisitionTests
	{
		[Fact]
		public void ConfigureFromFrontEndSelections()
		{
			Device device = new Device();
			// fMax index 1, 800 lines, unity gain with 2 Hz high pass, enveloper 1, demodulation on
			device.ConfigureRequest(1, 3, 0, false, true, 1, 0, true, 5);
			Assert.Equal(257 + 2 + 8, device.SignalPath);
			Assert.Equal(38400, device.SampleRate);
			Assert.Equal(2048, device.SampleCount);
			Assert.Equal(5, device.Gain);
			// The acquisition budget is 53 ticks here.
			Assert.Equal(53, device.AcquisitionTimeTickCount);
			// The delivery budget is the acquisition ticks plus 300 plus a part that grows with
			// the count: 300 for 2048 samples here, 600 for 4096 in the cell test below.
			Assert.Equal(53 + 300 + 300, device.DeliveryTimeTickCount);
			// no enveloper with the low-pass filter, a recorder count, demodulation off
			device.ConfigureRequest(7, 0, 1000, true, false, 0, 1, false, 0);
			Assert.Equal(512 + 16 + 64, device.SignalPath);
			Assert.Equal(640, device.SampleRate);
			Assert.Equal(1000, device.SampleCount);
			Assert.Equal(1562 + 300, device.DeliveryTimeTickCount);
		}

		[Fact]
		public void ConfigureFromTestEquipmentCells()
		{
			Device device = new Device();
			double[] cells = new double[15];
			cells[7] = 1;      // IEPE
			cells[8] = 0;      // 2 Hz high pass on
			cells[9] = 2;      // FC=200
			cells[10] = 1;     // demodulation
			cells[11] = 20;    // gain x20
			cells[13] = 30000;
			cells[14] = 1600;
			Assert.True(device.ConfigureFromATE(cells));
			Assert.Equal(512 + 2 + 8, device.SignalPath);
			Assert.Equal(76800, device.SampleRate);
			Assert.Equal(4096, device.SampleCount);
			Assert.Equal(4, device.Gain);
			Assert.Equal(53 + 300 + 2 * 300, device.DeliveryTimeTickCount);
			// IEPE off, high pass off, first FC, no demodulation and an unlisted gain of 3, which
			// the test expects to fall back to gain index 0.
			cells[7] = 0; cells[8] = 1; cells[9] = 0; cells[10] = 0; cells[11] = 3;
			device.ConfigureFromATE(cells);
			Assert.Equal(257 + 32 + 64, device.SignalPath);
			Assert.Equal(0, device.Gain);
		}

		[Fact]
		public void CollectAndDecodePackets()
		{
			Device device = StandIn.Connected(1000, 4000);
			device.ConfigureRequest(0, 4, 0, false, false, 0, 0, false, 2);
			device.Run();
			StandIn.WaitFor(device.DialogComplete);
			var command = StandIn.Device.Commands.Single();
			Assert.Equal(new long[] { 3, 76800, 4096, device.SignalPath, 2, 0, 0 },
						 new[] { 0, 1, 2, 3, 4, 0x1B, 0x1C }.Select(r => command[r]));
			Assert.Equal(4096, device.ReceivedSamples.Length);
			Assert.Equal(6, device.PacketCount);
			Assert.False(device.OverRange);
			Assert.Equal(2.88 * 1000 / 700, device.BatteryLevelVoltage, 9);
			// The status word 0x8123 has bit 15 set, read as charging, and its low 15 bits give
			// the firmware version 0x123.
			Assert.True(device.BatteryCharging);
			Assert.Equal(0x123, device.FirmwareVersion);
			Assert.Equal(2, device.UsedGainIndex);
			Assert.InRange(device.ReceivedSamples.Max(), 19900, 20000);   // 4000 counts x5
			Assert.Equal(0, device.PercentDeliveryComplete());
			device.Disconnect();
		}

		[Fact]
		public void OverRangeAndAutorange()
		{
			Device device = StandIn.Connected(1200, 8000);
			device.ConfigureRequest(0, 2, 0, false, false, 0, 0, false, 2);
			device.IssueConfiguredRequest();
			StandIn.WaitFor(device.CollectionComplete);
			Assert.True(device.OverRange);
			Assert.Equal(short.MaxValue, device.ReceivedSamples.Max());
			// autorange: the device picks x2, the highest gain that keeps 8000 counts in range
			device.ConfigureRequest(0, 2, 0, false, false, 0, 0, false, device.AutorangeGainIndex);
			Assert.True(StandIn.Collect(device));
			var command = StandIn.Device.Commands.Last();
			Assert.Equal(new long[] { 0, 76800, 1024 }, new[] { 4, 0x1B, 0x1C }.Select(r => command[r]));
			Assert.False(device.OverRange);
			Assert.Equal(1, device.UsedGainIndex);
			device.Disconnect();
		}

		[Fact]
		public void RejectedPacketEndsInZeroedSamples()
		{
			Device device = StandIn.Connected();
			device.ConfigureRequest(0, 4, 0, false, false, 0, 0, false, 0);
			Assert.True(StandIn.Collect(device));
			device.GetScaledSamples();
			Assert.NotEqual(0, device.GetSpectrum().Max());
			StandIn.Device.SpoilPacket = 1;
			Assert.True(StandIn.Collect(device));
			Assert.True(device.Aborted);
			// Reception stops at the bad header after five packets, and the acquisition is aborted
			// rather than timed out.
			Assert.Equal(5, device.PacketCount);
			Assert.Equal(4096, device.ReceivedSamples.Length);
			Assert.All(device.ReceivedSamples, s => Assert.Equal(0, s));
			Assert.Equal(0, device.BatteryLevelVoltage);
			// the spectrum of the zeroed samples, not the one of the acquisition before
			device.GetScaledSamples();
			Assert.Equal(0, device.GetSpectrum().Max());
			device.Disconnect();
		}

		[Fact]
		public void SilentDeviceTimesOut()
		{
			Device device = StandIn.Connected();
			StandIn.Device.Silent = true;
			device.ConfigureRequest(0, 4, 0, false, false, 0, 0, false, 0);
			device.Request();
			Thread.Sleep(100);
			// With no reply, acquisition progress still reaches 100% within 100 ms, while delivery
			// stays at 0.
			Assert.Equal(100, device.PercentAcquisitionComplete());
			Assert.Equal(0, device.PercentDeliveryComplete());
			Assert.False(StandIn.Collect(device));
			Assert.Equal(0, device.Complete());
			device.Disconnect();
		}
	}
}
