using System.Collections.Generic;

namespace Wrench_Shared
{
    /// <summary>
    /// The baton the document server hands to every call: the caller's token and login, and the
    /// messages a job leaves for the caller.
    /// </summary>
    public class CBaton
    {
        #region Declarations
        public string msToken = string.Empty;
        public string msLoginName = string.Empty;
        public List<string> Messages = new List<string>();
        #endregion
    }
}
