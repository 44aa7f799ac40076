namespace TelneNor.Constants
{
    /// <summary>
    /// ログ・通知の定数
    /// </summary>
    public static class LogOrNotify
    {
        /// <summary>ポップアップ表示モードの引数名（popup=&lt;file&gt;）</summary>
        public const string PopupArgsKey = "popup";

        /// <summary>ポップアップ表示モードの引数（{0}：通知ファイル）</summary>
        public const string PopupArgsValue = PopupArgsKey + "={0}";

        /// <summary>サービス再起動モードの引数</summary>
        public const string RestartArgsKey = "restart";

        /// <summary>打刻テストモードの引数</summary>
        public const string TestArgsKey = "--test";

        /// <summary>通知メールの文字エンコーディング</summary>
        public const string MailEncoding = "utf-8";

        /// <summary>未処理打刻キューのレジストリー値の接頭語（＋打刻種別）</summary>
        public const string UnprocessedQueuePrefix = "Queue";

        /// <summary>未処理打刻を再送する期間（日）</summary>
        public const int ResendingPeriod = 7;

        /// <summary>未処理ポップアップ通知ファイル名（{0}：日時、または * ）</summary>
        public const string UnprocessedNotifyPopupFileName = "UnprocessedPopup_{0}.log";

        /// <summary>未処理メール通知ファイル名（{0}：日時、または * ）</summary>
        public const string UnprocessedNotifyMailFileName = "UnprocessedMail_{0}.log";
    }
}
