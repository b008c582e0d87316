/*
 * Exercises CompactDSP and Tools directly, with no device. The tests build test tones with
 * Tools.MakeSine and feed them through FIR design and decimation, FFT round trips, magnitude
 * spectra, windows, integration and decibel conversion. Known gains and amplitudes are checked
 * against closed forms. The last test covers the small array and byte helpers one by one.
 */
using System;
using System.Linq;
using Xunit;

namespace CVABackEnd.Tests
{
	public class DSPTests
	{
		[Fact]
		public void FIRDesignAndDecimation()
		{
			// An order of 64 gives 65 coefficients, and a low-pass from 0 to 0.25 sums to 1, which
			// is unity gain at DC.
			double[] lowPass = CompactDSP.GenerateFIRCoefficients(64, 0, 0.25);
			Assert.Equal(65, lowPass.Length);
			Assert.Equal(1.0, lowPass.Sum(), 9);
			double[] highPass = CompactDSP.GenerateFIRCoefficients(33, 0.5, 1.0);
			// Alternating the signs gives the gain at half the sample rate, which is 1 for this
			// high-pass, while the plain sum, its DC gain, is near 0.
			Assert.Equal(1.0, Math.Abs(highPass.Select((h, i) => i % 2 == 0 ? h : -h).Sum()), 9);
			Assert.Equal(0.0, highPass.Sum(), 2);
			// A first edge above the second gives a band reject, which still passes DC with gain
			// 1.
			double[] bandReject = CompactDSP.GenerateFIRCoefficients(31, 0.6, 0.3);
			Assert.Equal(1.0, bandReject.Sum(), 9);
			Assert.Equal(31, CompactDSP.GenerateFIRCoefficients(31, 0.2, 0.6).Length);
			// A band from 0 to 1.0 filters nothing, and design returns null for it.
			Assert.Null(CompactDSP.GenerateFIRCoefficients(31, 0, 1.0));

			// a tone at 0.05 of the sample rate passes the low-pass, one at 0.4 is stopped
			double[] low = Tools.MakeSine(1024, 51.2, 1.0, 0);
			double[] high = Tools.MakeSine(1024, 409.6, 1.0, 0);
			double[] passed = CompactDSP.FIRDecimate(low, lowPass, 2);
			// Only outputs where all 65 coefficients overlap the input are kept, 1024 - 65 + 1 =
			// 960, and decimating by 2 halves that to 480.
			Assert.Equal((1024 - 65 + 1) / 2, passed.Length);
			Assert.Equal(1.0, Tools.PeakAbsoluteValue(passed), 2);
			Assert.True(Tools.PeakAbsoluteValue(CompactDSP.FIRDecimate(high, lowPass, 2)) < 0.01);
		}

		[Fact]
		public void TransformsAndSpectra()
		{
			double[] x = Tools.MakeSine(256, 8, 2.0, 0.3);
			// The inverse transform is not divided by the length and returns interleaved real and
			// imaginary parts, hence back[2 * i] / 256.
			double[] back = CompactDSP.ComplexIFFT(CompactDSP.FFT(x, 0, 256, Enumerations.WindowEnum.Rectangular));
			for (int i = 0; i < 256; i++)
				Assert.Equal(x[i], back[2 * i] / 256, 9);
			double[] magnitude = CompactDSP.TimeToMagnitude(x, Enumerations.WindowEnum.Rectangular);
			Assert.Equal(CompactDSP.SpectrumLength(256), magnitude.Length);
			// the scale gives the RMS through the Hanning window, twice it through none
			Assert.Equal(2 * Math.Sqrt(2), magnitude[8], 9);
			Assert.Equal(magnitude, CompactDSP.SimpleProcess(x, 0, 256, Enumerations.WindowEnum.Rectangular));
			Assert.Equal(Math.Sqrt(2), CompactDSP.TimeToMagnitude(x, Enumerations.WindowEnum.Hanning)[8], 9);
			// Flip of the first half comes back as that half
			double[] flipped = CompactDSP.Flip(x, 0, 128, Enumerations.WindowEnum.Rectangular);
			Assert.Equal(128, flipped.Length);
			for (int i = 0; i < 128; i++)
				Assert.Equal(x[i], flipped[i], 9);
			// Hamming at a quarter of the length: 0.54 - 0.46 cos(2 pi 64/256) = 0.54 - 0.46
			// cos(pi/2) = 0.54.
			Assert.Equal(0.54, CompactDSP.Window(Enumerations.WindowEnum.Hamming, 64, 256), 9);
			// The flat-top window is 1 at its centre and close to 0 at its start.
			Assert.Equal(1.0, CompactDSP.Window(Enumerations.WindowEnum.FlatTop, 128, 256), 6);
			Assert.Equal(0.0, CompactDSP.Window(Enumerations.WindowEnum.FlatTop, 0, 256), 3);
		}

		[Fact]
		public void IntegrationAndDecibels()
		{
			// a tone at 100 Hz: once divided by 2 pi 100, twice by its square and negated
			double[] wave = Tools.MakeSine(1024, 100, 1.0, 0.5);
			double w = 2 * Math.PI * 100;
			Assert.Equal(Tools.RMS(wave) / w, Tools.RMS(CompactDSP.Integrate(wave, 1024, 10, 1)), 9);
			double[] twice = CompactDSP.Integrate(wave, 1024, 10, 2);
			for (int i = 0; i < 1024; i += 37)
				Assert.Equal(-wave[i] / (w * w), twice[i], 9);
			// a 5 Hz tone is below the 10 Hz high-pass
			Assert.True(Tools.PeakAbsoluteValue(CompactDSP.Integrate(Tools.MakeSine(1024, 5, 1.0, 0), 1024, 10, 1)) < 1e-9);
			// Each bin is divided by 2 pi times its index times the bin spacing, and bin 0 is left
			// as it is: 2 / (2 pi 1) = 1/pi and 2 / (2 pi 2) = 1/(2 pi).
			Assert.Equal(new[] { 3.0, 1.0 / Math.PI, 1.0 / (2 * Math.PI) }, CompactDSP.Integrate(new[] { 3.0, 2.0, 2.0 }, 1.0));
			// 20 log10 of value over reference: 10 gives 20 dB, 0.5 gives -6.0206 dB, and 0 gives
			// 0 rather than minus infinity.
			Assert.Equal(new[] { 20.0, 0.0, -6.0206 }, CompactDSP.LogMagnitude(new[] { 10.0, 0.0, 0.5 }, 1.0).Select(v => Math.Round(v, 4)));
		}

		[Fact]
		public void ArrayAndByteHelpers()
		{
			byte[] bytes = new byte[4];
			// Index 1 means the second 16-bit word, so bytes 2 and 3 receive -2 low byte first.
			CompactDSP.ShortToBytesAt(bytes, -2, 1);
			Assert.Equal(new byte[] { 0, 0, 0xFE, 0xFF }, bytes);
			Assert.Equal(-2, CompactDSP.BytesToShortAt(bytes, 1));
			// Each value is divided by 2.0 and scaled so that 1 is 32768, then clamped: 0.5 gives
			// 16384, 1.5 clamps to 32767 and -2.5 to -32768.
			Assert.Equal(new short[] { 16384, 32767, -32768 }, CompactDSP.DoubleArrayToShortArray(new[] { 1.0, 3.0, -5.0 }, 2.0));
			Assert.Equal(new[] { 4.0, 6.0 }, CompactDSP.ArrayAccumulate(new[] { 1.0, 2.0 }, new[] { 3.0, 4.0 }));
			Assert.Equal(new[] { 2.0, 4.0 }, CompactDSP.ArrayScale(new[] { 1.0, 2.0 }, 2.0));
			Assert.Equal(new[] { 1, 2 }, CompactDSP.IntegerArrayDivide(new[] { 3, 5 }, 2));
			Assert.Equal(new[] { 1.0 }, CompactDSP.ArrayTruncate(new[] { 1.0, 2.0 }, 1));
			Assert.Equal(new[] { 0.0, 7.0, 7.0 }, CompactDSP.SetBins(new double[3], 1, 2, 7.0));
			Assert.Equal(2.0, CompactDSP.SimpleAverage(new[] { 1.0, 3.0 }));
			Assert.Equal(0.0, CompactDSP.SimpleAverage(new double[0]));
			// Each interleaved pair gives one value: 0.5 and 0.5 give 1.0, while 2.0 and 0.0 give
			// 2.0.
			Assert.Equal(new[] { 1.0, 2.0 }, CompactDSP.ComplexTimeDomainToRealTimeDomain(new[] { 0.5, 0.5, 2.0, 0.0 }));
			Assert.Equal(new[] { 0.5f }, CompactDSP.DoubleArrayToFloatArray(CompactDSP.FloatArrayToDoubleArray(new[] { 0.5f })));
			int[] filled = new int[2];
			CompactDSP.FillIntegerArray(filled, 9);
			Assert.Equal(new[] { 9, 9 }, filled);
		}
	}
}
