/*
 * Runs end-to-end checks against the feed handler on a local site, loading each feed over HTTP as
 * XML and asserting on its RSS items, its list extensions and its serialized entity content. Feed
 * builds the request URL, Values turns an XPath selection into strings using the shared prefix
 * table, and Status reports the HTTP code of a response whether or not the request failed. The
 * expected titles, links and values depend on the records the site serves.
 */
using System;
using System.Net;
using System.Xml;
using Xunit;

namespace LORRATRO.Tests
{
	public class FeedTests
	{
		private const string Site = "http://127.0.0.1:8088/";
		private const string ActiveAccounts = "q=D0000000-0000-0000-0000-000000000001";
		/// <summary>
		/// The constructor fills this prefix table, and every namespaced query uses it; a query
		/// with a prefix missing from it throws.
		/// </summary>
		private XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());

		public FeedTests()
		{
			ns.AddNamespace("crmlist", "http://schemas.microsoft.com/crm/2006/ListExtensions");
			ns.AddNamespace("cf", "http://www.microsoft.com/schemas/rss/core/2005");
			ns.AddNamespace("crms", "http://schemas.microsoft.crom/crm/2006/CoreTypes");
			ns.AddNamespace("mscrm", "http://schemas.microsoft.com/crm/2006/Entities");
		}

		private static XmlDocument Feed(string query)
		{
			XmlDocument feed = new XmlDocument();
			feed.Load(Site + "feed.ashx?" + query);
			return feed;
		}

		private string[] Values(XmlDocument feed, string xpath)
		{
			XmlNodeList nodes = feed.SelectNodes(xpath, ns);
			string[] values = new string[nodes.Count];
			// Attribute nodes have a Value but elements have none, so elements fall back to their
			// inner text: @element selections give attribute values, and //item/title gives the
			// titles.
			for (int i = 0; i < nodes.Count; i++) values[i] = nodes[i].Value ?? nodes[i].InnerText;
			return values;
		}

		private static HttpStatusCode Status(string path)
		{
			try
			{
				using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(Site + path).GetResponse()) return response.StatusCode;
			}
			catch (WebException e)
			{
				// A 4xx or 5xx answer makes GetResponse throw a WebException that still carries
				// the response, so its status code is returned. A failure with no response leaves
				// Response null, and reading StatusCode then throws.
				return ((HttpWebResponse)e.Response).StatusCode;
			}
		}

		[Fact]
		public void SystemViewFeedHasOneItemPerRecordNewestModifiedFirst()
		{
			XmlDocument feed = Feed(ActiveAccounts);
			Assert.Equal("2.0", feed.DocumentElement.GetAttribute("version"));
			Assert.Equal("Active Accounts", feed.SelectSingleNode("/rss/channel/title").InnerText);
			// The order of titles is the order of items, so this checks the newest-modified-first
			// ordering.
			Assert.Equal(new[] { "Litware", "Fourth Coffee", "Contoso" }, Values(feed, "//item/title"));

			XmlNode item = feed.SelectSingleNode("//item");
			Assert.Equal(item.SelectSingleNode("link").InnerText, item.SelectSingleNode("guid").InnerText);
			Assert.Equal("Mon, 12 Oct 2026 14:00:00 GMT", item.SelectSingleNode("pubDate").InnerText);
			string description = item.SelectSingleNode("description").InnerText;
			Assert.Contains("12/15/2026 at 4:30 PM by Ben Ott", description);
			Assert.Contains(">$1,200,000.00<", description);
			// Splitting on >Owner< gives one piece more than there are occurrences, so a length of
			// 2 means the owner label appears exactly once.
			Assert.Equal(1, description.Split(new[] { ">Owner<" }, StringSplitOptions.None).Length - 1);
			// crmlist:* selects the first item's list-extension elements in document order.
			Assert.Equal(new[] { "Litware", "Consulting", "$1,200,000.00", "Active", "Ben Ott" }, Values(feed, "//item[1]/crmlist:*"));
		}

		[Fact]
		public void UserViewFeedAnswersItsOwnConditions()
		{
			XmlDocument feed = Feed("u=F0000000-0000-0000-0000-000000000001");
			Assert.Equal("My Consulting Accounts", feed.SelectSingleNode("/rss/channel/title").InnerText);
			Assert.Equal(new[] { "Adventure Works", "Contoso" }, Values(feed, "//item/title"));
		}

		[Fact]
		public void SerializedFeedDefinesTheEntityAndCarriesEachRecord()
		{
			XmlDocument feed = Feed(ActiveAccounts + "&serialize=1");
			Assert.Equal("1", feed.SelectSingleNode("//crms:entity[@name='account']/@otc", ns).Value);
			Assert.Equal("crms:money", feed.SelectSingleNode("//crms:entity/attribute[@name='revenue']/@type", ns).Value);
			// The primary key attribute is expected to be left out of the entity definition.
			Assert.Null(feed.SelectSingleNode("//crms:entity/attribute[@name='accountid']", ns));
			Assert.Equal(new[] { "Litware", "Fourth Coffee", "Contoso" }, Values(feed, "//item/mscrm:account/name"));
			// The plain feed, without serialize=1, must carry no entity definition.
			Assert.Null(Feed(ActiveAccounts).SelectSingleNode("//crms:entity", ns));
		}

		[Fact]
		public void ItemLinksOpenTheRecordsForm()
		{
			Assert.Equal("http://127.0.0.1:8088/sfa/accts/edit.aspx?id={A0000000-0000-0000-0000-000000000002}", Values(Feed(ActiveAccounts), "//item/link")[0]);
			// A custom entity's link also carries its type code as etc, here 10001.
			Assert.Equal("http://127.0.0.1:8088/userdefined/edit.aspx?id={C0000000-0000-0000-0000-000000000002}&etc=10001", Values(Feed("q=D0000000-0000-0000-0000-000000000003"), "//item/link")[0]);
			string[] activityLinks = Values(Feed("q=D0000000-0000-0000-0000-000000000002"), "//item/link");
			Assert.Equal(new[] { "task", "phone", "email" }, Array.ConvertAll(activityLinks, link => link.Split('/')[4]));
		}

		[Fact]
		public void ListExtensionsSortByModifiedOnAndGroupOnlyByPicklistStateAndStatus()
		{
			XmlDocument feed = Feed(ActiveAccounts);
			XmlElement firstSort = (XmlElement)feed.SelectSingleNode("//cf:listinfo/cf:sort", ns);
			// The three attributes are joined with spaces so that one assertion checks them all.
			Assert.Equal("modifiedon date true", firstSort.GetAttribute("element") + " " + firstSort.GetAttribute("data-type") + " " + firstSort.GetAttribute("default"));
			// Only the default sort has a default attribute, so this selects the other sort
			// columns in order.
			Assert.Equal(new[] { "name", "industrycode", "revenue", "statecode", "ownerid" }, Values(feed, "//cf:sort[not(@default)]/@element"));
			Assert.Equal(new[] { "industrycode", "statecode" }, Values(feed, "//cf:group/@element"));
		}

		[Fact]
		public void ChannelImageFallsBackToTheGenericImage()
		{
			XmlDocument feed = Feed(ActiveAccounts);
			Assert.Equal("http://127.0.0.1:8088/rss/rss.jpg", feed.SelectSingleNode("//image/url").InnerText);
			Assert.Equal("79", feed.SelectSingleNode("//image/width").InnerText);
			Assert.Equal(HttpStatusCode.OK, Status("rss/rss.jpg"));
		}

		[Fact]
		public void RequestsWithoutAKnownViewGetNoFeed()
		{
			Assert.Equal(HttpStatusCode.BadRequest, Status("feed.ashx?serialize=1"));
			// The status for an unknown view id is not pinned down, only that it is not OK.
			Assert.NotEqual(HttpStatusCode.OK, Status("feed.ashx?q=D0000000-0000-0000-0000-00000000FFFF"));
		}
	}
}
