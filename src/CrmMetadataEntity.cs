/*
 * Wraps one entity's metadata and, at construction, builds a list of attribute wrappers in the
 * order the metadata gives them and a table from each attribute's logical name to its wrapper. The
 * name, type code and custom flag are read straight from the metadata. The primary display and
 * primary key attributes are found by looking up the metadata's primary field and key names in
 * that table, so a name absent from the attributes gives null.
 */
using System;
using System.Collections;

using LORRATRO.MetadataService;

namespace LORRATRO
{
	/// <summary>
	/// An entity's metadata: its names, its attributes and its primary name and key.
	/// </summary>
	public class CrmMetadataEntity
	{
		private EntityMetadata metadata;
		private ArrayList attributes = new ArrayList();
		private Hashtable attributesByName = new Hashtable();

		public CrmMetadataEntity(EntityMetadata metadata)
		{
			this.metadata = metadata;
			foreach (AttributeMetadata attributeMetadata in metadata.Attributes)
			{
				CrmMetadataAttribute attribute = new CrmMetadataAttribute(attributeMetadata);
				attributes.Add(attribute);
				// If two attributes share a logical name, the table keeps the later one while the
				// list keeps both.
				attributesByName[attribute.SchemaName] = attribute;
			}
		}

		public int ObjectTypeCode
		{
			get { return metadata.ObjectTypeCode; }
		}

		public string SchemaName
		{
			get { return metadata.LogicalName; }
		}

		public string DisplayName
		{
			get { return metadata.DisplayName; }
		}

		public bool IsCustomEntity
		{
			get { return metadata.IsCustomEntity; }
		}

		public ICollection Attributes
		{
			get { return attributes; }
		}

		public CrmMetadataAttribute PrimaryDisplayAttribute
		{
			get { return GetAttribute(metadata.PrimaryField); }
		}

		public CrmMetadataAttribute PrimaryKeyAttribute
		{
			get { return GetAttribute(metadata.PrimaryKey); }
		}

		public CrmMetadataAttribute GetAttribute(string name)
		{
			return (CrmMetadataAttribute)attributesByName[name];
		}
	}
}
