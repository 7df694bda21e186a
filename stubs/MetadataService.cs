// Stand-in for the CRM 4.0 server's metadata web service, which can't be had here:
// RetrieveEntity reads an entity's metadata from the local data file that Url names.
using System;
using System.Collections;
using System.Xml;

namespace LORRATRO.MetadataService
{
	public enum AttributeType
	{
		Boolean, Customer, DateTime, Decimal, Float, Integer, Lookup, Memo,
		Money, Owner, Picklist, PrimaryKey, State, Status, String, Virtual
	}

	public class AttributeMetadata
	{
		public string LogicalName;
		public string DisplayName;
		public AttributeType AttributeType;
	}

	public class EntityMetadata
	{
		public string LogicalName;
		public string DisplayName;
		public int ObjectTypeCode;
		public bool IsCustomEntity;
		public string PrimaryField;
		public string PrimaryKey;
		public AttributeMetadata[] Attributes;
	}

	public class MetadataService
	{
		public string Url;

		public EntityMetadata RetrieveEntity(int objectTypeCode)
		{
			XmlElement entity = (XmlElement)CrmService.CrmService.Load(Url).SelectSingleNode("/crm/entity[@otc='" + objectTypeCode + "']");
			if (entity == null) throw new ArgumentException("No entity has the object type code " + objectTypeCode);

			EntityMetadata metadata = new EntityMetadata();
			metadata.LogicalName = entity.GetAttribute("name");
			metadata.DisplayName = entity.GetAttribute("display");
			metadata.ObjectTypeCode = objectTypeCode;
			// Here the custom flag is derived from the code being 10000 or more, whereas the CRM
			// server reports it from the entity's own definition.
			metadata.IsCustomEntity = objectTypeCode >= 10000;
			metadata.PrimaryField = entity.GetAttribute("field");
			metadata.PrimaryKey = entity.GetAttribute("key");

			ArrayList attributes = new ArrayList();
			foreach (XmlElement attribute in entity.SelectNodes("attribute"))
			{
				AttributeMetadata attributeMetadata = new AttributeMetadata();
				attributeMetadata.LogicalName = attribute.GetAttribute("name");
				attributeMetadata.DisplayName = attribute.HasAttribute("display") ? attribute.GetAttribute("display") : null;
				attributeMetadata.AttributeType = (AttributeType)Enum.Parse(typeof(AttributeType), attribute.GetAttribute("type"));
				attributes.Add(attributeMetadata);
			}
			metadata.Attributes = (AttributeMetadata[])attributes.ToArray(typeof(AttributeMetadata));
			return metadata;
		}
	}
}
