// Stand-in for MailBee.NET's licence and mail clients (Global, Imap, Pop3, Ews): it has no licence, so constructing
// Imap, Pop3 or Ews always throws MailBeeLicenseException. Members behind that check are declared only; they throw.
using System;
using System.Collections.Generic;
using MailBee.Mime;
using Microsoft.Exchange.WebServices.Data;

namespace MailBee
{
    public class MailBeeLicenseException : Exception
    {
        public MailBeeLicenseException(string sMessage) : base(sMessage) { }
    }

    public static class Global
    {
        public static string LicenseKey { get; set; }

        // The licence check: this stand-in holds no valid key, so it refuses whatever key was set.
        internal static void CheckLicense(string sComponent) =>
            throw new MailBeeLicenseException("The MailBee " + sComponent + " licence key is not valid (MailBee stand-in: no licence).");
    }
}

namespace MailBee.ImapMail
{
    public class UidCollection
    {
        public int Count => throw new NotSupportedException();
        public long this[int iIndex] => throw new NotSupportedException();
    }

    public class Imap
    {
        /// <summary>
        /// Imap.LicenseKey and Pop3.LicenseKey are only stored here; in MailBee.NET they license
        /// their component, but here the check refuses any key.
        /// </summary>
        public static string LicenseKey { get; set; }
        public Imap() { Global.CheckLicense("Imap"); }
        public bool Connect(string sServerName, int iPort) => throw new NotSupportedException();
        public bool Login(string sAccountName, string sPassword) => throw new NotSupportedException();
        public bool SelectFolder(string sFolderName) => throw new NotSupportedException();
        public object Search(bool bReturnUids, string sQuery) => throw new NotSupportedException();
        public MailMessage DownloadEntireMessage(long lIndexOrUid, bool bIndexIsUid) => throw new NotSupportedException();
        public bool Disconnect() => throw new NotSupportedException();
    }
}

namespace MailBee.Pop3Mail
{
    public class Pop3
    {
        public static string LicenseKey { get; set; }
        public Pop3() { Global.CheckLicense("Pop3"); }
        /// <summary>
        /// Timeout is only kept here and limits nothing, while in MailBee.NET it bounds how long an
        /// operation may wait on the server.
        /// </summary>
        public int Timeout { get; set; }
        public int InboxMessageCount => throw new NotSupportedException();
        public bool Connect(string sServerName, int iPort) => throw new NotSupportedException();
        public bool Login(string sAccountName, string sPassword) => throw new NotSupportedException();
        public int GetMessageIndexFromUid(string sUid) => throw new NotSupportedException();
        public string GetMessageUidFromIndex(int iIndex) => throw new NotSupportedException();
        public MailMessageCollection DownloadMessageHeaders(int iStartIndex, int iCount) => throw new NotSupportedException();
        public MailMessage DownloadEntireMessage(int iIndex) => throw new NotSupportedException();
        public bool Disconnect() => throw new NotSupportedException();
    }
}

namespace MailBee.EwsMail
{
    public class EwsItem
    {
        public ItemId Id { get; }
        public string UniqueId { get; }
    }

    public class EwsItemList
    {
        public int Count => throw new NotSupportedException();
        public EwsItem this[int iIndex] => throw new NotSupportedException();
        public IEnumerator<EwsItem> GetEnumerator() => throw new NotSupportedException();
    }

    public class Ews
    {
        public static bool EnableSslCertValidation { get; set; }
        public Ews() { Global.CheckLicense("Ews"); }
        public ExchangeService Service => throw new NotSupportedException();
        public void InitEwsClient() => throw new NotSupportedException();
        public void SetServerUrl(string sUrl) => throw new NotSupportedException();
        public void SetCredentials(string sAccountName, string sPassword) => throw new NotSupportedException();
        public FolderId FindFolderIdByFullName(string sFullName) => throw new NotSupportedException();
        public EwsItemList Search(FolderId oFolderId, SearchFilter oFilter) => throw new NotSupportedException();
        public EwsItemList DownloadItems(FolderId oFolderId, bool bFullItems) => throw new NotSupportedException();
        public MailMessage DownloadEntireMessage(ItemId oItemId) => throw new NotSupportedException();
    }
}
