namespace TelneNor.Constants
{
    /// <summary>
    /// 列挙型定義
    /// </summary>
    public static class AppEnum
    {
        /// <summary>
        /// 実行モード
        /// </summary>
        public enum ExecuteMode
        {
            /// <summary>Windowsサービス（オプションはレジストリー、ユーザーはコンソールセッション）</summary>
            Windows = 0,
            /// <summary>Windows と同じモード（サービスが設定する名前）</summary>
            Service = Windows,
            /// <summary>Windows と同じモード（打刻テストが設定する名前）</summary>
            WindowsService = Windows,
            /// <summary>Windows と同じモード（ポップアップはコンソールユーザーのセッションで表示）</summary>
            Gui = Windows,
            /// <summary>Active Directory スクリプト</summary>
            ActiveDirectoryScript = 1,
            /// <summary>コンソール</summary>
            Win32Console = 2,
        }

        /// <summary>
        /// ログレベル（ClsLog のレベルコードと同じ値）
        /// </summary>
        public enum LogLevel
        {
            None = 0,
            Debug = 1,
            Info = 5,
            Warn = 10,
            Error = 20,
        }
    }
}
