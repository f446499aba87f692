/*
 * Serves as a command-line front end whose first argument picks a mode. dochild publishes a
 * UGCalMsg over an IPC channel and waits. request forwards all arguments to that published object
 * and prints its reply. raise_child starts a dochild process and prints its PID, and kill_child
 * ends it. debug drives a local UGCalMsg directly without remoting. Every result is written to
 * standard output, so the calling program reads replies from there.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Calendar;

using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;

namespace UGCal
{
	internal static class UGCal
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// 
		/// <args>
		///	sgcal.exe dochild　通信用子プロセスの起動シーケンスです．
		///　 IPCチャネルを作ってオブジェクトを公開し，同じものがあれば失敗する．
		/// 
		/// </args>
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// With no arguments there is nothing to dispatch, so the program exits silently.
			if(args.Length < 1){
				return;
			}
			if(args[0] == "dochild"){
				IpcServerChannel sc = null;
				UGCalMsg uMsg = null;

				try{
					// UGCalMsg.InitializeLifetimeService returns null, which gives the marshalled object an
					// unlimited lifetime on every runtime; Mono does not read these zero times as unlimited.
					// Without this the remoting lease would expire and later requests would fail.
					LifetimeServices.LeaseTime = TimeSpan.Zero;
					LifetimeServices.RenewOnCallTime = TimeSpan.Zero;
					sc = new IpcServerChannel("remote");
					// Mono's IPC channel is not securable, so security is asked for only where the runtime has it.
					ChannelServices.RegisterChannel(sc, Type.GetType("Mono.Runtime") == null);
					uMsg = new UGCalMsg();
					RemotingServices.Marshal(uMsg, "ugcalmsg", typeof(UGCalMsg));
				}catch(Exception e){
					System.Console.WriteLine("\\0\\s[0]すでに子プロセスが起動しているか，IPCのエラーです. "+ e.ToString()+"\\e");
					return;
				}
				// Polls every 100 ms until a kill_child request sets State to -1; the registered
				// channel keeps serving remote calls while this thread sleeps.
				while(true){
					if(uMsg.State == -1){
						System.Console.WriteLine("\\0\\s[0]通信プロセスを終了しました．\\e");
						return;
					}
					Thread.Sleep(100);
				}
			}
			else if(args[0] == "request"){
				IpcClientChannel cc = null;
				UGCalMsg uMsg = null;

				try{
					cc = new IpcClientChannel();
				}catch(Exception){
					System.Console.Write("\\0\\s[0]IPC Channelが作成できませんでした．\\e");
					return;
				}

				try{
					string ret;
					ChannelServices.RegisterChannel(cc, Type.GetType("Mono.Runtime") == null);
					uMsg  = ( UGCalMsg ) Activator.GetObject( typeof( UGCalMsg ),"ipc://remote/ugcalmsg");
					// The whole argument array is sent, and the remote side dispatches on args[1].
					ret = uMsg.request(args);
					System.Console.Write(ret);
				}catch(Exception e){
					System.Console.Write("\\0\\s[0]リモートオブジェクトが取得できませんでした．"+e.ToString()+"\\e");
				}
				return;
			}
			else if(args[0] == "raise_child"){
				Process p;
				p = new Process();
				p.StartInfo.FileName =".\\sgcal.exe";
				p.StartInfo.Arguments = "dochild";
				p.Start();
				System.Console.Write(p.Id);
			}
			else if(args[0] == "kill_child"){
				Process myProcess = null;
				try{
					// args[1] should be the PID printed by raise_child; a missing or non-numeric
					// argument, or a process that cannot be found or killed, falls through to the
					// catch.
					myProcess = Process.GetProcessById(int.Parse(args[1]));
					myProcess.Kill();
					System.Console.WriteLine("pid_killed");
				}catch (Exception e){
					try{
						int number = 0;
						int myID = Process.GetCurrentProcess().Id;
						Process[] ps = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
						// As a fallback, kills every other process with this program's name and
						// prints how many were ended.
						foreach(Process p in ps)
						{
							if(p.Id != myID)
							{
								p.Kill();
								number++;
							}
						}
						System.Console.WriteLine("kill:"+number);
						return;
					}catch(Exception ex){
						System.Console.WriteLine(ex.ToString());
					}
					System.Console.WriteLine(e.ToString());
				}
			}
			else if(args[0] == "debug"){
				UGCalMsg uMsg = new UGCalMsg();
				uMsg.Id = "sample.user";
				uMsg.Pass = "YOUR_PASSWORD";
				string ret = uMsg.request(new string[2]{"request","refresh_calendar_list"});
				// Fetches run on background threads, so the fixed six-second waits give them time
				// to finish before their results are read.
				System.Threading.Thread.Sleep(6000);
				ret = uMsg.request(new string[2]{"request","get_calendar_list"});
				uMsg.request(new string[2]{"request","refresh_entries"});
				System.Threading.Thread.Sleep(6000);
				ret += "\n\n";
				ret += uMsg.request(new string[2]{"request","get_calendar_entries"});
				MessageBox.Show("exit: "+ret);
			}
			else{
				System.Console.WriteLine("\\0\\s[0]解釈できないオプションでした．ごめんね．\\e");
			}
		}
	}
}
