using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calranex.Automation.Test.Solution.HermesServer.Tests
{
	/// <summary>
	/// starts HermesServer through ClassTest, its input kept open, and, when asked, the test host stand-in
	/// as test-host-1.example; talks to them by TCP, at the console and through the database.
	/// </summary>
	public class Hermes : IDisposable
	{
		public const string host = "test-host-1.example";
		private static string configuration = typeof(Hermes).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
		public static string bin = Output("src");
		public Process server;
		private Process client;
		private StringBuilder clientoutput = new StringBuilder();

		public Hermes(bool withclient)
		{
			try
			{
				server = Start(Path.Combine(bin, "HermesServer.dll"), null);
				WaitFor(() => Send(20481, "listtask") != null);
				if(withclient)
				{
					client = Start(Path.Combine(Output("stubs/HermesClient"), "HermesClient.dll") + " " + host + " 20491 20492 " + Path.Combine(bin, "assemblies"), (sender, e) => { lock(clientoutput) { clientoutput.AppendLine(e.Data); } });
					WaitFor(() => Send(20481, "list").Contains("host@" + host + "|"));
				}
			}
			catch
			{
				Dispose();
				throw;
			}
		}
		private static string Output(string project)
		{
			return Path.Combine(Root(), project, "bin", configuration, "net10.0");
		}
		private static string Root()
		{
			string dir = AppContext.BaseDirectory;
			while(!File.Exists(Path.Combine(dir, "HermesServer.slnx")))
			{
				dir = Path.GetDirectoryName(dir);
			}
			return dir;
		}
		private static Process Start(string arguments, DataReceivedEventHandler output)
		{
			Process p = new Process();
			p.StartInfo = new ProcessStartInfo("dotnet", arguments);
			p.StartInfo.RedirectStandardInput = true;
			p.StartInfo.RedirectStandardOutput = true;
			p.OutputDataReceived += output;
			p.Start();
			p.BeginOutputReadLine();
			return p;
		}
		/// <summary>
		/// one message to 127.0.0.1:port and its reply, or null when nothing listens there.
		/// </summary>
		public string Send(int port, string message)
		{
			try
			{
				using(TcpClient tcp = new TcpClient("127.0.0.1", port))
				{
					NetworkStream stream = tcp.GetStream();
					stream.Write(Encoding.UTF8.GetBytes(message));
					tcp.Client.Shutdown(SocketShutdown.Send);
					return new StreamReader(stream).ReadToEnd();
				}
			}
			catch(SocketException)
			{
				return null;
			}
		}
		/// <summary>
		/// whether the test host has begun to run the task's test case.
		/// </summary>
		public bool Runs(int taskid, int testcase)
		{
			lock(clientoutput)
			{
				return clientoutput.ToString().Contains(String.Format("taskid:{0}|testcase:{1}", taskid, testcase));
			}
		}
		/// <summary>
		/// assigns to owner what values name, once, and returns the new task's id.
		/// </summary>
		public int Assign(string owner, string values)
		{
			string reply = Send(20481, "assign owner:" + owner + "|" + values + "|count:1");
			return int.Parse(Regex.Match(reply, @"^assign result:complete\|taskid:(\d+)$").Groups[1].Value);
		}
		public static object Scalar(string sql, object value)
		{
			using(MySqlConnection connection = new MySqlConnection("Server=127.0.0.1;Database=hermes;User ID=hermes;Password=hermes"))
			{
				connection.Open();
				MySqlCommand command = new MySqlCommand(sql, connection);
				command.Parameters.AddWithValue("@value", value);
				object result = command.ExecuteScalar();
				return result is DBNull ? null : result;
			}
		}
		/// <summary>
		/// the task's stored results as id:result, in the order of the ids, or null when there are none.
		/// </summary>
		public static string Results(int taskid)
		{
			return (string)Scalar("select group_concat(concat(trTestid, ':', trTestresult) order by trTestid) from TestResultTable where trTesttaskid = @value", taskid);
		}
		public static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while(!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(100);
			}
		}
		public void Dispose()
		{
			foreach(Process p in new Process[] { server, client })
			{
				if(p != null && !p.HasExited)
				{
					p.Kill();
					p.WaitForExit();
				}
			}
		}
	}
}
