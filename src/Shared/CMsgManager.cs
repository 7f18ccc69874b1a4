/*
 * Looks up message texts by module and code in an XML resource embedded in the assembly, loading
 * it once into a shared dictionary on the first request. The two shorter GetMessage overloads call
 * the four-argument one with no parameters and the Error type. The key is the module's enum name,
 * a colon and the code: Modules.COMMON with 501 gives "COMMON:501". A key that is not found
 * returns "COMMON 501" and does not throw.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Wrench_Shared;

namespace Wrench_MessageBank
{
    /// <summary>
    /// Codes of the file manager's mail messages.
    /// </summary>
    public enum FileManagerMessages
    {
        NO_INPUT_MSG = 501,
        IMAP_MAIL_SYNC_FAILED = 502,
        INVALID_MAIL_SERVER = 503,
        INVALID_MAIL_CREDENTIALS = 504,
        DOWNLOAD_ENTIRE_MESSAGE_FAILED = 505
    }

    /// <summary>
    /// Gives the text of a message by module and code, read from Messages.xml shipped with the
    /// library; {0}, {1}, ... in a text are filled with the parameters in order.
    /// </summary>
    public static class CMsgManager
    {
        #region Declarations
        private static Dictionary<string, string> moMessages = null;
        private static readonly object moLock = new object();
        #endregion

        #region GetMessage
        public static string GetMessage(CEnumerator.Modules eModule, int iCode)
        {
            return GetMessage(eModule, iCode, null, (int)CEnumerator.ErrorType.Error);
        }

        public static string GetMessage(CEnumerator.Modules eModule, int iCode, List<string> sParameters)
        {
            return GetMessage(eModule, iCode, sParameters, (int)CEnumerator.ErrorType.Error);
        }

        public static string GetMessage(CEnumerator.Modules eModule, int iCode, List<string> sParameters, int iType)
        {
            string sText = null;
            // The lock lets only one thread run the first load when calls race. After that the
            // dictionary is only read.
            lock (moLock)
            {
                if (moMessages == null)
                    moMessages = LoadMessages();
            }
            if (!moMessages.TryGetValue(eModule.ToString() + ":" + iCode, out sText))
                return eModule.ToString() + " " + iCode;
            // Format runs only when parameters are given, so braces in a text looked up without
            // parameters stay as written. A text with more placeholders than parameters makes
            // string.Format throw FormatException.
            if (sParameters != null && sParameters.Count > 0)
                sText = string.Format(sText, sParameters.ToArray());
            return sText;
        }
        #endregion

        #region Private Methods
        private static Dictionary<string, string> LoadMessages()
        {
            Dictionary<string, string> oMessages = new Dictionary<string, string>();
            XmlDocument oDoc = new XmlDocument();
            using (var oStream = typeof(CMsgManager).Assembly.GetManifestResourceStream("Wrench_MessageBank.Messages.xml"))
                oDoc.Load(oStream);
            // Only Message elements directly under the root element are read, each keyed by its
            // Module and Code attributes.
            foreach (XmlElement oNode in oDoc.DocumentElement.SelectNodes("Message"))
                oMessages[oNode.GetAttribute("Module") + ":" + oNode.GetAttribute("Code")] = oNode.InnerText;
            return oMessages;
        }
        #endregion
    }
}
