namespace TelneNor.Constants
{
    /// <summary>
    /// アプリケーション情報
    /// </summary>
    public static class AlvezaAppInfo
    {
        /// <summary>製品名（ログ・履歴・通知フォルダ名）</summary>
        public const string ProductName = "GarletroTime";

        /// <summary>メッセージのタイトル</summary>
        public const string Title = "GarletroTime ログオン／ログオフ打刻";

        /// <summary>Windowsサービス名（ProjectInstaller が登録する名前）</summary>
        public const string WindowsServiceName = "SelroTec";

        /// <summary>オプション設定ファイル名</summary>
        public const string OptionSettingFileName = "GarletroTimeOption.xml";

        /// <summary>SMTPパスワードの暗号キー（＋契約主コード）</summary>
        public const string Key = "GarletroTime";
    }
}
