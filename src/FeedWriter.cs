/*
 * Resolves a saved or user query by id through the CRM web service, reshapes its fetch query, runs
 * it and streams the rows as RSS using FeedGenerator. Both public methods go through GetFeed,
 * which reads the query record, takes the columns from its layout, rewrites the fetch to return
 * all attributes, newest first and at most 50 rows, executes it, sets the response to UTF-8 XML
 * and hands the result nodes over. The service instance comes from a CrmHelper created in the
 * constructor.
 */
using System;
using System.Web;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Security;

using LORRATRO.CrmService;

namespace LORRATRO 
{
	/// <summary>
	/// Writes an RSS stream.
	/// </summary>
	public class FeedWriter
	{
		private CrmHelper oHelper;
		private CrmService.CrmService oService;

		public FeedWriter()
		{
			oHelper = new CrmHelper();
			oService = oHelper.oCrmService;
		}

		/// <summary>
		/// The stored fetch is HTML-decoded before parsing, and the entity node is matched by
		/// lowercased schema name. A null XmlResolver stops external resources being resolved
		/// during loading. Existing sort orders are replaced by modifiedon descending only when the
		/// entity has that attribute.
		/// </summary>
		private string RewriteFetchXml(int objectTypeCode, XmlNode rawFetchNode)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			xmlDocument.LoadXml(HttpUtility.HtmlDecode(rawFetchNode.InnerXml));

			CrmMetadataEntity md = CrmMetadataCache.ByCode(objectTypeCode);
			XmlNode entityNode = xmlDocument.SelectSingleNode("/fetch/entity[@name='" + md.SchemaName.ToLower() + "']");
			AddAllAttributesToFetch(xmlDocument, entityNode);

			CrmMetadataAttribute attributeMetadata = md.GetAttribute("modifiedon");

			//
			// Hack the fetch to include sorting information
			//
			if (attributeMetadata != null)
			{
				XmlNodeList orderNodes = entityNode.SelectNodes("order");
				foreach(XmlNode orderNode in orderNodes)
				{
					entityNode.RemoveChild(orderNode);
				}

				XmlNode orderingElement = xmlDocument.CreateNode(XmlNodeType.Element, "order", "");
				XmlAttribute attributeAttribute = xmlDocument.CreateAttribute("attribute");
				attributeAttribute.Value = "modifiedon";
				XmlAttribute descendingAttribute = xmlDocument.CreateAttribute("descending");
				descendingAttribute.Value = "true";

				orderingElement.Attributes.Append(attributeAttribute);
				orderingElement.Attributes.Append(descendingAttribute);

				entityNode.AppendChild(orderingElement);
			}

			LimitFetchSize(xmlDocument);

			return xmlDocument.InnerXml;
		}

		/// <summary>
		/// Limits results to the first page of 50 rows. Appending an attribute that already exists
		/// replaces it, so any page or count already in the query is overridden.
		/// </summary>
		private static void LimitFetchSize(XmlDocument xmlDocument)
		{
			XmlNode fetchNode = xmlDocument.SelectSingleNode("/fetch");
			XmlAttribute pageAttribute = xmlDocument.CreateAttribute("page");
			pageAttribute.Value = "1";

			XmlAttribute countAttribute = xmlDocument.CreateAttribute("count");
			countAttribute.Value = "50";

			fetchNode.Attributes.Append(pageAttribute);
			fetchNode.Attributes.Append(countAttribute);
		}

		/// <summary>
		/// "//attribute" searches the whole document, but only direct children of the entity are
		/// removed; linked-entity columns stay. The added all-attributes element makes every column
		/// come back.
		/// </summary>
		private static void AddAllAttributesToFetch(XmlDocument xmlDocument, XmlNode entityNode)
		{
			XmlNodeList selectedAttributes = entityNode.SelectNodes("//attribute");
			foreach (XmlNode attribute in selectedAttributes)
			{
				if (attribute.ParentNode == entityNode)
				{
					entityNode.RemoveChild(attribute);
				}
			}

			XmlNode allAttributes = xmlDocument.CreateNode(XmlNodeType.Element, "all-attributes", "");
			entityNode.AppendChild(allAttributes);
		}

		private string GetFetchXml(string queryId, bool isSystemQuery)
		{
			string queryType = isSystemQuery ? "savedquery" : "userquery";

			// The id is escaped before being embedded in the attribute value.
			string fetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical'>" +
				"    <entity name='" + queryType + "'>" +
				"        <attribute name='" + queryType + "id'/>" +
				"        <attribute name='fetchxml'/>" +
				"        <attribute name='layoutxml'/>" +
				"        <attribute name='name'/>" +
				"        <attribute name='returnedtypecode'/>" +
				"        <filter type='and'>" +
				"            <condition attribute='" + queryType + "id' operator='eq' value='" + SecurityElement.Escape(queryId) + "'/>" +
				"        </filter>" +
				"    </entity>" +
				"</fetch>";

			return oService.Fetch(fetchXml);
		}

		private string GetUserFetchXml(string queryId)
		{
			return GetFetchXml(queryId, false);
		}

		private string GetSystemFetchXml(string queryId)
		{
			return GetFetchXml(queryId, true);
		}

		/// <summary>
		/// Fills the outputs from the first result row; an unknown id leaves the nodes null and the
		/// dereferences below throw.
		/// </summary>
		private void GetFetchDetails(
			bool isSystemQuery, 
			string queryId, 
			ref XmlNode fetchNode, 
			ref string layoutXml, 
			ref string name, 
			ref int type)
		{
			string fetchData = (isSystemQuery) ? GetSystemFetchXml(queryId) : GetUserFetchXml(queryId);

			XmlDocument fetchDataNode = new XmlDocument();
			fetchDataNode.LoadXml(fetchData);

			XmlNode layoutXmlNode = fetchDataNode.SelectSingleNode("/resultset/result/layoutxml");	
			XmlNode nameNode = fetchDataNode.SelectSingleNode("/resultset/result/name");
			XmlNode returnedTypeCodeNode = fetchDataNode.SelectSingleNode("/resultset/result/returnedtypecode");
			fetchNode = fetchDataNode.SelectSingleNode("/resultset/result/fetchxml");

			layoutXml = HttpUtility.HtmlDecode(layoutXmlNode.InnerXml);
			name = nameNode.InnerText;
			type = Int32.Parse(returnedTypeCodeNode.InnerXml, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Column list: the grid's jump attribute first, then each cell name once in document
		/// order, e.g. jump "name" with cells name and createdon gives [name, createdon].
		/// </summary>
		private ArrayList GetFeedAttributes(string layoutXml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(layoutXml);

			ArrayList feedAttributes = new ArrayList();
			XmlNode jumpNode = doc.SelectSingleNode("/grid/@jump");
			feedAttributes.Add(jumpNode.InnerXml);

			XmlNodeList cellNodes = doc.SelectNodes("//cell");
			foreach (XmlNode cellNode in cellNodes)
			{
				string cellName = cellNode.Attributes.GetNamedItem("name").InnerXml;
				if (!feedAttributes.Contains(cellName)) feedAttributes.Add(cellName);
			}

			return feedAttributes;
		}

		private void GetFeed(string queryId, bool isSystemQuery, bool serializeObject)
		{
			XmlNode fetchNode = null;
			string layoutXml = null;
			string name = null;
			int returnedTypeCode = 0;

			GetFetchDetails(isSystemQuery, queryId, ref fetchNode, ref layoutXml, ref name, ref returnedTypeCode);

			ArrayList feedAttributes = GetFeedAttributes(layoutXml);

			string rewrittenFetchXml = RewriteFetchXml(returnedTypeCode, fetchNode);
			string resultFetchXml = oService.Fetch(rewrittenFetchXml);

			XmlDocument fetchResult = new XmlDocument();
			fetchResult.LoadXml(resultFetchXml);
			XmlNodeList items = fetchResult.SelectNodes("//result");

			HttpContext.Current.Response.ContentType = "text/xml";
			HttpContext.Current.Response.Charset = "utf-8";

			// The writer wraps the response output, so the feed streams straight to the client.
			FeedGenerator writer = new FeedGenerator(new XmlTextWriter(HttpContext.Current.Response.Output), isSystemQuery, serializeObject);
			writer.WriteStream(returnedTypeCode, name, queryId, items, feedAttributes);
		}
		
		public void WriteSystemFeed(string queryId, bool serializeObject)
		{
			GetFeed(queryId, true, serializeObject);
		}

		public void WriteUserFeed(string queryId, bool serializeObject)
		{
			GetFeed(queryId, false, serializeObject);
		}
	}
}
