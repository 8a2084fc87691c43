/*
 * Holds a fixed table of Japanese era names and their Gregorian start dates. It answers lookups in
 * both directions: from a date to the era it falls in, and from an era name to that era's start
 * date.
 */
using System;
using System.Collections.Generic;

namespace jp.or.telredor.ebidfw.common.utility
{
    /// <summary>
    /// 元号の定義<br/>
    /// </summary>
    /// <remarks>
    /// 元号名と開始日（グレゴリオ暦）の表。明治の開始日は明治元年1月1日（1868年1月25日）とする。<br/>
    /// </remarks>
    public class GengoProperties
    {
        /// <summary>元号名と開始日（新しい順）</summary>
        private readonly List<KeyValuePair<string, DateTime>> gengoList = new List<KeyValuePair<string, DateTime>>();

        public GengoProperties()
        {
            // The entries must stay newest first. GetGengo returns the first era whose start is
            // not after the date, so an era added out of order would be shadowed by an older one.
            gengoList.Add(new KeyValuePair<string, DateTime>("令和", new DateTime(2019, 5, 1)));
            gengoList.Add(new KeyValuePair<string, DateTime>("平成", new DateTime(1989, 1, 8)));
            gengoList.Add(new KeyValuePair<string, DateTime>("昭和", new DateTime(1926, 12, 25)));
            gengoList.Add(new KeyValuePair<string, DateTime>("大正", new DateTime(1912, 7, 30)));
            gengoList.Add(new KeyValuePair<string, DateTime>("明治", new DateTime(1868, 1, 25)));
        }

        /// <summary>
        /// 日付の元号名を取得する
        /// </summary>
        /// <returns>元号名。明治より前の場合は null</returns>
        public string GetGengo(DateTime argDate)
        {
            foreach (var gengo in gengoList)
            {
                // The comparison includes the time of day, and the start day itself already
                // belongs to the new era.
                if (argDate >= gengo.Value)
                {
                    return gengo.Key;
                }
            }
            // Dates before the oldest start date reach this line.
            return null;
        }

        /// <summary>
        /// 元号の開始日を取得する
        /// </summary>
        /// <returns>開始日。元号名が表に無い場合は null</returns>
        public DateTime? GetStartDate(string argGengo)
        {
            foreach (var gengo in gengoList)
            {
                // Exact, case-sensitive match, so a name with surrounding spaces is not found.
                if (gengo.Key == argGengo)
                {
                    return gengo.Value;
                }
            }
            return null;
        }
    }
}
