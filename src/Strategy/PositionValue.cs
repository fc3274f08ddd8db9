using System;

namespace NinjaTrader.Strategy
{
	/// <summary>
	///  This class allows a strategy to maintain parameters which depend on position state.
	///  A parameter should be a member of type PositionValue and should be initialized when
	///  it is declared.  The value of the parameter is obtained as follows:
	///
	///  set { x.set (sign (currentPosition), value); }
	///  get { return x.get (sign (currentPosition)); }
	///
	///  Where x is the PositionValue member and the sign function is defined as:
	///
	///  private int sign (int position)
	///  {
	///      return position > 0 ?  1 :
	///             position < 0 ? -1 :  0;
	///  }
	/// </summary>
	/// <typeparam name="T">The type of the parameter</typeparam>
    public class PositionValue<T>
    {
        /// <summary>
        /// All three positions start with the same value. For a reference type they share one
        /// instance until one position is set.
        /// </summary>
        public PositionValue(T defaultValue)
        {
            values[0] = defaultValue;
            values[1] = defaultValue;
            values[2] = defaultValue;
        }

        /// <summary>
        /// Convert the sign of the current position to an array index
        /// </summary>
        /// <param name="sign"></param>
        /// <returns></returns>
        private int index(int sign)
        {
            // Only the sign matters, so 3 and 1 both select the long slot.
            return sign > 0 ? 0 :
                   sign < 0 ? 1 : 2;
        }

        /// <summary>
        /// Return the value which applies to the given current position
        /// </summary>
        /// <param name="sign">The sign of the current position (>0 long position, <0 is short psoition, 0 is flat)</param>
        /// <returns></returns>
        public T get(int sign)
        {
            return values[index(sign)];
        }

        /// <summary>
        /// Set the value which applies to the given current position
        /// </summary>
        /// <param name="sign">The sign of the current position (>0 long position, <0 is short psoition, 0 is flat)</param>
        /// <param name="value">The value of the parameter to be set</param>
        public void set(int sign, T value)
        {
            values[index(sign)] = value;
        }

        /* valuess[0] is the value in a long position
         * valuess[1] is the value in a short position
         * valuess[2] is the value when the strategy is flat
         */
        private T[] values = new T[3];
	}
}
