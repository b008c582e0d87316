/*
 * Provides enumerations for link, collection and measurement settings, together with stateless
 * static helpers. The S-record path runs from SRecordArraytoByteArray through SRecordToByteList
 * into TrimmedSRecordToByteList, and each record's data bytes are appended to one shared list. S_C
 * and STrimmed_C strip records the same way but produce C-style hex initializer text. Other
 * helpers pack and unpack 32-bit integers as little-endian byte groups, copy byte ranges, convert
 * between strings and ASCII bytes, and compute checksums and a hex check character. The remaining
 * helpers calculate peak and RMS values and generate sine test data.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CVABackEnd
{
    public enum ExceptionEnum
    {
        Bad
    }

    public enum LinkType
    {
        Serial,
        TCP
    }

    public enum DeviceConnectionError
    {
        Failed,
        NoError
    }

    public enum TokenOption
    {
       Base,
       Status,
       Collect
    } ;
    public enum CollectionOption
    {
        Overall,
        TimeDomain,
        Spectrum
    };
    public enum PropertyOption
    {
        CollectionSelection,
        FullScaleOverallSelection,
        DurationOverallSelection,
        EnveloperOverallSelection,
        SingleMeasCheckBox,
        SingleMeasTypeSelection,
        ModeSelection,
        DurationTraceSelection,
        MeasTypeSelection,
        FullScaleTraceSelection,
        EndFreqSelection,
        LinesSelection,
        AverageTypeSelection,
        AverageCountSelection,
        WindowSelection,
        SensitivityGainValue,
        SensitivityOffsetValue
    };
    public enum OverallSingleMeasSelectOption
    {
        No,
        Yes
    };

    public enum OverallSingleMeasTypeOption
    {
        A,
        V,
        D,
        E
    };

    public enum OverallFullScaleOption
    {
        Auto
    };

    public enum OverallDurationOption
    {
        MS_100,
        MS_500,
        MS_1000
    };

    public enum OverallEnveloperOption
    {
        E1,
        E2,
        E3,
        E4
    };


    public enum TraceModeOption
    {
        Normal,
        Recorder,
        PostProcess
    };

    public enum TraceDurationOption
    {
        None,
        Secs1,
        Secs2,
        Secs5,
        Secs10
    };

    public enum TraceMeasTypeOption
    {
        A,
        V,
        D,
        E1,
        E2,
        E3,
        E4
    };

    public enum TraceFullScaleOption
    {
        Auto,
        G1,
        G5,
        G20,
        G100
    };

    /// <summary>
    /// Members are listed from the highest frequency down, so the underlying value 0 is Hz_30000
    /// and values increase as the end frequency falls.
    /// </summary>
    public enum TraceEndFreqOption
    {
        Hz_30000,
        Hz_15000,
        Hz_10000,
        Hz_5000,
        Hz_2000,
        Hz_1000,
        Hz_500,
        Hz_250
    };

    public enum TraceLinesOption
    {
        L_1600,
        L_800,
        L_400
    };

    public enum TraceAverageTypeOption
    {
        Stable,
        Exponential,
        PeakHold
    };

    public enum TraceAverageCountOption
    {
        A_1,
        A_2,
        A_4,
        A_8
    };

    public enum TraceWindowOption
    {
        Hanning,
        Rectangular,
        FlatTop
    };

    public static class Tools
    {
        public const int FrontEndSamplingFrequency = 76800;  // 76.8 kHz
        /// <summary>
        /// Longer durations map to more samples at FrontEndSamplingFrequency: 100 ms gives 8192,
        /// 500 ms gives 32768 and 1000 ms gives 65536. Any value not listed falls back to the 100
        /// ms count.
        /// </summary>
        public static int OverallDurationToSamples(OverallDurationOption option)
        {
            switch (option)
            {
                case OverallDurationOption.MS_100:
                    return 1 << 13;
                case OverallDurationOption.MS_500:
                    return 1 << 15;
                case OverallDurationOption.MS_1000:
                    return 1 << 16;
                default:
                    return 1 << 13;
            }
        }

        public static int SimpleCheckSum(byte[] image)
        {
            int checkSum = 0;
            foreach (byte item in image)
            {
                // Adds every byte as an unsigned 0 to 255 value into an int. For example, bytes 1,
                // 2 and 255 sum to 258.
                checkSum += (item & 0xFF);
            }
            return checkSum;
        }

        public static byte[] IntToBytes(int value)
        {
            byte[] result = new byte[4];
            for (int i = 0; i < 4; ++i)
            {
                // Writes the low byte first, giving little-endian order. For example, 258 becomes
                // 2, 1, 0, 0.
                result[i] = (byte)(value >> (i * 8));
            }
            return result;
        }

        public static void SRecordToByteList(string S, List<Byte> byteList)
        {
            S = S.Trim();
            // Lines that do not start with S2 are skipped and add nothing. The first 10 characters
            // are dropped: in the S2 layout these are the type, the count and a 24-bit address.
            // The last 2 characters, the checksum, are dropped too. For example,
            // S207000100AABBCCDD leaves AABBCC, which adds the bytes AA, BB and CC.
            if (S.Substring(0, 2) != "S2")
                return;

            S = S.Substring(10, S.Length - 10);
            S = S.Substring(0, S.Length - 2);

            TrimmedSRecordToByteList(S, byteList);
        }

        public static string S_C(string S, ref int aByteCount)
        {
            S = S.Trim();
            if (S.Substring(0, 2) != "S2")
                return "";

            S = S.Substring(10, S.Length - 10);
            S = S.Substring(0, S.Length - 2);

            // Stripping matches SRecordToByteList. A record that is not S2 returns an empty string
            // and leaves aByteCount unchanged.
            return STrimmed_C(S, ref aByteCount);
        }

        public static string STrimmed_C(string S, ref int aByteCount)
        {
            string s = "";

            // Each hex pair becomes text such as "0xAA, ", including a trailing separator.
            // aByteCount is added to rather than reset, so it can total bytes across several
            // records. For example, AABB adds 2.
            for (int j = 0; j < S.Length; j += 2)
            {
                s = s + "0x";
                s = s + S[j];
                s = s + S[j + 1];
                s = s + ", ";
                aByteCount += 1;
            }

            return s;
        }
        public static void TrimmedSRecordToByteList(string S, List<Byte> byteList)
        {
            string s;
            // Expects an even number of hex digits. A pair that is not hex makes Byte.Parse throw
            // a FormatException.
            for (int j = 0; j < S.Length; j += 2)
            {
                s = S.Substring(j, 2);
                byteList.Add(Byte.Parse(s, System.Globalization.NumberStyles.HexNumber));
            }
        }

        public static byte[] SRecordArraytoByteArray ( string[] srecords)
        {
            List<Byte> byteList = new List<Byte>();
            for (int i = 0; i < srecords.Length; i++)
            {
                // Record addresses are not used, so data bytes are joined in array order.
                SRecordToByteList(srecords[i], byteList);

            } // for

            return byteList.ToArray();

        }

        public static string ToCSV(string[] text)
        {
            // combine the string array, with comma as seperator
            // only works for string array that does not contain commas

            string csv = "";
            // For example, {"a","b"} gives "a,b", and an empty array gives "".
            foreach (string item in text)
                csv = csv + item + ",";

            // remove last comma
            if (csv.Length > 0)
                csv = csv.Substring(0, csv.Length - 1);

            return csv;
        }

        public static double PeakAbsoluteValue(double[] values)
        {
            // finds peak abs value
            double peak = 0.0;
            // An empty array returns 0.0.
            foreach (double value in values)
            {
                double symetric = Math.Abs(value);
                if (symetric > peak)
                {
                    peak = symetric;
                }
            }
            return Math.Abs(peak);
        }

        public static double RMS(double[] values)
        {
            // finds rms
            double rms = 0.0;
            foreach (double value in values)
            {
                rms += (value * value);
            }
            // Sums the squares, divides by the count and takes the square root. For example, 3 and
            // -4 give sqrt(25/2), about 3.54. An empty array gives 0.0/0, which is NaN.
            return Math.Sqrt(rms / values.Length);
        }

        public static int PeakAbsoluteValueIndex(double[] values)
        {
            // finds peak abs value index

            int index = 0;
            int i = 0;
            double peak = 0.0;

            //initialize search start index
            //don't need to search backwards
            i = 10;

            // Only indexes from 10 upward are compared. Ties keep the earlier index. If the array
            // has 10 or fewer items, or no later value exceeds zero, the result is 0.
            for (; i < values.Length; i++)
            {
                double symetric = Math.Abs(values[i]);
                if (symetric > peak)
                {
                    index = i;
                    peak = symetric;

                }
            }
            return index;
        }

        public static double[] MakeSine(int count, double rate, double amplitude, double phase)
        {
            double[] y;

            y = new double[count];

            for (int i = 0; i < count; i++)
            {
                // i/count runs from 0 up to just below 1, so rate is the number of whole cycles
                // across the array. For example, count 4, rate 1, amplitude 1 and phase 0 give
                // approximately 0, 1, 0 and -1.
                y[i] = amplitude * Math.Sin(2 * Math.PI * rate * ((double)i / (double)count) + phase);
            }

            return y;
        }

        public static byte[] StringToBytes(string message)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            // The byte array is sized from the ASCII byte count, so each character fills exactly
            // one byte.
            int count = encoding.GetByteCount(message.ToCharArray(), 0, message.Length);
            byte[] byteArray = new byte[count];
            encoding.GetBytes(message, 0, message.Length, byteArray,0);
            return byteArray;
        }

        public static string BytesToString(byte[]bytes, int count)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            // Decodes only the first count bytes, so a larger receive buffer can be passed.
            return encoding.GetString(bytes, 0, count);

        }

        public static char CheckDigit(string source)
        {
            int iSum = 0;
            foreach (char c in source)
            {
                //Sum all the characters in the string
                iSum += c;
            }

            //Bitwise AND with 15 so that it is bound to 0-15
            iSum = iSum & 15;
            // Keeps the low 4 bits of the character sum and returns it as a hex digit, 0 to 9 or A
            // to F. For example, "AB" sums to 131, which masks to 3 and gives '3'.
            if (iSum <= 9)
                return (char)(iSum + 48);
            else
                return (char)(iSum - 10+ 65);
        }

        public static int ByteItemsToInt(byte[] from, int offset, int frame)
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                // Reads four bytes starting at offset + frame, low byte first, which reverses
                // IntToBytes.
                value |= ((from[offset + frame + i] & 0xFF) << (i * 8)); 
            }
            return value;
        }
        public static int ByteArrayToIntArray(int[] to, int index, byte[] from, int offset, int count)
        {
            int item = 0;
            // count is a byte count read in steps of 4. For example, count 12 writes three ints to
            // to[index] through to[index + 2] and returns 3.
            for (int i = 0; i < count; i += 4)
            {
                to[index + item] = ByteItemsToInt(from, offset, i);
                item++;
            }
            return count / 4;
        }

        public static int AppendBytes(byte[] to, int index, byte[] from, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                to[index + i] = from[offset + i];
            }

            // Returns count, which can be added to index to get the next write position.
            return count;

        }

    } // tools
} // namespace
