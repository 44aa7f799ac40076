namespace TelneNor.Constants
{
    /// <summary>
    /// 打刻サーバー API 定義
    /// </summary>
    public static class AlvezaAPI
    {
        /// <summary>既定のサブドメイン</summary>
        public const string SubDomain = "www";

        /// <summary>サイトのドメイン</summary>
        public const string SiteDomain = "timeclock.example";

        /// <summary>打刻 API のパス</summary>
        public const string UrlPath = "/api/stamp";

        /// <summary>既定の UserAgent</summary>
        public const string UserAgent = "GarletroTime";
    }
}
