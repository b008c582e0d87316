using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CVABackEnd.Tests
{
	public class ResultTests
	{
		[Fact]
		public void ResultsOfAnAcquisition()
		{
			// 1200 Hz sits on bin 64 of 4096 samples at 76800 Hz; 8000 counts scale to 0.3662
			Device device = StandIn.Connected(1200, 8000);
			device.ConfigureRequest(0, 4, 0, false, false, 0, 0, false, 0);
			Assert.True(StandIn.Collect(device));
			// 8000 * 1.5 / 32768 = 0.3662, the tone's peak in scaled units.
			double amplitude = 8000 * 1.5 / 0x8000;
			Assert.Equal(0.0, device.GetScaledSamples().Average(), 9);
			// 1600 lines give 1601 spectrum points.
			Assert.Equal(1601, device.GetSpectrum().Length);
			// The spectrum peak is the tone's RMS, 0.3662 / sqrt 2 = 0.259.
			Assert.Equal(amplitude / Math.Sqrt(2), device.Property(0), 3);
			Assert.Equal(1200, device.Property(1), 6);
			Assert.Equal(amplitude / Math.Sqrt(2), device.Property(2), 3);
			Assert.Equal(amplitude, device.Property(3), 3);
			Assert.Equal(Math.Sqrt(2), device.Property(4), 3);
			device.Disconnect();

			// the device's own spectrum: its peak, bin 64 of 1601, is the highest point of the plot
			PictureBox box = new PictureBox { ClientSize = new Size(800, 100) };
			device.PlotSpectrum(box);
			// A column with no black pixel counts as row 100, the bottom.
			int[] top = Enumerable.Range(0, 800).Select(x => Rows(box, x).DefaultIfEmpty(100).Min()).ToArray();
			// Bin 64 of 1600 maps to column 799 * 64 / 1600 = 31.
			Assert.Equal(799 * 64 / 1600, Array.IndexOf(top, top.Min()));
			Assert.InRange(top.Min(), 72, 74);   // 0.259 on the 0..1 scale
		}

		// the columns of the image that hold the colour
		static int[] Columns(PictureBox box, Color color)
		{
			Bitmap bitmap = (Bitmap)box.Image;
			return Enumerable.Range(0, bitmap.Width).Where(x => Enumerable.Range(0, bitmap.Height)
				.Any(y => bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())).ToArray();
		}

		static int[] Rows(PictureBox box, int x)
		{
			Bitmap bitmap = (Bitmap)box.Image;
			return Enumerable.Range(0, bitmap.Height).Where(y => bitmap.GetPixel(x, y).ToArgb() == Color.Black.ToArgb()).ToArray();
		}

		[Fact]
		public void PlotTimeWaveAndSpectrum()
		{
			Device device = new Device();
			PictureBox box = new PictureBox { ClientSize = new Size(200, 100) };
			double[] wave = Tools.MakeSine(400, 4, 1.0, 0);
			device.PlotTimeWave(box, wave);
			Assert.Equal(new Size(200, 100), box.Image.Size);
			Assert.Equal(200, Columns(box, Color.Black).Length);
			// +-1 on the -1.5..1.5 scale: rows 17 to 83 of 100
			Bitmap bitmap = (Bitmap)box.Image;
			var rows = Enumerable.Range(0, 100).Where(y => Enumerable.Range(0, 200)
				.Any(x => bitmap.GetPixel(x, y).ToArgb() == Color.Black.ToArgb())).ToArray();
			// On a 100-row image 1/1.5 of the half-height of 50 is about 33 rows, so the wave
			// reaches rows 17 and 83.
			Assert.Equal(new[] { 17, 83 }, new[] { rows.Min(), rows.Max() });

			double[] spectrum = new double[101];
			spectrum[10] = 1.0;
			device.PlotSpectrum(box, spectrum);
			Assert.Equal(200, Columns(box, Color.Black).Length);

			int cursorY = 0;
			int cursorX = Plotting.PlotSpectrum(box, true, Color.Blue, true, Color.Green, ref cursorY,
												spectrum, 10, 50, 101, Color.Black, 1.0);
			// The cursor on bin 10 of 101 maps to column 199 * 10 / 100 = 19.
			Assert.Equal(19, cursorX);
			Assert.Equal(0, cursorY);
			Assert.Equal(new[] { 19 }, Columns(box, Color.Blue));
			// harmonics 2x to 10x of bin 10: bins 20 to 100
			Assert.Equal(Enumerable.Range(2, 9).Select(h => 199 * h * 10 / 100), Columns(box, Color.Green));
			// With these arguments no cursor is drawn.
			Plotting.PlotTimeWave(box, true, Color.Blue, false, Color.Green, ref cursorY, wave, 500, 200, 400, Color.Black, 1.0);
			Assert.Empty(Columns(box, Color.Blue));
		}
	}
}
