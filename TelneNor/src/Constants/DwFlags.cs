namespace TelneNor.Constants
{
    /// <summary>
    /// WTSRegisterSessionNotification のフラグ
    /// </summary>
    public static class DwFlags
    {
        /// <summary>すべてのセッションのイベントを受け取る</summary>
        public const int NOTIFY_FOR_ALL_SESSIONS = 1;
    }
}
