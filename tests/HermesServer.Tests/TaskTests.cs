/*
 * these tests assign tasks on port 20481 and watch them run, mostly on the HermesClient host that
 * Hermes(true) starts, reading results from TestResultTable and end dates from TestTaskTable.
 * Stops go to port 20482 or are typed at the server's console; finished cases must keep their
 * results, and a case still running when the stop comes must leave none.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Calranex.Automation.Test.Solution.HermesServer.Tests
{
	/// <summary>
	/// tasks run on the test host stand-in, stopped, and the server's end.
	/// </summary>
	public class TaskTests
	{
		/// <summary>
		/// null until the task has an end date, since Scalar turns DBNull into null.
		/// </summary>
		private const string enddate = "select ttTaskEndDate from TestTaskTable where ttTaskId = @value";

		/// <summary>
		/// the three ways of naming the cases, ids with or without redundant mode and the feature
		/// Sample, all run cases 1, 2 and 3.
		/// </summary>
		[Theory]
		[InlineData("value:1,2,3|mode:redundant")]
		[InlineData("value:1,2,3")]
		[InlineData("type:feature|value:Sample")]
		public void AssignedCasesRunOnTheHostAndTheirResultsAreStored(string values)
		{
			using(Hermes hermes = new Hermes(true))
			{
				int taskid = hermes.Assign("runner", values);
				Assert.Equal("assignclient succeeded", hermes.Send(20481, "assignclients owner:runner|clients:" + Hermes.host));
				// the host is free again once the task is done, so the results are read only after
				// the run.
				Hermes.WaitFor(() => hermes.Send(20481, "list").EndsWith("|occupied@False"));
				Assert.Equal("1:pass,2:fail,3:pass", Hermes.Results(taskid));
				Assert.NotNull(Hermes.Scalar(enddate, taskid));
			}
		}

		[Fact]
		public void ATaskOfMoreThanAHundredRunsFinishes()
		{
			using(Hermes hermes = new Hermes(true))
			{
				int taskid = hermes.Assign("many", "value:" + String.Join(",", Enumerable.Repeat("1", 101)));
				hermes.Send(20481, "assignclients owner:many|clients:" + Hermes.host);
				Hermes.WaitFor(() => hermes.Send(20481, "query owner:many") == "query status:complete");
				// each of the 101 runs of case 1 is stored as its own result.
				Assert.Equal(String.Join(",", Enumerable.Repeat("1:pass", 101)), Hermes.Results(taskid));
				Assert.NotNull(Hermes.Scalar(enddate, taskid));
			}
		}

		[Fact]
		public void AResultForAStoppedTaskIsDropped()
		{
			using(Hermes hermes = new Hermes(false))
			{
				// the test acts as the host: it listens on 20495 and pings with that port, so it
				// receives the run and answers it itself.
				TcpListener host = new TcpListener(IPAddress.Loopback, 20495);
				host.Start();
				hermes.Send(20481, "ping host:localhost|port:20495|stopport:20496");
				int taskid = hermes.Assign("late", "value:1");
				hermes.Send(20481, "assignclients owner:late|clients:localhost");
				using(Socket run = host.AcceptSocket())
				{
					Assert.StartsWith("run assembly:SampleTests.dll|taskid:" + taskid, new StreamReader(new NetworkStream(run)).ReadToEnd());
					// the stop is answered while the run is still open, before any result.
					Assert.Equal("stop taskid:" + taskid, hermes.Send(20482, "stop taskid:" + taskid));
					// a result in HermesClient's runresult format sent after the stop must be
					// dropped without ending the server.
					run.Send(Encoding.UTF8.GetBytes(String.Format("runresult|taskid:\r\n{0}\r\n\r\nid:\r\n1\r\n\r\nhost:\r\nlocalhost\r\n\r\nresult:\r\npass", taskid)));
				}
				host.Stop();
				System.Threading.Thread.Sleep(1000);
				Assert.False(hermes.server.HasExited);
				Assert.Null(Hermes.Results(taskid));
			}
		}

		[Fact]
		public void AssignClientsForAnOwnerWithoutTaskFails()
		{
			using(Hermes hermes = new Hermes(false))
			{
				Assert.Equal("assignclient failed", hermes.Send(20481, "assignclients owner:nobody|clients:" + Hermes.host));
			}
		}

		[Fact]
		public void ATaskWithAnIntervalWaitsBeforeItRuns()
		{
			using(Hermes hermes = new Hermes(true))
			{
				// with interval:1 the task is still idle a second after assignclients, though the
				// host already shows occupied.
				int taskid = hermes.Assign("later", "value:1|interval:1");
				Assert.Equal("assignclient succeeded", hermes.Send(20481, "assignclients taskid:" + taskid + "|clients:" + Hermes.host));
				System.Threading.Thread.Sleep(1000);
				Assert.Equal("query taskid:" + taskid + "|status:idle", hermes.Send(20481, "query taskid:" + taskid));
				Assert.EndsWith("|occupied@True", hermes.Send(20481, "list"));
			}
		}

		/// <summary>
		/// stopping while case 3 runs keeps finished results: with cases 1,2,3 that is
		/// 1:pass,2:fail and an end date, with case 3 alone no result and no end date.
		/// </summary>
		[Theory]
		[InlineData("owner:stopper", "value:1,2,3", "1:pass,2:fail")]
		[InlineData("taskid:", "value:3", null)]
		public void StopKeepsTheResultsSoFarAndStopsTheHost(string target, string cases, string results)
		{
			using(Hermes hermes = new Hermes(true))
			{
				int taskid = hermes.Assign("stopper", cases);
				hermes.Send(20481, "assignclients owner:stopper|clients:" + Hermes.host);
				Hermes.WaitFor(() => hermes.Runs(taskid, 3));
				Assert.Equal("stop taskid:" + taskid, hermes.Send(20482, "stop " + target + (target == "taskid:" ? taskid.ToString() : "")));
				Assert.Equal("query status:complete", hermes.Send(20481, "query owner:stopper"));
				// 2.5 seconds outlast case 3's two-second sleep, so its result would have arrived
				// by now.
				System.Threading.Thread.Sleep(2500);
				Assert.Equal(results, Hermes.Results(taskid));
				Assert.Equal(results != null, Hermes.Scalar(enddate, taskid) != null);
				Assert.EndsWith("|occupied@False", hermes.Send(20481, "list"));
			}
		}

		[Fact]
		public void ExitEndsTheServer()
		{
			using(Hermes hermes = new Hermes(false))
			{
				hermes.Send(20481, "exit");
				Assert.True(hermes.server.WaitForExit(10000));
			}
		}

		[Fact]
		public void SimStopAndExitAtTheConsole()
		{
			using(Hermes hermes = new Hermes(true))
			{
				// sim creates tasks owned by public; the newest one's id is the largest ttTaskId
				// for that owner.
				const string last = "select max(ttTaskId) from TestTaskTable where ttTaskOwner = @value";
				hermes.server.StandardInput.WriteLine("sim");
				Hermes.WaitFor(() => hermes.Send(20481, "query owner:public").StartsWith("query taskid"));
				int simulated = (int)Hermes.Scalar(last, "public");
				Hermes.WaitFor(() => Hermes.Results(simulated) == "1:pass,2:fail,3:pass");
				hermes.server.StandardInput.WriteLine("sim");
				Hermes.WaitFor(() => (int)Hermes.Scalar(last, "public") > simulated);
				int stopped = (int)Hermes.Scalar(last, "public");
				Hermes.WaitFor(() => hermes.Runs(stopped, 3));
				// the second sim's task is stopped at the console while case 3 runs.
				hermes.server.StandardInput.WriteLine("stop");
				Hermes.WaitFor(() => hermes.Send(20481, "query owner:public") == "query status:complete");
				Assert.Equal("1:pass,2:fail", Hermes.Results(stopped));
				hermes.server.StandardInput.WriteLine("exit");
				Assert.True(hermes.server.WaitForExit(10000));
			}
		}
	}
}
