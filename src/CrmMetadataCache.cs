using System;
using System.Collections;
using System.Configuration;

namespace LORRATRO
{
	/// <summary>
	/// Keeps each entity's metadata once it is read from the CRM metadata web service.
	/// </summary>
	public class CrmMetadataCache
	{
		private static Hashtable entities = Hashtable.Synchronized(new Hashtable());

		public static CrmMetadataEntity ByCode(int objectTypeCode)
		{
			CrmMetadataEntity entity = (CrmMetadataEntity)entities[objectTypeCode];
			if (entity == null)
			{
				MetadataService.MetadataService service = new MetadataService.MetadataService();
				service.Url = ConfigurationManager.AppSettings["MetadataServiceUrl"];
				entity = new CrmMetadataEntity(service.RetrieveEntity(objectTypeCode));
				entities[objectTypeCode] = entity;
			}
			return entity;
		}
	}
}
