/*
 * Declares a contract for exposing a readable and writable secondary Bars series.
 */
using NinjaTrader.Data;
namespace NinjaTrader.Indicator
{
    internal interface IBars2
    {
        Bars Bars2 { get; set; }
    }
}
