namespace TelneNor.Constants
{
    /// <summary>
    /// レジストリー定義
    /// </summary>
    public static class AlvezaRegistry
    {
        /// <summary>勤怠管理の共通キー（HKLM / HKCU 配下）</summary>
        public const string GarletroRegAppKey = @"SOFTWARE\GarletroTime";

        /// <summary>サービス種別：SERVICE_WIN32_OWN_PROCESS | SERVICE_INTERACTIVE_PROCESS</summary>
        public const int InteractiveDesktopOn = 0x10 | 0x100;
    }
}
