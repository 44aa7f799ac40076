/*
 * Holds one hop of a traced route (hop number, address, host name, reply time and status) and
 * prints it as one tab-separated line with the time in milliseconds.
 */
using System.Net.NetworkInformation;

namespace TelneNor.Utils
{
    /// <summary>
    /// ネットワーク経路の1ホップ
    /// </summary>
    public class TracertEntry
    {
        public int HopID { get; set; }
        public string Address { get; set; }
        public string Hostname { get; set; }
        public long ReplyTime { get; set; }
        public IPStatus ReplyStatus { get; set; }

        public override string ToString()
        {
            return HopID + "\t" + Address + "\t" + Hostname + "\t" + ReplyTime + "ms\t" + ReplyStatus;
        }
    }
}
