/*
 * Holds one column entry on top of TS8Function: a numeric value, its text, and a foreground and
 * background color. SetValue replaces all four together.
 */
using System;
namespace NinjaTrader.Indicator {
    internal class MAColumnBase : TS8Function {
        internal double Value = 0;
        internal String Text = null;
        internal System.Drawing.Color foreground, background;
        internal MAColumnBase( Indicator ind ) : base( ind ) { }
        internal void SetValue( double value, string text, System.Drawing.Color foreground, System.Drawing.Color background ) {
            Value = value;
            Text = text;
            this.foreground = foreground;
            this.background = background;
        }
    }
}
