/*
 * Paints one footprint cell: it fills the cell with a shade from a graded brush array, frames it
 * and writes its value. The constructor copies pens, fonts and brushes from the indicator. When
 * the background is black it switches to dark zero and text brushes, then builds 20-shade up and
 * down arrays by converting each base color to hue, lightness and saturation, stepping the
 * lightness and converting back. ColorRelation maps a value against a maximum to an index into
 * those arrays, on a linear or log scale. Subclasses override GetValue, Draw, Draw_RightSplit and
 * DrawPass2 to choose the number shown, what it is colored against and which cells get a highlight
 * frame.
 */
#region Using declarations
using System;
using System.Drawing;
using System.Drawing.Design;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.Indicator
{
	abstract class BaseCellRender : ICellRender
	{
        /// <summary>
        /// Number of shades in each brush array; ColorRelation scales indexes to ColorCount-1, so
        /// 19 is the strongest shade.
        /// </summary>
        protected const int                       ColorCount = 20;
        const int                                 RGBMAX = 255;			            // Maximum value for R, G, or B
        const int                                 HLSMAX = 240;			            // Maximum value for H, L, or S
        const int                                 UNDEFINED = 0;

        protected VolumeFootprintModel            model;
        protected StringFormat                    stringFormat = new StringFormat();
        protected Pen                             framePen;
        protected Pen                             frameHighlightPen;
        protected Font                            textFont;
        protected Brush                           textBrush;
        protected SolidBrush                      whiteTextBrush;
        protected VolumeFootprintBase                         ind;
        /// <summary>
        /// Built by BuildColorArray in the constructor; index 0 holds the shade for the smallest
        /// magnitudes and the last index the largest.
        /// </summary>
        protected SolidBrush[]                    upColorArray;
        protected SolidBrush[]                    downColorArray;
        protected SolidBrush                      zeroColor;
		protected int                             width;
        public int                                Width { get { return width; } }
        /// <summary>
        /// Base renderers draw one area per cell; a subclass that returns true also overrides
        /// Draw_RightSplit, which the base only throws from.
        /// </summary>
        public virtual bool                       SplitMode { get { return false; } }
        /// <summary>
        /// Set only when the background is black, and read by BuildColorArray to run the lightness
        /// upward instead of downward.
        /// </summary>
        protected bool                            reverseColors;

		/// <summary>
		/// Order matters here: reverseColors must be decided before the two arrays are built,
		/// because BuildColorArray reads it.
		/// </summary>
		internal BaseCellRender(VolumeFootprintBase ind, StringAlignment align, int width)
		{
            this.ind            = ind;
            this.model          = ind.model;

            framePen            = new Pen(ind.frameColor);
            frameHighlightPen   = ind.highlightFramePen;
            textFont            = ind.textFont;
            stringFormat.Alignment = align;
            this.width          = width;
            textBrush           = ind.textBrush;
            whiteTextBrush      = new SolidBrush(Color.White);
            zeroColor           = new SolidBrush(Color.White);

            // ind.backBrush must be a SolidBrush or this cast throws; ToArgb also compares alpha,
            // so only opaque black counts as a black background.
            Color backColor     =  ((SolidBrush) ind.backBrush).Color; 
            if (backColor.ToArgb() == Color.Black.ToArgb())
            {
                whiteTextBrush      = new SolidBrush(Color.Black);
                zeroColor           = new SolidBrush(Color.Black);
                reverseColors       = true;
            }
            
            // Uses alpha RGBMAX, so the base arrays are fully opaque.
            downColorArray      = BuildColorArray(RGBMAX, ind.BaseDownColor);
            upColorArray        = BuildColorArray(RGBMAX, ind.BaseUpColor);
            
		}
		
        /// <summary>
        /// Returns zeroColor for 0 without touching textBrush; otherwise it resets textBrush to the
        /// field value and picks from the down array for negatives and the up array for the rest.
        /// The arrays are passed in, so a caller can hand the same array twice to use one palette
        /// for both signs.
        /// </summary>
        public SolidBrush ColorRelation(long value, long maxValue, 
                                        SolidBrush[] downColorArray, SolidBrush[] upColorArray,
                                        ref Brush textBrush)
        {
            int index;
            int colorsCountMax                  = downColorArray.Length-1;
            if (value == 0)
            {
                return zeroColor;
            }
            else if (maxValue > 0)
            {
                if (ind.DevLogColors)
                {
                    // Log scale, where Math.E makes the log base cancel out in the ratio. Example:
                    // value 9, maxValue 99 gives ln 10 / ln 100 = 0.5, so 19 * 0.5 = 9.5 rounds to
                    // index 10. A negative value gives a negative index, which the down branch
                    // negates.
                    index = (int)Math.Round(Math.Sign(value)*(ColorCount-1) * (Math.Log((double)Math.Abs(value)+1, Math.E)/Math.Log((double)maxValue+1, Math.E)));
                }
                else
                {
                    // Linear scale. Example: value 50, maxValue 100 gives 9.5, which Math.Round
                    // rounds to the even 10. Values above maxValue overshoot 19 and are capped by
                    // the Math.Min below.
                    index = (int)Math.Round((ColorCount-1) * ((double)value/maxValue));
                }
            }
            else
            {
                // A maximum of zero or less would divide by zero or take a log of 1, so every
                // nonzero value falls back to the palest shade.
                index = 0;
            }
            textBrush                           = this.textBrush;
            if (value < 0)
            {
                // down
                return downColorArray[Math.Min(-index, colorsCountMax)];
            }
            else
            {
                // up
                return upColorArray[Math.Min(index, colorsCountMax)];
            }
        }

		
		
		/// <summary>
		/// Returns long.MinValue for a null cell so the caller gets a value that no real delta
		/// produces.
		/// </summary>
		public virtual long GetValue(VolumeFootprintModel.Cell cell, int tick)
		{
		    if (cell!=null)
		    {
		        return cell.Delta;
		    }
		    else
		    {
		        return long.MinValue;
		    }
		}
		
		/// <summary>
		/// Shared fill, frame and text step; the displayed value and the value used for color can
		/// differ, such as text showing volume while the shade follows delta.
		/// </summary>
		protected void Draw(Graphics graphics, Rectangle rect, RectangleF rectF, long value, 
		                    long colorValue, long colorValueMax, 
		                    SolidBrush[] downColorArray, SolidBrush[] upColorArray)
		{
            Brush textBrush                     = this.textBrush;
       		graphics.FillRectangle(ColorRelation(colorValue, colorValueMax, downColorArray, upColorArray, ref textBrush), rect);
            graphics.DrawRectangle(framePen, rect);
            graphics.DrawString(Format(value), textFont, textBrush, rectF, stringFormat);
		}

        /// <summary>
        /// Example: with cellFormatMillions on, 1234567 prints as "1.23"; otherwise the raw integer
        /// is printed.
        /// </summary>
        protected virtual string Format(long value)
        {
            if (ind.cellFormatMillions)
            {
                return String.Format("{0:0.00}", (double)value/1000000);                    
            }
            else
            {
                return String.Format("{0}", value);
            }
        }
		
		/// <summary>
		/// Uses zeroColor, so on a black background the N/A cell is black as well.
		/// </summary>
		protected void Draw_NAN(Graphics graphics, Rectangle rect, RectangleF rectF)
		{
            graphics.FillRectangle(zeroColor, rect);
            graphics.DrawRectangle(framePen, rect);
            graphics.DrawString("N/A", textFont, textBrush, rectF, stringFormat);
		}
		
        /// <summary>
        /// Only split renderers override this; reaching the base version throws.
        /// </summary>
        public virtual void Draw_RightSplit(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
                                            Graphics graphics, Rectangle rect, RectangleF rectF, long value)
        {
            throw new Exception("Should be called and implemented only for split cells");
        }
		
		/// <summary>
		/// Text shows value while the shade follows the cell delta against the session's largest
		/// cell delta; cell must not be null.
		/// </summary>
		public virtual void Draw(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, 
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
		{
            Draw(graphics, rect, rectF, value, cell.Delta, session.cellsMax.delta, downColorArray, upColorArray);
		}
		
		/// <summary>
		/// Adds only the highlight frame, and only on the cell for which bar.isMaxVolume returns
		/// true; it fills and writes nothing.
		/// </summary>
		public virtual void DrawPass2(VolumeFootprintModel.SessionBar session, VolumeFootprintModel.Bar bar, VolumeFootprintModel.Cell cell, bool rightSide,
		                        Graphics graphics, Rectangle rect, RectangleF rectF, long value)
		{
            if (bar.isMaxVolume(cell))
            {
                DrawFrame(graphics, rect);
            }
		}
		
		/// <summary>
		/// rect is a copy, so the inset does not reach the caller. Example: with a pen wider than
		/// 1, (10,10,50,20) becomes (11,11,49,19), moving the top-left edges in while the right and
		/// bottom edges stay put.
		/// </summary>
		protected void DrawFrame(Graphics graphics, Rectangle rect)
		{
            if (frameHighlightPen.Width > 1)
            {
                rect.X      +=1;
                rect.Y      +=1;
                rect.Width  -=1;
                rect.Height -=1;
            }
            graphics.DrawRectangle(frameHighlightPen, rect);
		}
		/// <summary>
		/// Builds ColorCount brushes that share the base hue and step through lightness. Example
		/// with lum 120: lightness runs from 237 down to 167, or from 18 up to 88 when reversed.
		/// </summary>
		protected SolidBrush[] BuildColorArray(Int32 alpha, Color baseColor)
		{
			Int32 h=0, sat=0, lum=0, bright=0;
            SolidBrush[] list                   = new SolidBrush[ColorCount];

			RGBtoHLS(baseColor, ref h, ref lum, ref sat);
			
			// Normal mode starts near full lightness, so small values stay close to white.
			// Reversed mode starts near 15, so small values stay close to the black background.
			for (int i = 0; i < list.Length; i++)
			{
                if (reverseColors)
                {
                    bright                          = 15+(i+1)*(lum-50)/(ColorCount-1);
                }
                else
                {
                    bright                          = HLSMAX-(i+1)*(lum-50)/(ColorCount-1);
                }
                // A base darker than lightness 50 steps out of 0..HLSMAX, so the shade is kept inside.
                bright                              = Math.Max(0, Math.Min(HLSMAX, bright));
                
				list[i] = new SolidBrush(Color.FromArgb(alpha, HLStoRGB(h, bright, sat)));
			}
			
			return list;
		}
		
/// <summary>
/// Converts an RGB color value to HLS. Assumes r, g, and b are contained in the set [0, 255].
/// Returns h, l and s in the set [0, 240].
/// </summary>
        public static void RGBtoHLS(Color color, ref int H, ref int L, ref int S)
		{
			int               cMax,cMin;                  /* max and min RGB values */
			int               Rdelta,Gdelta,Bdelta;		/* intermediate value: % of spread from max */
			
			// Example for pure red (255,0,0): L = (255*240 + 255) / 510 = 120, S = (61200 + 127) /
			// 255 = 240, and Gdelta and Bdelta are both 40, so H = 0.
			int r = color.R;
			int g = color.G;
			int b = color.B;

			// calculate lightness
			cMax = Math.Max(Math.Max(r,g), b);
			cMin = Math.Min(Math.Min(r,g), b);
			// Adding RGBMAX before the integer division rounds to nearest instead of truncating.
			L = ( ( (cMax+cMin) * HLSMAX) + RGBMAX ) / ( 2 * RGBMAX );
			
			if (cMax == cMin)
			{
				/* r=g=b --> achromatic case */
				S = UNDEFINED;				/* saturation */
				H = UNDEFINED;				/* hue */
			}
			else
			{
				/* chromatic case */
				
				/* saturation */
				if (L <= (HLSMAX/2))
					S = ( ( (cMax-cMin)*HLSMAX) + ((cMax+cMin)/2) ) / (cMax+cMin);
				else
					S = ( ( (cMax-cMin)*HLSMAX) + ((2*RGBMAX-cMax-cMin)/2) ) / (2*RGBMAX-cMax-cMin);

				/* hue */
                Rdelta = ((cMax - r) * (HLSMAX / 6) + ((cMax - cMin) / 2)) / (cMax - cMin);
                Gdelta = ((cMax - g) * (HLSMAX / 6) + ((cMax - cMin) / 2)) / (cMax - cMin);
                Bdelta = ((cMax - b) * (HLSMAX / 6) + ((cMax - cMin) / 2)) / (cMax - cMin);
				
				if (r == cMax)
					H = Bdelta - Gdelta;
				else if (g == cMax)
					H = (HLSMAX/3) + Rdelta - Bdelta;
				else /* B == cMax */
					H = ((2*HLSMAX)/3) + Gdelta - Rdelta;

				// Hue is kept inside 0..HLSMAX; a negative result from the red branch wraps around
				// the color circle.
				if (H < 0)
					H += HLSMAX;
				if (H > HLSMAX)
					H -= HLSMAX;
			}
		}

		/// <summary>
		/// hue arrives as hue plus or minus a third of HLSMAX, so one wrap is enough. The channel
		/// rises from n1 to n2 in the first sixth, holds n2 up to half, falls back between half and
		/// two thirds, and stays n1 after that.
		/// </summary>
		private static Int32 HueToRGB(Int32 n1,Int32 n2, Int32 hue)
		{
			/* range check: note values passed add/subtract thirds of range */
			if (hue < 0)
			    hue += HLSMAX;

			if (hue > HLSMAX)
			    hue -= HLSMAX;

			/* return r,g, or b value from this tridrant */
			if (hue < (HLSMAX/6))
				return ( n1 + (((n2-n1)*hue+(HLSMAX/12))/(HLSMAX/6)) );
			if (hue < (HLSMAX/2))
				return ( n2 );
			if (hue < ((HLSMAX*2)/3))
				return ( n1 + (((n2-n1)*(((HLSMAX*2)/3)-hue)+(HLSMAX/12))/(HLSMAX/6)));
			else
				return ( n1 );
		}

        public static Color HLStoRGB(Int32 hue, Int32 lum, Int32 sat)
		{
			Int32 R,G,B=0;
			
			// Example: lum 120 with sat 0 gives 120*255/240 = 127 for each channel; hue is
			// ignored.
			if (sat == 0)					/* achromatic case */
				R=G=B=(lum*RGBMAX)/HLSMAX;
			else
			{
				Int32 temp1,temp2;

				/* chromatic case */
				/* set up magic numbers */
				if (lum <= (HLSMAX/2))
                    temp2 = (lum * (HLSMAX + sat) + (HLSMAX / 2)) / HLSMAX;
				else
                    temp2 = lum + sat - ((lum * sat) + (HLSMAX / 2)) / HLSMAX;
				
				temp1 = 2 * lum - temp2;

				/* get RGB, change units from HLSMAX to RGBMAX */
                R = Math.Min(RGBMAX, (Int32)Math.Round(((HueToRGB(temp1, temp2, hue + (HLSMAX / 3)) * RGBMAX + (HLSMAX / 2)) / (double)HLSMAX)));
                G = Math.Min(RGBMAX, (Int32)Math.Round(((HueToRGB(temp1, temp2, hue) * RGBMAX + (HLSMAX / 2)) / (double)HLSMAX)));
                B = Math.Min(RGBMAX, (Int32)Math.Round(((HueToRGB(temp1, temp2, hue - (HLSMAX / 3)) * RGBMAX + (HLSMAX / 2)) / (double)HLSMAX)));
			}

			return (Color.FromArgb(R,G,B));
		}
	}
}
