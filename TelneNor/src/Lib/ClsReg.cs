using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneNor.Lib
{
    /// <summary>
    /// レジストリー操作クラス
    /// 値は HKLM\appKey（第1引数が true の場合は HKCU\appKey）に置く
    /// </summary>
    public class ClsReg
    {
        private readonly string appKey;

        /// <summary>
        /// 直前の処理のエラー（成功時は空）
        /// </summary>
        public string ErrMsg { get; private set; } = "";

        public ClsReg(string appKey)
        {
            this.appKey = appKey;
        }

        private static RegistryKey Hive(bool isCurrentUser)
        {
            return isCurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
        }

        /// <summary>
        /// 値を書き込む（DWord は文字列でも数値に変換する）
        /// </summary>
        public void SetRegistory(bool isCurrentUser, string name, object value, RegistryValueKind kind)
        {
            ErrMsg = "";
            try
            {
                using (RegistryKey key = Hive(isCurrentUser).CreateSubKey(appKey))
                {
                    key.SetValue(name, kind == RegistryValueKind.DWord ? Convert.ToInt32(value) : value, kind);
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "レジストリーの書き込みに失敗しました。" + appKey + "\\" + name + " : " + ex.Message;
            }
        }

        /// <summary>
        /// 値を文字列で読む（ない場合は空）
        /// </summary>
        public string GetRegistory(bool isCurrentUser, string subKeyPath, string name, RegistryValueKind kind)
        {
            ErrMsg = "";
            try
            {
                using (RegistryKey key = Hive(isCurrentUser).OpenSubKey(subKeyPath))
                {
                    object value = key?.GetValue(name);
                    if (value == null)
                    {
                        return "";
                    }
                    if (key.GetValueKind(name) != kind)
                    {
                        ErrMsg = "レジストリーの値の種類が異なります。" + subKeyPath + "\\" + name + " : " + key.GetValueKind(name);
                    }
                    return value.ToString();
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "レジストリーの読み込みに失敗しました。" + subKeyPath + "\\" + name + " : " + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// MultiString の値を読む（ない場合は空のリスト）
        /// </summary>
        public List<string> GetRegistoryList(bool isCurrentUser, string name, RegistryValueKind kind)
        {
            ErrMsg = "";
            try
            {
                using (RegistryKey key = Hive(isCurrentUser).OpenSubKey(appKey))
                {
                    return ((key?.GetValue(name) as string[]) ?? new string[0]).ToList();
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "レジストリーの読み込みに失敗しました。" + appKey + "\\" + name + " : " + ex.Message;
                return new List<string>();
            }
        }

        /// <summary>
        /// 値を削除する（ない場合は何もしない）
        /// </summary>
        public void DeleteRegistory(bool isCurrentUser, string name)
        {
            ErrMsg = "";
            try
            {
                using (RegistryKey key = Hive(isCurrentUser).OpenSubKey(appKey, true))
                {
                    key?.DeleteValue(name, false);
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "レジストリーの削除に失敗しました。" + appKey + "\\" + name + " : " + ex.Message;
            }
        }
    }
}
