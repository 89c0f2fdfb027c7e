// The Exchange Web Services client (SOAP 1.1, XML-serialized), with the members that the legacy calendar path uses.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// Namespace URIs of the EWS messages and types schemas, used by every contract and XML
    /// attribute below.
    /// </summary>
    internal static class Ews
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Ews.Messages)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// The SOAP action is the messages namespace plus "/FindItem". ReplyAction "*" accepts a
        /// reply with any action, and SupportFaults lets SOAP faults come back through the XML
        /// serializer.
        /// </summary>
        [OperationContract(Action = Ews.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// The primary-constructor parameters go straight to ClientBase, which builds the channel from
    /// the binding and endpoint.
    /// </summary>
    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
    {
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped, so the FindItem body member is the SOAP body's direct child, and each header
    /// field becomes its own SOAP header in the types namespace.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ews.Types)] public ExchangeImpersonationType ExchangeImpersonation;
        [MessageHeader(Namespace = Ews.Types)] public MailboxCultureType MailboxCulture;
        [MessageHeader(Namespace = Ews.Types)] public RequestServerVersion RequestVersion;
        [MessageHeader(Namespace = Ews.Types)] public TimeZoneContextType TimeZoneContext;
        [MessageHeader(Namespace = Ews.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = Ews.Types)] public ManagementRoleType ManagementRole;
        [MessageBodyMember(Namespace = Ews.Messages, Order = 0)] public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, MailboxCultureType mailboxCulture,
            RequestServerVersion requestVersion, TimeZoneContextType timeZoneContext, DateTimePrecisionType dateTimePrecision,
            ManagementRoleType managementRole, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            MailboxCulture = mailboxCulture;
            RequestVersion = requestVersion;
            TimeZoneContext = timeZoneContext;
            DateTimePrecision = dateTimePrecision;
            ManagementRole = managementRole;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// Name maps the body element FindItemResponse onto this field, because a C# member cannot
        /// share its enclosing class's name.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ews.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Ews.Types)] public class ExchangeImpersonationType { }
    /// <summary>
    /// XmlText writes Value as the element's text rather than as a child element.
    /// </summary>
    [XmlType(Namespace = Ews.Types)] public class MailboxCultureType { [XmlText] public string Value; }
    [XmlType(Namespace = Ews.Types)] public class RequestServerVersion { [XmlAttribute] public string Version; }
    [XmlType(Namespace = Ews.Types)] public class TimeZoneContextType { }
    [XmlType(Namespace = Ews.Types)] public class ManagementRoleType { }

    /// <summary>
    /// Enum members serialize by their names, so Seconds goes out as the text Seconds.
    /// </summary>
    [XmlType(Namespace = Ews.Types)]
    public enum DateTimePrecisionType { Seconds, Milliseconds }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)] public ItemResponseShapeType ItemShape;
        /// <summary>
        /// The element name follows the runtime type: a CalendarViewType instance is written as
        /// CalendarView, which is the only mapping given.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)] public BasePagingType Item;
        /// <summary>
        /// Written as a ParentFolderIds element holding one DistinguishedFolderId child, in the
        /// types namespace, for each array entry.
        /// </summary>
        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ews.Types)]
        public BaseFolderIdType[] ParentFolderIds;
        /// <summary>
        /// Written as the Traversal attribute of FindItem; left unset, it is Shallow, the first
        /// member.
        /// </summary>
        [XmlAttribute] public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = Ews.Types)] public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }
    [XmlType(Namespace = Ews.Types)] public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

    /// <summary>
    /// XmlInclude tells the serializer about the derived view type, so a field typed as the base
    /// can hold it.
    /// </summary>
    [XmlType(Namespace = Ews.Types)]
    [XmlInclude(typeof(CalendarViewType))]
    public abstract class BasePagingType
    {
        /// <summary>
        /// By the XmlSerializer Specified convention, the attribute is written only when
        /// MaxEntriesReturnedSpecified is true, and the flag itself never appears in the XML.
        /// </summary>
        [XmlAttribute] public int MaxEntriesReturned;
        [XmlIgnore] public bool MaxEntriesReturnedSpecified;
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// Both bounds go out as xs:dateTime attributes, and their DateTimeKind decides whether an
        /// offset, a Z or neither is written.
        /// </summary>
        [XmlAttribute] public DateTime StartDate;
        [XmlAttribute] public DateTime EndDate;
    }

    [XmlType(Namespace = Ews.Types)]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ews.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        /// <summary>
        /// Serialized by member name, for example calendar.
        /// </summary>
        [XmlAttribute] public DistinguishedFolderIdNameType Id;
    }

    /// <summary>
    /// The members are lowercase because their names are the values sent on the wire.
    /// </summary>
    [XmlType(Namespace = Ews.Types)] public enum DistinguishedFolderIdNameType { calendar, contacts, inbox, tasks }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Ews.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// FindItemResponseMessage elements are read as FindItemResponseMessageType, and the array
        /// holds them through the base type.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = Ews.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText;
        public string ResponseCode;
        /// <summary>
        /// ResponseClass tells Success, Warning and Error apart, while MessageText and ResponseCode
        /// carry the server's detail.
        /// </summary>
        [XmlAttribute] public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Ews.Types)] public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemParentType
    {
        /// <summary>
        /// Typed as object: the Items element is read as ArrayOfRealItemsType, so readers must cast
        /// Item to reach the calendar items.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType), Namespace = Ews.Types)]
        public object Item;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Each CalendarItem element becomes a CalendarItemType, the only item kind mapped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items;
    }

    [XmlType(Namespace = Ews.Types)]
    [XmlInclude(typeof(CalendarItemType))]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;
        /// <summary>
        /// Categories arrive as child String elements. IsNullable false means a null entry is left
        /// out rather than written as nil.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)] public string[] Categories;
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemIdType
    {
        /// <summary>
        /// Id and ChangeKey are attributes of the ItemId element, not child elements.
        /// </summary>
        [XmlAttribute] public string Id;
        [XmlAttribute] public string ChangeKey;
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarItemType : ItemType
    {
        /// <summary>
        /// Start and End are read from xs:dateTime text, so their kind follows any offset or Z the
        /// server gives.
        /// </summary>
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }
}
