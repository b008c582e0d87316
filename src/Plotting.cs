/*
 * Draws numeric arrays into a PictureBox by rendering onto a new bitmap the size of the control's
 * client area, filling the background and joining successive samples with line segments. Each plot
 * routine takes a window of aPanWidth samples that starts near aPanCentre minus half the width,
 * rounded to an even index. It maps each sample's position in that window to x across the bitmap
 * and its value to y within a fixed range, flipped so that larger values sit higher. The mapping
 * runs from GetPointFromPlotPoint through MapRealToPoint into the two MapRealToCoordinate
 * overloads. The time and spectrum routines also mark a cursor sample and its harmonics, and
 * report the cursor's pixel position back to the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CVABackEnd
{
    public static class Plotting
    {
        /// <summary>
        /// Scales a real value to a pixel offset by taking the fraction of the way it lies from
        /// aMin to aMax and multiplying by aExtent. For example, extent 200 with min 0, max 1 and
        /// value 0.25 gives ratio 0.25 and returns 50. Values outside the range give offsets below
        /// 0 or above aExtent. The int cast truncates toward zero.
        /// </summary>
        public static int MapRealToCoordinate(int aExtent, double aMin, double aMax, double aValue, double aGain)
        {
            double ratio = 0.0;
            if (aMin < 0.0)
            {
                ratio = (aValue - aMin) / (aMax-aMin);
            }
            else
            {
                ratio = (aValue - aMin) / (aMax - aMin);
            }

            return ((int)((double)aExtent * ratio));
        }

        /// <summary>
        /// Integer overload used for the x axis. The subtraction is done in int, but the division
        /// is done in double, so no precision is lost before scaling. For example, extent 199, min
        /// 0, max 99 and value 33 gives 199 × 33/99 = 66.33, which truncates to 66.
        /// </summary>
        public static int MapRealToCoordinate(int aExtent, int aMin, int aMax, int aValue)
        {
            return ((int)((double)aExtent * ((double)(aValue - aMin) / (double)(aMax - aMin))));
        }

        public static Point MapRealToPoint(Rectangle aRectangle, int aMinX, int aMaxX, double aMinY, double aMaxY, int aIndex, double aValue, double aGain)
        {
            int x = 0;
            int y = 0;

            x = Plotting.MapRealToCoordinate(aRectangle.Width, aMinX, aMaxX, aIndex);

            // Bitmap y grows downward, so the offset is subtracted from the height to put larger
            // values nearer the top. For example, with height 100, range 0 to 1 and value 0.75,
            // the offset is 75 and y becomes 25.
            y = aRectangle.Height - Plotting.MapRealToCoordinate(aRectangle.Height, aMinY, aMaxY, aValue, aGain);

            return new Point(x, y);

        }
        public static Point GetPointFromPlotPoint(Bitmap aBitmap, int aIndex, int aLength, Double aLine, double aGain, double aMinY, double aMaxY)
        {
            // The rectangle is one pixel smaller than the bitmap, so index aLength lands on the
            // last column and aMaxY lands on row 0 instead of one pixel past the edge. Callers
            // pass aPanWidth - 1 as aLength, so window positions 0 to aPanWidth - 1 span the full
            // width. For example, on a 200-pixel-wide bitmap with a 100-sample window, position 99
            // maps to x 199.
            return Plotting.MapRealToPoint(new Rectangle(0, 0, aBitmap.Width - 1, aBitmap.Height - 1), 0, aLength, aMinY, aMaxY, aIndex, aLine, aGain);
        }

        // plot spectral array
        public static int PlotSpectrumOld(PictureBox aPictureBox, bool aPlotCursor, Color aCursorColor, bool aPlotHarmonics,
                                    Color aHarmonicColor, ref int aSpectralCursorY, double[] aData, int aCursorX, 
                                    int aPanCentre,
                                    int aPanWidth,
                                    Color aColor, double aGain)
        {

            // Draws a 0 to 1 range and returns aPanCentre unchanged. Several samples can share one
            // pixel column. A segment is drawn only when x moves to a new column, and within a
            // column the sample with the largest absolute value seen since the last segment sets
            // the end point's y.
            int result;
            Graphics graphics;
            Bitmap bitmap;
            Point startPoint = new Point(-1, -1);
            Point toPoint = new Point(-1, -1);
            Point nextPoint = new Point(-1, -1);
            Pen plotPen = new Pen(aColor, 1.0F);
            Pen cursorPen = new Pen(aCursorColor, 1.0F);
            Pen harmonicPen = new Pen(aHarmonicColor, 1.0F);
            double plotData = 0.0;
            double peakValue = 0.0;
            int startIndex = 0;

            Size controlSize = aPictureBox.ClientSize;

            // initialize background
            bitmap = new Bitmap(controlSize.Width, aPictureBox.ClientSize.Height);
            graphics = Graphics.FromImage(bitmap);

            // calc centre
            startIndex = ((aPanCentre - (aPanWidth / 2)) / 2) * 2;
            result = aPanCentre;


            // The clip and fill rectangles are one pixel larger than the bitmap, so the whole
            // surface is covered.
            graphics.Clip = new Region(new Rectangle(0, 0, bitmap.Width + 1, bitmap.Height + 1));
            // clear background
            graphics.FillRectangle(new SolidBrush(Color.Wheat), new Rectangle(0, 0, bitmap.Width + 1, bitmap.Height + 1));

            for (int i = 0; i < aPanWidth; i++)
            {
                // get raw double value
                plotData = aData[startIndex + i];

                // plot next
                nextPoint = Plotting.GetPointFromPlotPoint(bitmap, i, aPanWidth - 1, plotData, aGain, 0.0, 1.0);


                plotData = Math.Abs(plotData);

                if (i == 0)
                {
                    peakValue = plotData;
                    startPoint = toPoint = nextPoint;
                }
                else
                {
                    // A new absolute peak moves the whole end point. Otherwise only x advances and
                    // the earlier peak's y is kept.
                    if (plotData > peakValue)
                    {
                        peakValue = plotData;
                        toPoint = nextPoint;
                    } // there is an entry to plot, and is greater than previous point plot, so plot it
                    else
                    {
                        toPoint.X = nextPoint.X;
                    }

                } // middle of array

                // do line plot when next integer
                if (startPoint.X != toPoint.X)
                {
                    graphics.DrawLine(plotPen, startPoint.X, startPoint.Y, toPoint.X, toPoint.Y);
                    // After a segment is drawn, the peak restarts from the current sample, so the
                    // next column compares against it rather than an older maximum.
                    peakValue = plotData;
                }
                startPoint = toPoint;

            } // for

            aPictureBox.Image = bitmap;
            graphics.Dispose();

            return result;

        }

        // plot time domain array
        public static int PlotTimeWave(PictureBox aPictureBox, bool aPlotCursor, Color aCursorColor, bool aPlotHarmonics,
                                    Color aHarmonicColor, ref int aSpectralCursorY, double[] aData, int aCursorX, 
                                    int aPanCentre,
                                    int aPanWidth,
                                    Color aColor, double aGain)
        {
            // Shows a signed waveform in the range -1.5 to 1.5, so zero sits at mid-height. For
            // example, with bitmap height 101, value 0 gives offset 50 of 100 and y 50.
            int result;
            Graphics graphics;
            Bitmap bitmap;
            Point startPoint = new Point(0, 0);
            Point toPoint = new Point(0, 0);
            Pen plotPen = new Pen(aColor, 1.0F);
            Pen cursorPen = new Pen(aCursorColor, 1.0F);
            Pen harmonicPen = new Pen(aHarmonicColor, 1.0F);
            int harmonic = 2;
            int startIndex = 0;

            Size controlSize = aPictureBox.ClientSize;

            // initialize background
            bitmap = new Bitmap(controlSize.Width, aPictureBox.ClientSize.Height);
            graphics = Graphics.FromImage(bitmap);

            // calc centre
            startIndex = ((aPanCentre - (aPanWidth / 2)) / 2) * 2;
            result = aPanCentre;


            graphics.Clip = new Region(new Rectangle(0, 0, bitmap.Width + 1, bitmap.Height + 1));
            // clear background
            graphics.FillRectangle(new SolidBrush(Color.Wheat), new Rectangle(0, 0, bitmap.Width + 1, bitmap.Height + 1));

            for (int i = 0; i < aPanWidth; i++)
            {
                // Positions past the end of aData are skipped. Every later position is also past
                // the end, so the trace simply stops short of the right edge.
                if ((startIndex + i) >= aData.Length)
                    continue;

                // plot next
                toPoint = Plotting.GetPointFromPlotPoint(bitmap, i, aPanWidth - 1, aData[startIndex + i], aGain, -1.5, 1.5);

                // aCursorX is an index into aData, not into the window. When it falls inside the
                // window, the cursor's pixel x becomes the return value and its y goes to
                // aSpectralCursorY. Otherwise aPanCentre is returned and the ref value is left as
                // passed.
                if ((startIndex + i) == aCursorX)
                {
                    result = toPoint.X;
                    aSpectralCursorY = toPoint.Y;
                    if (aPlotCursor)
                        graphics.DrawLine(cursorPen, toPoint.X, 0, toPoint.X, bitmap.Height);

                } // plot cursor

                if (aPlotHarmonics)
                {
                    // Multiples of the cursor index are searched in order, starting at twice the
                    // index. For example, with cursor 50, lines fall at samples 100, 150 and so on
                    // up to 500. The multiplier only advances on a match, so each multiple is
                    // drawn only after the one before it has appeared in the window. Once it
                    // reaches 10 it stays there.
                    if ((startIndex + i) == (aCursorX * harmonic))
                    {
                        graphics.DrawLine(harmonicPen, toPoint.X, 0, toPoint.X, bitmap.Height);
                        if (harmonic < 10)
                            harmonic++;

                    } // plot harmonics
                }

                // The first sample has no predecessor, so it only seeds startPoint.
                if (i != 0)
                {
                    graphics.DrawLine(plotPen, startPoint.X, startPoint.Y, toPoint.X, toPoint.Y);
                }
                startPoint = toPoint;

            } // for

            // The bitmap is handed to the control, and only the Graphics used to draw it is
            // disposed.
            aPictureBox.Image = bitmap;
            graphics.Dispose();

            return result;

        }

        // plot spectral array
        public static int PlotSpectrum(PictureBox aPictureBox, bool aPlotCursor, Color aCursorColor, bool aPlotHarmonics,
                                    Color aHarmonicColor, ref int aSpectralCursorY, double[] aData, int aCursorX, 
                                    int aPanCentre,
                                    int aPanWidth,
                                    Color aColor, double aGain)
        {
            int result;
            Graphics graphics;
            Bitmap bitmap;
            Point startPoint = new Point(0, 0);
            Point toPoint = new Point(0, 0);
            Pen plotPen = new Pen(aColor, 1.0F);
            Pen cursorPen = new Pen(aCursorColor, 1.0F);
            Pen harmonicPen = new Pen(aHarmonicColor, 1.0F);
            int harmonic = 2;
            int startIndex = 0;

            Size controlSize = aPictureBox.ClientSize;

            // initialize background
            bitmap = new Bitmap(controlSize.Width, aPictureBox.ClientSize.Height);
            graphics = Graphics.FromImage(bitmap);

            // calc centre
            startIndex = ((aPanCentre - (aPanWidth / 2)) / 2) * 2;
            result = aPanCentre;

            graphics.Clip = new Region(new Rectangle(0, 0, bitmap.Width + 1, bitmap.Height + 1));
            // clear background
            graphics.FillRectangle(new SolidBrush(Color.Beige), new Rectangle(0, 0, bitmap.Width + 1, bitmap.Height + 1));

            for (int i = 0; i < aPanWidth; i++)
            {
                if ((startIndex + i) >= aData.Length)
                    continue;

                // plot next
                toPoint = Plotting.GetPointFromPlotPoint(bitmap, i, aPanWidth - 1, aData[startIndex + i], aGain, 0.0, 1.0);

                if ((startIndex + i) == aCursorX)
                {
                    result = toPoint.X;
                    aSpectralCursorY = toPoint.Y;
                    if (aPlotCursor)
                        graphics.DrawLine(cursorPen, toPoint.X, 0, toPoint.X, bitmap.Height);

                } // plot cursor

                if (aPlotHarmonics)
                {
                    if ((startIndex + i) == (aCursorX * harmonic))
                    {
                        graphics.DrawLine(harmonicPen, toPoint.X, 0, toPoint.X, bitmap.Height);
                        if (harmonic < 10)
                            harmonic++;

                    } // plot harmonics
                }

                if (i != 0)
                {
                    graphics.DrawLine(plotPen, startPoint.X, startPoint.Y, toPoint.X, toPoint.Y);
                }
                startPoint = toPoint;

            } // for

            aPictureBox.Image = bitmap;
            graphics.Dispose();

            return result;

        }



    } // plotting
} // namespace
