/*
 * Strips HTML tags from a string and collapses its whitespace, turning each run of line breaks
 * into a single newline; with isRemoveTags false the input comes back unchanged.
 */
using System.Text.RegularExpressions;

namespace TelneNor.Utils
{
    /// <summary>
    /// 文字列関連ユーティリティー
    /// </summary>
    public class StringUtil
    {
        /// <summary>
        ///  HTML文言を除外する
        /// </summary>
        /// <param name="value"></param>
        /// <param name="isRemoveTags"></param>
        /// <returns></returns>
        public static string RemoveHtmlTag(string value, bool isRemoveTags = true)
        {
            if (isRemoveTags)
            {
                value = Regex.Replace(value, "<(\".*?\"|'.*?'|[^'\"])*?>", "");
                // Line breaks become temporary "<br>" markers only after tags are gone, so the tag
                // pass cannot remove them; a space before a marker is dropped and repeated markers
                // merge into one "\n".
                value = Regex.Replace(value, "[\r\f\n]+", "<br>");
                value = Regex.Replace(value, "[ 　\t]+", " ");
                value = Regex.Replace(value, " <br>", "<br>");
                value = Regex.Replace(value, "(<br>)+", "\n");
            }
            return value;
        }
    }
}
