using System;
using System.Web;

namespace LORRATRO
{
	/// <summary>
	/// Serves a view as an RSS feed: ?q=savedqueryid or ?u=userqueryid, with serialize=1 for the records themselves.
	/// </summary>
	public class FeedHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			string systemQueryId = context.Request.QueryString["q"];
			string userQueryId = context.Request.QueryString["u"];
			bool serializeObject = context.Request.QueryString["serialize"] == "1";

			if (systemQueryId != null)
				new FeedWriter().WriteSystemFeed(systemQueryId, serializeObject);
			else if (userQueryId != null)
				new FeedWriter().WriteUserFeed(userQueryId, serializeObject);
			else
				context.Response.StatusCode = 400;
		}
	}
}
