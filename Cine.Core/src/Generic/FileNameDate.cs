/*
 * Extracts one acquisition date from a file name. It reads digit runs of 8, 12 or 14 characters as
 * YYYYMMDD with an optional time, dates split by one repeated separator, and dates written with
 * 年月日. Each candidate must fall between 1990 and next year and be a real calendar day. The
 * distinct dates found are collected, and a result is given only when exactly one remains.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cine.Core.Generic;

/// <summary>
/// ファイル名は取得日時の独立した手がかり。メタデータの版付けで使う。
/// 複数の異なる日付に読めるときは判定保留（`null`）。
/// </summary>
public static class FileNameDate
{
    private static readonly Regex DigitRun = new(@"[0-9]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// The backreference requires the same separator twice and the lookarounds forbid adjacent
    /// digits, so "2023-4-15" matches but "2023-04_15" does not.
    /// </summary>
    private static readonly Regex Separated = new(@"(?<!\d)((?:19|20)\d{2})([-_.])(\d{1,2})\2(\d{1,2})(?!\d)", RegexOptions.CultureInvariant);
    private static readonly Regex Japanese = new(@"((?:19|20)\d{2})年\s*(\d{1,2})月\s*(\d{1,2})日", RegexOptions.CultureInvariant);

    public static DateOnly? Parse(string? name, DateOnly? today = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var now = today ?? DateOnly.FromDateTime(DateTime.Now);
        var maxYear = now.Year + 1;
        // A set, so the same date found by several patterns counts only once.
        var dates = new HashSet<DateOnly>();
        foreach (var match in DigitRun.Matches(name).Cast<Match>())
        {
            var run = match.Value;
            // Runs of 12 or 14 digits add HHmm or HHmmss after the date; "20230415123045" passes
            // the time check 12:30:45 and yields 2023-04-15, while an hour of 25 drops the run.
            if (run.Length is 8 or 12 or 14)
            {
                if (run.Length >= 12)
                {
                    var hour = int.Parse(run.AsSpan(8, 2), CultureInfo.InvariantCulture);
                    var minute = int.Parse(run.AsSpan(10, 2), CultureInfo.InvariantCulture);
                    var second = run.Length == 14 ? int.Parse(run.AsSpan(12, 2), CultureInfo.InvariantCulture) : 0;
                    if (hour > 23 || minute > 59 || second > 59)
                    {
                        continue;
                    }
                }
                if (TryMake(run[..4], run.Substring(4, 2), run.Substring(6, 2), maxYear, out var recognized))
                {
                    dates.Add(recognized);
                }
            }
        }
        foreach (Match match in Separated.Matches(name))
        {
            if (TryMake(match.Groups[1].Value, match.Groups[3].Value, match.Groups[4].Value, maxYear, out var recognized))
            {
                dates.Add(recognized);
            }
        }
        foreach (Match match in Japanese.Matches(name))
        {
            if (TryMake(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, maxYear, out var recognized))
            {
                dates.Add(recognized);
            }
        }
        // Two distinct dates, as in "20230415_20230416", give null.
        return dates.Count == 1 ? dates.First() : null;
    }

    /// <summary>DICOM の日付形式。YYYYMMDD。</summary>
    public static string ToDicomDate(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None accepts digits only; DaysInMonth rejects days such as 2023-02-29.
    /// </summary>
    private static bool TryMake(string year, string month, string day, int maxYear, out DateOnly date)
    {
        date = default;
        if (!int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out var y))
        {
            return false;
        }
        if (!int.TryParse(month, NumberStyles.None, CultureInfo.InvariantCulture, out var m))
        {
            return false;
        }
        if (!int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out var d))
        {
            return false;
        }
        if (y < 1990 || y > maxYear)
        {
            return false;
        }
        if (m is < 1 or > 12)
        {
            return false;
        }
        if (d < 1 || d > DateTime.DaysInMonth(y, m))
        {
            return false;
        }
        date = new DateOnly(y, m, d);
        return true;
    }
}
