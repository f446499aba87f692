// Stand-in for the Google Data client library (Google.GData.Client, Google.GData.Extensions and
// Google.GData.Calendar), which no package registry serves. It holds only the members that sgcal
// calls. A query is an HTTP GET of its URI, through GDataRequestFactory.Proxy when that is set, with
// the user's credentials sent as HTTP Basic; the Atom reply is read with System.Xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Client
{
	/// <summary>The server refused the credentials (HTTP 401 or 403).</summary>
	public class AuthenticationException : Exception
	{
		public AuthenticationException(string message, Exception inner) : base(message, inner) {}
	}

	/// <summary>Any other HTTP error, or no connection at all. ResponseString is the body, if any.</summary>
	public class GDataRequestException : Exception
	{
		public string ResponseString { get; private set; }

		public GDataRequestException(string message, string responseString, Exception inner) : base(message, inner)
		{
			ResponseString = responseString;
		}
	}

	public class GDataRequestFactory
	{
		public IWebProxy Proxy { get; set; }
	}

	public class FeedQuery
	{
		public Uri Uri { get; set; }

		public FeedQuery() {}

		public FeedQuery(string uri)
		{
			Uri = new Uri(uri);
		}

		/// <summary>The URI that is fetched: Uri with this query's parameters added.</summary>
		public virtual Uri RequestUri()
		{
			return Uri;
		}
	}

	public class AtomTextConstruct
	{
		public string Text { get; set; }
	}

	public class AtomContent
	{
		public string Content { get; set; }
		public string AbsoluteUri { get; set; }
	}

	public class AtomEntry
	{
		public AtomTextConstruct Title { get; } = new AtomTextConstruct();
		public AtomContent Content { get; } = new AtomContent();
		public DateTime Updated { get; set; }
		public string AlternateUri { get; set; }
	}

	public class AtomFeed
	{
		public List<AtomEntry> Entries { get; } = new List<AtomEntry>();
		/// <summary>The href of the feed's link rel="next", or null on the last page.</summary>
		public string NextChunk { get; set; }
	}
}

namespace Google.GData.Extensions
{
	public class Where
	{
		public string ValueString { get; set; }
	}

	public class When
	{
		public DateTime StartTime { get; set; }
		public bool AllDay { get; set; }
	}
}

namespace Google.GData.Calendar
{
	public class EventStatus
	{
		public string Value { get; set; }
	}

	public class EventEntry : AtomEntry
	{
		public string EventId { get; set; }
		public EventStatus Status { get; } = new EventStatus();
		public List<Where> Locations { get; } = new List<Where>();
		public List<When> Times { get; } = new List<When>();
	}

	public class EventFeed : AtomFeed {}

	public class EventQuery : FeedQuery
	{
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }

		/// <summary>Adds StartTime and EndTime, where set, as start-min and start-max (RFC 3339).</summary>
		public override Uri RequestUri()
		{
			return new Uri(AddTime(AddTime(Uri.AbsoluteUri, "start-min", StartTime), "start-max", EndTime));
		}

		private static string AddTime(string uri, string name, DateTime time)
		{
			if(time == DateTime.MinValue){
				return uri;
			}
			string rfc3339 = time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
			return uri + (uri.IndexOf('?') < 0 ? "?" : "&") + name + "=" + Uri.EscapeDataString(rfc3339);
		}
	}

	public class CalendarService
	{
		private string credentials;

		public GDataRequestFactory RequestFactory { get; } = new GDataRequestFactory();

		/// <summary>
		/// applicationName is ignored here, while the real service sends it in its User-Agent
		/// header.
		/// </summary>
		public CalendarService(string applicationName) {}

		public void setUserCredentials(string username, string password)
		{
			// Only an encoded Basic value is kept, whereas the real library's setUserCredentials
			// trades the name and password for a ClientLogin token and sends that instead.
			credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
		}

		public EventFeed Query(EventQuery query)
		{
			return (EventFeed)Query((FeedQuery)query);
		}

		public AtomFeed Query(FeedQuery query)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(query.RequestUri());
			if(RequestFactory.Proxy != null){
				request.Proxy = RequestFactory.Proxy;
			}
			if(credentials != null){
				request.Headers[HttpRequestHeader.Authorization] = "Basic " + credentials;
			}
			try{
				using(WebResponse response = request.GetResponse()){
					XmlDocument document = new XmlDocument();
					document.Load(response.GetResponseStream());
					return ReadFeed(document);
				}
			}catch(WebException e){
				HttpWebResponse failed = e.Response as HttpWebResponse;
				if(failed != null && (failed.StatusCode == HttpStatusCode.Unauthorized || failed.StatusCode == HttpStatusCode.Forbidden)){
					throw new AuthenticationException(e.Message, e);
				}
				string body = "";
				if(e.Response != null){
					using(StreamReader reader = new StreamReader(e.Response.GetResponseStream())){
						body = reader.ReadToEnd();
					}
				}
				throw new GDataRequestException(e.Message, body, e);
			}
		}

		private static EventFeed ReadFeed(XmlDocument document)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
			ns.AddNamespace("a", "http://www.w3.org/2005/Atom");
			ns.AddNamespace("gd", "http://schemas.google.com/g/2005");
			EventFeed feed = new EventFeed();
			feed.NextChunk = Value(document.DocumentElement, "a:link[@rel='next']/@href", ns);
			foreach(XmlNode node in document.DocumentElement.SelectNodes("a:entry", ns)){
				EventEntry entry = new EventEntry();
				entry.Title.Text = Value(node, "a:title", ns);
				entry.Content.Content = Value(node, "a:content", ns);
				entry.Content.AbsoluteUri = Value(node, "a:content/@src", ns);
				entry.Updated = Time(Value(node, "a:updated", ns));
				entry.AlternateUri = Value(node, "a:link[@rel='alternate']/@href", ns);
				string id = Value(node, "a:id", ns) ?? "";
				entry.EventId = id.Substring(id.LastIndexOf('/') + 1);
				entry.Status.Value = Value(node, "gd:eventStatus/@value", ns);
				foreach(XmlNode where in node.SelectNodes("gd:where", ns)){
					entry.Locations.Add(new Where{ValueString = Value(where, "@valueString", ns)});
				}
				foreach(XmlNode when in node.SelectNodes("gd:when", ns)){
					string start = Value(when, "@startTime", ns);
					entry.Times.Add(new When{StartTime = Time(start), AllDay = start.IndexOf('T') < 0});
				}
				feed.Entries.Add(entry);
			}
			return feed;
		}

		private static string Value(XmlNode node, string path, XmlNamespaceManager ns)
		{
			XmlNode found = node.SelectSingleNode(path, ns);
			return found == null ? null : found.InnerText;
		}

		private static DateTime Time(string text)
		{
			return text == null ? DateTime.MinValue : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Local);
		}
	}
}
