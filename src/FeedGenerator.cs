/*
 * Builds an RSS 2.0 document from the result rows of one saved or user query, writing sequentially
 * through a caller-supplied XmlTextWriter. WriteStream is the only public entry point: it looks up
 * entity metadata by type code, then writes the channel header, image, list extensions, the
 * optional entity definition, one item per result node and the closing elements, in that order,
 * because start and end calls must nest correctly on the shared writer. Each item carries a title,
 * a link, an HTML table description wrapped in CDATA, a publication date, a non-permalink guid,
 * namespaced copies of the chosen columns and, when serializeObject is set, the raw row XML. URLs
 * are built from the current HTTP request, so an HttpContext must exist.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Globalization;
using System.Collections;
using System.Text;

using LORRATRO.MetadataService;

namespace LORRATRO 
{
	/// <summary>
	/// Generates an RSS stream.
	/// </summary>
	public class FeedGenerator
	{
		/// <summary>
		/// Shared output for every method. Its open-element nesting is the state the methods hand
		/// to one another, so each WriteStart must be matched by a WriteEnd in the right order.
		/// </summary>
		private XmlTextWriter xmlWriter;
		private static string crmNamespace = "http://schemas.microsoft.com/crm/2006/ListExtensions";
		private static string entityNamespace = "http://schemas.microsoft.com/crm/2006/Entities";
		private static string schemaNamespace = "http://schemas.microsoft.crom/crm/2006/CoreTypes";
		private static string cfNamespace = "http://www.microsoft.com/schemas/rss/core/2005";
		/// <summary>
		/// Inline CSS for the label cell and the value cell of each description table row built by
		/// GetTableRow.
		/// </summary>
		private static string leftStyle = "background-color:#f2f2f6;color:black;border:0px solid #abc0e7;height:18px;vertical-align:middle;padding:2px;font-size:11px;font-weight:normal;";
		private static string rightStyle = "background-color:white;color:#7288ac;border:0px solid #abc0e7;height:18px;vertical-align:middle;padding:2px;font-size:11px;font-weight:normal;";
		/// <summary>
		/// Chooses "?q=" or "?u=" in the channel link, so the link points back at the same kind of
		/// query.
		/// </summary>
		private bool isSystemQuery;
		/// <summary>
		/// When true, the entity schema and each row's raw XML are embedded in the feed.
		/// </summary>
		private bool serializeObject;

		/// <summary>
		/// Only configures indentation and namespace support; nothing is written until WriteStream
		/// is called.
		/// </summary>
		public FeedGenerator(XmlTextWriter writer, bool isSystemQuery, bool serializeObject)
		{
			xmlWriter = writer;
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.Indentation = 4;
			xmlWriter.IndentChar = ' ';
			xmlWriter.Namespaces = true;
			this.isSystemQuery = isSystemQuery;
			this.serializeObject = serializeObject;
		}

		/// <summary>
		/// Opens the document, the rss root with four prefix declarations and the channel element,
		/// which stays open until WriteChannelFooter. The channel link is scheme, host and port
		/// plus the request path plus the query marker and id, e.g. path /rss/feed.aspx with a
		/// system query id X gives /rss/feed.aspx?q=X after the authority.
		/// </summary>
		private void WriteChannelHeader(string queryName, string queryId)
		{
			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("rss");
			xmlWriter.WriteAttributeString("version", "2.0");

			xmlWriter.WriteAttributeString("xmlns", "mscrm", null, entityNamespace);
			xmlWriter.WriteAttributeString("xmlns", "crmlist", null, crmNamespace);
			xmlWriter.WriteAttributeString("xmlns", "cf", null, cfNamespace);
			xmlWriter.WriteAttributeString("xmlns", "crms", null, schemaNamespace);

            String queryString = isSystemQuery ? "?q=" : "?u=";
			xmlWriter.WriteStartElement("channel");
			xmlWriter.WriteElementString("title", queryName);
			xmlWriter.WriteElementString("link", HttpUtility.HtmlEncode(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + HttpContext.Current.Request.Path + queryString + queryId));
			xmlWriter.WriteElementString("description", queryName);
			xmlWriter.WriteElementString("language", "en-us");
			// The "r" format yields the RFC 1123 form RSS expects; both dates are the generation
			// time in UTC.
			xmlWriter.WriteElementString("pubDate", DateTime.UtcNow.ToString("r"));
			xmlWriter.WriteElementString("lastBuildDate", DateTime.UtcNow.ToString("r"));
			// RSS ttl is in minutes, so readers are told to refresh after one minute.
			xmlWriter.WriteElementString("ttl", XmlConvert.ToString(1));
			xmlWriter.WriteElementString("category", "Line of business data");
			xmlWriter.WriteElementString("generator", "Microsoft Dynamics CRM 4.0 RSS Feeds");

			// Pushes the header to the response output before the items are processed.
			xmlWriter.Flush();
		}

		/// <summary>
		/// WriteEndElement closes the channel; WriteEndDocument closes the still-open rss root.
		/// </summary>
		private void WriteChannelFooter()
		{
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
		}

		/// <summary>
		/// Picks a per-entity image named by object type code, e.g. code 1 gives /_imgs/wm_1.gif at
		/// 80x60, and falls back to /rss/rss.jpg at 79x66 when that file is not on disk under the
		/// site root.
		/// </summary>
		private void WriteChannelImage(CrmMetadataEntity md)
		{
			string pathToImage = "/_imgs/wm_" + md.ObjectTypeCode.ToString() + ".gif";
			int width = 80;
			int height = 60;

			// use the generic image (rss.jpg) if the entity specific image does not exist
			if (!File.Exists(HttpContext.Current.Server.MapPath(pathToImage)))
			{
				pathToImage = "/rss/rss.jpg";
				width = 79;
				height = 66;
			}

			xmlWriter.WriteStartElement("image");
			xmlWriter.WriteElementString("title", "Microsoft Dynamics CRM 4.0");
			xmlWriter.WriteElementString("width", XmlConvert.ToString(width));
			xmlWriter.WriteElementString("height", XmlConvert.ToString(height));
			xmlWriter.WriteElementString("link", HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority));
			xmlWriter.WriteElementString("url", HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + pathToImage);
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes the list-view extension: treatAs "list", then a listinfo element holding sort
		/// entries followed by group entries. Columns without metadata are left out of both.
		/// </summary>
		private void WriteListExtensions(CrmMetadataEntity md, ArrayList cellNames)
		{
			xmlWriter.WriteElementString("treatAs", cfNamespace, "list");
			xmlWriter.WriteStartElement("listinfo", cfNamespace);

			// "Recently Updated" sort
			CrmMetadataAttribute attributeMetadata = md.GetAttribute("modifiedon");
			// The modifiedon sort is written first and flagged as the default; if modifiedon is
			// also a column it appears again without the flag.
			if (attributeMetadata != null)
			{
				WriteSortExtension(attributeMetadata, true);
			}

			// "sort" column list
			foreach (string colName in cellNames)
			{
				attributeMetadata = md.GetAttribute(colName);
				if (attributeMetadata != null)
				{
					WriteSortExtension(attributeMetadata);
				}
			}

			// "group" permissable column list
			foreach (string colName in cellNames)
			{
				attributeMetadata = md.GetAttribute(colName);
				if (attributeMetadata != null)
				{
					// Only picklist, state and status columns become group options.
					switch (attributeMetadata.Type)
					{
						case AttributeType.Picklist:
						case AttributeType.State:
						case AttributeType.Status:
							WriteGroupExtension(attributeMetadata);
							break;
					}
				}
			}

			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Emits the schema: an entity element with name, display name and type code, and one
		/// attribute child per non-virtual attribute that has a display name. The type is "crms:"
		/// plus the lowercased enum name, e.g. DateTime becomes crms:datetime.
		/// </summary>
		private void WriteEntityDefinition(CrmMetadataEntity md)
		{
			xmlWriter.WriteStartElement("entity", schemaNamespace);
			xmlWriter.WriteAttributeString("name", md.SchemaName);
			xmlWriter.WriteAttributeString("display", md.DisplayName);
			xmlWriter.WriteAttributeString("otc", md.ObjectTypeCode.ToString());

			foreach (CrmMetadataAttribute attr in md.Attributes)
			{
				// skip virtual attributes & attributes w/o display names
				if ((attr.Type != AttributeType.Virtual) && (attr.DisplayName != null))
				{
					xmlWriter.WriteStartElement("attribute");
					xmlWriter.WriteAttributeString("name", attr.SchemaName);
					xmlWriter.WriteAttributeString("display", HttpUtility.HtmlEncode(attr.DisplayName));
					xmlWriter.WriteAttributeString("type", "crms:" + attr.Type.ToString().ToLower());
					xmlWriter.WriteEndElement();
				}
			}

			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// An attribute with no display name produces no group element.
		/// </summary>
		private void WriteGroupExtension(CrmMetadataAttribute attributeMetadata)
		{
			// skip attributes w/o display names
			if (attributeMetadata.DisplayName == null) return;

			xmlWriter.WriteStartElement("group", cfNamespace);
			xmlWriter.WriteAttributeString("ns", crmNamespace);
			xmlWriter.WriteAttributeString("element", attributeMetadata.SchemaName);
			xmlWriter.WriteAttributeString("label", HttpUtility.HtmlEncode(attributeMetadata.DisplayName));
			xmlWriter.WriteEndElement();
		}

		private void WriteSortExtension(CrmMetadataAttribute attributeMetadata)
		{
			WriteSortExtension(attributeMetadata, false);
		}

		/// <summary>
		/// The data-type is "date" only for DateTime attributes and "text" for every other type,
		/// numbers included; default="true" is added only when isDefault is set.
		/// </summary>
		private void WriteSortExtension(CrmMetadataAttribute attributeMetadata, bool isDefault)
		{
			// skip attributes w/o display names
			if (attributeMetadata.DisplayName == null) return;

			xmlWriter.WriteStartElement("sort", cfNamespace);
			xmlWriter.WriteAttributeString("ns", crmNamespace);
			xmlWriter.WriteAttributeString("element", attributeMetadata.SchemaName);
			switch (attributeMetadata.Type)
			{
				case AttributeType.DateTime:
					xmlWriter.WriteAttributeString("data-type", "date");
					break;
				default:
					xmlWriter.WriteAttributeString("data-type", "text");
					break;
			}
			xmlWriter.WriteAttributeString("label", HttpUtility.HtmlEncode(attributeMetadata.DisplayName));
			if (isDefault)
			{
				xmlWriter.WriteAttributeString("default", "true");
			}
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Parses the createdon text with the current culture and rewrites it in RFC 1123 form; no
		/// pubDate is written when createdon is absent, and text that does not parse throws.
		/// </summary>
		private void WritePubDate(XmlNode item)
		{
			XmlNode created = item.SelectSingleNode("createdon");
			if (created != null)
			{
				DateTime localTime = DateTime.Parse(created.InnerXml);
				xmlWriter.WriteElementString("pubDate", localTime.ToString("r"));
			}
		}

		/// <summary>
		/// Both arguments are inserted without encoding, so callers must HTML-encode them; the
		/// label cell is fixed at 120px and does not wrap.
		/// </summary>
		private string GetTableRow(string leftData, string rightData)
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append("<tr>");
			retVal.AppendFormat("<td nowrap width='120px' style='{0}'>{1}</td>", leftStyle, leftData);
			retVal.AppendFormat("<td style='{0}'>{1}</td>", rightStyle, rightData);
			retVal.Append("</tr>");
			return retVal.ToString();
		}

		/// <summary>
		/// For each child of the row whose name is in cellNames, writes an element of the same name
		/// in the list-extension namespace holding display text, in the row's child order.
		/// </summary>
		private void WriteCrmAttributes(CrmMetadataEntity md, XmlNode item, ArrayList cellNames)
		{
			XmlNodeList nodeList = item.ChildNodes;

			foreach (XmlNode node in nodeList)
			{
				if (!cellNames.Contains(node.Name)) continue;

				string nodeName = node.Name;
				CrmMetadataAttribute attributeMetadata = md.GetAttribute(nodeName);

				// Stays empty when the switch throws, e.g. null metadata or a missing
				// formattedvalue or date attribute, and the element is still written empty.
				string nodeValue = "";
				try
				{
					switch (attributeMetadata.Type)
					{
						case AttributeType.Boolean:
						case AttributeType.Picklist:
						case AttributeType.State:
						case AttributeType.Status:
							if (node.Attributes.GetNamedItem("name") != null)
								nodeValue = node.Attributes.GetNamedItem("name").InnerXml;
							else if (node.Attributes.GetNamedItem("formattedvalue") != null)
								nodeValue = node.Attributes.GetNamedItem("formattedvalue").InnerXml;
							break;
						case AttributeType.Customer:
						case AttributeType.Lookup:
						case AttributeType.Owner:
							if (node.Attributes.GetNamedItem("name") != null)
								nodeValue = node.Attributes.GetNamedItem("name").InnerXml;
							break;
						case AttributeType.Decimal:
						case AttributeType.Float:
						case AttributeType.Integer:
						case AttributeType.Money:
							nodeValue = node.Attributes.GetNamedItem("formattedvalue").InnerXml;
							break;
						// With date attribute D and time attribute T the value becomes "D @ T".
						case AttributeType.DateTime:
							nodeValue = node.Attributes.GetNamedItem("date").InnerXml + " @ " + node.Attributes.GetNamedItem("time").InnerXml;
							break;
						// Types not listed, such as strings, use the node's plain text.
						default:
							nodeValue = node.InnerText;
							break;
					}
				}
				catch (Exception)
				{
				}

				xmlWriter.WriteElementString(nodeName, crmNamespace, nodeValue);
			}
		}

		/// <summary>
		/// Builds the item's HTML description as a single table. Row order is the primary name
		/// link, created and modified rows, state and status, owner, the first of description or
		/// subject, then the remaining chosen columns. Each fixed row is skipped silently if its
		/// data or metadata is missing.
		/// </summary>
		private void WriteItemData(CrmMetadataEntity md, XmlNode item, XmlNode pfNode, XmlNode pkNode, ArrayList cellNames, string link)
		{
			//
			// Data which isn't a <td>
			//
			string[] miscPluggables = {
										"name",
										"fullname",
										"subject",
										"description"
									  };

			//
			// Userref lookups
			//
			string[] userPluggables = {
										"createdby",
										"modifiedby"
									  };

			//
			// Time related info shoujld be lumped together
			//
			string[] timePluggables = {
										"createdon",
										"modifiedon"
									  };

			//
			// Status info
			//
			string[] statusPluggables = {
											"statecode",
											"statuscode"
										};

			//
			// Body of the item
			//
			string[] descPluggables = {
										"description",
										"subject"
									   };

			// 
			// Concat our array of predefined attributes, which are plugged in manually
			//
			ArrayList skipped = new ArrayList();
			// Names handled by the fixed rows or the title; the generic column loop below skips
			// them so they are not shown twice.
			skipped.AddRange(miscPluggables);
			skipped.AddRange(userPluggables);
			skipped.AddRange(timePluggables);
			skipped.AddRange(statusPluggables);
			skipped.AddRange(descPluggables);

			//
			// These names should be ignored when we loop over the cell list.
			// This isn't the same as the 'skipped' list since these attributes are crm specific
			//
			ArrayList ownerAttributes = new ArrayList();
			// Ownership attributes are never shown by the generic loop; ownerid has its own row.
			ownerAttributes.AddRange(new string[] 
											{
												"owningbusinessunit",
												"owningteam",
												"owninguser",
												"ownerid"
											});

			//
			// Attribute metadata for the primary name field
			//
			CrmMetadataAttribute primaryNameAttribute = md.PrimaryDisplayAttribute;

			//
			// Determine if we care about the primary name
			//
			bool hasPrimaryName = cellNames.Contains(primaryNameAttribute.SchemaName);
			
			//
			// Create a big old string and return that
			//
			StringBuilder writer = new StringBuilder("<table style='width: 100%; font-size: 11pt; font-family : Tahoma, Verdana, Arial;'>");

			// The link is already HTML-encoded by GetItemLink, so it is inserted into the href
			// as-is.
			if (pfNode != null)
			{
				writer.Append(GetTableRow(HttpUtility.HtmlEncode(primaryNameAttribute.DisplayName), "<a href='" + link + "'>" + HttpUtility.HtmlEncode(pfNode.InnerText) + "</a>"));
			}

			// Pairs by index: createdon with createdby and modifiedon with modifiedby. A created
			// date D, time T and user N give the value "D at T by N" under the user attribute's
			// label; a missing user node throws and the row is dropped.
			for (int i=0; i<userPluggables.Length; i++)
			{
				XmlNode dateNode = item.SelectSingleNode(timePluggables[i]);
				XmlNode userNode = item.SelectSingleNode(userPluggables[i]);

				if (dateNode != null)
				{
					try
					{
						writer.Append(GetTableRow(HttpUtility.HtmlEncode(md.GetAttribute(userPluggables[i]).DisplayName), HttpUtility.HtmlEncode(dateNode.Attributes.GetNamedItem("date").InnerXml + " at " + dateNode.Attributes.GetNamedItem("time").InnerXml + " by " + userNode.Attributes.GetNamedItem("name").InnerXml)));
					}
					catch (Exception)
					{
					}
				}
			}

			// State and status rows show the node's name attribute, the label rather than the
			// code.
			for (int i=0; i<statusPluggables.Length; i++)
			{
				XmlNode statusNode = item.SelectSingleNode(statusPluggables[i]);

				if (statusNode != null)
				{
					try
					{
						writer.Append(GetTableRow(HttpUtility.HtmlEncode(md.GetAttribute(statusPluggables[i]).DisplayName), HttpUtility.HtmlEncode(statusNode.Attributes.GetNamedItem("name").InnerXml)));
					}
					catch (Exception)
					{
					}
				}
			}

			XmlNode ownerNode = item.SelectSingleNode("ownerid");
			if (ownerNode != null)
			{
				try
				{
					writer.Append(GetTableRow(HttpUtility.HtmlEncode(md.GetAttribute("ownerid").DisplayName), HttpUtility.HtmlEncode(ownerNode.Attributes.GetNamedItem("name").InnerXml)));
				}
				catch (Exception)
				{
				}
			}

			// The break means only the first of description or subject that exists is shown, even
			// if its row failed.
			for (int i=0; i<descPluggables.Length; i++)
			{
				XmlNode description = item.SelectSingleNode(descPluggables[i]);
				if (description != null)
				{
					try
					{
						writer.Append(GetTableRow(HttpUtility.HtmlEncode(md.GetAttribute(descPluggables[i]).DisplayName), HttpUtility.HtmlEncode(description.InnerText)));
					}
					catch (Exception)
					{
					}
					break;
				}
			}
			
			// Generic rows for the remaining chosen columns, in the row's child order.
			foreach (XmlNode node in item.ChildNodes)
			{
				//
				// Make sure we're only plugging in attribues the user wants and we haven't plugged in already
				//
				bool continueParse = (!skipped.Contains(node.LocalName)) && (cellNames.Contains(node.LocalName));
				if (!continueParse) continue;

				string cellName = "";
				string cellValue = "";

				//
				// Check for data types that we don't need to worry about
				//
				CrmMetadataAttribute attributeMetadata = md.GetAttribute(node.LocalName);

				if (attributeMetadata.Type == AttributeType.PrimaryKey) continue;
				if (attributeMetadata.Type == AttributeType.Virtual) continue;
				if ((attributeMetadata.SchemaName == primaryNameAttribute.SchemaName) && hasPrimaryName) continue;
				if (ownerAttributes.Contains(attributeMetadata.SchemaName)) continue;

				//
				// Parse to get the data though
				//
				XmlNode attributeNode = null;
				// Only these types yield a value; DateTime, string and other types leave
				// attributeNode null and get no row.
				switch (attributeMetadata.Type)
				{
					case AttributeType.Boolean:
					case AttributeType.Picklist:
					case AttributeType.State:
					case AttributeType.Status:
						if (node.Attributes.GetNamedItem("name") != null)
							attributeNode = node.Attributes.GetNamedItem("name");
						else if (node.Attributes.GetNamedItem("formattedvalue") != null)
							attributeNode = node.Attributes.GetNamedItem("formattedvalue");
						break;
					case AttributeType.Customer:
					case AttributeType.Lookup:
					case AttributeType.Owner:
						attributeNode = node.Attributes.GetNamedItem("name");
						break;
					case AttributeType.Decimal:
					case AttributeType.Float:
					case AttributeType.Integer:
					case AttributeType.Money:
						attributeNode = node.Attributes.GetNamedItem("formattedvalue");
						break;
					default:
						break;
				}

				//
				// Display the text
				//
				if (attributeNode != null)
				{
					cellValue = HttpUtility.HtmlEncode(attributeNode.InnerXml);
					try
					{
						cellName = HttpUtility.HtmlEncode(attributeMetadata.DisplayName);
						writer.Append(GetTableRow(cellName, cellValue));
					}
					catch (Exception)
					{
					}
				}
			}
			
			// The table goes into CDATA so its markup reaches the reader unescaped.
			writer.Append("</table>");
			
			xmlWriter.WriteStartElement("description");
			xmlWriter.WriteCData(writer.ToString());
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Copies the row's inner XML unescaped inside an element named after the entity.
		/// </summary>
		private void WriteCrmObject(CrmMetadataEntity md, XmlNode item)
		{
			xmlWriter.WriteStartElement(md.SchemaName, entityNamespace);
			xmlWriter.WriteRaw(item.InnerXml);
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Builds the item URL from the request authority and the editor page. Activities resolve
		/// their page from activitytypecode, and the literal "null" is used when that code is
		/// missing. Custom entities add editorUrlExtra, e.g. editor page U, id G and type code
		/// 10001 give /U?id=G&amp;etc=10001 after the authority.
		/// </summary>
		private string GetItemLink(CrmMetadataEntity md, string editorUrl, string editorUrlExtra, XmlNode node, XmlNode pkNode)
		{
			string crmUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
			string link = md.SchemaName;

			if (md.SchemaName == "activitypointer")
			{
				//
				// Note -- this is an activity, so we need to see what kind that it is and
				// use a UrlFinder.LookupActivityUrl to determine where to go
				//
				XmlNode activityTypeNode = node.SelectSingleNode("activitytypecode");
				if (activityTypeNode != null)
				{
					link = crmUrl + 
								   @"/" + 
								   UrlFinder.LookupActivityUrl(
									   Int32.Parse(
										   activityTypeNode.InnerXml,
										   CultureInfo.InvariantCulture)) + 
								   @"?id=" + 
								   pkNode.InnerXml + 
								   editorUrlExtra;
				}
				else
				{
					link = @"null";
				}
			}
			else
			{
				//
				// Note -- this is a standard work item, so we can link to it
				//
				if (md.IsCustomEntity)
				{
					link = crmUrl + 
							@"/" + 
							editorUrl + 
							@"?id=" + 
							pkNode.InnerXml + 
							editorUrlExtra;
				}
				else
				{
					link = crmUrl + 
						   @"/" + 
						   editorUrl + 
						   @"?id=" + 
						   pkNode.InnerXml;
				}
			}

			//
			// Note -- always return an HTML encoded link
			//
			return HttpUtility.HtmlEncode(link);
		}
		/// <summary>
		/// Writes one item: title ("No title" when the primary name is absent), link, description,
		/// pubDate, guid, list-extension values and optionally the raw object, then closes the
		/// item.
		/// </summary>
		private void WriteItem(CrmMetadataEntity md, XmlNode item, ArrayList cellNames, string primaryKeyName, string primaryAttributeName, string editorUrl, string editorUrlExtra)
		{
			XmlNode pkNode = item.SelectSingleNode(primaryKeyName);
			XmlNode pfNode = item.SelectSingleNode(primaryAttributeName);

			xmlWriter.WriteStartElement("item");
			
			string link = GetItemLink(
						   md,
						   editorUrl,
						   editorUrlExtra,
						   item,
						   pkNode);

			xmlWriter.WriteElementString("title", pfNode != null ? pfNode.InnerText : "No title");
			xmlWriter.WriteElementString("link", HttpUtility.HtmlDecode(link));

			WriteItemData(md, item, pfNode, pkNode, cellNames, link);
			WritePubDate(item);

			xmlWriter.WriteStartElement("guid");
			// The guid is the same URL as the link and is marked as not a permalink.
			xmlWriter.WriteAttributeString("isPermaLink", "false");
			xmlWriter.WriteString(HttpUtility.HtmlDecode(link));
			xmlWriter.WriteEndElement();

			WriteCrmAttributes(md, item, cellNames);

			if (serializeObject) WriteCrmObject(md, item);

			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Metadata, primary field names and the editor URL are resolved once and reused for every
		/// item.
		/// </summary>
		private void WriteItems(CrmMetadataEntity md, XmlNodeList items, ArrayList cellNames)
		{
			CrmMetadataAttribute primaryNameAttribute = md.PrimaryDisplayAttribute;
			CrmMetadataAttribute primaryKeyAttribute = md.PrimaryKeyAttribute;

			string editorUrl = UrlFinder.LookupUrl(md);
			string editorUrlExtra = "";

			// Only custom entities carry the type code, e.g. code 10001 gives "&etc=10001".
			if (md.IsCustomEntity)
				editorUrlExtra = "&etc=" + md.ObjectTypeCode.ToString();

			foreach (XmlNode item in items)
			{
				WriteItem(md, item, cellNames, primaryKeyAttribute.SchemaName, primaryNameAttribute.SchemaName, editorUrl, editorUrlExtra);
			}
		}

		/// <summary>
		/// Parses the fetch result and writes an RSS stream to the current HTTP context.
		/// </summary>
		public void WriteStream(int objectTypeCode, string queryName, string queryId, XmlNodeList items, ArrayList cellNames)
		{
			// The sections below must run in this order to produce valid nesting.
			CrmMetadataEntity md = CrmMetadataCache.ByCode(objectTypeCode);

			WriteChannelHeader(queryName, queryId);
			WriteChannelImage(md);
			WriteListExtensions(md, cellNames);

			if (serializeObject) WriteEntityDefinition(md);

			WriteItems(md, items, cellNames);
			WriteChannelFooter();
		}
	}
}
