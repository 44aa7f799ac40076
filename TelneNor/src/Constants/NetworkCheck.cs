namespace TelneNor.Constants
{
    /// <summary>
    /// ネットワーク経路確認の定数
    /// </summary>
    public static class NetworkCheck
    {
        /// <summary>確認先アドレス</summary>
        public const string IPAddress = "127.0.0.1";

        /// <summary>最大ホップ数</summary>
        public const int MaxHops = 30;

        /// <summary>タイムアウト（ミリ秒）</summary>
        public const int Timeout = 1000;
    }
}
