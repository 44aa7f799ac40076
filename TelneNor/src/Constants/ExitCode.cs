namespace TelneNor.Constants
{
    /// <summary>
    /// 終了コード
    /// </summary>
    public static class ExitCode
    {
        /// <summary>正常終了</summary>
        public const int OK = 0;

        /// <summary>異常終了</summary>
        public const int Error = 20;

        /// <summary>システムエラー</summary>
        public const int Exception = 99;
    }
}
