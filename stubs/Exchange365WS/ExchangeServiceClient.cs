// Stand-in for the generated Exchange web service client: the types and members that the legacy mode uses.
// FindItem answers from a stand-in mailbox, a JSON file named by the EXCHANGE_MAILBOX_FILE environment variable:
// { "Username": "...", "Password": "...", "Items": [ { "ItemId": { "Id": "..." }, "Subject": "...", "Location": "...",
//   "Categories": [ "..." ], "Start": "2026-12-18T09:00:00Z", "End": "...", "IsAllDayEvent": false } ] }
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Text.Json;

namespace Exchange365WS
{
    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    {
        public const string MailboxFileVariable = "EXCHANGE_MAILBOX_FILE";

        /// <summary>
        /// Binding and RemoteAddress are only kept here. FindItem sends nothing over them and reads
        /// the mailbox file named by EXCHANGE_MAILBOX_FILE instead, unlike the generated client,
        /// which sends a SOAP request to that address.
        /// </summary>
        public Binding Binding { get; } = binding;

        public EndpointAddress RemoteAddress { get; } = remoteAddress;

        public ClientCredentials ClientCredentials { get; } = new();

        /// <summary>The calendar items of the mailbox that overlap the requested calendar view, at most MaxEntriesReturned.</summary>
        public FindItemResponse FindItem(FindItemRequest request)
        {
            var mailbox = JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(Environment.GetEnvironmentVariable(MailboxFileVariable)));
            if (ClientCredentials.UserName.UserName != mailbox.Username || ClientCredentials.UserName.Password != mailbox.Password)
                throw new MessageSecurityException("The HTTP request is unauthorized with client authentication scheme 'Basic'.");

            ResponseMessageType message;
            // ItemShape, Traversal, DateTimePrecision and the other request arguments are ignored,
            // so items come back with whatever fields the file holds. Exchange returns only the
            // properties the item shape asks for.
            if (request.FindItem.Item is CalendarViewType view
                && request.FindItem.ParentFolderIds.OfType<DistinguishedFolderIdType>().Any(f => f.Id == DistinguishedFolderIdNameType.calendar))
            {
                var items = mailbox.Items.Where(i => i.End > view.StartDate && i.Start < view.EndDate).OrderBy(i => i.Start);
                message = new FindItemResponseMessageType
                {
                    ResponseClass = ResponseClassType.Success,
                    ResponseCode = ResponseCodeType.NoError,
                    RootFolder = new FindItemParentType
                    {
                        Item = new ArrayOfRealItemsType
                        {
                            Items = (view.MaxEntriesReturnedSpecified ? items.Take(view.MaxEntriesReturned) : items).ToArray<ItemType>()
                        }
                    }
                };
            }
            else
            {
                // Any other folder or query gets ErrorInvalidRequest here, where Exchange would
                // run the search.
                message = new ResponseMessageType
                {
                    ResponseClass = ResponseClassType.Error,
                    ResponseCode = ResponseCodeType.ErrorInvalidRequest,
                    MessageText = "The stand-in mailbox answers calendar views of the calendar folder only."
                };
            }
            return new FindItemResponse
            {
                FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } }
            };
        }

        private class Mailbox
        {
            public string Username { get; set; }

            public string Password { get; set; }

            public CalendarItemType[] Items { get; set; } = [];
        }
    }

    public class FindItemRequest(object exchangeImpersonation, object managementRole, object requestVersion, object timeZoneContext,
        DateTimePrecisionType dateTimePrecision, object manageSubscription, FindItemType findItem)
    {
        public DateTimePrecisionType DateTimePrecision { get; } = dateTimePrecision;

        public FindItemType FindItem { get; } = findItem;
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        public ItemQueryTraversalType Traversal { get; set; }

        public object Item { get; set; }

        public ItemResponseShapeType ItemShape { get; set; }
    }

    public abstract class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public enum DistinguishedFolderIdNameType
    {
        calendar,
        inbox
    }

    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int MaxEntriesReturned { get; set; }

        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    public enum ResponseCodeType
    {
        NoError,
        ErrorInvalidRequest
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }

        public ResponseCodeType ResponseCode { get; set; }

        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
