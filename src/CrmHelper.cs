using System;
using System.Configuration;

namespace LORRATRO
{
	/// <summary>
	/// Creates the CRM web service client for the server that web.config names.
	/// </summary>
	public class CrmHelper
	{
		public CrmService.CrmService oCrmService;

		public CrmHelper()
		{
			oCrmService = new CrmService.CrmService();
			oCrmService.Url = ConfigurationManager.AppSettings["CrmServiceUrl"];
		}
	}
}
