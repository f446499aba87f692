/*
 * Performs the calendar network work for a UGCalMsg on background threads. Run_GetCalendarList
 * reads the account's calendar feed into title, URI and enable arrays. Run_GetCalendarEntries
 * reads upcoming events from each stored calendar URI into one text block. Neither returns a
 * value; each reports only by writing UGCalMsg.State (1 or 2 while running, 200 or 201 on success,
 * 101 to 107 on failure) and by storing results on the shared object. The entry fetch needs URIs
 * left by a list fetch or by add_calendar_list.
 */
using System;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Calendar;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace UGCal
{
	class UGCalAccess
	{
		private UGCalMsg ugcalmsg;

        /// <summary>
        /// One query object is reused for every calendar and page, so its Uri and time window are
        /// overwritten at each step.
        /// </summary>
        private EventQuery query = new EventQuery();
        private string calendarListURI = "http://www.google.com/calendar/feeds/default/allcalendars/full";

        CalendarService service = new CalendarService("CalendarSampleApp");

        public UGCalAccess(UGCalMsg m)
		{
			ugcalmsg = m;
        }

		/// <summary>
		/// Only waits ten seconds and prints a line; start_sample_thread runs it to exercise thread
		/// creation.
		/// </summary>
		public void Run()
		{
			Thread.Sleep(10000);
			System.Console.Write("スレッド完了\n");
		}

        /// <summary>
        /// Returns true only when the ping reply status is Success.
        /// </summary>
        private bool GooglePing()
        {
            Ping p = new Ping();
            PingReply pr = p.Send("www.google.co.jp");

            if(pr.Status == IPStatus.Success){
                return true;
            }
            else{
                return false;
            }
        }
		/// <summary>
		/// Sets State 2 while running and 201 with the entry text on success. It reads the
		/// CalendarURIs set by a calendar list fetch or by add_calendar_list; with no list it sets
		/// 104, and a failed page sets 105.
		/// </summary>
		public void Run_GetCalendarEntries()
        {
			int number = 0;
			string entriesText = "";
            ugcalmsg.State = 2;
			//***************ここからGoogle認証***************
			service.setUserCredentials(ugcalmsg.Id, ugcalmsg.Pass);
            System.Console.WriteLine("ugcalmsg.State= "+ugcalmsg.State);
            // An empty ProxyAddress means a direct connection; otherwise requests go through that
            // proxy with the current user's default credentials, and an address the proxy cannot
            // be built from gives 106.
            if(ugcalmsg.ProxyAddress != ""){
                try{
                    GDataRequestFactory grf = (GDataRequestFactory)service.RequestFactory;
                    WebProxy proxy = new WebProxy(ugcalmsg.ProxyAddress, true);
                    proxy.Credentials = CredentialCache.DefaultCredentials; //Windows統合認証
                    proxy.UseDefaultCredentials = true;
                    grf.Proxy = proxy;
                }catch(Exception){
                    ugcalmsg.State = 106;
                    return;
                }
            }
            System.Console.WriteLine("ugcalmsg.State= "+ugcalmsg.State);
            if(ugcalmsg.CalendarURIs == null){
                ugcalmsg.State = 104;
                return;
            }
            // Every stored URI is queried, whatever its enable flag, over a window from now to
            // entryEndTimeAddDays ahead (10 days by default).
            foreach(string uri in ugcalmsg.CalendarURIs){
                query.Uri = new Uri(uri);
                query.StartTime = DateTime.Now;
                query.EndTime = DateTime.Now.AddDays(ugcalmsg.entryEndTimeAddDays);
                EventFeed resultFeed = null;
                try{
                    resultFeed = service.Query(query);
                }catch(Exception){
                    ugcalmsg.State = 105;
                    return;
                }
                // Pages are followed through NextChunk until there is none or a fetched page is
                // empty.
                do{
                    foreach(EventEntry entry in resultFeed.Entries){
                        // Cancelled events are dropped and not counted.
                        if(entry.Status.Value.IndexOf("canceled") != -1){
                            continue;
                        }
                        // Each kept event adds eight lines: calendar URI, event ID, edit URL,
                        // title, content, last update as yyyy,MM,dd,HH,mm,ss, locations joined by
                        // spaces, and the time line.
                        number++;
                        entriesText += uri + "\n";
                        entriesText += entry.EventId + "\n";      //ID．deleteの時使う
                        entriesText += entry.AlternateUri + "\n"; //編集URL
                        entriesText += entry.Title.Text + "\n";
                        entriesText += entry.Content.Content + "\n";
                        entriesText += entry.Updated.ToString("yyyy,MM,dd,HH,mm,ss") + "\n";   //最終更新日付
                        string whereText = "";
                        foreach(Where where in entry.Locations){
                            whereText += where.ValueString + " ";
                        }
                        entriesText += whereText + "\n";
                        string timeText = "";
                        if(entry.Times.Count > 0){
                            // Each time slot writes its AllDay flag as True or False followed by
                            // the start as ,yyyy,MM,dd,HH,mm: so an event with two slots yields
                            // two such groups on one line.
                            foreach(When when in entry.Times){
                                timeText += when.AllDay;
                                timeText += when.StartTime.ToString(",yyyy,MM,dd,HH,mm:");
                            }
                        }
                        entriesText += timeText + "\n";
                    }
            	    if(resultFeed.NextChunk != null){
                        query.Uri = new Uri(resultFeed.NextChunk);
                        try{
                            resultFeed = service.Query(query);
                        }catch(Exception){
                            ugcalmsg.State = 105;
                            return;
                        }
                    }
                    else{
                        resultFeed = null;
                    }
                }while(resultFeed != null && resultFeed.Entries.Count > 0);
            }
			// The count of kept events goes first, so a reader knows how many eight-line records
			// follow.
			entriesText = number.ToString()+"\n"+entriesText;
            ugcalmsg.calendarEntriesText = entriesText;
			ugcalmsg.State = 201;
        }
        
		public void Run_GetCalendarList()
        {
            // State 1 marks the fetch as running; a client polling state sees it until one of the
            // final codes below is written.
            ugcalmsg.State = 1;
			//***************ここからGoogle認証***************
            service.setUserCredentials(ugcalmsg.Id, ugcalmsg.Pass);
            // Without any available network interface the fetch stops with 107 before contacting
            // the server.
            if(!NetworkInterface.GetIsNetworkAvailable()){
                ugcalmsg.State = 107;
                return;
            }
            if(ugcalmsg.ProxyAddress != ""){
                try{
                    GDataRequestFactory grf = (GDataRequestFactory)service.RequestFactory;
                    WebProxy proxy = new WebProxy(ugcalmsg.ProxyAddress, true);
                    proxy.Credentials = CredentialCache.DefaultCredentials; //Windows統合認証
                    proxy.UseDefaultCredentials = true;
                    grf.Proxy = proxy;
                }catch(Exception){
                    ugcalmsg.State = 106;
                    return;
                }
            }
            query.Uri = new Uri(calendarListURI);
            
            AtomFeed resultFeed = null;
            try{
                resultFeed = service.Query(new FeedQuery(calendarListURI));
            }catch (AuthenticationException){
                ugcalmsg.State = 101;
                ugcalmsg.IdPassInputResult = 0;
                return;
            }catch (GDataRequestException){	//プロトコルエラーか？
                ugcalmsg.State = 102;
                return;
            }catch (Exception){
                ugcalmsg.State = 103;
                return;
            }
            // The arrays start at the first page's entry count and grow by one for each entry
            // beyond it; for example, 25 entries followed by 3 on the next page resize them to 26,
            // 27 and 28.
            string[] titles = new string[resultFeed.Entries.Count];
            string[] uris = new string[resultFeed.Entries.Count];
            bool[] enables =  new bool[resultFeed.Entries.Count];
            int i=0;
            do{
                 foreach (AtomEntry calendarEntry in resultFeed.Entries) {  //カレンダーをぜんぶリストアップする
                    if(i >= titles.Length){
                        Array.Resize(ref titles, i + 1);
                        Array.Resize(ref uris, i + 1);
                        Array.Resize(ref enables, i + 1);
                    }
                    titles[i] = calendarEntry.Title.Text;
                    uris[i] = calendarEntry.Content.AbsoluteUri;
                    enables[i] = true;
                    i++;
                 }
            	if(resultFeed.NextChunk != null){
					try{
						resultFeed = service.Query(new FeedQuery(resultFeed.NextChunk));
							//次のカレンダーリストをServerから取得する．
					}catch (GDataRequestException){
						ugcalmsg.State = 102;
						return;
					}catch (Exception){
						ugcalmsg.State = 103;
						return;
					}
				}
				else{
					resultFeed = null;
				}
            }while(resultFeed != null && resultFeed.Entries.Count > 0);
            // An empty list ends with 104 and leaves the previously stored calendars on the
            // UGCalMsg untouched.
            if(titles != null && titles.Length > 0){
                ugcalmsg.SetCalendars(titles, uris, enables);
                ugcalmsg.State = 200;
            }
            else{
                ugcalmsg.State = 104;
            }
        }

    }
}
