// Stand-in for the generated Exchange Web Services proxy (outside code): only the types and members the Exchange
// plug-in calls, making a real SOAP FindItem call through System.ServiceModel.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS;

internal static class Ns
{
    public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
}

[ServiceContract(Namespace = Ns.Messages)]
[XmlSerializerFormat]
public interface ExchangeServicePortType
{
    [OperationContract(Action = Ns.Messages + "/FindItem", ReplyAction = "*")]
    FindItemResponse FindItem(FindItemRequest request);
}

public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
{
    public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
}

[MessageContract(IsWrapped = false)]
public class FindItemRequest
{
    [MessageHeader(Namespace = Ns.Types)]
    public DateTimePrecisionType DateTimePrecision;

    [MessageBodyMember(Namespace = Ns.Messages, Order = 0)]
    public FindItemType FindItem;

    public FindItemRequest()
    {
    }

    // The headers this plug-in leaves empty (impersonation, security context, culture, version, time zone) are not sent.
    public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestVersion,
        DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
    {
        DateTimePrecision = dateTimePrecision;
        FindItem = findItem;
    }
}

[MessageContract(IsWrapped = false)]
public class FindItemResponse
{
    [MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.Messages, Order = 0)]
    public FindItemResponseType FindItemResponse1;
}

public enum DateTimePrecisionType { Seconds, Milliseconds }

public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

public enum DistinguishedFolderIdNameType { calendar }

public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

public enum ResponseClassType { Success, Warning, Error }

[XmlType(Namespace = Ns.Messages)]
public class FindItemType
{
    public ItemResponseShapeType ItemShape;

    [XmlElement("CalendarView", typeof(CalendarViewType))]
    public object Item;

    [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types)]
    public BaseFolderIdType[] ParentFolderIds;

    [XmlAttribute]
    public ItemQueryTraversalType Traversal;
}

[XmlType(Namespace = Ns.Types)]
public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape;
}

[XmlType(Namespace = Ns.Types)]
public class BaseFolderIdType
{
}

[XmlType(Namespace = Ns.Types)]
public class DistinguishedFolderIdType : BaseFolderIdType
{
    [XmlAttribute]
    public DistinguishedFolderIdNameType Id;
}

[XmlType(Namespace = Ns.Types)]
public class CalendarViewType
{
    [XmlAttribute]
    public int MaxEntriesReturned;

    [XmlIgnore]
    public bool MaxEntriesReturnedSpecified;

    [XmlAttribute]
    public DateTime StartDate;

    [XmlAttribute]
    public DateTime EndDate;
}

[XmlType(Namespace = Ns.Messages)]
public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages;
}

[XmlType(Namespace = Ns.Messages)]
public class ArrayOfResponseMessagesType
{
    [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
    public ResponseMessageType[] Items;
}

[XmlType(Namespace = Ns.Messages)]
public class ResponseMessageType
{
    public string MessageText;

    public string ResponseCode;

    [XmlAttribute]
    public ResponseClassType ResponseClass;
}

[XmlType(Namespace = Ns.Messages)]
public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder;
}

[XmlType(Namespace = Ns.Messages)]
public class FindItemParentType
{
    [XmlElement("Items", typeof(ArrayOfRealItemsType), Namespace = Ns.Types)]
    public object Item;
}

[XmlType(Namespace = Ns.Types)]
public class ArrayOfRealItemsType
{
    [XmlElement("CalendarItem", typeof(CalendarItemType))]
    public ItemType[] Items;
}

[XmlType(Namespace = Ns.Types)]
public class ItemIdType
{
    [XmlAttribute]
    public string Id;
}

[XmlType(Namespace = Ns.Types)]
public class ItemType
{
    public ItemIdType ItemId;

    public string Subject;

    [XmlArrayItem("String", IsNullable = false)]
    public string[] Categories;
}

[XmlType(Namespace = Ns.Types)]
public class CalendarItemType : ItemType
{
    public DateTime Start;

    public DateTime End;

    public bool IsAllDayEvent;

    public string Location;
}
