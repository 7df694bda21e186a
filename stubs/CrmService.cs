// Stand-in for the CRM 4.0 server's CRM web service, which can't be had here:
// Fetch evaluates FetchXML (eq conditions, no link-entity joins) over the records of the local data file that Url names.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

namespace LORRATRO.CrmService
{
	public class CrmService
	{
		public string Url;

		internal static XmlDocument Load(string url)
		{
			XmlDocument data = new XmlDocument();
			data.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, url));
			return data;
		}

		public string Fetch(string fetchXml)
		{
			XmlDocument fetch = new XmlDocument();
			fetch.LoadXml(fetchXml);
			XmlElement entity = (XmlElement)fetch.SelectSingleNode("/fetch/entity");
			string entityName = entity.GetAttribute("name");
			XmlDocument data = Load(Url);
			XmlNode metadata = data.SelectSingleNode("/crm/entity[@name='" + entityName + "']");

			ArrayList rows = new ArrayList();
			foreach (XmlElement record in data.DocumentElement.SelectNodes(entityName))
			{
				if (Matches(record, entity)) rows.Add(record);
			}

			XmlElement order = (XmlElement)entity.SelectSingleNode("order");
			if (order != null) rows.Sort(new RecordComparer(order.GetAttribute("attribute"), order.GetAttribute("descending") == "true"));

			XmlElement fetchElement = fetch.DocumentElement;
			int count = fetchElement.HasAttribute("count") ? Int32.Parse(fetchElement.GetAttribute("count")) : rows.Count;
			int start = fetchElement.HasAttribute("page") ? (Int32.Parse(fetchElement.GetAttribute("page")) - 1) * count : 0;
			rows = rows.GetRange(Math.Min(start, rows.Count), Math.Max(0, Math.Min(count, rows.Count - start)));

			bool allAttributes = entity.SelectSingleNode("all-attributes") != null;
			XmlDocument result = new XmlDocument();
			result.AppendChild(result.CreateElement("resultset"));
			foreach (XmlElement record in rows)
			{
				XmlElement resultElement = result.CreateElement("result");
				result.DocumentElement.AppendChild(resultElement);
				foreach (XmlElement field in record.ChildNodes)
				{
					if (allAttributes || entity.SelectSingleNode("attribute[@name='" + field.Name + "']") != null)
						resultElement.AppendChild(Format(result, field, metadata == null ? null : metadata.SelectSingleNode("attribute[@name='" + field.Name + "']")));
				}
			}
			return result.OuterXml;
		}

		private static bool Matches(XmlElement record, XmlElement entity)
		{
			// Every condition under any filter must hold, so a filter of type or acts as an and in
			// this stub, unlike the CRM server, which honours the filter's type.
			foreach (XmlElement condition in entity.SelectNodes("filter//condition"))
			{
				if (condition.GetAttribute("operator") != "eq") throw new NotSupportedException("operator " + condition.GetAttribute("operator"));
				XmlNode field = record.SelectSingleNode(condition.GetAttribute("attribute"));
				if (field == null || String.Compare(field.InnerText.Trim('{', '}'), condition.GetAttribute("value").Trim('{', '}'), true) != 0) return false;
			}
			return true;
		}

		// One attribute of a result, in the shape that the CRM server answers for its type.
		private static XmlElement Format(XmlDocument result, XmlElement field, XmlNode attribute)
		{
			XmlElement element = (XmlElement)result.ImportNode(field, false);
			element.InnerText = field.InnerText;
			string type = attribute == null ? "" : attribute.Attributes["type"].Value;
			// Numbers and dates are always formatted as en-US here, whereas the CRM server formats
			// them by the calling user's settings.
			CultureInfo culture = CultureInfo.GetCultureInfo("en-US");
			switch (type)
			{
				case "Boolean":
				case "Picklist":
				case "State":
				case "Status":
					XmlNode option = attribute.SelectSingleNode("option[@value='" + field.InnerText + "']");
					if (option != null) element.SetAttribute("name", option.InnerText);
					break;
				case "Decimal":
				case "Float":
				case "Integer":
				case "Money":
					string format = type == "Money" ? "C" : type == "Integer" ? "N0" : "N";
					element.SetAttribute("formattedvalue", Decimal.Parse(field.InnerText, CultureInfo.InvariantCulture).ToString(format, culture));
					break;
				case "DateTime":
					DateTime dateTime = DateTime.Parse(field.InnerText, CultureInfo.InvariantCulture);
					element.SetAttribute("date", dateTime.ToString("d", culture));
					element.SetAttribute("time", dateTime.ToString("t", culture));
					break;
			}
			return element;
		}

		private class RecordComparer : IComparer
		{
			private string attribute;
			private bool descending;

			public RecordComparer(string attribute, bool descending)
			{
				this.attribute = attribute;
				this.descending = descending;
			}

			public int Compare(object x, object y)
			{
				string a = Value((XmlElement)x), b = Value((XmlElement)y);
				decimal numberA, numberB;
				int compared = Decimal.TryParse(a, out numberA) && Decimal.TryParse(b, out numberB) ? numberA.CompareTo(numberB) : String.CompareOrdinal(a, b);
				return descending ? -compared : compared;
			}

			private string Value(XmlElement record)
			{
				XmlNode field = record.SelectSingleNode(attribute);
				return field == null ? "" : field.InnerText;
			}
		}
	}
}
