/*
 * These tests pin down the back end's static helpers and the Device tone generator: folding of
 * synthesized frequencies, mapping of durations to sample counts, enumeration lookups, byte and
 * text packing, and conversions between Property text and numbers. Each test builds its own inputs
 * and shares no state with the others.
 */
using System;
using System.Linq;
using Xunit;

namespace CVABackEnd.Tests
{
	public class ToolTests
	{
		[Fact]
		public void SynthesizeFoldsAboutNyquist()
		{
			Device device = new Device();
			// At a rate of 1000, a 250 tone advances a quarter cycle per sample, so the samples
			// run 2, 0, -2, 0. Rounding to nine places and adding 0.0 turns tiny residues and -0
			// into exact zeros.
			double[] tone = device.Synthesize(8, 1000, 250, 2.0);
			Assert.Equal(new[] { 2.0, 0, -2.0, 0 }, tone.Take(4).Select(v => Math.Round(v, 9) + 0.0));
			// 700 is as far above the 500 folding point as 300 is below it, so both must produce
			// identical samples.
			Assert.Equal(device.Synthesize(64, 1000, 300, 1.0), device.Synthesize(64, 1000, 700, 1.0));
			// At 5 cycles over 1000 samples per second a period is 200 samples: sample 50 is the
			// quarter-cycle peak of 2.0 and sample 100 the half-cycle zero.
			double[] sine = Tools.MakeSine(1000, 5, 2.0, 0);
			Assert.Equal(2.0, sine[50], 9);
			Assert.Equal(0.0, sine[100], 9);
		}

		[Fact]
		public void OverallDurationsAtTheFrontEndRate()
		{
			Assert.Equal(8192, Tools.OverallDurationToSamples(OverallDurationOption.MS_100));
			Assert.Equal(32768, Tools.OverallDurationToSamples(OverallDurationOption.MS_500));
			Assert.Equal(65536, Tools.OverallDurationToSamples(OverallDurationOption.MS_1000));
			// An undefined value falls back to the same 8192 samples as MS_100.
			Assert.Equal(8192, Tools.OverallDurationToSamples((OverallDurationOption)7));
		}

		[Fact]
		public void EnumerationValues()
		{
			Assert.Equal(75, Enumerations.OverlapValue(Enumerations.OverlapEnum.Overlap_75));
			Assert.Equal(1600, Enumerations.LinesValue(Enumerations.LinesEnum.L1600));
			Assert.Equal(20000, Enumerations.FMaxValue(Enumerations.FMaxEnum.FM_20000));
			// An unlisted maximum frequency throws rather than returning a default.
			Assert.ThrowsAny<Exception>(() => Enumerations.FMaxValue((Enumerations.FMaxEnum)99));
		}

		[Fact]
		public void ByteAndTextTools()
		{
			Assert.Equal('3', Tools.CheckDigit("AB"));
			// A single 0x0F character gives 'F', so the result is one hex digit.
			Assert.Equal('F', Tools.CheckDigit("\u000F"));
			Assert.Equal(0, Tools.SimpleCheckSum(new byte[0]));
			// The sum does not wrap at a byte: 0xFF plus 1 gives 256.
			Assert.Equal(0xFF + 1, Tools.SimpleCheckSum(new byte[] { 0xFF, 1 }));
			// The bytes come out little-endian, and -2 becomes FE FF FF FF.
			byte[] bytes = Tools.IntToBytes(0x12345678).Concat(Tools.IntToBytes(-2)).ToArray();
			Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 0xFE, 0xFF, 0xFF, 0xFF }, bytes);
			Assert.Equal(-2, Tools.ByteItemsToInt(bytes, 2, 2));
			int[] ints = new int[3];
			// Two ints are unpacked from the 8 bytes into slots 1 and 2, which leaves slot 0 at
			// zero.
			Assert.Equal(2, Tools.ByteArrayToIntArray(ints, 1, bytes, 0, 8));
			Assert.Equal(new[] { 0, 0x12345678, -2 }, ints);
			Assert.Equal("a,b", Tools.ToCSV(new[] { "a", "b" }));
			Assert.Equal("", Tools.ToCSV(new string[0]));
			// A character outside ASCII comes back as '?'.
			Assert.Equal("AB?", Tools.BytesToString(Tools.StringToBytes("AB\u00e9"), 3));
		}

		[Fact]
		public void PropertyTextConversions()
		{
			Property property = new Property { Text = "12" };
			Assert.Equal(12, property.Integer);
			Assert.Equal(12, property.Selection);
			property.Real = 0.5;
			// A real is held as text with ten decimals, and that text reads back as Integer 0.
			Assert.Equal("0.5000000000", property.Text);
			Assert.Equal(0.5, property.Real);
			Assert.Equal(0, property.Integer);
			// Null text reads as zero for both Selection and Real.
			property.Text = null;
			Assert.Equal(0, property.Selection);
			Assert.Equal(0, property.Real);
		}
	}
}
