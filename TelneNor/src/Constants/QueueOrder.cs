namespace TelneNor.Constants
{
    /// <summary>
    /// 未処理打刻キュー（flag,tim,sts,idm）の項目位置
    /// </summary>
    public static class QueueOrder
    {
        public const int Regist = 0;
        public const int Tim = 1;
        public const int Sts = 2;
        public const int Idm = 3;
    }
}
