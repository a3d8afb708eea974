/*
 * Fetches Exchange Web Services calendar items that fall in a date range, authenticating with a
 * username and password. The public method builds a SOAP client over HTTPS with Basic credentials
 * and a calendar view for the range, then hands both to the private helper. The helper sends one
 * FindItem request against the calendar folder, turns a failed response into an exception and
 * returns an empty array when no items come back.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using Exchange365WS;

    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri serviceUri = new Uri("https://ews.example/EWS/Exchange.asmx");

            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport mode requires an https address and sends the Basic credentials inside that
            // TLS channel.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            EndpointAddress address = new EndpointAddress(serviceUri, Array.Empty<AddressHeader>());

            ExchangeServicePortTypeClient client = new ExchangeServicePortTypeClient(binding, address);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            CalendarViewType view = new CalendarViewType
            {
                StartDate = from,
                EndDate = to
            };
            view.MaxEntriesReturned = 1000;
            // The serializer leaves the 1000-entry cap out of the request unless this flag is set.
            view.MaxEntriesReturnedSpecified = true;

            return FindCalendarItems(client, view);
        }

        private static IEnumerable<CalendarItemType> FindCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType view)
        {
            FindItemType request = new FindItemType();
            request.ParentFolderIds = new DistinguishedFolderIdType[]
            {
                new DistinguishedFolderIdType()
            };

            ((DistinguishedFolderIdType)request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            // Shallow searches only the calendar folder itself, not its subfolders.
            request.Traversal = ItemQueryTraversalType.Shallow;

            ItemResponseShapeType shape = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.AllProperties
            };

            request.Item = view;
            request.ItemShape = shape;

            // The null arguments leave the request's optional headers unset.
            FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, request));

            // One parent folder was requested, so only the first response message is read.
            var responseMessage = response.FindItemResponse1.ResponseMessages.Items[0];
            if (responseMessage.ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format("{0}: {1}", responseMessage.ResponseCode, responseMessage.MessageText));
            }

            ArrayOfRealItemsType items = (ArrayOfRealItemsType)((FindItemResponseMessageType)responseMessage).RootFolder.Item;
            if (items.Items == null)
            {
                return new CalendarItemType[0];
            }

            // Cast is deferred, so a non-calendar item throws only when the caller enumerates the
            // result.
            return items.Items.Cast<CalendarItemType>();
        }
    }
}
