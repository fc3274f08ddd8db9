using System;
namespace NinjaTrader.Indicator {
    /// <summary>
    /// Holds one value with its display text and colours. SetValue replaces all four together.
    /// </summary>
    internal class MAColumnBase : TS8Function {
        internal double Value = 0;
        internal String Text = null;
        internal System.Drawing.Color foregrund, background;
        internal MAColumnBase( Indicator ind ) : base( ind ) { }
        internal void SetValue( double value, string text, System.Drawing.Color foregrund, System.Drawing.Color background ) {
            Value = value;
            Text = text;
            this.foregrund = foregrund;
            this.background = background;
        }
    }
}
