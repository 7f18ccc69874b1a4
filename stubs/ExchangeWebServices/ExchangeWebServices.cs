// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): plain types, only the members
// the file manager calls. No Exchange connection; reached only behind MailBee's licence check, which refuses.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService { }

    public class FolderId { }

    public class ItemId
    {
        public ItemId(string sUniqueId) { UniqueId = sUniqueId; }
        public string UniqueId { get; }
        public override string ToString() => UniqueId;
    }

    public class EmailMessage
    {
        public ItemId Id { get; }
        public DateTime DateTimeReceived { get; }
        /// <summary>
        /// Bind always throws here, while the EWS Managed API loads the message from the server.
        /// </summary>
        public static EmailMessage Bind(ExchangeService oService, ItemId oId) => throw new NotSupportedException("The EWS stand-in cannot reach an Exchange server.");
    }

    public sealed class PropertyDefinition { }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition();
    }

    public abstract class SearchFilter
    {
        public class SearchFilterCollection : SearchFilter
        {
            private readonly List<SearchFilter> moFilters = new List<SearchFilter>();
            public void Add(SearchFilter oFilter) => moFilters.Add(oFilter);
        }

        public class IsGreaterThan : SearchFilter { public IsGreaterThan(PropertyDefinition oProperty, object oValue) { } }
        public class IsGreaterThanOrEqualTo : SearchFilter { public IsGreaterThanOrEqualTo(PropertyDefinition oProperty, object oValue) { } }
        public class IsLessThanOrEqualTo : SearchFilter { public IsLessThanOrEqualTo(PropertyDefinition oProperty, object oValue) { } }
    }
}
