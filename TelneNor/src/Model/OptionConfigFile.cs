/*
 * Reads and edits the option settings XML in memory. The constructor loads the file once and keeps
 * the single element named by OptionConfig.GarletroTimeSetting. Every property reads or writes the
 * text of a fixed child of that element, or of a group child such as WebConnect, LogWrite,
 * EventlogWrite, Network or Notify. Several numeric settings substitute "0" for an empty value.
 * Edits stay in the loaded XDocument until Save writes the whole document back to the path it came
 * from.
 */
using TelneNor.Constants;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TelneNor.Model
{
    public class OptionConfigFile : IOptionConfig
    {
        /// <summary>
        /// Kept so Save writes back to the same file the constructor loaded.
        /// </summary>
        private readonly string xFile;   // オプション設定ファイル
        private readonly XDocument xDocument;
        /// <summary>
        /// All properties navigate from this element; XElement.Element returns null for a missing
        /// child, so reading or writing a setting absent from the file throws
        /// NullReferenceException instead of yielding a default.
        /// </summary>
        private readonly XElement xElement;

        /// <summary>
        /// No empty substitution: an empty element reads as "" and a null assignment makes the
        /// XElement.Value setter throw.
        /// </summary>
        public string Cid { get => xElement.Element(OptionConfig.Cid).Value; set => xElement.Element(OptionConfig.Cid).Value = value; }

        public string Timeout
        {
            get
            {
                string retStr = xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Timeout).Value;
                // Example: <Timeout></Timeout> reads as "0"; the text is not parsed, so a
                // non-numeric value such as "abc" is returned unchanged.
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            // Null or empty is stored as "0", which avoids the ArgumentNullException the Value
            // setter raises for null and keeps the element non-empty.
            set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Timeout).Value = (string.IsNullOrEmpty(value) ? "0" : value);
        }

        public string Delay
        {
            get
            {
                string retStr = xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Delay).Value;
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Delay).Value = (string.IsNullOrEmpty(value) ? "0" : value);
        }

        public string Retry
        {
            get
            {
                string retStr = xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Retry).Value;
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Retry).Value = (string.IsNullOrEmpty(value) ? "0" : value);
        }

        public string Wait
        {
            get
            {
                string retStr = xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Wait).Value;
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.Wait).Value = (string.IsNullOrEmpty(value) ? "0" : value);
        }

        /// <summary>
        /// Returned and stored as is, without the "0" substitution used by the neighbouring
        /// WebConnect settings.
        /// </summary>
        public string LoggedOn { get => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.LoggedOn).Value; set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.LoggedOn).Value = value; }

        public string QueueCheckWait { 
            get
            {
                string retStr = xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.QueueCheckWait).Value;
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            // Same empty-to-"0" rule as Timeout, applied on both read and write.
            set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.QueueCheckWait).Value = (string.IsNullOrEmpty(value) ? "0" : value);
        }

        public string LockSleepStamp
        {
            // Raw text, with no default; an empty element reads as "".
            get => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.LockSleepStamp).Value;
            set => xElement.Element(OptionConfig.WebConnect).Element(OptionConfig.LockSleepStamp).Value = value;
        }

        public string Log
        {
            // Log, History and Clean all live under the LogWrite group element.
            get => xElement.Element(OptionConfig.LogWrite).Element(OptionConfig.Log).Value;
            set => xElement.Element(OptionConfig.LogWrite).Element(OptionConfig.Log).Value = value;
        }

        public string History
        {
            get => xElement.Element(OptionConfig.LogWrite).Element(OptionConfig.History).Value;
            set => xElement.Element(OptionConfig.LogWrite).Element(OptionConfig.History).Value = value;
        }

        public string Clean {
            get
            {
                string retStr = xElement.Element(OptionConfig.LogWrite).Element(OptionConfig.Clean).Value;
                // Only Clean in this group gets the empty-to-"0" default; Log and History pass
                // through as stored.
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            set => xElement.Element(OptionConfig.LogWrite).Element(OptionConfig.Clean).Value = (string.IsNullOrEmpty(value) ? "0" : value);
        }

        /// <summary>
        /// Eventlog and LogLevel are read from the EventlogWrite group.
        /// </summary>
        public string Eventlog { get => xElement.Element(OptionConfig.EventlogWrite).Element(OptionConfig.Eventlog).Value; set => xElement.Element(OptionConfig.EventlogWrite).Element(OptionConfig.Eventlog).Value = value; }

        public string LogLevel { get => xElement.Element(OptionConfig.EventlogWrite).Element(OptionConfig.LogLevel).Value; set => xElement.Element(OptionConfig.EventlogWrite).Element(OptionConfig.LogLevel).Value = value; }

        /// <summary>
        /// Proxy and ProxyAddress come from the Network group, stored and returned as plain text.
        /// </summary>
        public string Proxy { get => xElement.Element(OptionConfig.Network).Element(OptionConfig.Proxy).Value; set => xElement.Element(OptionConfig.Network).Element(OptionConfig.Proxy).Value = value; }

        public string ProxyAddress { get => xElement.Element(OptionConfig.Network).Element(OptionConfig.ProxyAddress).Value; set => xElement.Element(OptionConfig.Network).Element(OptionConfig.ProxyAddress).Value = value; }

        /// <summary>
        /// The remaining settings all live under the Notify group.
        /// </summary>
        public string NotifyLevel { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyLevel).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyLevel).Value = value; }

        public string NotifyPopup { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyPopup).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyPopup).Value = value; }

        public string NotifyMail { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyMail).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyMail).Value = value; }

        public string NotifyMailAddress { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyMailAddress).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.NotifyMailAddress).Value = value; }

        public string SmtpServer { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpServer).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpServer).Value = value; }

        public string SmtpPort {
            get
            {
                string retStr = xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpPort).Value;
                return string.IsNullOrEmpty(retStr) ? "0" : retStr;
            }
            // Unlike the other defaulted setters, this one stores the value unchanged, so an empty
            // string can be saved and then reads back as "0"; null throws.
            set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpPort).Value = value;
        }

        public string SmtpSsltls { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpSsltls).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpSsltls).Value = value; }

        public string SmtpAuth { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpAuth).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpAuth).Value = value; }

        public string SmtpUser { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpUser).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpUser).Value = value; }

        public string SmtpPass { get => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpPass).Value; set => xElement.Element(OptionConfig.Notify).Element(OptionConfig.SmtpPass).Value = value; }

        public OptionConfigFile(string configFilePath)
        {
            // A missing file raises ArgumentException carrying the path, before any XML is read.
            if (File.Exists(configFilePath))
            {
                xFile = configFilePath;
                // XDocument.Load throws on malformed XML, so a broken file fails construction.
                xDocument = XDocument.Load(xFile);
                // Descendants searches at any depth, and Single throws InvalidOperationException
                // when there are zero matching elements or more than one.
                xElement = xDocument.Descendants(OptionConfig.GarletroTimeSetting).Single();
            }
            else
            {
                throw new ArgumentException("オプション設定ファイルが存在しません。" + "FileName:" + configFilePath);
            }
        }
        /// <summary>
        /// Nothing reaches disk before this call; it overwrites the file with the whole document,
        /// including every property changed since loading.
        /// </summary>
        public void Save()
        {
            xDocument.Save(xFile);
        }
    }
}
