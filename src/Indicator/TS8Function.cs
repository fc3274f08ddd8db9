/*
 * Gives helper objects indicator-style access to bar data. It holds an indicator, and every read
 * of a price series or CurrentBar calls ind.Update() before delegating to it. DragSeries carries
 * the previous bar's value forward. The tsdbg family forwards debug values to the indicator and
 * always returns true.
 */
namespace NinjaTrader.Indicator {
    /// <summary>
    /// all of the internals I need to mimic Trade Station functions
    /// </summary>
    internal class TS8Function {
        internal bool ret = false;
        /// <summary>
        /// Indicator whose bars and series every member reads; it is set once in the constructor.
        /// </summary>
        internal Indicator ind;

        internal Data.Bars Bars {
            get {
                return ind.Bars;
            }
        }

        internal TS8Function( Indicator ind ) {
            this.ind = ind;
        }

        internal int CurrentBar {
            get {
                ind.Update();
                return ind.CurrentBar;
            }
        }

        public Data.IDataSeries Low {
            get {
                ind.Update();
                return ind.Low;
            }
        }

        public Data.IDataSeries High {
            get {
                ind.Update();
                return ind.High;
            }
        }

        /// <summary>
        /// Picks a side by sign: zero or negative gives Low, positive gives High. LowHigh below
        /// returns the opposite side.
        /// </summary>
        public Data.IDataSeries HighLow( int sign ) {
            ind.Update();
            if ( sign <= 0 ) {
                return ind.Low;
            }
            return ind.High;
        }

        public Data.IDataSeries LowHigh( int sign ) {
            ind.Update();
            if ( sign <= 0 ) {
                return ind.High;
            }
            return ind.Low;
        }

        public Data.IDataSeries Close {
            get {
                ind.Update();
                return ind.Close;
            }
        }

        public Data.IDataSeries Open {
            get {
                ind.Update();
                return ind.Open;
            }
        }

        public Data.IDataSeries Typical {
            get {
                ind.Update();
                return ind.Typical;
            }
        }

        public Data.IDataSeries Volume {
            get {
                ind.Update();
                return ind.Volume;
            }
        }


        public void log( string msg, params object[] args ) {
            ind.log( msg, args );
        }


        /// <summary>
        /// Copies the previous bar's value into the current bar so the series holds its last value.
        /// On the first bar, where CurrentBar is 0, there is no previous value and nothing is set.
        /// </summary>
        protected void DragSeries( Data.DataSeries series ) {
            if ( CurrentBar > 0 ) {
                series.Set( series[1] );
            }
        }
        protected void DragSeries( Data.IntSeries series ) {
            if ( CurrentBar > 0 ) {
                series.Set( series[1] );
            }
        }
        protected void DragSeries( Data.BoolSeries series ) {
            if ( CurrentBar > 0 ) {
                series.Set( series[1] );
            }
        }

        /// <summary>
        /// Returns true regardless, so calls can sit inside boolean expressions.
        /// </summary>
        public bool tsdbg_get( string id, ref double value ) {
            ind.tsdbg_get( id, ref value );
            return true;
        }
        /// <summary>
        /// Only the current bar's value, value[0], is forwarded.
        /// </summary>
        public bool tsdbg( string id, Data.IDataSeries value ) {
            ind.tsdbg( id, value[0] );
            return true;
        }
        public bool tsdbg( string id, double value ) {
            ind.tsdbg( id, value );
            return true;
        }
        public bool tsdbgs( string id, string value ) {
            ind.tsdbgs( id, value );
            return true;
        }
        /// <summary>
        /// Booleans are forwarded as 1 or 0 through the numeric tsdbg.
        /// </summary>
        public bool tsdbgb( string id, bool value ) {
            ind.tsdbg( id, value ? 1 : 0 );
            return true;
        }
    }
}
