/*
 * Maps records to the relative path of their edit form, using static tables that the static
 * constructor fills once. Every custom entity shares one form, five built-in entities are found by
 * logical name, and activities are found by their numeric type code. A name or code missing from a
 * table gives null, so other entities and activity types get no path.
 */
using System;
using System.Collections;

namespace LORRATRO
{
	/// <summary>
	/// Finds the edit form of an entity's records, and of each kind of activity.
	/// </summary>
	public class UrlFinder
	{
		private static Hashtable entityUrls = new Hashtable();
		private static Hashtable activityUrls = new Hashtable();

		static UrlFinder()
		{
			entityUrls["account"] = "sfa/accts/edit.aspx";
			entityUrls["contact"] = "sfa/conts/edit.aspx";
			entityUrls["lead"] = "sfa/leads/edit.aspx";
			entityUrls["opportunity"] = "sfa/opps/edit.aspx";
			entityUrls["incident"] = "cs/cases/edit.aspx";

			activityUrls[4201] = "activities/appointment/edit.aspx";
			activityUrls[4202] = "activities/email/edit.aspx";
			activityUrls[4204] = "activities/fax/edit.aspx";
			activityUrls[4207] = "activities/letter/edit.aspx";
			activityUrls[4210] = "activities/phone/edit.aspx";
			activityUrls[4212] = "activities/task/edit.aspx";
		}

		public static string LookupUrl(CrmMetadataEntity md)
		{
			if (md.IsCustomEntity) return "userdefined/edit.aspx";
			return (string)entityUrls[md.SchemaName];
		}

		public static string LookupActivityUrl(int activityTypeCode)
		{
			return (string)activityUrls[activityTypeCode];
		}
	}
}
