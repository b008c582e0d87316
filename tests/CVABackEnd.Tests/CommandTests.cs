using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CVABackEnd.Tests
{
	public class CommandTests
	{
		/// <summary>
		/// Waits for the total command count to reach the given number, so each test must call it
		/// with 1, 2, 3 and so on in the order the commands are sent.
		/// </summary>
		static Dictionary<int, long> Next(int count)
		{
			StandIn.WaitFor(() => StandIn.Device.Commands.Count == count);
			return StandIn.Device.Commands.Last();
		}

		[Fact]
		public void InstrumentCommandsReachTheDevice()
		{
			Device device = StandIn.Connected();
			Assert.True(device.ProgramWLANProperties(11, 5));
			var wlan = Next(1);
			Assert.Equal(new long[] { 0x100, 11, 5 }, new[] { 0, 0x19, 0x1A }.Select(r => wlan[r]));
			Assert.True(device.StartPowerSaving(5));
			var sleep = Next(2);
			// Register 0x18 carries the sleep time: 5 becomes 5000000.
			Assert.Equal(new long[] { 0x80, 5000000 }, new[] { 0, 0x18 }.Select(r => sleep[r]));
			Assert.Equal("In Power Saving Mode", device.ConnectionString());
			device.StartPowerSaving(0);
			Assert.Equal(0x40, Next(3)[0]);
			Assert.False(device.PowerSaving);
			Assert.True(device.StartStayingAlive(10));
			Assert.Equal(26315789, Next(4)[0x1E]);
			device.StartStayingAlive(30);
			Assert.Equal(78947368, Next(5)[0x1E]);
			device.Disconnect();
		}

		[Fact]
		public void CommandWithBadCheckDigitIsIgnored()
		{
			Device device = StandIn.Connected();
			string command = "0000000000,00000040,";
			// Picks a digit that cannot equal the right check digit.
			char wrong = Tools.CheckDigit(command) == '0' ? '1' : '0';
			device.WriteString(command + wrong + "\r");
			device.WriteString(command + Tools.CheckDigit(command) + "\r");
			Next(1);
			// Only the copy with the right check digit was recorded.
			Assert.Single(StandIn.Device.Commands);
			device.Disconnect();
		}

		[Fact]
		public void FirmwareUpgradeFromSRecords()
		{
			string[] records =
			{
				"S00600004844521B",
				"S2080100000102030400",
				"S1050000AABB00",
				"S2070100040506FF00",
			};
			byte[] image = Tools.SRecordArraytoByteArray(records);
			// Only the data of the S2 records is kept, in order: 1 to 4 from the first, then 5, 6
			// and 0xFF. The S0 and S1 records add nothing.
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xFF }, image);
			Device device = StandIn.Connected();
			device.UpgradeFirmware(image);
			StandIn.WaitFor(() => StandIn.Device.FirmwareImage != null && StandIn.Device.FirmwareImage.Length == 7);
			Assert.True(StandIn.Device.FirmwareChecksumMatches);
			Assert.Equal(image, StandIn.Device.FirmwareImage);
			device.Disconnect();

			int count = 1;
			Assert.Equal("0x01, 0x02, 0x03, 0x04, ", Tools.S_C(records[1], ref count));
			Assert.Equal("", Tools.S_C(records[2], ref count));
			// The S2 record produced four formatted bytes and advanced the count from 1 to 5; the
			// S1 record produced nothing and left it there.
			Assert.Equal(5, count);
		}
	}
}
