/*
 * Fetches calendar items for one account over a time window from an Exchange Web Services SOAP
 * endpoint. The public method builds a Basic-authenticated HTTPS client and a calendar view, then
 * hands both to the private overload. That overload sends one shallow FindItem on the calendar
 * folder, throws when the first response message is not a success, and returns the items as
 * calendar entries. Each call creates its own client, so no state is shared between calls.
 */
using Exchange365WS;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The endpoint comes from the EWS_URL environment variable, with the built-in address
            // used only when it is unset; a malformed value makes the Uri constructor throw.
            Uri uri = new(Environment.GetEnvironmentVariable("EWS_URL") ?? @"https://mail.corp.example/EWS/Exchange.asmx");
            // Transport mode with Basic credentials sends the username and password in HTTP
            // headers over TLS, so the URL must use https.
            var exchangeBindings = new BasicHttpBinding()
            {
                Security =
                    {
                        Mode = BasicHttpSecurityMode.Transport,
                        Transport =
                        {
                            ClientCredentialType = HttpClientCredentialType.Basic
                        }
                    }
            };

            var exchangeEndpointAddress = new EndpointAddress(uri);
            var exchangeClient = new ExchangeServicePortTypeClient(exchangeBindings, exchangeEndpointAddress);

            exchangeClient.ClientCredentials.UserName.UserName = username;
            exchangeClient.ClientCredentials.UserName.Password = password;

            // Results are capped at 10000 entries, and the Specified flag must be true or the
            // serializer leaves the cap out of the request.
            var calendarView = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 10000,
                MaxEntriesReturnedSpecified = true
            };

            return GetCalendarItems(exchangeClient, calendarView);
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(
            ExchangeServicePortTypeClient exchange, 
            CalendarViewType calendarView)
        {
            var findItemRequest = new FindItemType();
            // The folder Id is set to calendar a few lines below, and that later cast relies on
            // this element being a DistinguishedFolderIdType.
            findItemRequest.ParentFolderIds = new BaseFolderIdType[] { new DistinguishedFolderIdType() };

            var itemProperties = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.IdOnly
            };
            findItemRequest.ItemShape = itemProperties;
            findItemRequest.Traversal = ItemQueryTraversalType.Shallow;

            //get the calendar items from this period/date
            findItemRequest.Item = calendarView;
            ((DistinguishedFolderIdType)findItemRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            // Only the first response message is checked and read, which matches the single folder
            // requested.
            var findItemResponse = exchange.FindItem(new FindItemRequest(
                null, null, null, null, DateTimePrecisionType.Seconds, null, findItemRequest));

            //did we get a successful response
            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format("Outlook calendar error while getting calendar items:\nStatus: {0} ,  message: {1}",
                    findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                    findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

            // This assumes a calendar view always returns ArrayOfRealItemsType; any other result
            // type throws InvalidCastException here.
            var calItems = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.
                FindItemResponse1.
                ResponseMessages.Items[0]).
                RootFolder.Item;

            //no calendar items
            if (calItems.Items == null)
            {
                // Returning an empty array instead of null lets callers enumerate the result
                // without a null check.
                return new CalendarItemType[0];
            }

            // Cast is lazy, so an item that is not a CalendarItemType throws only when the
            // sequence is enumerated.
            return calItems.Items.Cast<CalendarItemType>();
        }
    }
}
