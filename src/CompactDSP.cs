/*
 * Provides static routines over plain arrays: FIR coefficient design and decimation, windowed FFT
 * to magnitude spectra, frequency-domain high-pass and integration, dB conversion and 16-bit
 * sample packing. Complex data is interleaved, real at even and imaginary at odd indices.
 * SimpleProcess runs WindowedRealDataToComplexArray, ComplexFFTCore, AddPower and Magnitude;
 * Integrate passes the spectrum through ComplexHPF, ComplexIntegrate, ComplexIFFT, ScaleArray and
 * ComplexTimeDomainToRealTimeDomain. Many helpers change the passed array in place and return it.
 */
using System;

namespace CVABackEnd
{

	public static class CompactDSP
	{
		public static void FillIntegerArray( int[] aArray, int aValue )
		{

			for(int index=0; index < aArray.Length; index++)
			{
				aArray[index] = aValue;
			}
		}

		/// <summary>
		/// Cutoffs are fractions of Nyquist (1.0); aLeft 0 with aRight below 1 gives low pass,
		/// aLeft above 0 with aRight exactly 1 high pass, aLeft below aRight band pass, aLeft above
		/// aRight band reject.
		/// </summary>
		public static double[] GenerateFIRCoefficients(int aLen, double aLeft, double aRight)
		{
			double Fl = aLeft;
			double Fr = aRight;
			double X;
			double Y;
			double[] H;
			double Pi = Math.PI;
			int M;														//	2 * M + 1 is filter length 

			M = aLen;
			// The length is forced odd for one centre tap: aLen 32 becomes 33 taps with M = 16,
			// while aLen 31 keeps 31 taps with M = 15.
			if ((aLen & 1) == 0) M++;

			M = (M - 1) / 2;

			H = new double[M * 2 + 1];						// even order filter, we need one more coefficient 

			// low pass filter coefficients
			if (Fl == 0 && Fr < 1.0)
			{
				// The centre tap is the limit of sin(Fr*pi*i)/(pi*i) at i = 0; mirroring each tap
				// makes the filter symmetric.
				H[M] = Fr;
				for (int i = 1; i <= M; i++)
				{
					X = Pi * i;
					H[M + i] = Math.Sin(Fr * X) / X;
					H[M - i] = H[M + i];
				}
				// apply Hamming window, t=2 * PI
				X = 2 * Pi / (M * 2);
				Y = 0;
				for (int i = 0; i < M * 2 + 1; i++)
				{
					H[i] *= 0.54 - 0.46 * Math.Cos(X * i);
					Y += H[i];																//	gain at f=0
				}
				// normalize gain to 1.0 at f=0
				for (int i = 0; i < M * 2 + 1; i++)
				{
					// Dividing by the tap sum makes the gain at DC exactly 1.
					H[i] = H[i] / Math.Abs(Y);
				}

				return H;
			}

			//	high pass filter coefficients
			if (Fl > 0 && Fr == 1.0)
			{
				// Builds a windowed low pass at Fl, then negates it and adds 1 at the centre,
				// subtracting it from an all-pass impulse.
				H[M] = Fl;
				for (int i = 1; i <= M; i++)
				{
					X = Pi * i;
					H[M + i] = Math.Sin(Fl * X) / X;
					H[M - i] = H[M + i];
				}
				// apply Hamming window
				X = 2 * Pi / (M * 2);
				// Y sums taps with alternating signs, which weights tap i by (-1)^i, the response
				// at Nyquist.
				Y = 0;
				for (int i = 0; i < M * 2 + 1; i++)
				{
					H[i] *= -(0.54 - 0.46 * Math.Cos(X * i));
					if (i % 2 == 0) Y += H[i]; else Y -= H[i];			//	gain at Fr (Nyquise frequency)
				}
				H[M] += 1.0;
				Y += 1.0;
				// normalize gain at Nyquise frequency
				for (int i = 0; i < M * 2 + 1; i++)
				{
					H[i] = H[i] / Math.Abs(Y);
				}

				return H;
			}

			//	band pass filter coefficients (low pass - high pass)
			if (Fl > 0 && Fr < 1 && Fl < Fr)
			{
				// Difference of low-pass sincs at Fr and Fl via sin A - sin B = 2 sin((A-B)/2)
				// cos((A+B)/2).
				H[M] = Fr - Fl;
				for (int i = 1; i <= M; i++)
				{
					X = Pi * i;
					H[M + i] = 2 * Math.Sin((Fr - Fl) / 2.0 * X) * Math.Cos((Fr + Fl) / 2.0 * X) / X;
					H[M - i] = H[M + i];														//	symetric
				}
				X = 2 * Pi / (M * 2);
				Y = 0;
				for (int i = 0; i < M * 2 + 1; i++)
				{
					H[i] *= 0.54 - 0.46 * Math.Cos(X * i);
					Y += H[i];																//	gain at f=0 
				}
				return H;
			}

			//	band reject filter coefficients (high pass - low pass)
			if (Fl > 0 && Fr < 1.0 && Fl > Fr)
			{
				// Same identity with Fl - Fr; negating and adding 1 at the centre turns the band
				// into a reject band, normalised by the DC gain in Y.
				H[M] = Fl - Fr;
				for (int i = 1; i <= M; i++)
				{
					X = Pi * i;
					H[M + i] = 2 * Math.Sin((Fl - Fr) / 2.0 * X) * Math.Cos((Fr + Fl) / 2.0 * X) / X;
					H[M - i] = H[M + i];													// symetric 
				}
				X = 2 * Pi / (M * 2);
				Y = 0;
				for (int i = 0; i < M * 2 + 1; i++)
				{
					H[i] *= -(0.54 - 0.46 * Math.Cos(X * i));
					Y += H[i];																//	gain at f=0 
				}
				H[M] += 1.0;
				Y += 1.0;
				// normalize gain
				for (int i = 0; i < M * 2 + 1; i++)
				{
					H[i] = H[i] / Math.Abs(Y);
				}

				return H;
			}
			// No branch matched, for example aLeft 0 with aRight 1, or equal cutoffs.
			return null;
		}

		public static double[] ArrayTruncate(double[] aData, int aLength)
		{
			// aLength beyond aData.Length throws IndexOutOfRangeException.
			double[] result = new double[aLength];

			for (int index = 0; index < aLength; index++)
			{
				result[index] = aData[index];
			}

			return result;
		}

		public static double[] ArrayAccumulate(double[] aAccumulator, double[] aWith)
		{

			for (int index = 0; index < aAccumulator.Length; index++)
			{
				aAccumulator[index] += aWith[index];
			}

			return aAccumulator;
		}

		public static int[] IntegerArrayDivide(int[] aArray, int aCount)
		{

			for (int index = 0; index < aArray.Length; index++)
			{
				// Truncates toward zero: 7/2 gives 3, -7/2 gives -3; aCount 0 throws
				// DivideByZeroException.
				aArray[index] /= aCount;
			}

			return aArray;
		}

		public static double[] ArrayScale(double[] aArray, double aScale)
		{

			for (int index = 0; index < aArray.Length; index++)
			{
				aArray[index] *= aScale;
			}

			return aArray;
		}

		public static int SpectrumLength(int aFFTLength)
		{
			// 100 bins per 256 points plus DC: 1024 gives 401, 2048 gives 801; lengths are rounded
			// down to a multiple of 256 first, so below 256 gives 1.
			return ((aFFTLength >> 8) * 100) + 1;
		}

		/// <summary>
		/// Keeps the latest samples in a circular buffer and, once full, outputs one dot product
		/// every aDecimationFactor inputs: 1000 inputs, 33 taps, factor 4 give (968)/4 = 242
		/// outputs.
		/// </summary>
		public static double[] FIRDecimate(double[] aInput, double[] aCoefficients, int aDecimationFactor)
		{
			int coefficients = aCoefficients.Length;
			double[] buffer = new double[coefficients];
			double[] output = new double[(aInput.Length - coefficients + 1) / aDecimationFactor];
			int accumulator = 0;
			bool filled = false;
			double temp = 0.0;
			int throughputIndex = 0;
			int decimatorFactor = 0;
			int outputIndex = 0;
			int p = 0;
			int offset = 0;

			for (throughputIndex = 0; throughputIndex < aInput.Length; throughputIndex++)
			{
				buffer[accumulator++] = aInput[throughputIndex];

				if (accumulator == coefficients)
				{
					filled = true;
					accumulator = 0;
				}

				if (filled == true)
				{
					// decimate here
					if (++decimatorFactor == aDecimationFactor)
					{
						temp = 0.0;

						offset = 0;
						// The write position holds the oldest sample, so aCoefficients[0] weights
						// the oldest of the window.
						p = accumulator;
						while (offset < coefficients)
						{
							if (p == coefficients)
							{
								p = 0;
							}

							temp += aCoefficients[offset] * buffer[p];

							offset++;
							p++;
						}

						output[outputIndex++] = temp;
						decimatorFactor = 0;
					}
				}
			}
			return output;
		}

		public static short[] DoubleArrayToShortArray(double[] aCoefficients, double aScale)
		{
			short[] temp = new short[aCoefficients.Length];
			int v = 0;

			for (int index = 0; index < aCoefficients.Length; index++)
			{
				// aScale maps to full scale: 0.5 with scale 1 gives 16384, while 1.0 gives 32768
				// and clamps to 32767.
				v = (int)(aCoefficients[index] / aScale * 32768.0);
				if (v > 32767) v = 32767;
				if (v < -32768) v = -32768;
				temp[index] = (short)v;
			}

			return temp;
		}

		public static short BytesToShortAt(byte[] aBytes, int aIndex)
		{
			// Little-endian word aIndex; the int sum wraps on the cast, so bytes 0xFF, 0xFF give
			// 65535, then -1.
			return (short)((aBytes[(2 * aIndex) + 1] << 8) + (aBytes[2 * aIndex] & 0xff));
		}


			public static void ShortToBytesAt(byte[] aBytes, short aValue, int aIndex)
		{
			aBytes[(2 * aIndex) + 1] = (byte)(aValue >> 8);
			aBytes[2 * aIndex] = (byte)(aValue);
		}

		public static double[] TimeToMagnitude(double[] aTimeData, Enumerations.WindowEnum aWindow)
		{
			// convert to magnitude domain

			return SimpleProcess(aTimeData, 0, aTimeData.Length, aWindow);
		}

		public static double[] SimpleProcess(double[] aTimeData, int aOffset, int aLength, Enumerations.WindowEnum aWindow)
		{
			double[] result;

			// results fft

			double[] vector = FFT(aTimeData, aOffset, aLength, aWindow);

			// simply compute power 

			double[] power = new double[SpectrumLength(aLength)];

			// AddPower returns the same array it was given, so the reference is unchanged.
			power = AddPower(power, vector);

			// magnitude results

			result = new double[SpectrumLength(aLength)];
			result = Magnitude(result, power, 1);

			return result;
		}

		public static double[] Flip(double[] aTimeData, int aOffset, int aLength, Enumerations.WindowEnum aWindow)
		{
			double[] result;

			// results fft

			double[] vector = FFT(aTimeData, aOffset, aLength, aWindow);

			// results back to time
			double[] time=ComplexIFFT(vector);

			// The inverse is unscaled, so the round trip returns each windowed sample times
			// aLength, which the division removes.
			result=new double[time.Length/2];

			for(int index=0; index < result.Length; index++)
			{
				// Only real parts are kept, divided by the FFT length.
				result[index]=time[index*2]/aLength;
			}

			return result;
		}
		
		/// <summary>
		/// Clears DC and bins 1 to aHPCutoffBin - 1 plus their negative-frequency mirrors in place:
		/// cutoff 3 on 2048 doubles clears indices 0-5 and 2044-2047.
		/// </summary>
		public static double[] ComplexHPF(double[] aComplexSpectrum, int aHPCutoffBin)
		{
			// FFT-IFFT complex spectrum AC-removed samples

			aComplexSpectrum[0] = aComplexSpectrum[1] = 0.0;
			for (int index = 1; index < aHPCutoffBin; index++)
			{
				aComplexSpectrum[index * 2] = aComplexSpectrum[index * 2 + 1] = 0.0;
				aComplexSpectrum[aComplexSpectrum.Length - index * 2] = aComplexSpectrum[aComplexSpectrum.Length - index * 2 + 1] = 0.0;
			}

			return aComplexSpectrum;
		}

		public static double[] ComplexIntegrate(double[] aComplexSpectrum, double aHertzPerBin, int aNumIntegrations)
		{
			double deno = 0.0;
			double denoBase = 0.0;
			double leftOld = 0.0;
			double rightOld = 0.0;

			// Integration process

			aComplexSpectrum[0] = aComplexSpectrum[1] = 0.0;
			for (int index = 1; index <= aComplexSpectrum.Length / 4; index++)
			{
				// deno is (2*pi*f)^n with f = index * aHertzPerBin; bin 4 at 2.5 Hz with one
				// integration gives 20*pi.
				deno = denoBase = index * aHertzPerBin * 2.0 * Math.PI;
				for (int j = 1; j < aNumIntegrations; j++)
				{
					deno *= denoBase;
				}

				rightOld = aComplexSpectrum[index * 2] / deno;
				leftOld = aComplexSpectrum[index * 2 + 1] / deno;
				// Two integrations negate the bin; any other count swaps real and imaginary with a
				// sign change, while deno still uses the full power.
				switch (aNumIntegrations)
				{
					case 2:
						{
							aComplexSpectrum[index * 2] = -rightOld;
							aComplexSpectrum[index * 2 + 1] = -leftOld;
						}
						break;
					case 1:
					default:
						{
							aComplexSpectrum[index * 2] = -leftOld;
							aComplexSpectrum[index * 2 + 1] = rightOld;
						}
						break;
				}

				// At index N/2 the mirrored position is the same Nyquist bin, so this guard stops
				// it being divided twice.
				if (index < aComplexSpectrum.Length / 4)
				{
					rightOld = aComplexSpectrum[aComplexSpectrum.Length - index * 2] / deno;
					leftOld = aComplexSpectrum[aComplexSpectrum.Length - index * 2 + 1] / deno;
					switch (aNumIntegrations)
					{
						case 2:
							{
								aComplexSpectrum[aComplexSpectrum.Length - index * 2] = -rightOld;
								aComplexSpectrum[aComplexSpectrum.Length - index * 2 + 1] = -leftOld;
							}
							break;
						case 1:
						default:
							{
								aComplexSpectrum[aComplexSpectrum.Length - index * 2] = -leftOld;
								aComplexSpectrum[aComplexSpectrum.Length - index * 2 + 1] = rightOld;
							}
							break;
					}
				}
			}

			return aComplexSpectrum;
		}

		public static double[] ComplexTimeDomainToRealTimeDomain(double[] aComplexTimeDomain)
		{
			double[] result = new double[aComplexTimeDomain.Length / 2];

			for (int index = 0; index < result.Length; index++)
				result[index] = aComplexTimeDomain[index * 2] + aComplexTimeDomain[index * 2 + 1];

			return result;
		}

		public static double[] ScaleArray(double[] aArray, double aScale)
		{
			for (int index = 0; index < aArray.Length; index++)
			{
				aArray[index] *= aScale;
			}

			return aArray;
		}

		public static double[] Integrate(double[] aTimeData, double aSampleRate, double aHPCutoffHertz, int aNumIntegrations)
		{

			double resolution = aSampleRate / aTimeData.Length;
			// 2560 Hz over 1024 samples is 2.5 Hz per bin; a 12 Hz cutoff gives 4.8 + 0.5,
			// truncated to bin 5.
			int bin = (int)(aHPCutoffHertz / resolution + 0.5);
			// The FFT works on a copy, so aTimeData is left unchanged; every later step modifies
			// that copy in place.
			double[] vector = FFT(aTimeData, 0, aTimeData.Length, Enumerations.WindowEnum.Rectangular);

			// HPF process

			double[] filtered = ComplexHPF(vector, bin);

			// Integrate

			double[] integrated = ComplexIntegrate(filtered, resolution, aNumIntegrations);

			// results back to time
			double[] complexTimeDomain = ComplexIFFT(integrated);
			// Removes the factor N left by the unscaled inverse transform.
			double[] scaled = ScaleArray(complexTimeDomain, 1.0 / aTimeData.Length);
			double[] overwritten = ComplexTimeDomainToRealTimeDomain(scaled);

			return overwritten;
		}


		public static double[] FloatArrayToDoubleArray(float[] aInput)
		{
			double[] output = new double[aInput.Length];

			for (int i = 0; i < aInput.Length; i++)
			{
				output[i] = (double)aInput[i];
			}

			return output;
		}

		public static float[] DoubleArrayToFloatArray(double[] aInput)
		{
			float[] output = new float[aInput.Length];

			for (int i = 0; i < aInput.Length; i++)
			{
				output[i] = (float)aInput[i];
			}

			return output;
		}

		public static void Swap(double[] aArray, int aLeftIndex, int aRightIndex)
		{
			double temp = 0.0;

			temp = aArray[aRightIndex];
			aArray[aRightIndex] = aArray[aLeftIndex];
			aArray[aLeftIndex] = temp;
		}

		public static double Window(Enumerations.WindowEnum aWindow, int aIndex, int aSize)
		{
			// A window value with no case stays 0, zeroing every sample.
			double result = 0;

			switch (aWindow)
			{

				case Enumerations.WindowEnum.Hanning:
					// Dividing by aSize, not aSize - 1, makes the windows periodic: Hanning is 0
					// only at index 0.
					result = (0.5 - 0.5 * Math.Cos(2.0 * Math.PI * aIndex / (aSize)));
					break;

				case Enumerations.WindowEnum.Hamming:
					result = (0.54 - 0.46 * Math.Cos(2.0 * Math.PI * aIndex / (aSize)));
					break;

				case Enumerations.WindowEnum.Rectangular:
					result = 1.0;
					break;

				case Enumerations.WindowEnum.FlatTop:
					// 5-term flat-top window, periodic like the others.
					result = 0.21557895 - 0.41663158 * Math.Cos(2.0 * Math.PI * aIndex / (aSize))
							 + 0.277263158 * Math.Cos(4.0 * Math.PI * aIndex / (aSize))
							 - 0.083578947 * Math.Cos(6.0 * Math.PI * aIndex / (aSize))
							 + 0.006947368 * Math.Cos(8.0 * Math.PI * aIndex / (aSize));
					break;
			}

			return result;
		}

		public static double[] FFT(double[] aData, int aOffset, int aLength, Enumerations.WindowEnum aWindow)
		{
			// windowe and return complex coefficients

			double[] d = WindowedRealDataToComplexArray(aData, aOffset, aLength, aWindow);

			// fft and return complex coefficients

			return ComplexFFT(d);
		}

		public static double[] WindowedRealDataToComplexArray(double[] aData, int aOffset, int aLength, Enumerations.WindowEnum aWindow)
		{
			// take real data, window and put into re - zero array

			double[] result = new double[aLength * 2];

			for (int index = 0; index < aLength; index++)
			{
				result[2 * index] = aData[aOffset + index] * Window(aWindow, index, aLength);
				result[2 * index + 1] = 0.0;
			}

			return result;
		}

		public static double[] ComplexIFFT(double[] aVector)
		{
			// Perform inverse conversion on complex values.

			return ComplexFFTCore(aVector, -1);
		}

		public static double[] ComplexFFT(double[] aVector)
		{
			// Perform forward conversion on complex values.

			return ComplexFFTCore(aVector, 1);
		}

		/// <summary>
		/// In-place radix-2 transform; aSign +1 is forward, -1 inverse, and the complex count must
		/// be a power of two.
		/// </summary>
		public static double[] ComplexFFTCore(double[] aVector, int aSign)
		{
			int nWords, m, n, j, i;

			int vectorLength=aVector.Length/2;

			nWords = vectorLength << 1;

			i = 0;
			// Reorders pairs into bit-reversed order; each swap in the lower half also swaps its
			// mirror from the end, so j covers only half the array while the m loop advances i as
			// a reversed counter.
			for (j = 0; j < nWords / 2; j += 2)
			{
				if (i > j)
				{
					Swap(aVector, i, j);
					Swap(aVector, i + 1, j + 1);
					if ((i >> 1) < (nWords >> 2))
					{
						Swap(aVector, nWords - (j + 2), nWords - (i + 2));
						Swap(aVector, nWords - (j + 2) + 1, nWords - (i + 2) + 1);
					}
				}

				m = nWords >> 1;
				while (m >= 2 && i >= m)
				{
					i -= m;
					m >>= 1;
				}

				i += m;
			}
			int mh;

			// n is the butterfly span in doubles, doubling each pass; starting m at 1 makes i-1
			// and i the real and imaginary parts.
			for (n = 2; nWords > n; n = mh)
			{
				mh = n << 1;
				double twpi = aSign * Math.PI * 2.0 / n;
				double wr, sr, wi;
				double wpr;
				double wtemp;

				wtemp = Math.Sin(0.5 * twpi);
				// wpr = -2 sin^2(theta/2) and wi = sin(theta) let the recurrence below rotate the
				// twiddle (wr, sr) without calling Sin or Cos again.
				wpr = -2.0 * wtemp * wtemp;
				wi = Math.Sin(twpi);
				wr = 1.0;
				sr = 0.0;

				for (m = 1; m < n; m += 2)
				{
					for (i = m; i <= nWords; i += mh)
					{
						j = i + n;
						double wjr = wr * aVector[j - 1] - sr * aVector[j];
						double wji = wr * aVector[j] + sr * aVector[j - 1];
						
						aVector[j - 1] = aVector[i - 1] - wjr;
						aVector[j] = aVector[i] - wji;
						aVector[i - 1] += wjr;
						aVector[i] += wji;
					}
					wr = (wtemp = wr) * wpr - sr * wi + wr;
					sr = sr * wpr + wtemp * wi + sr;
				}
			}

			return aVector;
		}

		public static double[] AddPower(double[] aPower, double[] aVector)
		{
			// for now, only return a certain segment of the frequency data
			// root mean squared power

			double N;

			// scale

			N = aVector.Length;
			// aVector holds 2N doubles, so this is 8/N^2; N = 1024 gives about 7.6e-6.
			N = 32.0 / (N * N);

			// add power

			double temp = 0.0;
			// Adds rather than assigns, so repeated calls accumulate power for averaging.
			for (int index = 0; index < aPower.Length; index++)
			{
				temp = aVector[index * 2] * aVector[index * 2] + aVector[index * 2 + 1] * aVector[index * 2 + 1];
				aPower[index] += N * temp;
			}

			return aPower;
		}

		public static double dBg(double aValue, double aRef)
		{
			// Zero returns 0 dB instead of negative infinity; 10 over reference 1 gives 20.
			if (aValue == 0.0) return 0.0;

			return (20.0 * Math.Log10((aValue) / (aRef)));
		}

		public static double SimpleAverage(double[] aData)
		{
			double sum = 0.0;

			foreach (double d in aData)
			{
				sum += d;
			}

			if (aData.Length != 0)
				return sum / aData.Length;
			else
				return 0;
		}

		public static double[] LogMagnitude(double[] aMagnitude, double aRef)
		{
			for (int index = 0; index < aMagnitude.Length; index++)
			{
				aMagnitude[index] = dBg(aMagnitude[index], aRef);
			}

			return aMagnitude;
		}

		public static double[] Magnitude(double[] aMagnitude, double[] aPower, int aAverages)
		{
			for (int index = 0; index < aMagnitude.Length; index++)
			{
				// aPower is a sum over aAverages spectra, so dividing gives mean power before the
				// root.
				aMagnitude[index] = Math.Sqrt(aPower[index]/aAverages);
			}

			return aMagnitude;
		}

		public static double[] Integrate(double[] aMagnitude, double aHertzPerBin)
		{
			// Integration process

			double deno = 0.0;
			// Starting at bin 1 avoids dividing by zero and leaves DC unchanged.
			for (int index = 1; index < aMagnitude.Length; index++)
			{
				deno = (2.0 * Math.PI * index * aHertzPerBin);
				aMagnitude[index] /= deno;
			}
			
			return aMagnitude;
		}

		public static double[] SetBins(double[] aData, int aStart, int aCount, double aValue)
		{
			for (int index = aStart; index < aStart + aCount; index++)
			{
				aData[index] = aValue;
			}

			return aData;
		}
	}
}
