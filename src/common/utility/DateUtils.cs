/*
 * Formats and parses date-times in Western and Japanese-era notation. Format rewrites the caller's
 * pattern into an ordinary .NET custom format: it scans runs of identical characters and replaces
 * the era (g), era-year (e) and weekday-name (ddd, dddd) runs with quoted literals computed from
 * the date. DateTime.ToString then handles the remaining tokens. ParseTimeDate tries the Western
 * patterns first and falls back to a regex for the era form. Both directions use the shared
 * GengoProperties table.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace jp.or.telredor.ebidfw.common.utility
{
    /// <summary>
    /// 日時の書式化と解析を行うクラス（西暦・和暦）<br/>
    /// </summary>
    /// <remarks>
    /// 書式は .NET の日時書式に次を加えたもの。<br/>
    /// ggg: 元号名、e: 元号の年、ddd: 曜日（日月火水木金土）、dddd: 曜日（日曜日など）<br/>
    /// 元号は GengoProperties の表による。<br/>
    /// </remarks>
    public class DateUtils
    {
        /// <summary>元号の表</summary>
        private static readonly GengoProperties gengoProperties = new GengoProperties();

        /// <summary>曜日（日曜日から）</summary>
        private static readonly string[] DayOfWeekNames = { "日", "月", "火", "水", "木", "金", "土" };

        /// <summary>西暦の解析に使う書式（yyyy/MM/dd H:m と、時刻の無いもの）</summary>
        private static readonly string[] SeirekiPatterns = { "yyyy/M/d H:m", "yyyy/M/d" };

        /// <summary>和暦（ggge年M月d日（ddd） H時m分）の解析に使う正規表現。曜日と時刻は省略可</summary>
        private static readonly Regex WarekiRegex = new Regex(
            @"^(\D+?)(\d{1,2}|元)年(\d{1,2})月(\d{1,2})日(?:[（(][日月火水木金土][）)])?\s*(?:(\d{1,2})時(\d{1,2})分)?$");

        /// <summary>
        /// 日時を書式化する
        /// </summary>
        /// <param name="argDate">日時</param>
        /// <param name="argPattern">書式（例 "yyyy/MM/dd H:m"、"ggge年M月d日（ddd） H時m分"）</param>
        /// <returns>書式化した文字列</returns>
        /// <exception cref="ArgumentOutOfRangeException">元号の無い日付に ggg または e を使った場合</exception>
        public static string Format(DateTime argDate, string argPattern)
        {
            StringBuilder pattern = new StringBuilder();
            int i = 0;
            while (i < argPattern.Length)
            {
                char c = argPattern[i];
                // A quoted section is copied verbatim with its quotes, so ToString treats it as a
                // literal. An unterminated quote takes the rest of the pattern.
                if (c == '\'' || c == '"')
                {
                    // 引用符で囲まれた部分はそのまま
                    int end = argPattern.IndexOf(c, i + 1);
                    end = end < 0 ? argPattern.Length : end + 1;
                    pattern.Append(argPattern, i, end - i);
                    i = end;
                    continue;
                }
                if (c == '\\')
                {
                    // The backslash and the character it escapes are copied together so ToString
                    // still sees the escape. Math.Min keeps a trailing backslash from reading past
                    // the end.
                    pattern.Append(argPattern, i, Math.Min(2, argPattern.Length - i));
                    i += 2;
                    continue;
                }
                // Counts how often the current character repeats, so that dddd is handled as one
                // token rather than four single d's.
                int run = 1;
                while (i + run < argPattern.Length && argPattern[i + run] == c)
                {
                    run++;
                }
                if (c == 'g')
                {
                    // A run of g of any length becomes the full era name. GetGengo throws for
                    // dates before the oldest era in the table.
                    pattern.Append('\'').Append(GetGengo(argDate)).Append('\'');
                }
                else if (c == 'e')
                {
                    // Era year is the calendar year minus the era's start year plus one. For
                    // example, a date in 2020 falls in 令和, which starts in 2019, giving 2020 -
                    // 2019 + 1 = 2.
                    int year = argDate.Year - gengoProperties.GetStartDate(GetGengo(argDate)).Value.Year + 1;
                    // The run length sets the zero padding: e gives 2 and ee gives 02.
                    pattern.Append('\'').Append(year.ToString().PadLeft(run, '0')).Append('\'');
                }
                else if (c == 'd' && run >= 3)
                {
                    // DayOfWeek is 0 for Sunday, which matches the order of DayOfWeekNames. ddd
                    // gives the single character and dddd adds 曜日. Runs of d or dd fall through as
                    // the numeric day.
                    string name = DayOfWeekNames[(int)argDate.DayOfWeek];
                    pattern.Append('\'').Append(run == 3 ? name : name + "曜日").Append('\'');
                }
                else
                {
                    pattern.Append(c, run);
                }
                i += run;
            }
            // The invariant culture keeps the Gregorian calendar and fixed separators whatever the
            // machine's culture is.
            return argDate.ToString(pattern.ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 西暦（yyyy/MM/dd H:m）または和暦（ggge年M月d日（ddd） H時m分）の文字列を日時に変換する
        /// </summary>
        /// <param name="argText">日時の文字列</param>
        /// <returns>日時</returns>
        /// <exception cref="FormatException">どちらの書式でも日時として読めない場合</exception>
        public static DateTime ParseTimeDate(string argText)
        {
            if (argText == null)
            {
                throw new FormatException("日時の文字列がありません。");
            }
            // Trimmed because the era regex is anchored at both ends.
            string text = argText.Trim();
            DateTime result;
            // The Western form is tried first, so text in that form never reaches the era regex.
            // Both patterns accept one- or two-digit month, day, hour and minute.
            if (DateTime.TryParseExact(text, SeirekiPatterns, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result;
            }
            Match match = WarekiRegex.Match(text);
            if (match.Success)
            {
                // Group 1 is the era name. An unknown name leaves start null and ends in the
                // FormatException below.
                DateTime? start = gengoProperties.GetStartDate(match.Groups[1].Value);
                if (start != null)
                {
                    try
                    {
                        int year = match.Groups[2].Value == "元" ? 1 : int.Parse(match.Groups[2].Value);
                        // Calendar year is the start year plus the era year minus one, so 平成31
                        // gives 1989 + 31 - 1 = 2019. Hour and minute are 0 when the time part is
                        // absent.
                        return new DateTime(start.Value.Year + year - 1,
                            int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value),
                            match.Groups[5].Success ? int.Parse(match.Groups[5].Value) : 0,
                            match.Groups[6].Success ? int.Parse(match.Groups[6].Value) : 0, 0);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // 存在しない日時（13月、25時など）
                    }
                }
            }
            // Reached when the text matches neither form, names an unknown era, or gives an
            // impossible month, day, hour or minute. The message shows the untrimmed input.
            throw new FormatException("日時として解釈できません：" + argText);
        }

        /// <summary>
        /// 日付の元号名を取得する
        /// </summary>
        private static string GetGengo(DateTime argDate)
        {
            string gengo = gengoProperties.GetGengo(argDate);
            if (gengo == null)
            {
                // Dates earlier than the oldest era start have no name, so neither ggg nor e can
                // be produced for them.
                throw new ArgumentOutOfRangeException("argDate", argDate, "元号の無い日付です。");
            }
            return gengo;
        }
    }
}
