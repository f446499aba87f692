/*
 * The CalendarServer fixture writes accounts, calendars and events as JSON to a temp file and
 * starts calendar_server.py on a free port, which the tests reach as an HTTP proxy. Each
 * RequestTests instance points sgcproxy.txt at that server and drives a fresh UGCalMsg in-process
 * through request(). Fetches run in the background, and Fetch polls State until it leaves 0–2. 200
 * means the calendar list is done, 201 means the entries are done, and 101–106 report failures.
 * refresh_entries needs a finished list first, either fetched or added by hand with State set to
 * 200.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UGCal.Tests
{
	/// <summary>The calendar feed stand-in on a free port, two entries a page, with events relative to now.</summary>
	public class CalendarServer : IDisposable
	{
		public readonly string Proxy;
		private readonly Process server;
		private readonly string data = Path.GetTempFileName();

		public static int FreePort()
		{
			// Binding port 0 lets the OS pick an unused port, which is read back and released for
			// the server to use.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static string Event(string id, string status, params string[] starts)
		{
			// Each start gets an end. A 10-character date-only start ends the next day, so day(2)
			// ends on day(3). A timed start ends an hour later through "T10" becoming "T11".
			string times = string.Join(",", starts.Select(s => "{\"start\": \"" + s + "\", \"end\": \"" + (s.Length == 10 ? DateTime.Parse(s).AddDays(1).ToString("yyyy-MM-dd") : s.Replace("T10", "T11")) + "\"}"));
			return "{\"id\": \"" + id + "\", \"title\": \"会議" + id + "\", \"content\": \"資料\", \"where\": \"本社\", \"status\": \"" + status + "\", \"updated\": \"2026-12-01T09:00:00Z\", \"times\": [" + times + "]}";
		}

		public CalendarServer()
		{
			Func<int, string> day = n => DateTime.UtcNow.AddDays(n).ToString("yyyy-MM-dd");
			// e1 has a timed start tomorrow and an all-day start the day after. e2 is canceled, e3
			// lies twenty days ahead, and e4 is in three days. The entry test expects only e1 and
			// e4.
			string events = string.Join(",", Event("e1", "confirmed", day(1) + "T10:00:00Z", day(2)), Event("e2", "canceled", day(1) + "T10:00:00Z"),
				Event("e3", "confirmed", day(20) + "T10:00:00Z"), Event("e4", "confirmed", day(3) + "T10:00:00Z"));
			File.WriteAllText(data, "{\"accounts\": [{\"id\": \"user@example.com\", \"password\": \"secret\", \"calendars\": ["
				+ "{\"id\": \"work\", \"title\": \"仕事\", \"events\": [" + events + "]}, {\"id\": \"home\", \"title\": \"家族\", \"events\": []},"
				+ "{\"id\": \"club\", \"title\": \"趣味\", \"events\": []}]},"
				+ "{\"id\": \"empty@example.com\", \"password\": \"secret\", \"calendars\": []},"
				+ "{\"id\": \"sample.user\", \"password\": \"YOUR_PASSWORD\", \"calendars\": [{\"id\": \"sample\", \"title\": \"サンプル\", \"events\": [" + Event("e5", "confirmed", day(1) + "T10:00:00Z") + "]}]}]}");
			int port = FreePort();
			// The last argument, 2, is the page size, so three calendars or four events need a
			// second page.
			server = Process.Start(new ProcessStartInfo("python3", "calendar_server.py " + data + " " + port + " 2"){
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false});
			Proxy = "http://127.0.0.1:" + port + "/";
			// Tries to connect up to 100 times at 100 ms so tests only start once the server
			// accepts connections.
			for(int i = 0; i < 100; i++){
				try{
					new TcpClient("127.0.0.1", port).Close();
					break;
				}catch(SocketException){
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			server.Kill();
			File.Delete(data);
		}
	}

	public class RequestTests : IClassFixture<CalendarServer>, IDisposable
	{
		private const string Work = "http://www.google.com/calendar/feeds/work/private/full";
		private readonly CalendarServer server;
		private readonly UGCalMsg msg;

		public RequestTests(CalendarServer server)
		{
			this.server = server;
			// The first line is a comment, then the fixture's address, then a port-1 address.
			// set_proxy is expected to return the fixture's address.
			File.WriteAllText("sgcproxy.txt", "# proxy\n" + server.Proxy + "\nhttp://127.0.0.1:1/\n");
			msg = new UGCalMsg();
		}

		public void Dispose()
		{
			File.Delete("sgcproxy.txt");
		}

		private string Request(params string[] args)
		{
			return msg.request(new[]{"request"}.Concat(args).ToArray());
		}

		/// <summary>Starts a fetch from state 0, polls while it runs (0, 1 or 2) and returns where it ends.</summary>
		private int Fetch(string request)
		{
			msg.State = 0;
			Request(request);
			// States 0, 1 and 2 mean the fetch is still running. The loop ends on any other state
			// or after about ten seconds.
			for(int i = 0; i < 100 && msg.State >= 0 && msg.State <= 2; i++){
				Thread.Sleep(100);
			}
			return msg.State;
		}

		/// <summary>Acts on the first form that opens, on its own thread, while the caller blocks in it.</summary>
		private static void OnDialog(Action<Form> act)
		{
			new Thread(() => {
				for(int i = 0; i < 300; i++){
					Thread.Sleep(100);
					// Invoke runs act on the form's own UI thread. The calling test thread is
					// blocked inside the dialog until act closes it.
					Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
					if(form != null){
						form.Invoke(new Action(() => act(form)));
						return;
					}
				}
			}){IsBackground = true}.Start();
		}

		private void SignIn(string id, string pass)
		{
			OnDialog(f => {
				f.Controls["idBox"].Text = id;
				f.Controls["passBox"].Text = pass;
				((Button)f.AcceptButton).PerformClick();
			});
			Assert.Equal("idpass_input_ok", Request("idpass_input"));
		}

		[Fact]
		public void IdPassInputStoresWhatWasTypedOrCancels()
		{
			SignIn("someone", "pw");
			Assert.Equal(new[]{"someone", "pw", "1"}, new[]{msg.Id, msg.Pass, Request("idpass_state")});
			OnDialog(f => ((Button)f.CancelButton).PerformClick());
			Assert.Equal("idpass_input_cancel", Request("idpass_input"));
			Assert.Equal("0", Request("idpass_state"));
		}

		[Fact]
		public void CalendarListHoldsEveryPage()
		{
			SignIn("user@example.com", "secret");
			// The three calendars arrive two a page, so 200 here shows the next link was followed.
			Assert.Equal(200, Fetch("refresh_calendar_list"));
			// Each calendar is listed as title, feed URI and enabled flag, after a leading count.
			Assert.Equal("3\n仕事\n" + Work + "\nTrue\n家族\nhttp://www.google.com/calendar/feeds/home/private/full\nTrue\n"
				+ "趣味\nhttp://www.google.com/calendar/feeds/club/private/full\nTrue\n", Request("get_calendar_list"));
		}

		[Theory]
		[InlineData("wrong", "server", 101)]
		[InlineData("secret", "refused", 102)]
		[InlineData("secret", "http://[bad/", 106)]
		[InlineData("secret", "empty", 104)]
		public void CalendarListErrors(string pass, string proxy, int state)
		{
			msg.Id = proxy == "empty" ? "empty@example.com" : "user@example.com";
			msg.Pass = pass;
			msg.IdPassInputResult = 1;
			// A wrong password gives 101 and resets idpass_state to 0. A free port with no
			// listener gives 102, a malformed address 106, and an account with no calendars 104.
			msg.ProxyAddress = proxy == "refused" ? "http://127.0.0.1:" + CalendarServer.FreePort() + "/" : proxy.StartsWith("http") ? proxy : server.Proxy;
			Assert.Equal(state, Fetch("refresh_calendar_list"));
			Assert.Equal(state == 101 ? "0" : "1", Request("idpass_state"));
			Assert.StartsWith("\\0\\s[0]カレンダー更新が完了していません", Request("get_calendar_list"));
		}

		[Fact]
		public void EntriesSkipCancelledAndLateEventsAcrossPages()
		{
			msg.Id = "user@example.com";
			msg.Pass = "secret";
			Assert.Equal(200, Fetch("refresh_calendar_list"));
			// The output is a count, then eight lines per entry, starting with the feed URI and
			// event id. With e1 and e4 that is 1 + 16 lines plus the empty piece after the last
			// newline, 18 in all.
			Assert.Equal(201, Fetch("refresh_entries"));
			string[] lines = Request("get_calendar_entries").Split('\n');
			Assert.Equal(new[]{"2", Work, "e1", "http://www.google.com/calendar/event?eid=e1", "会議e1", "資料"}, lines.Take(6));
			Assert.Equal("本社 ", lines[7]);
			// The two times of e1, in order: timed first, then all-day with 00,00 as hour and
			// minute.
			Assert.Matches(@"^False,\d{4},\d\d,\d\d,\d\d,\d\d:True,\d{4},\d\d,\d\d,00,00:$", lines[8]);
			Assert.Equal(new[]{Work, "e4"}, lines.Skip(9).Take(2));
			Assert.Equal(18, lines.Length);
		}

		[Fact]
		public void EntriesComeFromAddedCalendars()
		{
			msg.Id = "user@example.com";
			msg.Pass = "secret";
			// Nothing has been listed yet, so refresh_entries fails with 104.
			Assert.Equal(104, Fetch("refresh_entries"));
			Request("clear_calendar_list");
			Request("add_calendar_list", "追加", Work, "1");
			Request("add_calendar_list", "無効", "http://www.google.com/calendar/feeds/home/private/full", "0");
			// Setting State to 200 by hand marks the added list as complete. Otherwise
			// get_calendar_list answers with the not-complete message.
			msg.State = 200;
			Assert.Equal("2\n追加\n" + Work + "\nTrue\n無効\nhttp://www.google.com/calendar/feeds/home/private/full\nFalse\n", Request("get_calendar_list"));
			Assert.Equal(201, Fetch("refresh_entries"));
			// Only the calendar added with flag "1" is read. The one added with "0" shows False
			// and gives no entries.
			Assert.StartsWith("2\n" + Work + "\ne1\n", Request("get_calendar_entries"));
		}

		[Fact]
		public void EntriesReport105WhenALaterPageFails()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The first reply is a page with no entries and only a next link, so the failure must
			// come from the second request.
			string feed = "<feed xmlns='http://www.w3.org/2005/Atom'><link rel='next' href='" + Work + "?start-index=2'/></feed>";
			string[] replies = {"HTTP/1.1 200 OK\r\nContent-Length: " + feed.Length + "\r\nConnection: close\r\n\r\n" + feed,
				"HTTP/1.1 500 Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"};
			new Thread(() => {
				foreach(string text in replies){
					using(TcpClient client = listener.AcceptTcpClient()){
						StreamReader reader = new StreamReader(client.GetStream());
						// Reads the request headers up to the blank line before writing the canned
						// reply.
						while(reader.ReadLine() != ""){}
						byte[] reply = Encoding.UTF8.GetBytes(text);
						client.GetStream().Write(reply, 0, reply.Length);
					}
				}
				listener.Stop();
			}){IsBackground = true}.Start();
			msg.ProxyAddress = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			Request("add_calendar_list", "追加", Work, "1");
			// The 500 on the later page ends the fetch in 105.
			Assert.Equal(105, Fetch("refresh_entries"));
		}

		[Fact]
		public void ProxyIsReadSetAndRemoved()
		{
			Assert.Equal(server.Proxy, Request("set_proxy"));
			Assert.Equal(server.Proxy, Request("get_proxy"));
			Assert.Equal("remove_proxy", Request("remove_proxy"));
			Assert.Equal("", Request("get_proxy"));
			File.Delete("sgcproxy.txt");
			// With the file deleted there is no proxy to read, so set_proxy answers no_proxy.
			Assert.Equal("no_proxy", Request("set_proxy"));
		}

		[Fact]
		public void SampleAuthAndDebugReachTheirMessageBox()
		{
			// The closer is queued before each call because each call blocks in its message box
			// until the form closes.
			OnDialog(f => f.Close());
			Assert.Equal("", Request("sample_auth"));
			OnDialog(f => f.Close());
			typeof(UGCalMsg).Assembly.EntryPoint.Invoke(null, new object[]{new[]{"debug"}});
			// After the debug run through Main, the test expects State to read 201.
			Assert.Equal(201, msg.State);
		}
	}
}
