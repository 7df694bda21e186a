using System;

using LORRATRO.MetadataService;

namespace LORRATRO
{
	/// <summary>
	/// An attribute's metadata: its name, its display name (null where it has none) and its type.
	/// </summary>
	public class CrmMetadataAttribute
	{
		private AttributeMetadata metadata;

		public CrmMetadataAttribute(AttributeMetadata metadata)
		{
			this.metadata = metadata;
		}

		public string SchemaName
		{
			get { return metadata.LogicalName; }
		}

		public string DisplayName
		{
			get { return metadata.DisplayName; }
		}

		public AttributeType Type
		{
			get { return metadata.AttributeType; }
		}
	}
}
