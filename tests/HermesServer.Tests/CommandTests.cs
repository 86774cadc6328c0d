/*
 * each test starts the server through Hermes, sends commands on port 20481 and compares the
 * replies, or reads the database directly through Hermes.Scalar to see what the server registered.
 */
using System;
using System.IO;
using Xunit;

namespace Calranex.Automation.Test.Solution.HermesServer.Tests
{
	/// <summary>
	/// the start and the commands that answer from what the server holds.
	/// </summary>
	public class CommandTests
	{
		/// <summary>
		/// yields FriendlyName:ids for the assembly's feature, the case ids joined in order, so
		/// SampleFixture gives Sample:1,2,3.
		/// </summary>
		private const string feature = "select concat(f.tfName, ':', group_concat(c.tcId order by c.tcId)) from TestCaseTable c join TestFeatureTable f on c.tcFeatureId = f.tfId where f.tfAssemblyName = @value group by f.tfId";

		[Fact]
		public void StartRegistersTheSampleFeatureAndItsTestCases()
		{
			// runs before Hermes starts the server, so the check below follows the start.
			Hermes.Scalar("call SP_CLEANTESTCASE(@value)", "SampleTests.dll");
			using(Hermes hermes = new Hermes(false))
			{
				Assert.Equal("Sample:1,2,3", Hermes.Scalar(feature, "SampleTests.dll"));
			}
		}

		[Fact]
		public void PingRegistersTheHostAndAnswersTheServersPorts()
		{
			using(Hermes hermes = new Hermes(false))
			{
				// the reply names the server's own ports 20481 and 20482, not the 20493 and 20494
				// the host announced.
				Assert.Matches(@"^ping host:\S+\|port:20481\|stopport:20482$", hermes.Send(20481, "ping host:pinged-host|port:20493|stopport:20494"));
				// the pinged host is then listed as not occupied.
				Assert.Matches(@"^list host@pinged-host\|lastheartbeat@\S+\|occupied@False$", hermes.Send(20481, "list"));
			}
		}

		[Fact]
		public void ListTaskAndListTaskByOwnerShowTheTasks()
		{
			using(Hermes hermes = new Hermes(false))
			{
				int first = hermes.Assign("lister", "value:1");
				int second = hermes.Assign("other", "value:2");
				// tasks appear in the order they were assigned, joined by commas.
				Assert.Equal(String.Format("listtask taskid:{0}|owner:lister,taskid:{1}|owner:other", first, second), hermes.Send(20481, "listtask"));
				Assert.Equal(String.Format("listtaskbyowner taskid:{0}|owner:other", second), hermes.Send(20481, "listtaskbyowner owner:other"));
			}
		}

		[Fact]
		public void QueryTellsARunningTasksHostsAndPercent()
		{
			using(Hermes hermes = new Hermes(true))
			{
				int taskid = hermes.Assign("asker", "value:1,3");
				hermes.Send(20481, "assignclients owner:asker|clients:" + Hermes.host);
				// value:1,3 gives two cases; with case 1 done and case 3 running its two seconds,
				// one of two is 50 percent.
				string running = String.Format("query taskid:{0}|status:running|statuslist:{1}@3|percent:50", taskid, Hermes.host);
				Hermes.WaitFor(() => hermes.Send(20481, "query owner:asker") == running);
				Assert.Equal(running, hermes.Send(20481, "query taskid:" + taskid));
				// once both cases are done, both the taskid and the owner forms answer only
				// status:complete.
				Hermes.WaitFor(() => hermes.Send(20481, "query taskid:" + taskid) == "query status:complete");
				Assert.Equal("query status:complete", hermes.Send(20481, "query owner:asker"));
			}
		}

		[Fact]
		public void UpdateAssemblyInfoRegistersAChangedAssemblyAgain()
		{
			using(Hermes hermes = new Hermes(false))
			{
				const string registration = "select concat(tfId, '@', tfLastUpdateDate) from TestFeatureTable where tfAssemblyName = @value";
				// tfId and the date together show that an unchanged file is neither registered
				// again nor redated.
				object unchanged = Hermes.Scalar(registration, "SampleTests.dll");
				Assert.Equal("updateassemblyinfo result:done", hermes.Send(20481, "updateassemblyinfo"));
				Assert.Equal(unchanged, Hermes.Scalar(registration, "SampleTests.dll"));
				string sample = Path.Combine(Hermes.bin, "assemblies", "SampleTests.dll");
				DateTime changed = DateTime.Now;
				File.SetLastWriteTime(sample, changed);
				Assert.Equal("updateassemblyinfo result:done", hermes.Send(20481, "updateassemblyinfo"));
				// the new write time must come back to the tick.
				Assert.Equal(changed, Convert.ToDateTime(Hermes.Scalar("select tfLastUpdateDate from TestFeatureTable where tfAssemblyName = @value", "SampleTests.dll")));
				Assert.Equal("Sample:1,2,3", Hermes.Scalar(feature, "SampleTests.dll"));
			}
		}

		[Fact]
		public void AnUnknownCommandIsUnrecognized()
		{
			using(Hermes hermes = new Hermes(false))
			{
				Assert.Equal("Sorry, the command is unrecognized", hermes.Send(20481, "hello"));
			}
		}
	}
}
