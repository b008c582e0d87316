/*
 * These tests drive the whole back end through its Portal against a StandIn device that generates
 * a tone of a set frequency and size in counts. They then check the returned time wave, the
 * spectrum and the commands the device logged. Each test calls StandIn.Reset before submitting,
 * because the device's command log and amplitude carry over between acquisitions.
 */
using System;
using System.Linq;
using Xunit;

namespace CVABackEnd.Tests
{
	public class TraceTests
	{
		/// <summary>
		/// This is the angular frequency of the 1200 Hz tone: one integration divides the amplitude
		/// by W and two divide it by W squared.
		/// </summary>
		const double W = 2 * Math.PI * 1200;

		/// <summary>
		/// Fills every selection of a fresh message, where a default of 0 picks each enumeration's
		/// first option. It submits the message by assigning Portal, reads the processed message
		/// back and requires that it completed.
		/// </summary>
		static BackEndMessage Trace(CollectionOption collection, TraceMeasTypeOption type, TraceFullScaleOption fullScale,
									TraceAverageTypeOption averageType = 0, TraceAverageCountOption count = 0,
									TraceWindowOption window = 0, TraceModeOption mode = 0)
		{
			BackEndMessage message = BackEnd.Instance.NewMessage;
			message.Property(PropertyOption.CollectionSelection).Selection = (int)collection;
			message.Property(PropertyOption.ModeSelection).Selection = (int)mode;
			message.Property(PropertyOption.DurationTraceSelection).Selection = (int)TraceDurationOption.Secs1;
			message.Property(PropertyOption.MeasTypeSelection).Selection = (int)type;
			message.Property(PropertyOption.FullScaleTraceSelection).Selection = (int)fullScale;
			// The end frequency is only set to 250 Hz in Recorder mode; otherwise it stays 0.
			message.Property(PropertyOption.EndFreqSelection).Selection = (int)(mode == TraceModeOption.Recorder ? TraceEndFreqOption.Hz_250 : 0);
			message.Property(PropertyOption.LinesSelection).Selection = (int)TraceLinesOption.L_1600;
			message.Property(PropertyOption.AverageTypeSelection).Selection = (int)averageType;
			message.Property(PropertyOption.AverageCountSelection).Selection = (int)count;
			message.Property(PropertyOption.WindowSelection).Selection = (int)window;
			BackEnd.Instance.Portal = message;
			message = BackEnd.Instance.Portal;
			Assert.Equal(Status.OperatingStateOption.Complete, message.Status.OperatingState);
			return message;
		}

		[Fact]
		public void SpectrumCollection()
		{
			// 4000 counts at x5: a peak of 0.9155 and an RMS of 0.6474 at bin 64
			StandIn.Reset(1200, 4000);
			BackEndMessage message = Trace(CollectionOption.Spectrum, TraceMeasTypeOption.A, TraceFullScaleOption.G5);
			Assert.Equal(4096, message.TimeWave.Data.Length);
			// 4000 counts at x5 gives 20000, and at 1.5/32768 per count that is a peak of 0.9155.
			Assert.Equal(20000 * 1.5 / 0x8000, Tools.PeakAbsoluteValue(message.TimeWave.Data), 3);
			double[] spectrum = message.Spectrum.Data;
			Assert.Equal(1601, spectrum.Length);
			// At 76800 samples per second over 4096 samples, the bins are 18.75 Hz wide, so 1200
			// Hz lands in bin 64.
			Assert.Equal(64, Tools.PeakAbsoluteValueIndex(spectrum));
			Assert.Equal(20000 * 1.5 / 0x8000 / Math.Sqrt(2), spectrum[64], 3);
			var command = StandIn.Device.Commands.Single();
			Assert.Equal(new long[] { 76800, 4096, 2 }, new[] { 1, 2, 4 }.Select(r => command[r]));
		}

		[Fact]
		public void IntegratedTimeWaves()
		{
			StandIn.Reset(1200, 8000);
			double rms = 8000 * 1.5 / 0x8000 / Math.Sqrt(2);
			BackEndMessage message = Trace(CollectionOption.TimeDomain, TraceMeasTypeOption.V, TraceFullScaleOption.G1);
			Assert.Equal(rms / W, Tools.RMS(message.TimeWave.Data), 6);
			// Time-domain collection produces no spectrum.
			Assert.Null(message.Spectrum.Data);
			message = Trace(CollectionOption.TimeDomain, TraceMeasTypeOption.D, TraceFullScaleOption.Auto);
			// autoranged to x2
			Assert.Equal(2 * rms / (W * W), Tools.RMS(message.TimeWave.Data), 9);
			Assert.Equal(new long[] { 0, 76800 }, new[] { 4, 0x1B }.Select(r => StandIn.Device.Commands.Last()[r]));
		}

		[Fact]
		public void AveragingTypes()
		{
			// two acquisitions of 4000 then 8000 counts, through the flat-top window
			double[] peaks = new double[3];
			foreach (TraceAverageTypeOption type in new[] { TraceAverageTypeOption.Stable, TraceAverageTypeOption.Exponential, TraceAverageTypeOption.PeakHold })
			{
				StandIn.Reset(1200, 4000);
				// The second acquisition rises to 8000 counts, so the two differ by a factor of 2.
				StandIn.Device.AmplitudeStep = 4000;
				peaks[(int)type] = Trace(CollectionOption.Spectrum, TraceMeasTypeOption.A, TraceFullScaleOption.G1, type,
										 TraceAverageCountOption.A_2, TraceWindowOption.FlatTop).Spectrum.Data[64];
				// An average count of A_2 issues one device command per acquisition.
				Assert.Equal(2, StandIn.Device.Commands.Count);
			}
			// x1 and the flat top's coherent gain against the Hanning's 0.5
			Assert.Equal(8000 * 1.5 / 0x8000 / Math.Sqrt(2) * 0.21557895 / 0.5, peaks[2], 4);
			// Stable averaging of powers gives sqrt((1² + 2²)/2) ≈ 1.581 against peak hold's 2, a
			// ratio of about 0.7906.
			Assert.Equal(Math.Sqrt((1 + 4) / 2.0) / 2, peaks[0] / peaks[2], 4);
			// On a scale where the two acquisitions are 1 and 2, exponential averaging lands at
			// 1.5.
			Assert.Equal(0.75, peaks[1] / peaks[2], 4);
		}

		[Fact]
		public void RecordingIsHandedOnAsAcquired()
		{
			StandIn.Reset(10, 8000);
			BackEndMessage message = Trace(CollectionOption.Spectrum, TraceMeasTypeOption.E3, TraceFullScaleOption.G1,
										   mode: TraceModeOption.Recorder);
			Assert.Null(message.Spectrum.Data);
			// In Recorder mode the back end hands on only the time wave, here 640 samples, and no
			// spectrum.
			Assert.Equal(640, message.TimeWave.Data.Length);
			var command = StandIn.Device.Commands.Single();
			Assert.Equal(new long[] { 640, 640, 257 + 4 }, new[] { 1, 2, 3 }.Select(r => command[r]));
			// the envelope less its mean
			Assert.Equal(8000 * 1.5 / 0x8000 * Math.Sqrt(0.5 - 4 / (Math.PI * Math.PI)), Tools.RMS(message.TimeWave.Data), 3);
		}
	}
}
