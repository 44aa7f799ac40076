using System;
using System.Drawing;
using System.Windows.Forms;
using TelneNor.Constants;

namespace GarletroTimeUninstaller.Forms
{
    /// <summary>
    /// セットアップガイド：インストール済のログイン／ログオフ打刻アプリをアンインストールする
    /// </summary>
    public class FrmSetupGuide : Form
    {
        public FrmSetupGuide()
        {
            Text = AlvezaAppInfo.Title;
            ClientSize = new Size(440, 160);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            var lblGuide = new Label
            {
                Text = "インストール済のログイン／ログオフ打刻アプリ（" + AlvezaAppInfo.WindowsServiceName + "）をアンインストールします。"
                     + Environment.NewLine + "よろしければ OK を押してください。",
                Location = new Point(12, 12),
                Size = new Size(416, 90),
            };
            var btnOk = new Button { Text = "OK", Location = new Point(272, 118), Size = new Size(75, 28) };
            var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(353, 118), Size = new Size(75, 28) };
            // アンインストールに失敗した場合は中止（Abort）で閉じる
            btnOk.Click += (sender, e) => DialogResult = Program.DoUninstall() ? DialogResult.OK : DialogResult.Abort;
            Controls.AddRange(new Control[] { lblGuide, btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
