using System.Globalization;
using System.Text;

namespace CubeRadar.Core.Radar;

/// <summary>
/// Presents the PvP rank codes that other players' identity messages carry. The game sends only
/// the number, so the name says the number and the symbol is its Roman numeral, short enough to
/// stand beside a name on the radar.
/// </summary>
public static class PvpRanks
{
    static readonly (uint Value, string Numeral)[] Numerals =
        [(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")];

    public static string Name(uint? code) => code is > 0 ? $"Rang {code}" : "Sans rang";

    /// <summary>Empty without a rank; a code past 3999, which Roman numerals do not write, stays in digits.</summary>
    public static string Symbol(uint? code)
    {
        if (code is not > 0) return "";
        uint left = code.Value;
        if (left > 3999) return left.ToString(CultureInfo.InvariantCulture);
        var symbol = new StringBuilder();
        foreach (var (value, numeral) in Numerals)
            for (; left >= value; left -= value) symbol.Append(numeral);
        return symbol.ToString();
    }
}
