// Stand-in for the CronExpressionDescriptor package, which no registry here serves. It holds only
// what the core calls (Options.Locale, ExpressionDescriptor.GetDescription) and describes cron text
// (5 fields, or 6/7 with seconds and year) in English; an expression it can't read throws FormatException.
using System.Globalization;

namespace CronExpressionDescriptor;

public class Options
{
    public string? Locale { get; set; }
}

public static class ExpressionDescriptor
{
    static readonly string[] Months = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[..12];
    static readonly string[] Days = CultureInfo.InvariantCulture.DateTimeFormat.DayNames;

    /// <summary>
    /// The options argument is never read, so Locale has no effect and every description comes out
    /// in English, unlike the package, which uses its translations for the locale it is given.
    /// </summary>
    public static string GetDescription(string expression, Options options)
    {
        var f = (expression ?? throw new FormatException("Cron expression is empty"))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 5 || f.Length > 7)
            throw new FormatException($"'{expression}' has {f.Length} fields; 5 to 7 are expected");
        if (f.Length == 5) f = ["0", .. f];
        string sec = f[0], min = f[1], hour = f[2], dom = f[3], month = f[4], dow = f[5];
        var year = f.Length == 7 ? f[6] : "*";

        var parts = new List<string> { Time(sec, min, hour) };
        if (!IsAny(dom)) parts.Add(DayOfMonth(dom));
        if (!IsAny(dow)) parts.Add(DayOfWeek(dow));
        if (!IsAny(month)) parts.Add(Field(month, "month", "months", v => Months[Num(v, 1, 12, Months) - 1], "only in ", "every {0} months", ""));
        if (!IsAny(year)) parts.Add(Field(year, "year", "years", v => Num(v, 1970, 2499).ToString(), "only in ", "every {0} years"));
        var text = string.Join(", ", parts);
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    static bool IsAny(string v) => v == "*" || v == "?";

    static bool IsNumber(string v) => v.All(char.IsDigit);

    static string Time(string sec, string min, string hour)
    {
        if (IsNumber(sec) && IsNumber(min) && hour.Split(',').All(IsNumber))
        {
            var s = Num(sec, 0, 59);
            var times = hour.Split(',').Select(h => Clock(Num(h, 0, 23), Num(min, 0, 59), s));
            return "at " + Join(times.ToList());
        }
        var parts = new List<string>();
        if (sec != "0") parts.Add(Field(sec, "second", "seconds", v => Num(v, 0, 59).ToString(), "at second ", "every {0} seconds"));
        if (sec == "0" && IsNumber(min))
            parts.Add($"at {Num(min, 0, 59)} minutes past the hour");
        else
            parts.Add(Field(min, "minute", "minutes", v => Num(v, 0, 59).ToString(), "at minute ", "every {0} minutes"));
        if (!IsAny(hour))
            parts.Add(Field(hour, "hour", "hours", v => Clock(Num(v, 0, 23), 0, 0), "at ", "every {0} hours", "between "));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Times are written on a 24-hour clock, so "0 23 ? * MON-FRI" gives "At 23:00, Monday through
    /// Friday", whereas the package's English default writes "At 11:00 PM, Monday through Friday".
    /// </summary>
    static string Clock(int h, int m, int s) =>
        s == 0 ? $"{h:00}:{m:00}" : $"{h:00}:{m:00}:{s:00}";

    static string DayOfMonth(string v)
    {
        if (v == "L") return "on the last day of the month";
        if (v == "LW") return "on the last weekday of the month";
        if (v.EndsWith('W') && IsNumber(v[..^1])) return $"on the weekday nearest day {Num(v[..^1], 1, 31)} of the month";
        return Field(v, "day", "days", d => Num(d, 1, 31).ToString(), "on day ", "every {0} days", "between day ", " of the month");
    }

    static string DayOfWeek(string v)
    {
        string Name(string d) => Days[Num(d, 0, 7, Days.Select(n => n[..3]).ToArray()) % 7];
        if (v.Contains('#'))
        {
            var p = v.Split('#');
            var n = Num(p[1], 1, 5);
            var nth = new[] { "first", "second", "third", "fourth", "fifth" }[n - 1];
            return $"on the {nth} {Name(p[0])} of the month";
        }
        if (v.Length > 1 && v.EndsWith('L')) return $"on the last {Name(v[..^1])} of the month";
        return Field(v, "day of the week", "days of the week", Name, "only on ", "every {0} days of the week", "");
    }

    // Describes one field: a list, a range (a-b), a step (x/n) or a single value.
    static string Field(string v, string one, string many, Func<string, string> name, string single,
        string every, string? between = null, string suffix = "")
    {
        if (v.Contains(','))
            return single + Join(v.Split(',').Select(x => x.Contains('-') ? Range(x, name) : name(x)).ToList()) + suffix;
        if (v.Contains('/'))
        {
            var p = v.Split('/');
            var step = Num(p[1], 1, 9999);
            var text = string.Format(every, step);
            if (IsAny(p[0])) return text;
            return p[0].Contains('-')
                ? $"{text}, {(between ?? one + " ")}{Range(p[0], name)}{suffix}"
                : $"{text}, starting at {one} {name(p[0])}{suffix}";
        }
        if (v == "*") return "every " + one;
        if (v.Contains('-'))
            return (between ?? (many + " ")) + Range(v, name, between == "between " ? " and " : " through ") + suffix;
        return single + name(v) + suffix;
    }

    static string Range(string v, Func<string, string> name, string through = " through ")
    {
        var p = v.Split('-');
        if (p.Length != 2) throw new FormatException($"'{v}' is not a range");
        return name(p[0]) + through + name(p[1]);
    }

    static string Join(List<string> items) =>
        items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];

    static int Num(string v, int min, int max, string[]? names = null)
    {
        if (names != null)
        {
            var i = Array.FindIndex(names, n => n.StartsWith(v, StringComparison.OrdinalIgnoreCase) && v.Length >= 3);
            if (i >= 0) return names.Length == 12 ? i + 1 : i;
        }
        if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < min || n > max)
            throw new FormatException($"'{v}' is not a value between {min} and {max}");
        return n;
    }
}
