// Stand-in for the report server: Reporting Services' ReportService2010 SOAP endpoint, served as
// /reportserver/ReportService2010.asmx. The catalog is kept as folders and files under
// $STUBS_DATA/reports: a catalog folder is a folder, a report a file holding its definition.
using System;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ReportServer
{
    [WebService(Namespace = Namespace)]
    [WebServiceBinding(Name = "ReportingService2010Soap", Namespace = Namespace)]
    public class ReportingService2010 : WebService
    {
        public const string Namespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";

        private static string Catalog
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? ".", "reports"); }
        }

        // The local folder of an existing catalog folder, such as "/TfsReports/Collection/Project".
        private static string Folder(string itemPath)
        {
            string folder = Catalog + itemPath.TrimEnd('/');
            if (!itemPath.StartsWith("/") || !Directory.Exists(folder))
                throw new SoapException("The item '" + itemPath + "' cannot be found. (rsItemNotFound)", SoapException.ClientFaultCode);
            return folder;
        }

        /// <summary>
        /// Every file is typed Report, whatever ItemType created it, and only Name, Path and
        /// TypeName are filled. The report server keeps each item's own type.
        /// </summary>
        private static CatalogItem Item(string local)
        {
            return new CatalogItem
            {
                Name = Path.GetFileName(local),
                Path = local.Substring(Catalog.Length),
                TypeName = Directory.Exists(local) ? "Folder" : "Report",
            };
        }

        [WebMethod]
        [SoapDocumentMethod(Namespace + "/ListChildren", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("CatalogItems")]
        public CatalogItem[] ListChildren(string ItemPath, bool Recursive)
        {
            return Directory.GetFileSystemEntries(Folder(ItemPath), "*", Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(entry => !Path.GetFileName(entry).StartsWith(".")).OrderBy(entry => entry).Select(Item).ToArray();
        }

        [WebMethod]
        [SoapDocumentMethod(Namespace + "/CreateFolder", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateFolder(string Folder, string Parent, Property[] Properties)
        {
            // Properties are dropped in this stub, whereas the report server stores them with the
            // new folder.
            string folder = Path.Combine(ReportingService2010.Folder(Parent), Folder);
            if (Directory.Exists(folder) || File.Exists(folder))
                throw new SoapException("An item with the name '" + Folder + "' already exists. (rsItemAlreadyExists)", SoapException.ClientFaultCode);
            Directory.CreateDirectory(folder);
            return Item(folder);
        }

        [WebMethod]
        [SoapDocumentMethod(Namespace + "/CreateCatalogItem", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateCatalogItem(string ItemType, string Name, string Parent, bool Overwrite,
            [XmlElement(DataType = "base64Binary")] byte[] Definition, Property[] Properties, out Warning[] Warnings)
        {
            // ItemType and Properties are ignored, and the definition is stored unchecked with no
            // warnings. The report server validates the definition and may return warnings.
            string item = Path.Combine(Folder(Parent), Name);
            if (Directory.Exists(item) || (File.Exists(item) && !Overwrite))
                throw new SoapException("An item with the name '" + Name + "' already exists. (rsItemAlreadyExists)", SoapException.ClientFaultCode);
            File.WriteAllBytes(item, Definition);
            Warnings = new Warning[0];
            return Item(item);
        }
    }

    public class CatalogItem
    {
        public string Name;
        public string Path;
        public string TypeName;
    }

    public class Property
    {
        public string Name;
        public string Value;
    }

    public class Warning
    {
        public string Message;
    }
}
