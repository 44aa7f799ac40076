using System.Drawing;
using System.Windows.Forms;
using TelneNor.Constants;

namespace TelneNor.Forms
{
    /// <summary>
    /// 通知ポップアップ（メッセージと OK ボタン）
    /// </summary>
    public class FrmPopup : Form
    {
        private readonly TextBox txtMessage;

        /// <summary>
        /// 表示するメッセージ
        /// </summary>
        public string Message
        {
            get => txtMessage.Text;
            set => txtMessage.Text = value;
        }

        public FrmPopup()
        {
            Text = AlvezaAppInfo.Title;
            ClientSize = new Size(480, 280);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            txtMessage = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 12),
                Size = new Size(456, 216),
            };
            var btnOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(393, 240),
                Size = new Size(75, 28),
            };
            Controls.Add(txtMessage);
            Controls.Add(btnOk);
            AcceptButton = btnOk;
        }
    }
}
