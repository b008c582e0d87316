using System;
using System.Linq;
using Xunit;

namespace CVABackEnd.Tests
{
	public class PortalTests
	{
		// 1200 Hz of 8000 counts, autoranged to x2: 16000 counts, a peak of 0.7324
		const double Peak = 16000 * 1.5 / 0x8000;
		const double W = 2 * Math.PI * 1200;

		static BackEndMessage Overall(BackEnd backEnd, int singleMeasurement, OverallSingleMeasTypeOption type)
		{
			BackEndMessage message = backEnd.NewMessage;
			message.Property(PropertyOption.CollectionSelection).Selection = (int)CollectionOption.Overall;
			message.Property(PropertyOption.DurationOverallSelection).Selection = (int)OverallDurationOption.MS_100;
			message.Property(PropertyOption.EnveloperOverallSelection).Selection = (int)OverallEnveloperOption.E2;
			message.Property(PropertyOption.SingleMeasCheckBox).Selection = singleMeasurement;
			message.Property(PropertyOption.SingleMeasTypeSelection).Selection = (int)type;
			backEnd.Portal = message;
			// Reading Portal back gives the message with the collection's results.
			return backEnd.Portal;
		}

		[Fact]
		public void OverallCollection()
		{
			StandIn.Reset(1200, 8000);
			BackEndMessage message = Overall(BackEnd.Instance, 0, 0);
			Assert.Equal(Status.OperatingStateOption.Complete, message.Status.OperatingState);
			double rms = Peak / Math.Sqrt(2);
			// Rows of RMS, peak and crest factor: the tone, then once and twice integrated
			// (divided by W and W squared), then the envelope.
			double[] expected =
			{
				rms, Peak, Math.Sqrt(2),
				rms / W, Peak / W, Math.Sqrt(2),
				rms / (W * W), Peak / (W * W), Math.Sqrt(2),
				// the rectified tone less its mean
				Peak * Math.Sqrt(0.5 - 4 / (Math.PI * Math.PI)), Peak * 2 / Math.PI, 2 / Math.PI / Math.Sqrt(0.5 - 4 / (Math.PI * Math.PI)),
			};
			for (int i = 0; i < expected.Length; i++)
				Assert.Equal(1.0, message.Overall.Values[i] / expected[i], 2);
			var commands = StandIn.Device.Commands;
			// Two commands are expected, both autoranged at 8192 samples. The first has
			// demodulation off (64 set) for the tone and its integrals; the second has it on (257
			// + 8) for the envelope.
			Assert.Equal(new long[] { 76800, 8192, 257 + 32 + 64, 76800, 8192, 257 + 8 },
						 commands.SelectMany(c => new[] { c[0x1B], c[2], c[3] }));
		}

		[Fact]
		public void SingleOverallMeasurement()
		{
			StandIn.Reset(1200, 8000);
			double[] values = Overall(BackEnd.Instance, 1, OverallSingleMeasTypeOption.V).Overall.Values;
			// Selecting V leaves only the once-integrated row nonzero, indices 3 to 5.
			Assert.Equal(new[] { 3, 4, 5 }, Enumerable.Range(0, values.Length).Where(i => values[i] != 0));
			Assert.Equal(1.0, values[3] * W * Math.Sqrt(2) / Peak, 2);
			Assert.Single(StandIn.Device.Commands);

			StandIn.Reset(1200, 8000);
			values = Overall(BackEnd.Instance, 1, OverallSingleMeasTypeOption.E).Overall.Values;
			Assert.Equal(new[] { 9, 10, 11 }, Enumerable.Range(0, values.Length).Where(i => values[i] != 0));
			// Selecting E sends only the demodulated command, path 0x109 = 257 + 8.
			Assert.Equal(0x109, StandIn.Device.Commands.Single()[3]);
		}

		[Fact]
		public void NoDeviceIsFatal()
		{
			StandIn.Reset();
			StandIn.Device.StopTcp();
			BackEndMessage message = Overall(new BackEnd(), 0, 0);
			StandIn.Device.ListenTcp(StandIn.Port);
			Assert.Equal(Status.OperatingStateOption.Fatal, message.Status.OperatingState);
			Assert.Equal("The device could not be reached", message.Status.Text);

			StandIn.Reset();
			StandIn.Device.Silent = true;
			message = Overall(new BackEnd(), 0, 0);
			Assert.Equal(Status.OperatingStateOption.Fatal, message.Status.OperatingState);
			Assert.Equal("The collection timed out", message.Status.Text);
		}
	}
}
