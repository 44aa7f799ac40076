/*
 * Supplies the current time through overloads that let a caller substitute a fixed or parsed
 * value, formats times with a forced Gregorian calendar, and turns compact digit strings in
 * "yyyyMMddHHmmss" order into a delimited form. ParseDateTime chains onto GetDateEn and hands its
 * output to DateTime.Parse, while GetFormatedDate falls back to Now when no time is given.
 */
using System;
using System.Globalization;

namespace TelneNor.Utils
{
    /// <summary>
    /// 時刻関連ユーティリティー
    /// </summary>
    public class DateUtil
    {
        /// <summary>
        /// 現在時刻取得
        /// </summary>
        /// <returns></returns>
        public static DateTime Now()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// 現在時刻取得
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime Now(DateTime dateTime)
        {
            // Returns the argument unchanged, so a caller can route a fixed time through the same
            // Now call used for the real clock.
            return dateTime;
        }

        /// <summary>
        /// 現在時刻取得
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime Now(string dateTime)
        {
            // Null and any string that TryParse rejects under the current culture both fall back
            // to the real current time, so a bad value never throws but silently becomes "now".
            if (dateTime == null)
            {
                return DateTime.Now;
            }

            DateTime now;
            if (DateTime.TryParse(dateTime, out now))
            {
                return now;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// 指定された文字列形式に従った文字列に変換
        /// デフォルト カレンダー暦法：西暦1582年以降（グレゴリオ暦）
        /// カルチャ：現在のカルチャ
        ///例）var x = GetFormatedDate("yyyy/MM/dd HH:mm:ss.fff");
        /// </summary>
        /// <param name="strFormat"></param>
        /// <param name="dateTime">nullの場合は現在時刻</param>
        /// <returns></returns>
        public static string GetFormatedDate(string strFormat, DateTime? dateTime = null)
        {
            DateTime target_datetime;
            if (dateTime.HasValue)
            {
                target_datetime = dateTime.Value;
            }
            else
            {
                target_datetime = Now();
            }

            // A CultureInfo built anew from the current culture's name is writable, unlike the
            // shared CurrentCulture instance, which is what allows the next line to replace its
            // calendar.
            CultureInfo culture = new CultureInfo(CultureInfo.CurrentCulture.Name);
            // Forcing this calendar keeps the formatted year on the Western scale even when the
            // culture's default calendar numbers years differently.
            culture.DateTimeFormat.Calendar = new GregorianCalendar(); //西暦1582年以降（グレゴリオ暦）

            // Only a UTC time is converted; a parsed time of unspecified kind is already local.
            return (target_datetime.Kind == DateTimeKind.Utc ? target_datetime.ToLocalTime() : target_datetime).ToString(strFormat, culture);
        }

        /// <summary>
        ///  時間文字列に区切り文字を挿入
        /// </summary>
        /// <param name="yyyyMMddhhmmss">"yyyyMMddHHmmss"</param>
        /// <returns></returns>
        public static string GetDateEn(string yyyyMMddhhmmss)
        {
            // Each block below appends one field only when the input is long enough to hold it, so
            // short input is truncated rather than throwing: length 3 returns "", length 5 keeps
            // only the first four characters, length 10 gives "yyyy/MM/dd HH", length 14 gives
            // "yyyy/MM/dd HH:mm:ss", and characters past the fourteenth are dropped.
            string result = "";
            if (string.IsNullOrEmpty(yyyyMMddhhmmss))
            {
                return result;
            }

            if (yyyyMMddhhmmss.Length > 3)
            {
                result = yyyyMMddhhmmss.Substring(0, 4);
            }

            if (yyyyMMddhhmmss.Length > 5)
            {
                result += "/" + yyyyMMddhhmmss.Substring(4, 2);
            }

            if (yyyyMMddhhmmss.Length > 7)
            {
                result += "/" + yyyyMMddhhmmss.Substring(6, 2);
            }

            if (yyyyMMddhhmmss.Length > 9)
            {
                result += " " + yyyyMMddhhmmss.Substring(8, 2);
            }

            if (yyyyMMddhhmmss.Length > 11)
            {
                result += ":" + yyyyMMddhhmmss.Substring(10, 2);
            }

            if (yyyyMMddhhmmss.Length > 13)
            {
                result += ":" + yyyyMMddhhmmss.Substring(12, 2);
            }

            return result;
        }

        /// <summary>
        /// 区切り文字を挿入したStringデータをDateTimeに変換する
        /// </summary>
        /// <param name="yyyyMMddhhmmss"></param>
        /// <returns></returns>
        public static DateTime ParseDateTime(string yyyyMMddhhmmss)
        {
            // Parsing uses the current culture, and any failure, including the empty string
            // GetDateEn returns for null or empty input, comes back as default(DateTime), that is
            // DateTime.MinValue.
            try
            {
                return DateTime.Parse(GetDateEn(yyyyMMddhhmmss));
            }
            catch (Exception)
            {
                return default(DateTime);
            }
        }
    }
}
