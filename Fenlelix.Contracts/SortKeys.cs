/*
 * Generates chapter order keys: a base-36 fraction written with the digits 0-9 and a-z, then '!'
 * and the first eight hex digits of the chapter's GUID. New keys go after the last key, before the
 * first, or between two neighbours, and only the fraction part is worked on. Spread reassigns
 * evenly spaced short keys to a whole ordered list. Ordinal comparison matches fraction order
 * because the digit alphabet rises in character code and '!' sorts below every digit.
 */
using System.Text;

namespace Fenlelix.Contracts;

/// <summary>
/// 章の並び順キー。36進の小数部の後ろに章IDの短縮形(8桁)を付ける。
/// </summary>
public static class SortKeys
{
    public const char Separator = '!';

    /// <summary>
    /// Fractions longer than this many digits make NeedsRebalance return true.
    /// </summary>
    public const int RebalanceThreshold = 24;

    private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";
    private const int Base = 36;

    public static string First(Guid id) => Compose("h", id);

    /// <summary>
    /// An empty last key gives After("") = "h", the same fraction as First.
    /// </summary>
    public static string AfterLast(string last, Guid id) => Compose(After(Fraction(last)), id);

    public static string BeforeFirst(string first, Guid id)
    {
        if (string.IsNullOrEmpty(first))
        {
            return First(id);
        }
        return Compose(Before(Fraction(first)), id);
    }

    /// <summary>
    /// before と after の間のキーを作る。作れないときは <see cref="InvalidOperationException"/> を投げる。
    /// </summary>
    public static string Between(string before, string? after, Guid id)
    {
        var b = Fraction(before);
        // A null after means append at the end. An empty before (checked next) means insert ahead
        // of after, so Between("", null) gives "h".
        if (after is null)
        {
            return Compose(After(b), id);
        }

        var a = Fraction(after);
        if (b.Length == 0)
        {
            return Compose(Before(a), id);
        }
        return Compose(Mid(b, a), id);
    }

    /// <summary>間のキーが作れないときは false を返す。</summary>
    public static bool TryBetween(string before, string? after, Guid id, out string key)
    {
        try
        {
            key = Between(before, after, id);
            return true;
        }
        catch (InvalidOperationException)
        {
            key = "";
            return false;
        }
    }

    /// <summary>
    /// Returns everything before the first '!' or ':', or the whole key if neither occurs. Null or
    /// empty gives an empty string.
    /// </summary>
    public static string Fraction(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // '!' と ':' から後ろは小数部に含めない。
        var cut = key.IndexOfAny(['!', ':']);
        return cut < 0 ? key : key[..cut];
    }

    public static bool NeedsRebalance(string key) => Fraction(key).Length > RebalanceThreshold;

    /// <summary>一括詰め直し。</summary>
    public static List<string> Spread(IReadOnlyList<Guid> orderedIds)
    {
        var n = orderedIds.Count;
        var width = 1;
        var capacity = (double)Base;
        // Picks the smallest width with 36^width >= 4(n+1). For n=10, 36 < 44, so width is 2 and
        // capacity is 1296. For n=0 the list is empty.
        while (capacity < 4.0 * (n + 1))
        {
            width += 1;
            capacity *= Base;
        }

        var result = new List<string>(n);
        for (var i = 0; i < n; i += 1)
        {
            // Spaces the values evenly inside (0, capacity). For n=10 and i=0, round(1296/11) =
            // 118 = 3*36+10, which encodes as "3a".
            var value = (long)Math.Round((i + 1) * capacity / (n + 1));
            result.Add(Compose(Encode(value, width), orderedIds[i]));
        }
        return result;
    }

    /// <summary>
    /// どのコレーションにも左右されない序数比較。
    /// </summary>
    public static int Compare(string a, string b) => string.CompareOrdinal(a, b);

    private static string Compose(string fraction, Guid id)
    {
        // The "N" format gives 32 hex digits without dashes, and only the first 8 are kept.
        return fraction + Separator + id.ToString("N")[..8];
    }

    private static int Idx(char c)
    {
        var index = Digits.IndexOf(c);
        if (index < 0)
        {
            // Characters outside Digits, upper case included, throw here, so TryBetween also
            // returns false for malformed keys.
            throw new InvalidOperationException($"invalid sort key char '{c}'");
        }
        return index;
    }

    /// <summary>
    /// Increments the first digit below 'z' and drops the rest, so "hz3" becomes "i". If every
    /// digit is 'z', or the fraction is empty, 'h' is appended: "zz" becomes "zzh".
    /// </summary>
    private static string After(string fraction)
    {
        var sb = new StringBuilder();
        foreach (var ch in fraction)
        {
            var index = Idx(ch);
            if (index < Base - 1)
            {
                sb.Append(Digits[index + 1]);
                return sb.ToString();
            }
            sb.Append(ch);
        }
        sb.Append('h');
        return sb.ToString();
    }

    /// <summary>
    /// Decrements the first digit of '2' or above, so "h" becomes "g". A '1' becomes "0h", so "1x"
    /// gives "0h". Leading zeros are kept, and an all-zero or empty fraction throws.
    /// </summary>
    private static string Before(string fraction)
    {
        var sb = new StringBuilder();
        foreach (var ch in fraction)
        {
            var index = Idx(ch);
            if (index >= 2)
            {
                sb.Append(Digits[index - 1]);
                return sb.ToString();
            }
            if (index == 1)
            {
                sb.Append("0h");
                return sb.ToString();
            }
            sb.Append('0');
        }
        throw new InvalidOperationException("no key before " + fraction);
    }

    /// <summary>
    /// Walks both fractions digit by digit, with -1 meaning a has run out. Once the prefix is
    /// strictly below b, bounded turns false and the upper limit becomes 36. Mid("h","j") gives
    /// "i". Mid("h","i") copies 'h', then takes (-1+36+1)/2 = 18, giving "hi".
    /// </summary>
    private static string Mid(string a, string b)
    {
        var sb = new StringBuilder();
        var bounded = true;
        for (var i = 0; ; i += 1)
        {
            var x = i < a.Length ? Idx(a[i]) : -1;
            var y = !bounded ? Base : i < b.Length ? Idx(b[i]) : -1;
            // b has ended while the prefixes were equal, so a equals b or extends it, and nothing
            // fits between them.
            if (y == -1)
            {
                throw new InvalidOperationException("no key between " + a + " and " + b);
            }
            if (x > y)
            {
                throw new InvalidOperationException(a + " is not before " + b);
            }
            if (x == y)
            {
                sb.Append(Digits[x]);
                continue;
            }
            if (y - x >= 2)
            {
                var mid = (x + y + 1) / 2;
                // mid is 0 only when x = -1 and y = 1. Writing '0' puts the key below b, and the
                // next digit is then chosen freely.
                if (mid > 0)
                {
                    sb.Append(Digits[mid]);
                    return sb.ToString();
                }
                sb.Append('0');
                bounded = false;
                continue;
            }
            // Here x is -1 and y is 0. Writing '0' keeps pace with b, and the search stays
            // bounded.
            if (x == -1)
            {
                sb.Append('0');
                continue;
            }
            sb.Append(Digits[x]);
            bounded = false;
        }
    }

    private static string Encode(long value, int width)
    {
        var buf = new char[width];
        for (var i = width - 1; i >= 0; i -= 1)
        {
            buf[i] = Digits[(int)(value % Base)];
            value /= Base;
        }
        // Trailing zeros are trimmed, so 36 at width 2 becomes "10" and then "1".
        return new string(buf).TrimEnd('0');
    }
}
