/*
 * Runs sgcal.exe as separate mono processes. One test starts a "dochild" process directly. The
 * other has "raise_child" spawn the child and print its pid. Each test then questions the child
 * through further short "request" runs and finally stops it, either with the kill_child request or
 * by pid. Parallel runs are turned off because a second child is refused while one is serving.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UGCal.Tests
{
	/// <summary>Runs sgcal.exe under mono from the build's output folder, as the host does.</summary>
	public class ChildProcessTests
	{
		private static Process Start(params string[] args)
		{
			// The working directory is the test output folder, so sgcal.exe and any files it reads
			// or writes are resolved there.
			ProcessStartInfo info = new ProcessStartInfo("mono", "sgcal.exe " + string.Join(" ", args));
			info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.StandardOutputEncoding = Encoding.UTF8;
			return Process.Start(info);
		}

		private static string Run(params string[] args)
		{
			using(Process p = Start(args)){
				// Output is read to its end before WaitForExit so that a full pipe cannot hold the
				// process up.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		private static void WaitUntilServing()
		{
			// Polls up to 100 times at 100 ms, about ten seconds, until a request run prints state
			// "0". On timeout it returns quietly, and the caller's Assert reports the failure.
			for(int i = 0; i < 100 && Run("request", "state") != "0"; i++){
				Thread.Sleep(100);
			}
		}

		[Fact]
		public void ChildServesRequestsPastTheLeaseUntilKilled()
		{
			Process child = Start("dochild");
			try{
				WaitUntilServing();
				Assert.Equal("0", Run("request", "state"));
				// Waits 11 seconds before asking again, so the child must still answer after that
				// time has passed.
				Thread.Sleep(11000);
				Assert.Equal("0", Run("request", "state"));
				// A second dochild is refused while this one is serving.
				Assert.Contains("すでに子プロセスが起動しているか，IPCのエラーです.", Run("dochild"));
				Assert.Equal("\\0\\s[0]無効なリクエストです．\\e", Run("request", "nonsense"));
				// The requester prints nothing for kill_child. The child prints its shutdown
				// message instead, which is read once it has exited.
				Assert.Equal("", Run("request", "kill_child"));
				Assert.True(child.WaitForExit(5000));
				Assert.Equal("\\0\\s[0]通信プロセスを終了しました．\\e", child.StandardOutput.ReadToEnd().Trim());
			}finally{
				if(!child.HasExited){
					child.Kill();
				}
			}
		}

		[Fact]
		public void RaiseChildThenKillChildByPid()
		{
			Assert.Equal("\\0\\s[0]解釈できないオプションでした．ごめんね．\\e", Run("bogus").Trim());
			Process raise = Start("raise_child");
			raise.WaitForExit();
			// The child inherits the pipe, so read what is there rather than to its end.
			char[] buffer = new char[32];
			// Read returns whatever has arrived, at most 32 chars, and the pid is parsed from
			// exactly that many.
			int pid = int.Parse(new string(buffer, 0, raise.StandardOutput.Read(buffer, 0, buffer.Length)));
			Process child = Process.GetProcessById(pid);
			try{
				WaitUntilServing();
				Assert.Equal("0", Run("request", "state"));
				Assert.Equal("pid_killed", Run("kill_child", pid.ToString()).Trim());
				Thread.Sleep(1000);
				// Once the child is gone the remote object cannot be fetched, so a request prints
				// the failure text.
				Assert.StartsWith("\\0\\s[0]リモートオブジェクトが取得できませんでした．", Run("request", "state"));
			}finally{
				if(!child.HasExited){
					child.Kill();
				}
			}
		}
	}
}
