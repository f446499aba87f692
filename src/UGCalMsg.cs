/*
 * Holds the shared state behind every request. One UGCalMsg is published by the dochild process,
 * and request routes each call by its second argument. Refresh requests start a UGCalAccess worker
 * thread and return at once; the worker writes progress and results back into this object. The
 * client polls state until it reads 200 or 201, then asks for get_calendar_list or
 * get_calendar_entries. Calendar titles, URIs and enable flags are kept as three parallel arrays
 * indexed together, and the proxy address is read from sgcproxy.txt at construction.
 */
using System;
using System.IO;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Calendar;
using System.Collections;
using System.Windows.Forms;
using System.Threading;

namespace UGCal
{
	public class UGCalMsg : MarshalByRefObject
	{
		/// <summary>
		/// State, ID and password are static, so every UGCalMsg in a process shares them and each
		/// new instance resets them through its constructor.
		/// </summary>
		private static int state;
		private static string id;
		private static string pass;

        private string[] calendarTitles;
        private string[] calendarURIs;
        private bool[] calendarEnables;
		/// <summary>
		/// Filled by the entry worker thread and returned unchanged by get_calendar_entries.
		/// </summary>
		public string calendarEntriesText;

		private ArrayList entryList;

		public int State
		{
			get {return state;} 
			set {state = value;}
		}
		public string Id
		{
			get {return id;}
			set {id = value;}
		}
		public string Pass
		{
			get {return pass;}
			set {pass = value;}
		}

        public int IdPassInputResult
        {
            set {idpassInputResult = value;}
        }

        /// <summary>
        /// Read by the entry worker; null until SetCalendars or add_calendar_list fills it, and set
        /// back to null by clear_calendar_list.
        /// </summary>
        public string[] CalendarURIs
        {
            get {return calendarURIs;}
        }
        public string ProxyAddress
        {
            get {return proxyAddress;}
            set {proxyAddress = value;}
        }
        //オプション
        /*エントリー取得時間の終端*/
        public int entryEndTimeAddDays = 10;
        private int idpassInputResult = 0;
        private string proxyAddress = "";

        /*
        0  初期値
        1  カレンダーリスト取得中
        2  カレンダーエントリー取得中
        100番台:エラー，問題
            101:認証失敗
            102:接続エラーによる取得失敗
            103:未知のエラーによる取得失敗
            104:カレンダーが取得できなかった
            105:カレンダーエントリーが取得できなかった
            106            Proxy認証エラー
			2xx 取得終了
			200 カレンダーリスト取得
			201 カレンダーエントリー取得
			-1  通信プロセス準備OK，子プロセス終了OKのシグナル
        */
        
		public UGCalMsg()
		{
			state = 0;
			id = "";
			pass = "";
			calendarTitles = null;
            calendarTitles = null;
            calendarEnables = null;
            SetProxy();
		}

        /// <summary>
        /// A null lease: the object served by dochild lives as long as the process.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Replaces all three arrays at once with the fetched list; GetCalendarList indexes them
        /// together, so they must have equal length.
        /// </summary>
        public void SetCalendars(string[] titles, string[] uris, bool[] enables)
        {
            calendarTitles = titles;
            calendarURIs = uris;
            calendarEnables = enables;
        }
		
		public string request(string[] args)
		{
			// args[1] selects the operation; later elements carry its parameters, as
			// add_calendar_list reads args[2] to args[4].
			if(args[1] == "state"){
				return state.ToString();	//数字を返します．
			}
			else if(args[1] == "state2ss"){
				return "\\0\\s[0]現在の状態は"+state+"です．\\e";
			}
			else if(args[1] == "start_sample_thread"){
				UGCalAccess uga = new UGCalAccess(this);	//スレッドに投げるカレンダークラス
                Thread t = new Thread(new ThreadStart(uga.Run));
				t.Start();
				return "\\0\\s[0]スレッドを生成しました\\e";
			}
			else if(args[1] == "idpass_input"){
				// The flag is cleared before the form opens, so only a value of 1 set during the
				// form reports success; the call blocks until the user closes the form.
				idpassInputResult = 0;
                InputIDPASS();
                if(idpassInputResult == 1){
                    return "idpass_input_ok";
                }
                else{
                    return "idpass_input_cancel";
                }
            }
            else if(args[1] == "refresh_calendar_list"){
                return RefreshCalendarList();
            }
			else if(args[1] == "get_calendar_list"){
                // State holds a single value, so once an entry fetch starts this request is
                // refused until a new list fetch ends at 200.
                if(state == 200){
                    return GetCalendarList();
                }
                else{
                    return "\\0\\s[0]カレンダー更新が完了していません．\\e";
                }
            }
			else if(args[1] == "sample_auth"){
				// Tries one query with a fixed account; the outcome goes only to the console, and
				// the reply is an empty string.
				EventQuery query = new EventQuery();
				CalendarService service = new CalendarService("CalendarSampleApp");
				// Set your google credentials
				service.setUserCredentials("sample.user", "");
				query.Uri = new Uri("http://www.google.com/calendar/feeds/default/private/full");
				
				string calendarNames = "";
				try{
					service.Query(query);
                }
				catch(AuthenticationException ){
					System.Console.WriteLine("認証エラー");
				}
				catch(GDataRequestException e){	//プロトコルエラーか？
					System.Console.WriteLine(e.ResponseString);
				}
				catch(Exception ){
					System.Console.WriteLine("なにかのえらー");
				}
				MessageBox.Show("result: "+calendarNames);
				return "";
			}
            else if(args[1] == "clear_calendar_list"){
                ClearCalendarList();
                return "";
            }
            else if(args[1] == "add_calendar_list"){
                AddCalendarList(args[2],args[3],args[4]);
                return "";
            }
			else if(args[1] == "kill_child"){
				// The dochild loop sees -1 within about 100 ms and ends its process.
				State = -1;
				return "";
            }
            else if(args[1] == "refresh_entries"){
                return RefreshCalendarEntryList();
            }
			else if(args[1] == "get_calendar_entries"){
                if(state == 201){
                    return GetCalendarEntryList();
                }
                return "\\0\\s[0]カレンダーエントリーの更新が終了していません．\\e";
            }
			else if(args[1] == "idpass_state"){
				return idpassInputResult.ToString();
            }
            else if(args[1] == "set_proxy"){
                return SetProxy();
            }
            else if(args[1] == "remove_proxy"){
                RemoveProxy();
                return "remove_proxy";
            }
            else if(args[1] == "get_proxy"){
                return proxyAddress;
            }
			return "\\0\\s[0]無効なリクエストです．\\e";
		}
        private string RefreshCalendarList()
        {
            UGCalAccess uga = new UGCalAccess(this);
            Thread t = new Thread(new ThreadStart(uga.Run_GetCalendarList));
            t.Start();
            return "\\0\\s[0]カレンダー取得処理を開始しました．\\e";
        }
        private string GetCalendarList()
        {
            // The reply is a count line followed by the title, URI and True or False for each
            // calendar; two calendars give seven lines.
            string ret = calendarTitles.Length.ToString()+"\n";
            for(int i=0;i<calendarTitles.Length;i++){
                ret += calendarTitles[i]+"\n";
                ret += calendarURIs[i]+"\n";
                ret += calendarEnables[i]+"\n";
            }
            return ret;
        }
        private void ClearCalendarList()
        {
            calendarTitles = null;
            calendarURIs = null;
            calendarEnables = null;
        }
        /// <summary>
        /// enable must be exactly "1" to count as enabled, and any other text stores false. Each
        /// call copies the arrays into new ones one slot longer, so the new calendar lands at the
        /// end.
        /// </summary>
        private void AddCalendarList(string title,string uri,string enable)
        {
            if(calendarTitles == null){
                calendarTitles = new string[]{title};
                calendarURIs = new string[]{uri};
                if(enable == "1"){
                    calendarEnables = new bool[]{true};
                }
                else{
                    calendarEnables = new bool[]{false};
                }
            }
            else{
                string[] titles = new string[calendarTitles.Length+1];
                string[] uris = new string[calendarURIs.Length+1];
                bool[] enables = new bool[calendarEnables.Length+1];
                Array.Copy(calendarTitles,titles,calendarTitles.Length);
                Array.Copy(calendarURIs,uris,calendarURIs.Length);
                Array.Copy(calendarEnables,enables,calendarEnables.Length);
                titles[calendarTitles.Length] = title;
                uris[calendarURIs.Length] = uri;
                if(enable == "1"){
                    enables[calendarEnables.Length] = true;
                }
                else{
                    enables[calendarEnables.Length] = false;
                }
                calendarTitles = titles;
                calendarURIs = uris;
                calendarEnables = enables;
            }
        }

		public void InputIDPASS()
		{
			string inputID;
			// An empty ID is replaced by a default name before it is passed to the form.
			if(this.Id == ""){
				inputID = "default name";
			}
			else{
				inputID = this.Id;
			}
			
			IdPassForm iif = new IdPassForm(this, inputID);
			// Application.Run shows the form on this thread and returns only when the form closes.
			Application.Run(iif);
		}

        private string RefreshCalendarEntryList()
        {
            UGCalAccess uga = new UGCalAccess(this);
            Thread t = new Thread(new ThreadStart(uga.Run_GetCalendarEntries));
            t.Start();
            return "\\0\\s[0]カレンダーエントリーの取得処理を開始しました．\\e";
        }
        private string GetCalendarEntryList()
        {
            return calendarEntriesText;
        }
        
        private string RefreshCalendar()
        {
            // Asks for credentials only while no successful input is recorded, and reports cancel
            // if the form leaves the flag at 0.
            if(idpassInputResult == 0){
                idpassInputResult = 0;
                InputIDPASS();
                if(idpassInputResult == 0){
                    return "idpass_input_cancel";
                }
            }
            return "";
        }
        private string SetProxy()
        {
            if(File.Exists("sgcproxy.txt")){
                StreamReader sr = new StreamReader("sgcproxy.txt", System.Text.Encoding.Default);
                string line = "";
                while (0 <= sr.Peek())
                {
                    line = sr.ReadLine();
                    line = line.Trim();
                    if(line.IndexOf("http://",0) == 0){
                        proxyAddress = line;
                        sr.Close();
                        return line;
                    }
                }
                sr.Close();
            }
            // Without a matching line, the current proxyAddress is kept and no_proxy is returned.
            return "no_proxy";
        }
        private void RemoveProxy()
        {
            // An empty address makes the worker threads skip proxy setup on their next fetch.
            proxyAddress = "";
        }
    }
}
