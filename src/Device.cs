/*
 * Drives one measurement device over a link by sending comma-separated 8-digit hex command strings
 * with a check digit and a carriage return, then collecting the reply in fixed-length packets.
 * ConfigureRequest or ConfigureFromATE set SignalPath, SampleRate, SampleCount and Gain and then
 * SetTimingParameters. Request then resets the receive state and sends the command, and callers
 * poll Complete until it returns -1. ExtractSamples splits the bytes into signed samples and
 * trailing status words, and GetScaledSamples and GetSpectrum turn those into a zero-mean wave and
 * its spectrum. Collect, CollectOverall and CollectTrace run whole measurements on top of this
 * sequence, and all state lives in the instance's public properties.
 */
using System;


namespace CVABackEnd
{
    public class Device
    {
        /// <summary>
        /// Request sets Requested. Complete sets ReceiveBegin at the first full packet,
        /// ReceiveComplete once all expected bytes are held, and ScalingComplete after extraction
        /// or after it gives up on a rejected stream.
        /// </summary>
        public enum StateOption { Idle, Requested, ReceiveBegin, ReceiveComplete, ScalingComplete, SpectrumComplete }


        public StateOption State { get; set; }
        /// <summary>
        /// Each packet is exactly HeaderLength plus PayloadLength bytes (4 + 1454 = 1458). Complete
        /// hands a packet on only when PacketIndex reaches this length.
        /// </summary>
        public const int PacketLength = 1458;
        public const int HeaderLength = 4;
        public const int PayloadLength = 1454;
        public const int DefaultDeviceRawSampleCapacity = 0xb0000;
        /// <summary>
        /// ExtractSamples sets OverRange for any sample at or beyond these counts, which lie inside
        /// the signed 16-bit limits of -32768 and 32767.
        /// </summary>
        public const int RangeMinus = -32500;
        public const int RangePlus = 32500;

        /// <summary>
        /// After a packet is rejected, Complete waits for the link to be silent this many
        /// milliseconds before it gives up and returns zeroed samples.
        /// </summary>
        public const int StreamExhaustedTickCount = 300;

        /// <summary>
        /// HasTimedOut adds this margin to DeliveryTimeTickCount and compares the sum with the
        /// milliseconds since its first check.
        /// </summary>
        public const int TimeOutMarginTickCount = 3000;
        /// <summary>
        /// SetTimingParameters adds the minimum to the acquisition time. It also adds the
        /// multiplier once per full 800 lines when there are 400 lines or more.
        /// </summary>
        public const int MinimumDeliveryTimeTickCount = 300;
        public const int MultiplierDeliveryTimeTickCount = 300;

        /// <summary>
        /// Receives the AppendedWordCount status words that follow the samples. Word 0 is the raw
        /// battery count, word 1 holds the charging bit and the firmware version, and word 2 is the
        /// gain index used.
        /// </summary>
        public int[] RawStatus { get; set; }
        public int BatteryLevelRaw { get; set; }
        public double BatteryLevelVoltage { get; set; }
        public bool BatteryCharging { get; set; }
        public int FirmwareVersion { get; set; }
        public int UsedGainIndex { get; set; }
        /// <summary>
        /// ConfigureRequest indexes this by fMaxIndex. Property divides the rate by 2.56 to get the
        /// top frequency, so index 0 reaches 76800 / 2.56 = 30000 Hz.
        /// </summary>
        public int[] SampleRates { get; set; } = new int[] { 76800, 38400, 25600, 12800, 5120, 2560, 1280, 640 };
        /// <summary>
        /// ConfigureRequest indexes this by linesIndex. SetTimingParameters takes count*100
        /// &gt;&gt; 8 as lines, so 4096 samples give 1600 lines.
        /// </summary>
        public int[] SampleCounts { get; set; } = new int[] { 256, 512, 1024, 2048, 4096, 8192, 16384, 32768 };
        /// <summary>
        /// Listed in the same order as the indexes GainToIndex returns, so Gains[GainToIndex(g)]
        /// gives back g for each gain in the table.
        /// </summary>
        public int[] Gains { get; set; } = new int[] { 1, 2, 5, 10, 20, 50, 100, 200 };
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public bool TimedOut { get; set; }
        public bool Completed { get; set; }
        public bool Error { get; set; }

        public double[] ScaledSamples { get; set; }
        public double[] Spectrum { get; set; }
        public double[] TimeWave { get; set; }
        /// <summary>
        /// CollectOverall replaces this with a new instance on every call before it fills the
        /// values.
        /// </summary>
        public Overall Overall { get; set; }
        public double TimeSeriesRMS { get; set; }
        public double TimeSeriesPeak { get; set; }

        public DeviceLinkBase Link { get; set; }
        /// <summary>
        /// Payload bytes are appended from ReceivedIndex on. The buffer is allocated once in the
        /// constructor and reused, and RevBRequest resets the index to 0 for each acquisition.
        /// </summary>
        public byte[] ReceivedBuffer { get; set; }
        public int ReceivedIndex { get; set; }
        /// <summary>
        /// Stays null until ExtractSamples or ZeroSamples runs, and GetScaledSamples reads it.
        /// </summary>
        public short[] ReceivedSamples { get; set; }
        /// <summary>
        /// Holds a partly read packet, with PacketIndex marking how many of its bytes have arrived
        /// across calls to Complete.
        /// </summary>
        public byte[] PacketBuffer { get; set; }
        public int PacketIndex { get; set; }
        public int SampleRate { get; set; }
        public int SampleCount { get; set; }

        /// <summary>
        /// ExpectedSamples counts these status words as well as the samples, and ExtractSamples
        /// splits them off into RawStatus.
        /// </summary>
        public int AppendedWordCount { get; set; }

        /// <summary>
        /// Counted in 16-bit words, so a block is complete when ReceivedIndex equals twice this
        /// value in bytes.
        /// </summary>
        public int ExpectedSamples { get; set; }
        public int SignalPath { get; set; }
        /// <summary>
        /// Holds a gain index, not a gain. When it equals AutorangeGainIndex, RevBRequest asks for
        /// autoranging.
        /// </summary>
        public int Gain { get; set; }
        public int Control { get; set; }
        public int PacketCount { get; set; }
        public bool AcquisitionInProgress { get; set; }

        public bool Connected { get; set; }

        /// <summary>
        /// Milliseconds that SampleCount samples take at SampleRate, as set by SetTimingParameters.
        /// </summary>
        public int AcquisitionTimeTickCount { get; set; }
        public int AcquisitionTimeMilliseconds { get; set; }
        public int DeliveryTimeTickCount { get; set; }
        public int DeliveryTimeMilliseconds { get; set; }
        /// <summary>
        /// Set by DialogComplete and cleared by RevBRequest, so the result stays true after
        /// Complete has stopped returning -1.
        /// </summary>
        public bool LatchedComplete { get; set; }
        public bool PowerSaving { get; set; }
        public bool Aborted { get; set; }

        /// <summary>
        /// These tick stamps are in milliseconds from Environment.TickCount. A value of 0 means
        /// "not yet recorded", and RevBRequest resets each of them for a new request.
        /// </summary>
        public int RequestSentTickCount { get; set; }
        public int LastReceivedBytesTickCount { get; set; }
        public int FirstResponseTickCount { get; set; }
        public int FirstTimeOutTestTickCount { get; set; }

        /// <summary>
        /// -1 matches no table index, so it marks Gain as autorange. RevBRequest then sends gain 0
        /// and fills fields 1B and 1C.
        /// </summary>
        public int AutorangeGainIndex { get; set; } = -1;
        /// <summary>
        /// Sent unchanged as the value of field 6 in every request.
        /// </summary>
        public int SettlingTimeUS { get; set; } = 100000;
        public bool OverRange { get; set; }

        public Device()
        {
            // Allocated once at 5000000 bytes, so SampleCount plus AppendedWordCount must stay
            // within 2500000 words.
            ReceivedBuffer = new byte[5000000];
            ReceivedIndex = 0;
            ReceivedSamples = null;

            PacketBuffer = new byte[PacketLength];
            PacketIndex = 0;

            SampleRate = Tools.FrontEndSamplingFrequency;
            SampleCount = 4096;

            AutorangeGainIndex = -1;
            SettlingTimeUS = 100000;


            // 0x62 is bits 1, 5 and 6 of the mask that ConfigureRequest builds.
            SignalPath = 0x62;
            AppendedWordCount = 3;

            // Sized from AppendedWordCount, so this line must come after AppendedWordCount is set.
            RawStatus = new int[AppendedWordCount];
            Gain = 1;
            OverRange = false;

            Control = 0;
            PacketCount = 0;
            AcquisitionInProgress = false;
            Connected = false;

            State = StateOption.Idle;
        }

        public void ResetStatus()
        {
            TimedOut = false;
            Error = false;
        }

        public string ReadString()
        {
            return (Link.Read());
        }

        public int WriteString(string message)
        {
            return (Link.Write(message));
        }

        /// <summary>
        /// Divides the milliseconds since the request by the expected acquisition time and caps the
        /// result at 100, so 500 ms into a 1000 ms acquisition gives 50. It returns 100 when the
        /// acquisition time is zero and 0 when no acquisition is running.
        /// </summary>
        public int PercentAcquisitionComplete()
        {
            if (AcquisitionInProgress)
            {
                int i = 100;
                if (AcquisitionTimeTickCount != 0)
                {
                    i = 100 * (unchecked(Environment.TickCount) - RequestSentTickCount) / AcquisitionTimeTickCount;
                }
                if (i > 100)
                {
                    i = 100;
                }
                return (i);
            }
            return (0);
        }

        /// <summary>
        /// Divides the milliseconds since the first received bytes by the delivery share of the
        /// budget, DeliveryTimeTickCount minus AcquisitionTimeTickCount. For example, 150 ms into a
        /// 300 ms share gives 50. It stays 0 until the first bytes arrive.
        /// </summary>
        public int PercentDeliveryComplete()
        {
            if (AcquisitionInProgress)
            {
                int i = 0;
                int n = DeliveryTimeTickCount - AcquisitionTimeTickCount;
                if ((FirstResponseTickCount != 0) && (n != 0))
                {
                    i = 100 * (unchecked(Environment.TickCount) - FirstResponseTickCount) / n;
                }
                if (i > 100)
                {
                    i = 100;
                }
                return (i);
            }
            return (0);
        }

        /// <summary>
        /// Writes a raw command and stamps RequestSentTickCount. It does not start an acquisition,
        /// and it refuses an empty string without writing anything.
        /// </summary>
        public bool IssueRequestWiFiPassThru(string message)
        {
            if (message == "")
            {
                return (false);
            }
            WriteString(message);
            RequestSentTickCount = Environment.TickCount;
            return (true);
        }

        public string PollResponseWiFiPassThruString()
        {
            return (ReadString());
        }

        public string Run()
        {
            Request();
            return ("");
        }

        public void IssueConfiguredRequest()
        {
            Request();
        }

        public void Request()
        {
            State = StateOption.Requested;
            RevBRequest();
        }

        /// <summary>
        /// Maps a gain to its position in Gains. Any value not in the table, including 3 and 4,
        /// falls back to index 0.
        /// </summary>
        public int GainToIndex(int gain)
        {
            switch (gain)
            {

                default:
                case 1:
                case 3:
                case 4:
                    return (0);
                case 2:
                    return (1);
                case 5:
                    return (2);
                case 10:
                    return (3);
                case 20:
                    return (4);
                case 50:
                    return (5);
                case 100:
                    return (6);
                case 200:
                    return (7);
            }
        }

        /// <summary>
        /// Reads sensor, high pass, filter, demodulation and gain from cells 7 to 11, and rate and
        /// count from cells 13 and 14. It always returns true.
        /// </summary>
        public bool ConfigureFromATE(double[] cells)
        {
            int SampleRate = unchecked((int)cells[13]);
            int AcquisitionCount = unchecked((int)cells[14]);
            bool IEPE = (unchecked((int)cells[7]) == 1);
            // The 2 Hz high pass is enabled only when cell 8 is 0.
            bool TwoHzEnable = (unchecked((int)cells[8]) == 0);
            int FilterSelect = unchecked((int)cells[9]);
            bool Demod = (unchecked((int)cells[10]) == 1);
            // Despite its name, Fc passes through GainToIndex and becomes the gain index.
            int Fc = unchecked((int)cells[11]);
            int SignalPath = 0;
            if (IEPE)
            {
                SignalPath += 512; // bit 9  - 2x - IEPE - 512
            }
            else
            {
                SignalPath += 257; // bit 8 1x, bit 0 ID0 C - 257
            }
            if (TwoHzEnable)
            {
                SignalPath += 2; // bit 1  - 2 Hz hi pass
            }
            // Values outside 0 to 4 act as 0 and set bit 5. A value of 4 adds no filter bit.
            switch (FilterSelect)
            {
                default:
                case 0: // No Filter
                    SignalPath += 32; // bit5
                    break;
                case 1: // FC=100
                    SignalPath += 16; // bit 4=1, bit3=0
                    break;
                case 2: // FC=200
                    SignalPath += 8; // bit 4=0, bit3=1
                    break;
                case 3:  // FC=500
                    SignalPath += 4; // bit2
                    break;
                case 4:  // FC=1000
                    break;
            }
            if (!Demod)
            {
                SignalPath += 64; // bit 6
            }

            // The locals SampleRate and SignalPath shadow the properties, so "this." is needed to
            // store them.
            this.SignalPath = SignalPath;
            // The expression (x << 8) / 100 scales by 2.56 in integer arithmetic, so a cell value
            // of 1000 becomes 2560.
            this.SampleRate = (SampleRate << 8) / 100;
            this.SampleCount = (AcquisitionCount << 8) / 100;
            this.Gain = GainToIndex(Fc);


            SetTimingParameters();

            return (true);
        }
        public string ConnectionString()
        {
            if (Link == null)
            {
                return ("Not Connected");
            }
            // Power saving is reported instead of the link properties even while Link is set.
            if (PowerSaving)
            {
                return ("In Power Saving Mode");
            }
            return ("Connected using - " + Tools.ToCSV(Link.ConnectionProperties));
        }

        /// <summary>
        /// Index 0 and any unlisted index give the peak of the spectrum. Index 1 converts the peak
        /// bin to a frequency, so bin 800 of 1601 at 2560 samples/s gives 800/1600*1000 = 500.
        /// Indexes 2 and 3 also store RMS and peak. Index 4 divides the stored values, so 2 and 3
        /// must be called first.
        /// </summary>
        public double Property(int index)
        {
            switch (index)
            {
                default:
                    return (Tools.PeakAbsoluteValue(Spectrum));
                case 1:
                    return (Tools.PeakAbsoluteValueIndex(Spectrum) / (Spectrum.Length - 1.0) * SampleRate / 2.56);
                case 2:
                    return (TimeSeriesRMS = Tools.RMS(ScaledSamples));
                case 3:
                    return (TimeSeriesPeak = Tools.PeakAbsoluteValue(ScaledSamples));
                case 4:
                    return (TimeSeriesPeak / TimeSeriesRMS);
            }
        }

        /// <summary>
        /// Reconnects through the existing Link. Connected changes only when the connection
        /// succeeds.
        /// </summary>
        public bool Reconnect()
        {
            if (Link.Connect() == (int)DeviceConnectionError.NoError)
            {
                Connected = true;
                PowerSaving = false;
                return true;
            }
            return false;
        }

        public bool Disconnect()
        {
            Link.Disconnect();
            Connected = false;
            return true;
        }

        /// <summary>
        /// Disconnects any existing link first. Over USB, a fixed baud rate and handshaking are
        /// appended to the caller's properties. Otherwise the TCP target is taken from the WiFiLink
        /// app setting, with a built-in default when that setting is unset.
        /// </summary>
        public bool Connect(bool usb, string userProperties)
        {
            if (Link != null)
            {
                Link.Disconnect();
            }

            if (usb)
            {
                Link = new DeviceLinkSerial(userProperties+",230400,RTS/CTS");


            }
            else
            {
                Link = new DeviceLinkTCP(System.Configuration.ConfigurationManager.AppSettings["WiFiLink"] ?? "203.0.113.4,2000");
            }
            Connected = (Link.Connect() == (int)DeviceConnectionError.NoError);
            return Connected;
        }

        public bool ProgramWLANProperties(int aChannel, int aTxPower)
        {
            // Fields 19 and 1A carry the channel and the transmit power as 8-digit hex.
            string command = "0000000019," + aChannel.ToString("X8") + ",0000001A," + aTxPower.ToString("X8") +
                                ",00000000,00000100,";
            command += Tools.CheckDigit(command) + "\r";
            // Clearing AcquisitionInProgress makes any later Complete call stop reading packets.
            AcquisitionInProgress = false;
            Link.Write(command);
            return true;
        }

        /// <summary>
        /// Zero seconds sends a command without a duration field and leaves PowerSaving false.
        /// Otherwise field 18 carries the time in microseconds, so 5 s is sent as 004C4B40. seconds
        /// must stay at or below 2147 for the microsecond count to fit in an int.
        /// </summary>
        public bool StartPowerSaving(int seconds)
        {
            string command;

            int uSeconds = seconds * 1000000;

            if (seconds == 0)
            {
                command = "0000000000,00000040,";
            }
            else
            {
                command = "0000000018," + uSeconds.ToString("X8") + ",00000000,00000080,";
            }

            command += Tools.CheckDigit(command) + "\r";
            AcquisitionInProgress = false;
            PowerSaving = (seconds != 0);
            Link.Write(command);
            return true;
        }

        /// <summary>
        /// Sends the keep-alive duration as field 1E and clears AcquisitionInProgress.
        /// </summary>
        public bool StartStayingAlive(int seconds)
        {
            string command;

            // Converts seconds into device ticks of 0.38 microseconds each. Example: 10 s gives
            // 10*1000000*100/38 = 26315789. Computed in long, as the product passes int from 22 s.
            long ticks = seconds * 1000000L * 100 / 38;

            command = "000000001E," + ticks.ToString("X8") + ",00000000,00000000,";

            command += Tools.CheckDigit(command) + "\r";
            AcquisitionInProgress = false;
            Link.Write(command);
            return true;
        }

        public void PlotSpectrum(System.Windows.Forms.PictureBox pictureBox)
        {
            // Plots the device's own spectrum.
            PlotSpectrum(pictureBox, GetSpectrum());
        }

        public void PlotTimeWave(System.Windows.Forms.PictureBox pictureBox, double[] samples)
        {
            int Color = 0;
            Plotting.PlotTimeWave(pictureBox, false, System.Drawing.Color.Blue, false,
                                 System.Drawing.Color.Green, ref Color, samples, 0, samples.Length / 2, samples.Length,
                                 System.Drawing.Color.Black, 1.0);
        }

        public void PlotSpectrum(System.Windows.Forms.PictureBox pictureBox, double[] samples)
        {
            int Color = 0;
            Plotting.PlotSpectrum(pictureBox, false, System.Drawing.Color.Blue, false,
                    System.Drawing.Color.Green, ref Color, samples, 0, samples.Length/2, samples.Length,
                    System.Drawing.Color.Black, 1.0);
        }

        // Zero out the sample array
        public void ZeroSamples()
        {
            ReceivedIndex = ExpectedSamples * 2;
            int count = ReceivedIndex / 2 - AppendedWordCount;
            ReceivedSamples = new short[count];
            BatteryLevelVoltage = 0;
            FirmwareVersion = 0;
            UsedGainIndex = 0;
        }

        /// <summary>
        /// Decodes ReceivedBuffer as little-endian 16-bit words. All but the last AppendedWordCount
        /// words become signed samples, and the rest go into RawStatus unsigned. For example, bytes
        /// 0x18, 0xFC give 0xFC18, whose top bit sign-extends it to -1000.
        /// </summary>
        public void ExtractSamples()
        {
            int count = ReceivedIndex / 2 - AppendedWordCount;
            ReceivedSamples = new short[count];
            int x, y;
            int ux = 0xffff;
            OverRange = false;
            // Shifting gives ux = 0xFFFF0000, the mask OR-ed in to sign-extend a negative 16-bit
            // word into an int.
            ux <<= 16;

            int n = 0, m = 0;
            while (n < ReceivedIndex - (AppendedWordCount * 2))
            {
                x = ReceivedBuffer[n + 1];
                x &= 0xff;
                x <<= 8;
                y = ReceivedBuffer[n];
                y &= 0xff;
                x |= y;
                if ((x & 0x8000) == 0x8000)
                {
                    x |= ux;
                }
                if ((x <= RangeMinus) || (x >= RangePlus))
                {
                    OverRange = true;
                }
                ReceivedSamples[m] = (short) x;
                n += 2;
                m++;
            }
            m = 0;
            // n carries on from where the sample loop stopped, so this loop reads only the status
            // words.
            while (n < ReceivedIndex)
            {
                x = ReceivedBuffer[n + 1];
                x &= 0xff;
                x <<= 8;
                y = ReceivedBuffer[n];
                y &= 0xff;
                RawStatus[m] = x | y;
                n += 2;
                m++;
            }
            // Here RawStatus must hold at least three words. A raw battery count of 1000 gives
            // 2880 / 700 ≈ 4.11.
            BatteryLevelVoltage = (2.88 * RawStatus[0]) / 700.0;
            // The top bit of word 1 is the charging flag, and the low 15 bits are the firmware
            // version.
            BatteryCharging = ((RawStatus[1] & 0x8000) == 0x8000);
            FirmwareVersion = RawStatus[1] & 0x7fff;
            UsedGainIndex = RawStatus[2];
        }

        /// <summary>
        /// Builds a cosine of Count points at sample rate fs. A frequency above Nyquist is folded
        /// back, so fs 1000 and fa 700 give 300. F is samples per cycle, so x/F counts cycles.
        /// </summary>
        public double[] Synthesize(int Count, double fs, double fa, double Amplitude)
        {
            int x;
            double Nyq = fs/2.0;
            double fa1 = fa;
            double T = 1.0/fs;
            if (fa1 > Nyq)
            {
                fa1 = Nyq - (fa1 - Nyq);
            }

            double TT = 1.0/fa1;
            double F = TT/T;

            double[] SynthData = new double[Count];

            for (x = 0; x < Count; x++)
            {
                SynthData[x] = Amplitude*Math.Cos(2.0*Math.PI*x/F);
            }

            return (SynthData);
        }

        /// <summary>
        /// Maps counts so that 0x8000 becomes 1.5, so 16384 gives 0.75. It then subtracts the mean
        /// so the wave averages to zero. It needs ReceivedSamples from ExtractSamples or
        /// ZeroSamples.
        /// </summary>
        public double[] GetScaledSamples()
        {
            double Amplitude = 1.5;
            double Sum = 0;

            ScaledSamples = new double[ReceivedSamples.Length];
            for (int x = 0; x < ReceivedSamples.Length; x++)
            {
                ScaledSamples[x] = (Amplitude*ReceivedSamples[x])/0x8000;
                Sum += ScaledSamples[x];
            }
            Sum /= ReceivedSamples.Length; // remove dc offsets into AC
            for (int x = 0; x < ReceivedSamples.Length; x++)
            {
                ScaledSamples[x] -= (Sum); // remove dc offsets into AC
            }
            return ScaledSamples;
        }

        public double[] GetSpectrum()
        {
            // The spectrum is cached. Complete sets it to null when a new acquisition finishes or
            // is given up, so it is recomputed once per acquisition.
            if (Spectrum == null)
            {
                // Computed from ScaledSamples, so GetScaledSamples must run first. CollectTrace
                // stores its averaged result in Spectrum, and this method then returns that result
                // unchanged.
                Spectrum = CompactDSP.SimpleProcess(ScaledSamples, 0, ScaledSamples.Length,
                                                   Enumerations.WindowEnum.Hanning);
            }
            return (Spectrum);
        }

        /// <summary>
        /// Gives the milliseconds since StartTiming.
        /// </summary>
        public int Elapsed()
        {
            return (unchecked(Environment.TickCount) - StartTime);
        }

        public void StartTiming()
        {
            StartTime = unchecked(Environment.TickCount);
        }

        /// <summary>
        /// Builds the signal-path mask as ConfigureFromATE does. The difference is that enveloper 0
        /// picks bit 4 or bit 5 from opLPF, and rate and count come from the tables. An enveloper
        /// outside 0 to 3 acts as 0, and pgaIndex is stored unchanged as the gain index.
        /// </summary>
        public void ConfigureRequest(int fMaxIndex, int linesIndex, int recorderCount, bool sensorIMV, bool feUnity2Hz, int enveloper, 
                                int opLPF, bool opHPF, int pgaIndex)
        {
            int SignalPath = 0;
            if (sensorIMV)
            {
                SignalPath += 512; // bit 9  - 2x - IEPE - 512
            }
            else
            {
                SignalPath += 257; // bit 8 1x, bit 0 ID0 - 257
            }
            if (feUnity2Hz)
            {
                SignalPath += 2; // bit 1  - 2 Hz hi pass
            }
            switch (enveloper)
            {
                default:
                case 0: // No Enveloper
                    if (opLPF == 1)
                    {
                        SignalPath += 16; // bit4
                    }
                    else
                    {
                        SignalPath += 32; // bit5
                    }
                    break;
                case 1: // 0 to 10k
                    SignalPath += 8; // bit 4=0, bit3=1
                    break;
                case 2: // 10 to 100k
                    SignalPath += 4; // bit2
                    break;
                case 3: // bandpass
                    break;
            }
            if (!opHPF)
            {
                SignalPath += 64; // bit 6
            }

            this.SignalPath = SignalPath;
            // fMaxIndex must be 0 to 7, and so must linesIndex when it is used; otherwise the
            // array index throws.
            this.SampleRate = SampleRates[fMaxIndex];
            if (recorderCount == 0)
            {
                this.SampleCount = SampleCounts[linesIndex];
            }
            else
            {
                // A nonzero recorderCount overrides the table, so 2 s at 2560 samples/s gives 5120
                // samples.
                this.SampleCount = recorderCount;
            }
            this.Gain = pgaIndex;
            
            SetTimingParameters();
        }

        /// <summary>
        /// SampleRate must be nonzero. For example, 4096 samples at 2560 give 1600 ms of
        /// acquisition. Delivery adds 300 ms, and with 4096*100 &gt;&gt; 8 = 1600 lines it adds
        /// (1600/800)*300 = 600 more, for 2500 ms in all. From 400 to 799 lines nothing extra is
        /// added, because integer division by 800 gives 0.
        /// </summary>
        public void SetTimingParameters()
        {
            AcquisitionTimeTickCount = 1000*SampleCount/SampleRate;
            AcquisitionTimeMilliseconds = AcquisitionTimeTickCount;
            DeliveryTimeTickCount = AcquisitionTimeTickCount + MinimumDeliveryTimeTickCount;
            int Lines = (SampleCount*100) >> 8;
            if (Lines >= 400)
            {
                DeliveryTimeTickCount += (Lines/800)*MultiplierDeliveryTimeTickCount;
            }
        }

        public void UpdateTimingParameters()
        {
            // Records the measured time from request to the last byte. Complete calls this when
            // the block is full.
            DeliveryTimeMilliseconds = unchecked(Environment.TickCount) - RequestSentTickCount;
        }

        /// <summary>
        /// Complete returns -1 only once per acquisition because it clears AcquisitionInProgress.
        /// Latching keeps this result true until RevBRequest clears it.
        /// </summary>
        public bool DialogComplete()
        {
            if (Complete() == -1)
            {
                LatchedComplete = true;
            }
            return (LatchedComplete);
        }

        /// <summary>
        /// The first call only stamps the clock and returns false. Later calls measure from that
        /// first check, not from the request, against delivery time plus 3000 ms, so a 2500 ms
        /// delivery times out after 5500 ms.
        /// </summary>
        public bool HasTimedOut()
        {
            if (FirstTimeOutTestTickCount == 0)
            {
                FirstTimeOutTestTickCount = unchecked(Environment.TickCount);
                return false;
            }
            else
            {
                return ((unchecked(Environment.TickCount) - FirstTimeOutTestTickCount) >
                        (DeliveryTimeTickCount + TimeOutMarginTickCount));
            }
        }

        public bool CollectionComplete()
        {
            // Unlike DialogComplete, this does not latch, so it reports true only on the single
            // call where Complete returns -1.
            return (Complete() == -1);
        }

        /// <summary>
        /// Advances one acquisition without blocking. It returns -1 after extracting a complete
        /// block or after giving up on a rejected stream, and otherwise returns the bytes gathered
        /// so far. When no acquisition is running, it just returns ReceivedIndex.
        /// </summary>
        public int Complete()
        {
            if (AcquisitionInProgress)
            {
                int n;
                // Extraction happens on the call after the last packet arrives, so a caller can
                // observe ReceiveComplete before ScalingComplete.
                if (ReceivedIndex == ExpectedSamples * 2)
                {
                    ExtractSamples();
                    this.State = StateOption.ScalingComplete;
                    AcquisitionInProgress = false;
                    return (-1);
                }
                // Reads until Link.Read returns 0, filling only the space left in the current
                // packet.
                while ((n = Link.Read(PacketBuffer, PacketIndex, PacketBuffer.Length - PacketIndex)) != 0)
                {
                    if (FirstResponseTickCount == 0)
                    {
                        FirstResponseTickCount = unchecked(Environment.TickCount);
                    }
                    LastReceivedBytesTickCount = unchecked(Environment.TickCount);
                    PacketIndex += n;
                    // A short read leaves PacketIndex partway through the packet, to be continued
                    // on the next call.
                    if (PacketIndex == PacketLength)
                    {
                        PacketIndex = 0;
                        if (ReceivedIndex == 0)
                        {
                            State = StateOption.ReceiveBegin;
                        }
                        if (OnReceive(PacketBuffer))
                        {
                            if (ReceivedIndex == ExpectedSamples*2)
                            {
                                this.State = StateOption.ReceiveComplete;
                                Spectrum = null;
                                UpdateTimingParameters();
                            }
                        }
                        else
                        {
                            // Reading continues after a rejected packet, and the silence check
                            // below ends the acquisition.
                            Aborted = true;
                        }
                    }

                }
                // Only after more than StreamExhaustedTickCount ms without bytes following a
                // rejected packet does this zero the samples and report completion.
                if (Aborted && (LastReceivedBytesTickCount != 0) && 
                    ((unchecked(Environment.TickCount) - LastReceivedBytesTickCount) > StreamExhaustedTickCount))
                {
                    ZeroSamples();
                    Spectrum = null;
                    this.State = StateOption.ScalingComplete;
                    AcquisitionInProgress = false;
                    return (-1);
                }
            }
            return (ReceivedIndex);
        }

        /// <summary>
        /// Header bytes 0 and 1 give the payload length little-endian, so 0xAE, 0x05 is 1454. A
        /// length larger than the bytes after the 4-byte header rejects the packet. The value
        /// returned by AppendBytes advances ReceivedIndex.
        /// </summary>
        public bool AcceptPacket(byte[] packet)
        {
            int Payload = ((packet[0] & 0xff) + ((packet[1] & 0xff) << 8));
            if (Payload > packet.Length - HeaderLength)
            {
                return (false);
            }
            ReceivedIndex += Tools.AppendBytes(ReceivedBuffer, ReceivedIndex, packet, HeaderLength, Payload);
            return (true);
        }

        public bool OnReceive(byte[] packet)
        {
            if (AcceptPacket(packet))
            {
                PacketCount++;
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Sends fields 1 to 7, with rate, count, signal path, gain and settling time in 8-digit
        /// hex, so a rate of 2560 goes out as 00000A00. Fields 1B and 1C repeat rate and count only
        /// when autoranging.
        /// </summary>
        public void RevBRequest()
        {
            string msg;
            // Autorange sends gain index 0 and leaves the choice to the device.
            int realGain = Gain == AutorangeGainIndex ? 0 : Gain;
            // The expected block includes the appended status words, so ExpectedSamples is
            // SampleCount plus AppendedWordCount.
            ExpectedSamples = SampleCount + AppendedWordCount;
            msg = "0000000001," + SampleRate.ToString("X8");
            msg += ",00000002," + SampleCount.ToString("X8");
            msg += ",00000003," + SignalPath.ToString("X8");
            msg += ",00000004," + realGain.ToString("X8");
            msg += ",00000005,00000000,00000006," + SettlingTimeUS.ToString("X8");
            msg += ",00000007,00000010,00000000,00000003,";

            if (Gain == AutorangeGainIndex)
            {
                msg += "0000001B," + SampleRate.ToString("X8") + ",0000001C," + SampleCount.ToString("X8") + ",";
            }
            else
            {
                msg += "0000001B,00000000,0000001C,00000000,";
            }
            msg += Tools.CheckDigit(msg) + "\r";
            // Receive state is reset before the write so the reply to this request starts at the
            // beginning of the buffer.
            PacketCount = 0;
            PacketIndex = 0;
            ReceivedIndex = 0;
            AcquisitionInProgress = true;
            TimedOut = false;
            Aborted = false;
            LatchedComplete = false;
            LastReceivedBytesTickCount = 0;
            FirstTimeOutTestTickCount = 0;
            Link.Write(msg);
            RequestSentTickCount = Environment.TickCount;
            FirstResponseTickCount = 0;
        }

        /// <summary>
        /// Sends a header with the image length and Tools.SimpleCheckSum in hex, waits one second,
        /// then writes the raw image bytes.
        /// </summary>
        public void UpgradeFirmware(byte[] image)
        {
            string msg;
            int Checksum = Tools.SimpleCheckSum(image);
            msg = "01" + image.Length.ToString("X8") + "," + Checksum.ToString("X8") + ",";
            msg += Tools.CheckDigit(msg) + "\r";
            Link.Write(msg);
            System.Threading.Thread.Sleep(1000);
            Link.Write(image, 0, image.Length);
        }

        /// <summary>
        /// A Collection of 0 runs an overall measurement; anything else runs a trace.
        /// </summary>
        public void Collect(Request request)
        {
            if (request.Collection == 0)
            {
                CollectOverall(request);
            }
            else
            {
                CollectTrace(request);
            }
        }

        /// <summary>
        /// One acquisition polled the way a front end polls it. False, with TimedOut set, when the
        /// device gave up.
        /// </summary>
        private bool Acquire()
        {
            Request();
            // Polls every millisecond, and HasTimedOut's clock starts on the first pass through
            // this loop.
            while (Complete() != -1)
            {
                if (HasTimedOut())
                {
                    TimedOut = true;
                    return (false);
                }
                System.Threading.Thread.Sleep(1);
            }
            GetScaledSamples();
            return (true);
        }

        // RMS, peak and crest factor of the wave, from the entry rms on
        private void SetOverall(Overall.ValueOption rms, double[] wave)
        {
            Overall.Values[(int)rms] = Tools.RMS(wave);
            Overall.Values[(int)rms + 1] = Tools.PeakAbsoluteValue(wave);
            // Crest factor is peak over RMS, so a peak of 1.5 with an RMS of 0.5 gives 3. The
            // three values of each type sit one after another from rms.
            Overall.Values[(int)rms + 2] = Overall.Values[(int)rms + 1] / Overall.Values[(int)rms];
        }

        /// <summary>
        /// A, V and D come from one autoranged acquisition, with V and D taken by integrating once
        /// and twice. E comes from a second acquisition through the request's enveloper. With
        /// single selected, only the chosen type is filled. A failed first acquisition returns
        /// before E is tried.
        /// </summary>
        public void CollectOverall(Request request)
        {
            int count = Tools.OverallDurationToSamples(request.OverallDuration);
            bool single = (request.OverallSingleMeasSelect == OverallSingleMeasSelectOption.Yes);
            Overall = new Overall();

            // A, V and D from one acquisition, autoranged
            if (!single || request.OverallSingleMeasType != OverallSingleMeasTypeOption.E)
            {
                ConfigureRequest(0, 0, count, false, false, 0, 0, false, AutorangeGainIndex);
                if (!Acquire())
                {
                    return;
                }
                double[][] waves = { ScaledSamples, CompactDSP.Integrate(ScaledSamples, SampleRate, 10.0, 1),
                                     CompactDSP.Integrate(ScaledSamples, SampleRate, 10.0, 2) };
                for (int type = 0; type < waves.Length; type++)
                {
                    // The cast compares the type's numeric value with the loop index 0, 1 or 2.
                    if (!single || (int)request.OverallSingleMeasType == type)
                    {
                        // Each group of RMS, peak and crest is three entries after the previous
                        // one, so type 1 starts at A_RMS + 3.
                        SetOverall(Overall.ValueOption.A_RMS + 3 * type, waves[type]);
                    }
                }
            }

            // E from a second acquisition through the selected enveloper
            if (!single || request.OverallSingleMeasType == OverallSingleMeasTypeOption.E)
            {
                ConfigureRequest(0, 0, count, false, false, (int)request.OverallEnveloper, 0, true, AutorangeGainIndex);
                if (Acquire())
                {
                    SetOverall(Overall.ValueOption.E_RMS, ScaledSamples);
                }
            }
        }

        /// <summary>
        /// Sets up one trace from the request. It acquires once for a time wave or recording, or
        /// repeats the acquisition averages times for a spectrum.
        /// </summary>
        public void CollectTrace(Request request)
        {
            bool recorder = (request.TraceMode == TraceModeOption.Recorder);
            bool spectrum = (request.Collection == CollectionOption.Spectrum) && !recorder;
            int fMaxIndex = (int)request.TraceEndFreq;
            // Recorder mode records TraceDuration's seconds at the rate.
            int recorderCount = recorder ? new int[] { 0, 1, 2, 5, 10 }[(int)request.TraceDuration] * SampleRates[fMaxIndex] : 0;
            // A fixed full scale indexes {1, 5, 20, 100} by its value minus 1, and GainToIndex
            // turns these into indexes 0, 2, 4 or 6.
            int pgaIndex = (request.TraceFullScale == TraceFullScaleOption.Auto) ? AutorangeGainIndex
                           : GainToIndex(new int[] { 1, 5, 20, 100 }[(int)request.TraceFullScale - 1]);
            // E1 to E4 are enveloper 0 to 3, through the demodulator.
            int enveloper = request.TraceMeasType - TraceMeasTypeOption.E1;
            // Lines run opposite to linesIndex, so TraceLines 0 picks SampleCounts[4] = 4096.
            // Types before E1 give a negative enveloper, which is sent as 0 with opHPF false.
            ConfigureRequest(fMaxIndex, 4 - (int)request.TraceLines, recorderCount, false, false,
                             Math.Max(enveloper, 0), 0, enveloper >= 0, pgaIndex);

            // V and D are integrated once and twice; a recording is handed on as it was acquired.
            int integrations = (recorder || enveloper >= 0) ? 0 : (int)request.TraceMeasType;
            // Spectra use 2 to the power TraceAverageCount acquisitions, so a count of 3 gives 8.
            int averages = spectrum ? 1 << (int)request.TraceAverageCount : 1;
            // Parsed by name, so TraceWindow's names must match WindowEnum's; Enum.Parse throws
            // for any name without a match.
            Enumerations.WindowEnum window = (Enumerations.WindowEnum)Enum.Parse(typeof(Enumerations.WindowEnum),
                                                                                 request.TraceWindow.ToString());
            double[] power = new double[CompactDSP.SpectrumLength(SampleCount)];
            double[] average = new double[power.Length];
            for (int n = 0; n < averages; n++)
            {
                if (!Acquire())
                {
                    return;
                }
                TimeWave = (integrations == 0) ? ScaledSamples : CompactDSP.Integrate(ScaledSamples, SampleRate, 10.0, integrations);
                // A time wave or recording stops after the first acquisition, leaving its result
                // in TimeWave and Spectrum unchanged.
                if (!spectrum)
                {
                    return;
                }
                double[] vector = CompactDSP.FFT(TimeWave, 0, TimeWave.Length, window);
                if (request.TraceAverageType == TraceAverageTypeOption.Stable)
                {
                    // mean power over the averages
                    CompactDSP.AddPower(power, vector);
                    continue;
                }
                // Each acquisition's magnitude comes from a fresh power array, so peak hold and
                // exponential averaging compare single spectra.
                double[] magnitude = CompactDSP.Magnitude(new double[average.Length], CompactDSP.AddPower(new double[average.Length], vector), 1);
                for (int bin = 0; bin < average.Length; bin++)
                {
                    // The first acquisition seeds the running spectrum for both peak hold and
                    // exponential averaging.
                    if (n == 0)
                    {
                        average[bin] = magnitude[bin];
                    }
                    else if (request.TraceAverageType == TraceAverageTypeOption.PeakHold)
                    {
                        average[bin] = Math.Max(average[bin], magnitude[bin]);
                    }
                    else
                    {
                        // Exponential: each new spectrum weighted 1/averages into the running one
                        average[bin] += (magnitude[bin] - average[bin]) / averages;
                    }
                }
            }
            // For Stable, average serves only as the destination for the magnitude of the summed
            // power over the averages.
            Spectrum = (request.TraceAverageType == TraceAverageTypeOption.Stable) ? CompactDSP.Magnitude(average, power, averages) : average;
        }

    }
}
