namespace TelneNor.Constants
{
    /// <summary>
    /// イベントログ定義
    /// </summary>
    public static class AlvezaEventLog
    {
        /// <summary>ログ名</summary>
        public const string LogName = "Application";

        /// <summary>ソース名</summary>
        public const string SourceName = "GarletroTime";
    }
}
