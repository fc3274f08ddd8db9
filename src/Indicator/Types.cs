using System.ComponentModel;

/// <summary>How a session's value area and POC are found.</summary>
public enum ValueAreaCalculation
{
    /// <summary>The POC at the session's VWAP.</summary>
    VWAP,
    /// <summary>The POC at the row of most volume.</summary>
    Volume,
    /// <summary>The POC at the row of most TPO letters.</summary>
    TPO
}

namespace NinjaTrader.Indicator
{
    /// <summary>How the live action bar starts a new bar.</summary>
    public enum ActionBarType
    {
        [Description("Continuation")]
        Continuation,
        [Description("Pullback")]
        Pullback
    }

    /// <summary>How a trade is classed as bought at the ask or sold at the bid.</summary>
    public enum DeltaCalculationType
    {
        BidAsk,
        UpDownTick
    }

    /// <summary>How the TPO letters are coloured.</summary>
    public enum LettersColorSchema
    {
        EachLetterDifferentColor,
        Custom,
        AllLettersSameColor,
        ValueArea
    }

    /// <summary>The length of a market profile session.</summary>
    public enum SessionTypeInternal
    {
        Minutes,
        Seconds,
        Day,
        DaysBack,
        Week,
        Month,
        Year,
        Custom
    }

    /// <summary>How a PlotHelper draws its markers.</summary>
    public enum PlotHelperType
    {
        Line, LineVariableWidth, LineConnect, Square, SquareNoConnect, Bar, HighLowBar, Dot, CandleBar, OHLCBar,
        Region, BottomRuller, Custom, Box, Hash, Cross, Triangle, SideTriangle, Diamond
    }
}

namespace NinjaTrader.Indicator.VSA2 { }

namespace NinjaTrader.Indicator.Internals { }
