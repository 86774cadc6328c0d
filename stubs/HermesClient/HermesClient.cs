// Stand-in for a test host's client program, which is not part of this project. It registers with the
// server by ping, runs each test case it is sent from its folder of test DLLs and answers the result.
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calranex.Automation.Test.Solution.HermesCore;
using Calranex.Automation.Test.Solution.HermesTestcase;

namespace Calranex.Automation.Test.Solution.HermesClient
{
	/// <summary>
	/// usage: HermesClient host port stopport folder [server]
	/// </summary>
	public class HermesClient
	{
		private string host;
		private string folder;
		private ManualResetEvent stopped = new ManualResetEvent(false);

		public static void Main(string[] args)
		{
			HermesClient client = new HermesClient();
			client.host = args[0];
			client.folder = args[3];
			SocketServer commands = new SocketServer();
			commands.port = int.Parse(args[1]);
			commands.OnReceived = new SocketServer.ReceivedHandler(client.OnRun);
			new Thread(new ThreadStart(commands.Listen)).Start();
			SocketServer stops = new SocketServer();
			stops.port = int.Parse(args[2]);
			stops.OnReceived = new SocketServer.ReceivedHandler(client.OnStop);
			new Thread(new ThreadStart(stops.Listen)).Start();
			SocketClient server = new SocketClient();
			server.port = 20481;
			while(true)
			{
				server.Send(args.Length > 4 ? args[4] : "localhost", String.Format("ping host:{0}|port:{1}|stopport:{2}", args[0], args[1], args[2]));
				Thread.Sleep(5000);
			}
		}
		/// <summary>
		/// run assembly:A|taskid:T|testcase:C runs the case and answers its result, unless a stop
		/// comes first: then the run is dropped and nothing is answered.
		/// </summary>
		private void OnRun(string cmd, Socket accept)
		{
			Hashtable values = new Hashtable();
			foreach(string each in cmd.Substring(cmd.IndexOf(' ') + 1).Split('|'))
			{
				string[] pair = each.Split(':');
				values[pair[0]] = pair[1];
			}
			stopped.Reset();
			Console.WriteLine(cmd);
			Task<string> run = Task.Run(() => Run((string)values["assembly"], (string)values["testcase"]));
			if(WaitHandle.WaitAny(new WaitHandle[] { stopped, ((IAsyncResult)run).AsyncWaitHandle }) == 0)
			{
				return;
			}
			string result = String.Format("runresult|taskid:\r\n{0}\r\n\r\nid:\r\n{1}\r\n\r\nhost:\r\n{2}\r\n\r\nresult:\r\n{3}", values["taskid"], values["testcase"], host, run.Result);
			accept.Send(Encoding.UTF8.GetBytes(result));
		}
		private void OnStop(string cmd, Socket accept)
		{
			if(cmd.Trim() == "stop")
			{
				stopped.Set();
			}
		}
		/// <summary>
		/// calls the method whose [TestCase] id is testcase on a new instance of its class.
		/// </summary>
		private string Run(string assembly, string testcase)
		{
			foreach(Type t in Assembly.LoadFrom(Path.Combine(folder, assembly)).GetTypes())
			{
				foreach(MethodInfo method in t.GetMethods())
				{
					TestCaseAttribute tca = (TestCaseAttribute)Attribute.GetCustomAttribute(method, typeof(TestCaseAttribute));
					if(tca != null && tca.TestCaseId == testcase)
					{
						try
						{
							method.Invoke(Activator.CreateInstance(t), null);
							return "pass";
						}
						catch(TargetInvocationException)
						{
							return "fail";
						}
					}
				}
			}
			return "fail";
		}
	}
}
