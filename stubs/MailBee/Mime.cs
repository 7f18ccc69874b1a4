// Stand-in for MailBee.NET's MIME part (MailBee.Mime): a message, its addresses and attachments, built in memory;
// SaveMessage hands on to MimeKit to write the .eml. Only the members the file manager calls; no loading or parsing of mails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace MailBee.Mime
{
    public class EmailAddress
    {
        internal readonly MailboxAddress moMailbox;

        public EmailAddress(string sAddress)
        {
            // A string MimeKit cannot read as an address (e.g. with spaces) is kept as a display name only.
            if (!MailboxAddress.TryParse(sAddress ?? string.Empty, out moMailbox))
                moMailbox = new MailboxAddress(sAddress ?? string.Empty, string.Empty);
        }

        public string AsString => moMailbox.ToString();
        public override string ToString() => AsString;
    }

    public class EmailAddressCollection
    {
        internal readonly List<EmailAddress> moItems = new List<EmailAddress>();
        public void Add(string sAddress) => moItems.Add(new EmailAddress(sAddress));
        public override string ToString() => string.Join(", ", moItems.Select(o => o.AsString));
    }

    public class Attachment
    {
        internal readonly byte[] mbData;

        internal Attachment(byte[] bData, string sFilename)
        {
            mbData = bData;
            Filename = sFilename;
        }

        public string Filename { get; }
        public string Name => Filename;

        public void Save(string sFilename, bool bOverwrite)
        {
            using (FileStream oStream = new FileStream(sFilename, bOverwrite ? FileMode.Create : FileMode.CreateNew))
                oStream.Write(mbData, 0, mbData.Length);
        }
    }

    public class AttachmentCollection
    {
        internal readonly List<Attachment> moItems = new List<Attachment>();
        public int Count => moItems.Count;
        public Attachment this[int iIndex] => moItems[iIndex];

        // Reads the file now; sTargetFilename is the name the attachment has in the mail (the file's own name when empty).
        public void Add(string sFilename, string sTargetFilename) =>
            moItems.Add(new Attachment(File.ReadAllBytes(sFilename), string.IsNullOrEmpty(sTargetFilename) ? Path.GetFileName(sFilename) : sTargetFilename));
    }

    public class MailMessage
    {
        public EmailAddress From { get; set; } = new EmailAddress(string.Empty);
        public EmailAddressCollection To { get; } = new EmailAddressCollection();
        public EmailAddressCollection Cc { get; } = new EmailAddressCollection();
        public string Subject { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        /// <summary>
        /// DateReceived and IndexOnServer always keep their defaults here, while MailBee.NET fills
        /// them for a message it downloads from a server.
        /// </summary>
        public DateTime DateReceived { get; }
        public int IndexOnServer { get; }
        public string BodyHtmlText { get; set; } = string.Empty;
        public string BodyPlainText { get; set; } = string.Empty;
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        public void SaveMessage(string sFilename)
        {
            MimeMessage oMessage = new MimeMessage();
            BodyBuilder oBuilder = new BodyBuilder();
            oMessage.From.Add(From.moMailbox);
            oMessage.To.AddRange(To.moItems.Select(o => o.moMailbox));
            oMessage.Cc.AddRange(Cc.moItems.Select(o => o.moMailbox));
            oMessage.Subject = Subject;
            if (Date != DateTime.MinValue)
                oMessage.Date = Date;
            if (BodyHtmlText.Length > 0)
                oBuilder.HtmlBody = BodyHtmlText;
            if (BodyPlainText.Length > 0)
                oBuilder.TextBody = BodyPlainText;
            foreach (Attachment oAttachment in Attachments.moItems)
                oBuilder.Attachments.Add(oAttachment.Filename, oAttachment.mbData);
            oMessage.Body = oBuilder.ToMessageBody();
            oMessage.WriteTo(sFilename);
        }
    }

    public class MailMessageCollection
    {
        public int Count => throw new NotSupportedException();
        public MailMessage this[int iIndex] => throw new NotSupportedException();
    }
}
