// The site's SOAP proxy of Reporting Services' ReportService2010 endpoint, with the calls that
// Tickets.UploadReports makes.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace TicketM.ReportService
{
    /// <summary>
    /// Binds the proxy to the report server's SOAP namespace. Every call below qualifies its
    /// request and response elements with the same constant, so this constant must match the
    /// namespace the server uses.
    /// </summary>
    [WebServiceBinding(Name = "ReportingService2010Soap", Namespace = ReportingService2010.Namespace)]
    public class ReportingService2010 : SoapHttpClientProtocol
    {
        public const string Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";

        [SoapDocumentMethod(Namespace + "/ListChildren", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("CatalogItems")]
        public CatalogItem[] ListChildren(string ItemPath, bool Recursive)
        {
            // Invoke serializes the two arguments as the wrapped ListChildren request. It returns
            // the reply's values in order, and element 0 is the CatalogItems array.
            return (CatalogItem[])Invoke("ListChildren", new object[] { ItemPath, Recursive })[0];
        }

        [SoapDocumentMethod(Namespace + "/CreateFolder", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateFolder(string Folder, string Parent, Property[] Properties)
        {
            // Element 0 of the reply is the ItemInfo of the new folder, read into a CatalogItem.
            return (CatalogItem)Invoke("CreateFolder", new object[] { Folder, Parent, Properties })[0];
        }

        [SoapDocumentMethod(Namespace + "/CreateCatalogItem", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateCatalogItem(string ItemType, string Name, string Parent, bool Overwrite,
            [XmlElement(DataType = "base64Binary")] byte[] Definition, Property[] Properties, out Warning[] Warnings)
        {
            // The XmlElement attribute on Definition makes the bytes travel as base64 text in the
            // request.
            object[] results = Invoke("CreateCatalogItem", new object[] { ItemType, Name, Parent, Overwrite, Definition, Properties });
            // Invoke returns the return value first and then each out parameter in order, so index
            // 1 holds Warnings and index 0 holds the created item.
            Warnings = (Warning[])results[1];
            return (CatalogItem)results[0];
        }
    }

    /// <summary>
    /// Only Name is mapped here. The XML serializer skips any other element of a catalog item in
    /// the response.
    /// </summary>
    [XmlType(Namespace = ReportingService2010.Namespace)]
    public class CatalogItem
    {
        public string Name;
    }

    [XmlType(Namespace = ReportingService2010.Namespace)]
    public class Property
    {
        public string Name;
        public string Value;
    }

    [XmlType(Namespace = ReportingService2010.Namespace)]
    public class Warning
    {
        public string Message;
    }
}
