// Example front end: connects to the instrument over Wi-Fi (the address in App.config), or over
// USB when given a serial port, collects one acquisition, prints its results and saves the
// time wave and spectrum plots as timewave.png and spectrum.png; then runs one overall
// collection through the BackEnd portal and prints its values.
// Usage: Example.exe [SERIAL_PORT]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using CVABackEnd;

static class Program
{
	static int Main(string[] args)
	{
		Device device = new Device();
		bool usb = args.Length > 0;
		if (!device.Connect(usb, usb ? args[0] : ""))
		{
			Console.WriteLine("No instrument answered");
			return 1;
		}
		Console.WriteLine(device.ConnectionString());

		// 30 kHz, 1600 lines, autorange
		device.ConfigureRequest(0, 4, 0, false, false, 0, 0, false, device.AutorangeGainIndex);
		device.Request();
		while (!device.DialogComplete())
		{
			if (device.HasTimedOut())
			{
				Console.WriteLine("The instrument timed out");
				return 1;
			}
			Console.Write("\rAcquisition {0,3}%  delivery {1,3}%", device.PercentAcquisitionComplete(), device.PercentDeliveryComplete());
			Thread.Sleep(10);
		}
		Console.WriteLine();

		double[] wave = device.GetScaledSamples();
		double[] spectrum = device.GetSpectrum();
		Console.WriteLine("Battery {0:F2} V{1}, firmware {2:X}, gain used x{3}", device.BatteryLevelVoltage,
						  device.BatteryCharging ? " (charging)" : "", device.FirmwareVersion, device.Gains[device.UsedGainIndex]);
		Console.WriteLine("Spectrum peak {0:F4} at {1:F1} Hz", device.Property(0), device.Property(1));
		Console.WriteLine("Time wave RMS {0:F4}, peak {1:F4}, crest factor {2:F3}", device.Property(2), device.Property(3), device.Property(4));

		PictureBox box = new PictureBox { ClientSize = new Size(800, 300) };
		device.PlotTimeWave(box, wave);
		box.Image.Save("timewave.png", ImageFormat.Png);
		device.PlotSpectrum(box, spectrum);
		box.Image.Save("spectrum.png", ImageFormat.Png);
		Console.WriteLine("Saved timewave.png and spectrum.png");
		device.Disconnect();

		// one overall collection through the front-end portal, over Wi-Fi
		BackEndMessage message = BackEnd.Instance.NewMessage;
		message.Property(PropertyOption.CollectionSelection).Selection = (int)CollectionOption.Overall;
		message.Property(PropertyOption.DurationOverallSelection).Selection = (int)OverallDurationOption.MS_500;
		BackEnd.Instance.Portal = message;
		message = BackEnd.Instance.Portal;
		Console.WriteLine("Overall collection: {0} {1}", message.Status.OperatingState, message.Status.Text);
		for (int i = 0; i < (int)Overall.ValueOption.Count; i++)
		{
			Console.WriteLine("  {0,-7} {1:G5}", (Overall.ValueOption)i, message.Overall.Values[i]);
		}
		return 0;
	}
}
