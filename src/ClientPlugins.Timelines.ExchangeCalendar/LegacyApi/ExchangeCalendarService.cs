/*
 * Fetches calendar items in a date range from an Exchange Web Services endpoint. The public method
 * builds a SOAP client that sends the caller's credentials as HTTP Basic over HTTPS and describes
 * the range as a calendar view. The private method sends one FindItem request for the calendar
 * folder and unwraps the reply into calendar items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>The Exchange Web Services address; settable to point the plug-in at another server.</summary>
        public static Uri ServiceUri { get; set; } = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            #region Configure ExchangeServicePortTypeClient

            Uri uri = ServiceUri;

            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport mode runs the messages over TLS, so the Basic credentials are not sent in
            // plain text.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            var endpointAddress = new EndpointAddress(uri);

            // The client is disposed when this method returns; FindItem has already run by then,
            // and only the cast of the returned array is deferred.
            using var exchange = new ExchangeServicePortTypeClient(binding, endpointAddress);
            exchange.ClientCredentials.UserName.UserName = username;
            exchange.ClientCredentials.UserName.Password = password;

            #endregion Configure ExchangeServicePortTypeClient

            var calendarViewType = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 10000,
                MaxEntriesReturnedSpecified = true
            };

            return GetCalendarItems(exchange, calendarViewType);
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient exchange, CalendarViewType paging)
        {
            var findItem = new FindItemType();
            var itemResponseShapeType = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.Default
            };

            findItem.ItemShape = itemResponseShapeType;
            findItem.ParentFolderIds = new DistinguishedFolderIdType[]
            {
                new DistinguishedFolderIdType()
            };

            // The array is typed by the base folder type, so the element is cast back to set its
            // Id to the calendar folder.
            var distinguishedFolderIdType = (DistinguishedFolderIdType)findItem.ParentFolderIds[0];
            distinguishedFolderIdType.Id = DistinguishedFolderIdNameType.calendar;

            findItem.Traversal = ItemQueryTraversalType.Shallow;
            findItem.Item = paging;

            var response = exchange.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));

            // Only the first response message is checked, since the request names a single folder;
            // its code and text become the exception message.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception($"{response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
            }

            var ofRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // An empty range leaves Items null, which is turned into an empty array.
            if (ofRealItemsType.Items == null)
                return new CalendarItemType[0];

            return ofRealItemsType.Items.Cast<CalendarItemType>();
        }
    }
}
