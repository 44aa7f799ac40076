using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelneNor.Lib
{
    /// <summary>
    /// 保存期間を過ぎたファイルの削除クラス
    /// </summary>
    public class ClsRmTimer
    {
        public ClsLog ObjLog { get; set; }

        /// <summary>対象フォルダ（IsDirBasePath が false の場合は対象ファイル）</summary>
        public string BasePath { get; set; }

        /// <summary>BasePath がフォルダかどうか</summary>
        public bool IsDirBasePath { get; set; }

        /// <summary>保存期間（日）</summary>
        public double Term { get; set; }

        /// <summary>対象とする深さの最小（BasePath 直下のファイルが 1）</summary>
        public int Min { get; set; }

        /// <summary>対象とする深さの最大</summary>
        public int Max { get; set; }

        /// <summary>対象ファイル名の正規表現</summary>
        public List<string> IncludeFiles { get; } = new List<string>();

        /// <summary>削除するかどうか（false の場合は一覧表示のみ）</summary>
        public bool IsExec { get; set; }

        /// <summary>対象ファイルごとにログを出力するかどうか</summary>
        public bool IsVerbose { get; set; }

        /// <summary>
        /// 削除を実行する
        /// </summary>
        /// <returns>対象ファイル数</returns>
        public int Execute()
        {
            DateTime limit = DateTime.Now.AddDays(-Term);
            IEnumerable<string> files = IsDirBasePath ? FilesAt(BasePath, 1) : new[] { BasePath };
            int count = 0;
            foreach (string file in files.Where(f => File.Exists(f)
                && IncludeFiles.Any(pattern => Regex.IsMatch(Path.GetFileName(f), pattern))
                && File.GetLastWriteTime(f) < limit).ToList())
            {
                count++;
                if (IsExec)
                {
                    File.Delete(file);
                }
                if (IsVerbose || !IsExec)
                {
                    ObjLog?.Info((IsExec ? "削除しました：" : "削除対象（非削除）：") + file);
                }
            }
            return count;
        }

        private IEnumerable<string> FilesAt(string folder, int depth)
        {
            if (depth > Max || !Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }
            IEnumerable<string> files = depth >= Min ? Directory.GetFiles(folder) : Enumerable.Empty<string>();
            return files.Concat(Directory.GetDirectories(folder).SelectMany(d => FilesAt(d, depth + 1)));
        }
    }
}
