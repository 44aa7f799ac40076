using System;
using System.Text;

using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TelneNor.Constants;
using MailKit.Net.Imap;

namespace TelneNor.Lib
{
    internal class ClsMail
    {

        /// <summary>
        /// Joined to AlvezaAppInfo.Key to form the key that decrypts SmtpPass.
        /// </summary>
        public String Cid { get; set; }

    /// <summary>
    /// サーバ名
    /// </summary>
    public String Host { get; set; }

    /// <summary>
    /// ポート番号
    /// </summary>
    public Int32 Port { get; set; }

    /// <summary>
    /// 送信元メールアドレス
    /// </summary>
    public String FromAdd { get; set; }

    /// <summary>
    /// 送信先メールアドレス
    /// </summary>
    public String ToAdd { get; set; }

    /// <summary>
    /// 件名
    /// </summary>
    public String Subject { get; set; }

    /// <summary>
    /// 本文
    /// </summary>
    public String Body { get; set; }
    
    /// <summary>
    /// SSL/TLSを強制するかどうか
    /// </summary>
    public bool UseSsltls { get; set; }

    /// <summary>
    /// SMTP認証を使用するかどうか
    /// </summary>
    public bool UseSmtpAuth { get; set; }

    /// <summary>
    /// SMTPサーバ認証使用時ユーザ名
    /// </summary>
    public string SmtpUser { get; set; }

    /// <summary>
    /// SMTPサーバ認証使用時パスワード（暗号化）
    /// </summary>
    public string SmtpPass { get; set; }



    /// <summary>
    /// Builds a single plain-text message and sends it over one SMTP connection. Any failure,
    /// including the password decryption, is passed on to the caller so it can keep the pending
    /// file.
    /// </summary>
    public void Send()
        {
            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("", this.FromAdd));
                // Only the recipient display name uses the configured encoding; the sender address
                // is added with the default.
                message.To.Add(new MailboxAddress(Encoding.GetEncoding(LogOrNotify.MailEncoding), "", this.ToAdd));
                message.Subject = this.Subject;
                var body = new TextPart("Plain");
                body.SetText(LogOrNotify.MailEncoding, this.Body);
                message.Body = body;

                using (var smtp = new SmtpClient())
                {

                    // With UseSsltls the connection must be encrypted: SSL/TLS from the start on port
                    // 465, STARTTLS on any other port. Otherwise MailKit chooses from the port.
                    smtp.Connect(Host, Port, UseSsltls ? (Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls) : SecureSocketOptions.Auto);

                    if (this.UseSmtpAuth)
                    {
                        ClsCrypt objCrypt = new ClsCrypt();
                        string key = AlvezaAppInfo.Key + this.Cid;

                        // SmtpPass holds the encrypted password; it is decrypted only when
                        // authentication is used, and the plain value is taken from
                        // objCrypt.Result.
                        objCrypt.Decrypt(key, this.SmtpPass);

                        smtp.Authenticate(SmtpUser, objCrypt.Result);
                    }
                    smtp.Send(message);

                    // Passing true sends QUIT so the server ends the session cleanly before the
                    // client is disposed.
                    smtp.Disconnect(true);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
