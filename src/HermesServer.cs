using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Calranex.Automation.Test.Solution.HermesCore;
using Calranex.Automation.Test.Solution.HermesTestcase;

namespace Calranex.Automation.Test.Solution.HermesServer
{
	/// <summary>
	/// Loads test cases from the assemblies folder and database, accepts commands on one port and
	/// stop requests on another, and hands cases to client hosts one at a time as results return.
	/// </summary>
	class HermesServer
	{
		private int listeningport = 20481;//port 20481 is the default listening port for normal message.
		private int stoplisteningport = 20482;//this port is dedicated to stop request message.
		internal Hashtable testcaseinfo = new Hashtable();
		public TaskInfoCollection tasks = new TaskInfoCollection();
		public ClientInfoCollection clients = new ClientInfoCollection();
		private ArrayList availableClients = new ArrayList();
		private volatile bool bRunning = true;
		#region stop listener;
		private SocketServer commandlistener = new SocketServer();
		private SocketServer stoplistener = new SocketServer();

		#endregion;

		#region hotspot;
		private volatile object objResultLock = new object();
		private ArrayList schedules = new ArrayList();
		#endregion;

		public HermesServer()
		{
			// The optional "listen" and "stoplisten" app settings override the defaults; a
			// non-numeric value makes int.Parse throw.
			string listenport = ConfigurationSettings.AppSettings["listen"];
			string stoplistenport = ConfigurationSettings.AppSettings["stoplisten"];
			if(listenport != null) 
			{
				listeningport = int.Parse(listenport);

			}
			if(stoplistenport != null)
			{
				stoplisteningport = int.Parse(stoplistenport);
			}
		}
		
		private void CheckForUpdate()
		{
			string currentDirectory = Assembly.GetExecutingAssembly().Location;
			currentDirectory = Path.GetDirectoryName(currentDirectory);
			currentDirectory = Path.Combine(currentDirectory, "assemblies");
			// Only *.dll files directly inside the "assemblies" folder beside the executable are
			// considered.
			string[] files = Directory.GetFiles(currentDirectory,"*.dll",SearchOption.TopDirectoryOnly);
			foreach(string file in files)
			{
				FileInfo fi = new FileInfo(file);
				//use temp object to operate on database!!!!
				TempSql tempsql = new TempSql();
				Hashtable hs = new Hashtable();
				hs.Add("tfassemblyname", fi.Name);
				SqlDataReader dr = tempsql.ExecuteReader("SP_GETLASTUPDATEOFFEATURE",hs);

				if(dr.Read())
				{
					DateTime lastModifyDate = Convert.ToDateTime(dr[0]);
					// A file newer than its database record has its rows removed and rebuilt; a
					// file with no record is read in fresh.
					if(lastModifyDate < fi.LastWriteTime)
					{
						DeleteAssemblyInfo(fi.Name);
						UpdateAssemblyInfo(currentDirectory,fi.Name,fi.LastWriteTime);
					}
				}
				else
				{
					UpdateAssemblyInfo(currentDirectory,fi.Name,fi.LastWriteTime);
				}
				dr.Close();
			}
		}
		/// <summary>
		/// this routine attempts to delete the information in testcasetable and testfeaturetable 
		/// coresponding to the given assembly, which is represent by the parameter path.
		/// </summary>
		/// <param name="path"></param>
		private void DeleteAssemblyInfo(string path)
		{
			Hashtable hs = new Hashtable();
			hs.Add("tfAssemblyName", path);
			TempSql tmsql = new TempSql();
			tmsql.ExecuteNonQuery("SP_CLEANTESTCASE", hs);
		}

		private void UpdateAssemblyInfo(string directory, string path, DateTime lastModify)
		{
			Assembly assembly = Assembly.LoadFile(Path.Combine(directory,path));
			Type[] ts = assembly.GetTypes();
			// tfid carries over between types and is reassigned only when a type has
			// FixtureAttribute, so test cases link to the last feature row inserted.
			int tfid = 0;
			foreach(Type t in ts)
			{
				object[] attributes = t.GetCustomAttributes(typeof(FixtureAttribute),false);
				foreach(Attribute aTemp in attributes)
				{
					if(aTemp is FixtureAttribute)
					{
						FixtureAttribute fa = (FixtureAttribute)aTemp;
						string tfname = fa.FriendlyName;
						string tfDescription = fa.Description;
						string tfClassName = t.Name;
						//insert a row to testfeaturetable
						//this will returen the row id, used in inserting testcase info to tetscasetable
						
						TempSql sql = new TempSql();
						StringBuilder sbinsert = new StringBuilder();
						// select @@identity returns the id of the row just inserted, which is read
						// back as the feature id.
						sbinsert.Append(@"insert into TestFeatureTable values(@tfName, @tfDescription, @tfLastUpdateDate, @tfAssemblyName, @tfClassName); select @@identity");
						Hashtable hs = new Hashtable();
						hs.Add("tfName",tfname);
						hs.Add("tfDescription", tfDescription);
						hs.Add("tfLastUpdateDate", lastModify);
						hs.Add("tfAssemblyName",path);
						hs.Add("tfClassName",tfClassName);
						SqlDataReader sqlReader = sql.ExecuteSqlReader(sbinsert.ToString(), hs);
						if(sqlReader.Read()) tfid = int.Parse(sqlReader[0].ToString());
						sqlReader.Close();
						// Only one feature row is inserted per type, even if several
						// FixtureAttribute instances are returned.
						break;
					}
				}
				MethodInfo[] methods = t.GetMethods();
				foreach(MethodInfo method in methods)
				{
					object[] attributes2 = method.GetCustomAttributes(typeof(TestCaseAttribute),false);
					foreach(Attribute aTemp in attributes2)
					{
						if(aTemp is TestCaseAttribute)
						{
							TestCaseAttribute tca = (TestCaseAttribute)aTemp;
							string testcaseid = tca.TestCaseId;
							string author = tca.Author;
							string testdescription = tca.Description;
							Hashtable hs = new Hashtable();
							hs.Add("tcId", testcaseid);
							hs.Add("tcAuthor", author);
							hs.Add("tcDescription", testdescription);
							hs.Add("tcFeatureId", tfid);
							ArrayList al = new ArrayList();
							al.Add(hs);
							TempSql sql = new TempSql();
							sql.Insert("TestCaseTable", al);
							break;//for one method, just execute once!
						}
					}
				}
			}
		}
		//initialize the dictionary of testcases, testcaseid as the key, tc type name as the value
		private void InitTestCaseInfo()
		{
			TempSql temp = new TempSql();
			SqlDataReader dr = temp.ExecuteSqlReader(@"select * from testcasetable with(nolock) inner join testfeaturetable with(nolock) on testcasetable.tcFeatureId = testfeaturetable.tfId", new Hashtable());
			string lastassembly = "";
			TestCaseInfo newtc = null;
			while(dr.Read())
			{
				if(string.Compare(lastassembly, (string)dr["tfName"], true)!= 0)
				{
					newtc = new TestCaseInfo((string)dr["tfAssemblyName"],(string)dr["tfName"]);
					lastassembly = (string)dr["tfAssemblyName"];
				}
				// Keyed by the int tcId; a repeated tcId makes Add throw.
				testcaseinfo.Add((int)dr["tcId"],newtc);
			}
			dr.Close();
		}
		public bool Running
		{
			get
			{
				return bRunning;
			}
		}

		/// <summary>
		/// start Hermesserver, the start procedure includes four steps:
		/// checkforupdat: this method is used to check if given testcase assemblies are modified, if so, update 
		/// the database. 
		/// Initialize TestCaseInfo dictionary from DB.
		/// StartStoplistener: this method is used to start a thread, which is used to listening stop command and
		/// execute it.
		/// startcmdlistener: start anothe thread to listen incoming message
		/// </summary>
		public void Start()
		{
			// The database refresh and dictionary load finish before the listeners start, so
			// incoming commands see the loaded test cases.
			this.CheckForUpdate();
			this.InitTestCaseInfo();
			StartStopListener();
			StartCmdListener();
			// Starts the thread that removes clients without a recent heartbeat.
			this.clients.StartMonitor();
		}
		private void StartStopListener()
		{
			Thread t = new Thread(new ThreadStart(StartStopListenerProc));
			t.Start();
		}
		private void StartStopListenerProc()
		{
			stoplistener.port = stoplisteningport;
			stoplistener.OnReceived = new SocketServer.ReceivedHandler(this.OnStopReceive);
			stoplistener.Listen();
		}
		/// <summary>
		/// when receive the stop task command, find the task and stop the corresponding client hosts, there is no 
		/// feedback from client host for the stop command.
		/// For hooked client, if the task has been running, it stop!
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="accept"></param>
		private void OnStopReceive(string cmd,Socket accept)
		{
			// Expected form is "stop owner:<name>" or "stop taskid:<n>". Any selector other than
			// "owner" is parsed as a numeric task id.
			string[] command = cmd.Split(' ');
			TaskInfo taskinfo = null;
			if(command[0] == "stop")
			{
				string[] target = command[1].Split(':');
				if(target[0] == "owner")
				{
					taskinfo = this.tasks.GetExistingTask(target[1]);
				}
				else
				{
					taskinfo = this.tasks.GetExistingTask(int.Parse(target[1]));
				}
				if(taskinfo == null)
				{
					// An unknown task gets no reply on the accepted socket.
					return;
				}
				// Stop goes to each host's stop port (see sendCommand), and hosts send no feedback
				// for it.
				foreach(string host in taskinfo.hosts)
				{
					this.sendCommand(host, "stop","");
				}
				// If any result was recorded, the task is closed like a completed one: end date
				// set, buffered results written, hosts freed. Otherwise only the hosts are freed
				// and the task is dropped without touching TestTaskTable.
				if(taskinfo.TestResult.Count + taskinfo.insertedresults > 0)
				{
					this.FinishTask(taskinfo);
					this.tasks.RemoveTask(taskinfo.taskid);
				}
				else
				{
					this.ReleaseTaskHosts(taskinfo);
					this.tasks.RemoveTaskById(taskinfo.taskid);
				}
				byte[] sndbuf = Encoding.UTF8.GetBytes("stop taskid:" + taskinfo.taskid);
				accept.Send(sndbuf);
			}
		}
		/// <summary>
		/// start a thread listening handset's incoming message;
		/// </summary>
		private void StartCmdListener()
		{
			Thread t = new Thread(new ThreadStart(CmdListener));
			t.Start();

		}
		/// <summary>
		/// stop command listener and release ,dump all running thread
		/// dump the program
		/// </summary>
		/// <param name="param"></param>
		private void OnStopCmdListener(object param)
		{
			// Runs when the command listener exits. It stops client monitoring, aborts waiting
			// schedule threads, then ends the process.
			clients.Stop();
			foreach(Thread t in schedules)
			{
				try
				{
					t.Abort();
				}
				catch
				{}
			}
			Process p = Process.GetCurrentProcess();
			p.Kill();
		}
		/// <summary>
		/// attach to port 20481 to listening client's incoming message
		/// declare a SocketServer instance and attach the listen port, which is int variable, to it.
		/// Attach a event handler to the listener(OnReceived), when messages in, this event handler will be
		/// executed. Attach another event handler to deal the event on the issue of closed a service.
		/// finally, call the Listen to start listening.
		/// </summary>
		private void CmdListener()
		{
			commandlistener.port = listeningport;
			commandlistener.OnReceived = new SocketServer.ReceivedHandler(this.OnCmdReceive);
			commandlistener.OnExit = new SocketServer.ExitHandler(this.OnStopCmdListener);
			commandlistener.Listen();
		}
		private void OnFeedback(string feedback)
		{
			// Expected form is "runresult|<payload>". Split('|') keeps only the text up to the
			// next '|', so the payload must not contain one.
			string[] feedbacks = feedback.Split('|');
			if(feedbacks[0] == "runresult")
			{
				HandleRunResults(feedbacks[1]);
			}
		}
		/// <summary>
		/// separate a string to elements, which are spearated by separator.
		/// the separator can be multi-character string.
		/// return an ArrayList, each element of it is a seperated string, does not contain the sepaator.
		/// </summary>
		/// <param name="result"></param>
		/// <param name="separator"></param>
		/// <returns></returns>
		private ArrayList Separate(string result, string separator)
		{
			ArrayList arr = new ArrayList();
			int startIndex = 0;
			int index = 0;
			string tempstr = "";
			// Example: Separate("a\r\n\r\nb", "\r\n\r\n") gives ["a","b"]. When the separator
			// never occurs the result is empty rather than the whole string, so a block without
			// ":\r\n" contributes nothing.
			while(index > -1)
			{
				index = result.IndexOf(separator, startIndex);
				if(index == -1)
				{
					break;
				}
				tempstr = result.Substring(startIndex, index-startIndex);
				arr.Add(tempstr);
				startIndex = index+separator.Length;
			}
			// The tail after the last separator is added only when at least one separator was
			// found.
			if(arr.Count > 0)
			{
				arr.Add(result.Substring(startIndex,result.Length - startIndex));
			}
			return arr;
		}
		/// <summary>
		/// insert all the result information into db,
		/// exlude stop:taskowner:<number>
		/// </summary>
		/// <param name="sqlInstance"></param>
		/// <param name="results"></param>
		/// <param name="history"></param>
		private void InsertResults(TempSql sqlInstance, ArrayList results, ref Hashtable history)
		{
			
			// Writes the batch, then marks each testid@host in history without raising existing
			// counts, then clears the list.
			sqlInstance.Insert("testresulttable",results);
			foreach(Hashtable hinstance in results)
			{
				string index = string.Format("{0}@{1}", hinstance["trTestid"],hinstance["trTesthost"]);
				if(!history.ContainsKey(index)) history.Add(index, 1);
			}
			results.Clear();
		}

		private void FinishTask(TaskInfo task)
		{
			TempSql sql = new TempSql();
			Hashtable ht = new Hashtable();
			ht.Add("ttTaskId", task.taskid);
			sql.ExecuteSqlNonQuery("UPDATE TestTaskTable SET ttTaskEndDate = getdate() where tttaskid = @ttTaskId",ht);
			sql.Insert("TestResultTable",task.TestResult);
			this.ReleaseTaskHosts(task);
		}
		private void ReleaseTaskHosts(TaskInfo task)
		{
			ClientInfo chi;
			foreach(string s in task.hosts)
			{
				chi = this.clients.GetClient(s);
				chi.occupied = false;
			}
		}
		private void CleanStoppedTask(int taskid)
		{
			TempSql sql = new TempSql();
			Hashtable hs = new Hashtable();
			hs.Add("ttTaskId",taskid);
			ArrayList signals = new ArrayList();
			signals.Add("=");
			sql.DeleteRecord("TestTaskTable", hs, signals);
		}

		/// <summary>
		/// this is the entry routine of handling all result comming from client
		/// 
		/// </summary>
		/// <param name="feedback"></param>
		private void HandleRunResults(string feedback)
		{
			// Feedback is a series of blocks separated by a blank line, each "key:\r\nvalue"; e.g.
			// "taskid:\r\n7" becomes htResult["trTesttaskid"] = "7". A key repeated within one
			// feedback makes Hashtable.Add throw.
			ArrayList twoitemresult = Separate(feedback.Trim(),"\r\n\r\n");
			TaskInfo taskinstance = null;
			int testCaseid = 0;
			Hashtable htResult = new Hashtable();
			foreach(string result in twoitemresult)
			{
				if(result.Trim() == "")
				{
					continue;
				}
				ArrayList oneitemresult = Separate(result.Trim(),":\r\n");
				if(oneitemresult.Count >1)
				{
					if((string)oneitemresult[0] == "taskid")
					{
						taskinstance = this.tasks.GetExistingTask(int.Parse((string)oneitemresult[1]));
					}
					htResult.Add(string.Format("trTest{0}", oneitemresult[0]), oneitemresult[1]);
				}
			}
			// Feedback without a result block is ignored before any task state is touched.
			if(!htResult.ContainsKey("trTestresult"))
			{
				return;
			}
			testCaseid = int.Parse((string)htResult["trTestid"]);
			//ugly hotspot in the whole system;
			if(taskinstance == null)
			{
				Console.WriteLine(this.tasks.GetFirstTask("public"));
				Console.WriteLine(htResult["trTesttaskid"]);
				Console.WriteLine("fatal error!");
				return;
			}
			lock(objResultLock)
			{
				taskinstance.TestResult.Add(htResult);
				string index = string.Format("{0}@{1}", htResult["trTestid"],htResult["trTesthost"]);
				if(taskinstance.completeHistory.ContainsKey(index))
				{
					int times = (int)taskinstance.completeHistory[index];
					taskinstance.completeHistory[index] = ++times;
				}
				else
				{
					taskinstance.completeHistory.Add(index,1);
				}
			}

			// Completion counts both buffered and already flushed results; e.g. 40 inserted plus
			// 20 buffered against a total of 60 finishes the task.
			if(taskinstance.TestResult.Count + taskinstance.insertedresults == taskinstance.totaltestcasesnumber)
			{
				this.FinishTask(taskinstance);
				this.tasks.RemoveTask(taskinstance.taskid);
			}
			else
			{
				// Results are written in batches of 100. insertedresults is raised before
				// InsertResults clears the list, so the completion sum above stays correct.
				if(taskinstance.TestResult.Count > 99)
				{
					taskinstance.insertedresults += taskinstance.TestResult.Count;
					this.InsertResults(new TempSql(), taskinstance.TestResult, ref taskinstance.completeHistory);
				}
				DispatchTask dt = new DispatchTask();
				if(taskinstance.mode == "redundant")
				{
					// In redundant mode all hosts run the same case. The first result for
					// lasttestcase advances the shared queue, and other hosts reporting that case
					// are handled in the else branch.
					if(taskinstance.lasttestcase == testCaseid)
					{
						try
						{taskinstance.lasttestcase = (int)taskinstance.testcaseslist.Dequeue();}
						catch
						{return;}
						
						dt.testcase = taskinstance.lasttestcase;
					}
					else
					{
						string complete, historytestcase;
						// completeHistory already holds this testid@host from the lock block
						// above, so this default is normally replaced by the count check.
						bool bLimitReached = 1 == taskinstance.times;
						
						if(taskinstance.completeHistory.ContainsKey(complete = string.Format("{0}@{1}", htResult["trTestid"], htResult["trTesthost"])))
						{
							int executedtimes = (int)taskinstance.completeHistory[complete];
							bLimitReached = (executedtimes == taskinstance.times);
						}
						if(bLimitReached)
						{
							// Hashtable enumeration has no defined order, so this takes the first
							// key met whose id is greater than the reported one, not necessarily
							// the next higher id.
							foreach(string temphistory in taskinstance.completeHistory.Keys)
							{
								string[] strs = temphistory.Split('@');
								historytestcase = strs[0];
								if(int.Parse(historytestcase) > testCaseid)
								{
									dt.testcase = int.Parse(historytestcase);
									break;
								}

							}
						}
						else
						{
							dt.testcase = testCaseid;
						}
						// When no greater id is found, the host falls back to the case currently
						// leading the redundant run.
						if(dt.testcase == -1)
						{
							dt.testcase = taskinstance.lasttestcase;
						}
					}


				}
				else
				{
					// Dequeue on an empty queue throws InvalidOperationException; returning here
					// sends nothing further to this host.
					try
					{
						taskinstance.lasttestcase = (int)taskinstance.testcaseslist.Dequeue();
						dt.testcase = taskinstance.lasttestcase;
					}
					catch
					{return;}

				}
				// dt.testcase must be a key loaded by InitTestCaseInfo. A missing id makes this
				// lookup return null and the next line throw.
				TestCaseInfo tci = (TestCaseInfo)testcaseinfo[dt.testcase];

				dt.assembly = tci.assembly;
				dt.clienthost = (string)htResult["trTesthost"];
				dt.taskid = taskinstance.taskid;
				this.DispatchTestCase(dt);
			}
		}
		/// <summary>
		/// this is a core routine,used to send command to client host. every server command
		/// handler should call this routine to execute the command.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="command"></param>
		/// <param name="parameter"></param>
		private void sendCommand(string host, string command, string parameter)
		{
			ClientInfo hinstance = this.clients.GetClient(host);
			SocketClient sc = new SocketClient();
			sc.OnReceive = new SocketClient.ReceiveFeedbackHandle(OnFeedback);
			// Stop commands use the client's stop port, separate from the run port. Replies from
			// the client are routed to OnFeedback.
			if(command == "stop")
			{
				sc.port = hinstance.stoplisteningport;
			}
			else
			{
				sc.port = hinstance.listeningport;
			}
			string com = String.Format("{0} {1}",command, parameter);
			// Drops the trailing space left by an empty parameter, so a stop is sent as "stop".
			com = com.TrimEnd();
			sc.Send(host,com);
		}
		/// <summary>
		/// handle all command coming from client hosts on port 20481
		/// be individual with all lonely commands. For example, assigntestcases,queryclients,
		/// queryactiveclients and so on.
		/// For command, which need multiple threads to survive, delegate the routine to other procedure
		/// </summary>
		/// <param name="command"></param>
		/// <param name="accept"></param>
		private void OnCmdReceive(string command, Socket accept)
		{
			// Only the first space-separated token after the command is used, so parameters must
			// not contain spaces.
			string[] content = command.Split(' ');
			if(content.Length >0)
			{
				string cmd = content[0].Trim();
				string par = content.Length == 1?"":content[1].Trim();
				string res = "Sorry, the command is unrecognized";
				switch(cmd)
				{
					case "ping":
						res = UpdateClient(par);
						break;
					case "assign":
						TaskInfo task = AssignTestCases(par);
						res = String.Format("assign result:complete|taskid:{0}",task.taskid);
						break;
					case "assignclients":
						res = AssignClients(par);
						break;
					case "query":
						res = QueryTaskStatus(par);
						break;
					case "list":
						res = ListClientsHostName();
						break;
					case "listtaskbyowner":
						res = ListTasks(par);
						break;
					case "listtask":
						res = ListTasks();
						break;
					case "updateassemblyinfo":
						this.CheckForUpdate();
						res = "updateassemblyinfo result:done";
						break;
				}
				// Every received command gets exactly one reply, including unrecognized ones.
				byte[] sndbuf = Encoding.UTF8.GetBytes(res);
				accept.Send(sndbuf);
			}
		}
		/// <summary>
		/// send a list taks command coming from client side, return all the appropriate tasks
		/// only the owner specified tasks will be returned.
		/// </summary>
		/// <param name="ownerparam"></param>
		/// <returns></returns>
		private string ListTasks(string ownerparam)
		{
			string result = "";
			string[] owner = ownerparam.Split(':');
			if(owner[0] == "owner")
			{
				ArrayList clienttasks = this.tasks.ListTasksByOwner(owner[1]);
				StringBuilder sbb = new StringBuilder();
				sbb.Append("listtaskbyowner ");
				int counter = 0;
				foreach(TaskInfo task in clienttasks)
				{
					if(counter++ > 0)sbb.Append(",");
					sbb.Append("taskid:");
					sbb.Append(task.taskid);
					sbb.Append("|owner:");
					sbb.Append(task.owner);
				}
				result = sbb.ToString();
			}
			return result;
		}
		private string ListTasks()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("listtask ");
			int counter = 0;
			foreach(TaskInfo task in this.tasks.Tasks)
			{
				if(counter++ > 0)sb.Append(",");
				sb.Append("taskid:");
				sb.Append(task.taskid);
				sb.Append("|owner:");
				sb.Append(task.owner);
			}
			return sb.ToString();
		}
		private string ListClientsHostName()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("list ");
			int counter = 0;
			foreach(ClientInfo clienti in this.clients.clients)
			{
				if(counter++ > 0)sb.Append(",");
				sb.Append("host@");
				sb.Append(clienti.hostname);
				sb.Append("|lastheartbeat@");
				// DateTime text contains spaces; they are replaced so the reply has no space after
				// its leading "list ".
				sb.Append(clienti.lastheartbeat.ToString().Replace(" ","&nbsp;"));
				sb.Append("|occupied@");
				sb.Append(clienti.occupied);
			}
			return sb.ToString();
		}
		/// <summary>
		/// Task owner sometimes want to know the status of their task executed in distributed
		/// system. The divide and conquer will be used to implement it.
		/// After receiving the querytask command in the application server side, the proc
		/// separate the command into substring and compile the argument style, owner:xxxxx or
		/// taskid:xxxxx. Then call the relative private proc to get the tast status of the
		/// given.
		/// </summary>
		private string QueryTaskStatus(string taskinfo)
		{
			string result = "";
			string[] substr = taskinfo.Split('|');
			TaskInfo taskstatus = null;
			// When several selectors are given, the last one wins.
			foreach(string str in substr)
			{
				string[] temp = str.Split(':');
				if(temp[0] == "owner")
				{
					taskstatus = this.QueryCertainTaskStatus(temp[1]);
				}
				else if(temp[0] == "taskid")
				{
					taskstatus = this.QueryCertainTaskStatus(int.Parse(temp[1]));
				}
			}
			if(taskstatus != null)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("query taskid:");
				sb.Append(taskstatus.taskid);
				sb.Append("|status:");
				sb.Append(taskstatus.status);
				if(taskstatus.currentrunningstatus.Keys.Count > 0)
				{
					int counter = 0;
					sb.Append("|statuslist:");
					foreach(string key in taskstatus.currentrunningstatus.Keys)
					{
						if(counter++ > 0)
						{
							sb.Append(",");
						}
						sb.Append(key);
						sb.Append("@");
						sb.Append(taskstatus.currentrunningstatus[key]);
					}
					sb.Append("|percent:");
					// Integer percent, truncated, and it includes flushed results; e.g. 30 of 120
					// gives 25.
					int p = (taskstatus.TestResult.Count + taskstatus.insertedresults)*100/taskstatus.totaltestcasesnumber;
					sb.Append(p);
				}
				result = sb.ToString();
			}
			else
			{
				// A task no longer in the collection is reported as complete.
				result = "query status:complete";
			}
			return result;
		}

		private TaskInfo QueryCertainTaskStatus(string owner)
		{
			return this.tasks.GetExistingTask(owner);
		}
		private TaskInfo QueryCertainTaskStatus(int taskid)
		{
			return this.tasks.GetExistingTask(taskid);
		}
		/// <summary>
		/// update client directly from incoming command.
		/// hostname:host|port:listeningport|stopport:stoplisteningport
		/// </summary>
		/// <param name="hostInfo"></param>
		/// <returns></returns>
		private string UpdateClient(string hostInfo)
		{
			string[] tempstr = hostInfo.Split('|');
			ClientInfo hinstance = null;
			foreach(string each in tempstr)
			{
				string[] subobj = each.Split(':');
				// "host" must come first, since the other fields are set on the client that this
				// step returns.
				if(subobj[0] == "host")
				{
					hinstance = this.clients.ReceiveHeartBeat(subobj[1]);
				}
				else if(subobj[0] == "port")
				{
					hinstance.listeningport = int.Parse(subobj[1]);
				}
				else if(subobj[0] == "stopport")
				{
					hinstance.stoplisteningport = int.Parse(subobj[1]);
				}
				else if(subobj[0] == "owner")
				{
					hinstance.owner = subobj[1];
				}
			}
			// The reply tells the client which ports this server listens on.
			StringBuilder sbb = new StringBuilder();
			sbb.Append("ping host:");
			sbb.Append(Dns.GetHostName());
			sbb.Append("|port:");
			sbb.Append(this.listeningport);
			sbb.Append("|stopport:");
			sbb.Append(this.stoplisteningport);
			return sbb.ToString();
		}
		/// <summary>
		/// execute when the assignTestcase command coming from client;
		/// command format: 
		/// assignTestCases testcase:name|type:(testcases or feature)|testcases:all|2,4,5,6 or testfeature:featurename|mode:(redundant or )|interval:minutes|count:5|host:hostslist
		/// </summary>
		/// <returns></returns>
		private TaskInfo AssignTestCases(string assigninfo)
		{
			// Segments are applied in order. "owner" must precede "interval", "mode" and "count"
			// because it creates the task, "type" must precede "value", and "value" must precede
			// "count".
			string[] res = assigninfo.Split('|');
			string type = "testcases";
			string taskname = "";
			TaskInfo task = null;
			ArrayList testcases = new ArrayList();
			foreach(string each in res)
			{
				string[] onevalue = each.Split(':');
				if(onevalue[0] == "name")
				{
					taskname = onevalue[1];
				}
				else if(onevalue[0] == "owner")
				{
					TaskInfo tempinfo = this.tasks.GetExistingTask(onevalue[1]);
					// A previous task for this owner that is neither running nor scheduled is
					// dropped from memory and from TestTaskTable before the new one is created.
					if(tempinfo != null && tempinfo.status != "running" && tempinfo.interval == TimeSpan.Zero)
					{
						this.tasks.RemoveTask(tempinfo.taskid);
						this.CleanStoppedTask(tempinfo.taskid);
					}
					task = AddTask(onevalue[1], taskname);
				}
				else if(onevalue[0] == "interval")
				{
					// TimeSpan(days, hours, minutes, seconds) takes the value as minutes; e.g.
					// "interval:5" makes ScheduleProc sleep 300000 ms.
					task.interval = new TimeSpan(0,0,int.Parse(onevalue[1]),0);
				}
				else if(onevalue[0] == "type")
				{
					type = onevalue[1];
				}
				else if(onevalue[0] == "value")
				{
					if(type == "feature")
					{
						string[] tempstr = onevalue[1].Split(',');
						AssignTestCase(tempstr, this.testcaseinfo, ref testcases);
					}
					else if(type == "testcases")
					{
						if(onevalue[1] == "all")
						{
							AssignTestCase(this.testcaseinfo, ref testcases);
						}
						else
						{
							string[] testarray = onevalue[1].Split(',');
							AssignTestCase(testarray, ref testcases);
						}
					}
				}
				else if(onevalue[0] == "mode")
				{
					task.mode = onevalue[1];
				}
				else if(onevalue[0] == "count")
				{
					// The selected cases are queued count times; e.g. cases [2,4] with "count:3"
					// give 2,4,2,4,2,4 and totaltestcasesnumber 6.
					int count = int.Parse(onevalue[1]);
					for(int i = 0; i < count; i++)
					{
						foreach(int testitem in testcases)
						{
							task.testcaseslist.Enqueue(testitem);
						}
					}
					task.totaltestcasesnumber = task.testcaseslist.Count;
				}
			}
			return task;
		}
		private void AssignTestCase(string[] testcases,ref ArrayList targets)
		{
			foreach(string str in testcases)
			{
				targets.Add(int.Parse(str));
			}
		}
		private void AssignTestCase(Hashtable testcases, ref ArrayList targets)
		{
			foreach(int testcaseid in testcases.Keys)
			{
				targets.Add(testcaseid);
			}
		}
		/// <summary>
		/// add the testcases whose feature is one of the given features
		/// </summary>
		private void AssignTestCase(string[] features, Hashtable testcases, ref ArrayList targets)
		{
			foreach(int testcaseid in testcases.Keys)
			{
				if(Array.IndexOf(features, ((TestCaseInfo)testcases[testcaseid]).friendlyname) > -1)
				{
					targets.Add(testcaseid);
				}
			}
		}
		/// <summary>
		/// create new task and insert it to queue.
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="taskname"></param>
		/// <returns></returns>
		private TaskInfo AddTask(string owner, string taskname)
		{
			TaskInfo taskinfo = null;
			//save the task id and assigned testcases to DB;
			TempSql sql = new TempSql();
			Hashtable hs = new Hashtable();
			hs.Add("ttTaskName",taskname);
			hs.Add("ttTaskOwner",owner);
			// The procedure returns the new id in column "LastId". With no row, the method returns
			// null.
			SqlDataReader dr = sql.ExecuteReader("sp_CreateNewTask", hs);
			if(dr.HasRows)
			{
				dr.Read();
				taskinfo = new TaskInfo();
				taskinfo.taskid = (int)dr["LastId"];
				taskinfo.owner = owner;
				this.tasks.AddTask(taskinfo);
			}
			dr.Close();
			return taskinfo;
		}

		/// <summary>
		/// assign client to given task in closed system;
		/// assign the host to task, when a command come, this routen is called. 
		/// </summary>
		/// <param name="clientsinfo"></param>
		/// <returns></returns>
		private string AssignClients(string clientsinfo)
		{
			string res = "assignclient ";
			string[] clientinfo = clientsinfo.Split('|');
			TaskInfo task = null;
			foreach(string each in clientinfo)
			{
				string[] subInfo = each.Split(':');
				if(subInfo[0] == "owner")
				{
					task = this.tasks.GetExistingTask(subInfo[1]);
				}
				else if(subInfo[0] == "taskid")
				{
					task = this.tasks.GetExistingTask(int.Parse(subInfo[1]));
				}
				else if(subInfo[0] == "clients")
				{
					string[] tempclients = subInfo[1].Split(',');
					if(task == null)
					{
						res += "failed";
						return res;
					}
					foreach(string client in tempclients)
					{
						if(client == "")
						{
							continue;
						}
						// Only hosts not occupied by another task are taken, and they stay
						// occupied until ReleaseTaskHosts.
						if(!this.clients.GetClient(client).occupied)
						{
							task.hosts.Add(client);
							this.clients.GetClient(client).occupied = true;
						}
					}
				}
			}
			//increase the total number to a mulitply of number hosts
			if(task.mode == "redundant")
			{
				// In redundant mode every host runs every case, so expected results scale with the
				// host count; e.g. 6 queued cases on 3 hosts gives 18.
				task.totaltestcasesnumber*= task.hosts.Count;
			}
			// A zero interval runs at once; otherwise a separate thread waits for the interval
			// first.
			if(task.interval == TimeSpan.Zero)
			{
				StartRun(task);
			}
			else
			{
				Schedule(task);
			}
			res += "succeeded";
			return res;
		}

		#region design a schedule system to run tasks

		/// <summary>
		/// private proc hired to arrange a schedule
		/// </summary>
		/// <param name="task"></param>
		private void Schedule(TaskInfo task)
		{
			Thread t = new Thread(new ParameterizedThreadStart(ScheduleProc));
			schedules.Add(t);
			t.Start(task);
		}
		private void ScheduleProc(object taskobj)
		{
			TaskInfo task = (TaskInfo)taskobj;
			// The thread sleeps for the whole interval and is kept in schedules so shutdown can
			// abort it.
			Thread.Sleep((int)task.interval.TotalMilliseconds);
			this.StartRun(task);
		}

		#endregion


		/// <summary>
		/// use thread to dispath task
		/// every time, when a client hosts be assigned, there is a new thread to 
		/// dispatch it!
		/// </summary>
		/// <param name="task"></param>
		private void StartRun(TaskInfo task)
		{
			//lasttestcase variable just be used to initialize for first allocated client;
			int lasttestcase = 0;
			// Setting "running" here is what lets GetExistingTask(owner) return a task that had
			// been waiting on its interval.
			task.status = "running";
			foreach(string host in task.hosts)
			{
				// This check runs before each host, so a redundant task with a single queued case
				// reaches only the first host.
				if(task.testcaseslist.Count < 1)
				{
					break;
				}
				DispatchTask dtask = new DispatchTask();
				try
				{
					if(task.mode == "redundant")//the first step support redundant mode. It is really ugly, one more judgement!
					{
						// Only the first host dequeues; later hosts reuse the same id, so every
						// host starts on the same case.
						if(lasttestcase == 0)
						{
							lasttestcase = (int)task.testcaseslist.Dequeue();
						}
						//do nothing here, just assigned the last testcaseid, when received testresult message,
						//the incoming testcaseid is sent back immerdiately
					}
					else
					{
						lasttestcase = (int)task.testcaseslist.Dequeue();
					}
					
				}
				catch
				{
					//I can not judge the state which starts inconsistent to the actually testcases
					task.testcaseslist.Dequeue();
				}
				// The dispatch is filled only for a real id; otherwise it keeps testcase -1 and an
				// empty assembly.
				if(lasttestcase > 0)
				{
					TestCaseInfo tci = (TestCaseInfo)testcaseinfo[lasttestcase];
					dtask.assembly = tci.assembly;
					dtask.testcase = lasttestcase;
					dtask.clienthost = host;
					dtask.taskid = task.taskid;
				}
				task.lasttestcase = lasttestcase;
				// Each host's send runs on its own thread.
				Thread t = new Thread(new ParameterizedThreadStart(this.DispatchTestCase));
				t.Start(dtask);
			}
		}
		private void DispatchTestCase(object parameter)
		{
			DispatchTask task = (DispatchTask)parameter;
			// Builds e.g. "assembly:A.dll|taskid:7|testcase:12". A testcase of -1 and an empty
			// feature are left out.
			StringBuilder sb = new StringBuilder();
			sb.Append("assembly:");
			sb.Append(task.assembly);
			sb.Append("|taskid:");
			sb.Append(task.taskid);
			if(task.feature != "")
			{
				sb.Append("|feature:");
				sb.Append(task.feature);
			}
			if(task.testcase != -1)
			{
				sb.Append("|testcase:");
				sb.Append(task.testcase);
			}
			TaskInfo tinfo = this.tasks.GetExistingTask(task.taskid);
			// currentrunningstatus maps each host to the case it is running, and QueryTaskStatus
			// reads it.
			if(tinfo.currentrunningstatus.ContainsKey(task.clienthost))
			{
				tinfo.currentrunningstatus[task.clienthost] = task.testcase;
			}
			else
			{
				tinfo.currentrunningstatus.Add(task.clienthost,task.testcase);
			}

			ClientInfo hinstance = this.clients.GetClient(task.clienthost);
			hinstance.lastcmd = String.Format("run {0}", task.testcase);
			//dispatch the given task to required client
			this.sendCommand(task.clienthost, "run", sb.ToString());
		}

		public bool HasClients
		{
			get
			{
				return this.clients.clients.Count > 0;
			}
		}
		/// <summary>
		/// every client update its status on server, insert it into client collection first!!!!!
		/// </summary>
		/// <param name="host"></param>
		public void insertClient(string host)
		{
			this.clients.AddClient(host);
		}
		public void closeClient(string host)
		{
		}

		#region core class used in this class
		internal class TestCaseInfo
		{
			public string assembly = "";
			public string friendlyname = "";
			public TestCaseInfo(string assembly, string friendlyname)
			{
				this.assembly = assembly;
				this.friendlyname = friendlyname;
			}
		}
		/// <summary>
		/// Holds one task's queue, hosts and results. completeHistory keys are "testid@host" with a
		/// count of results for that pair. status changes from "idle" to "running" in StartRun. Any
		/// mode other than "redundant" dispatches the next queued case per result.
		/// </summary>
		internal class TaskInfo
		{
			public ArrayList assignedtestcases = new ArrayList();
			public int times = 1;
			public Queue testcaseslist = new Queue();
			public ArrayList hosts = new ArrayList();
			public ArrayList TestResult = new ArrayList();
			public Hashtable currentrunningstatus = new Hashtable();
			public int taskid = 0;
			public string owner = "";
			public string sendto = "";
			public string status = "idle";
			public string mode = "distributed";
			public int totaltestcasesnumber = 0;
			//results already inserted into TestResultTable and cleared from TestResult
			public int insertedresults = 0;
			public int lasttestcase = 0;
			public TimeSpan interval = new TimeSpan();
			//store the complete history of each testcase in each host
			//count the number of the complete time, calculate whether the testcase is done
			//in specified host by judging whether time equal to the number of host!

			public Hashtable completeHistory = new Hashtable();
			
		}
		internal class TaskInfoCollection
		{
			private ArrayList tasks = new ArrayList();
			
			public volatile object objTaskLock = new object();
			public ArrayList Tasks
			{
				get
				{
					return tasks;
				}
			}
			public TaskInfo GetExistingTask(string owner)
			{
				TaskInfo taskinfo = null;
				foreach(TaskInfo temp in tasks)
				{
					if(string.Compare(owner,temp.owner,true) == 0 )
					{
						// Scheduled tasks still waiting on their interval are skipped, so owner
						// lookups find only immediate or running tasks. The owner match ignores
						// case.
						if(temp.interval > TimeSpan.Zero && temp.status != "running")
						{
							continue;
						}
						taskinfo = temp;
						break;
					}
				}
				return taskinfo;
			}
			public TaskInfo GetExistingTask(int taskid)
			{
				TaskInfo taskinfo = null;
				foreach(TaskInfo temp in tasks)
				{
					if(temp.taskid == taskid)
					{
						taskinfo = temp;
						break;
					}
				}

				return taskinfo;
			}
			public int GetFirstTask(string owner)
			{
				int Ipos = -1;
				for(int i = 0; i < tasks.Count; i++)
				{
					TaskInfo taskinfo = (TaskInfo)tasks[i];
					if(string.Compare(owner,taskinfo.owner,true) == 0) 
					{
						Ipos = i;
						break;
					}
				}
				return Ipos;
			}
			public int GetFirstTask(int taskid)
			{
				int Ipos = -1;
				for(int i = 0; i < tasks.Count; i++)
				{
					TaskInfo taskinfo = (TaskInfo)tasks[i];
					if(taskinfo.taskid == taskid)
					{
						Ipos = i;
						break;
					}
				}
				return Ipos;
			}
			public void AddTask(TaskInfo taskinfo)
			{
				TaskInfo task = this.GetExistingTask(taskinfo.owner);
				// The task is added only when GetExistingTask finds none for this owner; otherwise
				// it is not stored.
				if(task == null)
				{
					lock(objTaskLock)
					{
						tasks.Add(taskinfo);
					}
				}
			}
			public void AddTask(int taskid, string owner, Queue testcases, ArrayList hosts)
			{
				TaskInfo taskinfo = new TaskInfo();
				taskinfo.taskid = taskid;
				taskinfo.owner = owner;
				taskinfo.testcaseslist = testcases;
				taskinfo.hosts = hosts;
				AddTask(taskinfo);
			}

			public void RemoveTaskById(int taskid)
			{
				int pos = GetFirstTask(taskid);
				lock(objTaskLock)
				{
					tasks.RemoveAt(pos);
				}
			}
			public void RemoveTaskById(string owner)
			{
				int pos = GetFirstTask(owner);
				lock(objTaskLock)
				{
					tasks.RemoveAt(pos);
				}
			}
			public void RemoveTask(int taskid)
			{
				TaskInfo taskinfo = this.GetExistingTask(taskid);
				lock(objTaskLock)
				{
					tasks.Remove(taskinfo);
				}
			}
			public void RemoveTask(string owner)
			{
				TaskInfo pos = this.GetExistingTask(owner);
				lock(objTaskLock)
				{
					tasks.Remove(pos);
				}
			}
			public ArrayList ListTasksByOwner(string owner)
			{
				ArrayList list = new ArrayList();
				foreach(TaskInfo task in tasks)
				{
					// Unlike GetExistingTask, this owner comparison is case-sensitive.
					if(task.owner == owner)
					{
						list.Add(task);
					}
				}
				return list;
			}

		}
		internal class ClientInfo
		{
			public string hostname = "";
			public DateTime lastheartbeat = DateTime.Now;
			public string owner = "public";
			/// <summary>
			/// These match the server's default ports until a ping supplies the client's own.
			/// </summary>
			public int listeningport = 20481;
			public int stoplisteningport = 20482;
			public string lastcmd = "";
			public bool occupied = false;

		}
		/// <summary>
		/// Tracks client hosts by heartbeat, and lookups by host name ignore case.
		/// </summary>
		internal class ClientInfoCollection
		{
			private void CleanInactiveClients()
			{
				while(running)
				{
					// Iterates a copy so that removing from clients does not break the
					// enumeration.
					ArrayList copy = (ArrayList)this.clients.Clone();
					foreach(ClientInfo ci in copy)
					{
						TimeSpan period = DateTime.Now.Subtract(ci.lastheartbeat);
						// A client silent for more than 2 minutes is removed. With the 30 s cycle,
						// a stale client is gone within about 2.5 minutes.
						if(period.TotalMinutes > 2)
						{
							lock(objClientLock)
							{
								clients.Remove(ci);
							}
						}
					}
					Thread.Sleep(30000);
				}
			}
			public void StartMonitor()
			{
				this.cleanThread = new Thread(new ThreadStart(this.CleanInactiveClients));
				this.cleanThread.Start();
			}
			public void Stop()
			{
				running = false;
				try
				{
					this.cleanThread.Abort();
				}
				catch
				{}
			}
			public ArrayList clients = new ArrayList();
			public ClientInfo AddClient(string hostname)
			{
				ClientInfo ci = new ClientInfo();
				ci.hostname = hostname;
				lock(objClientLock)
				{
					this.clients.Add(ci);
				}
				return ci;
			}
			public ClientInfo GetClient(string hostname)
			{
				ClientInfo res = null;
				lock(objClientLock)
				{
					foreach(ClientInfo ci in this.clients)
					{
						if(string.Compare(hostname,ci.hostname,true) == 0)
						{
							res = ci;
							break;
						}
					}
				}
				return res;

			}
			public bool running = true;
			public volatile object objClientLock = new object();
			private Thread cleanThread = null;

			/// <summary>
			/// if the client is existed, just set the last heartbeat time.
			/// Otherwise, add the client to client's collection
			/// return the client!
			/// </summary>
			/// <param name="hostname"></param>
			/// <returns></returns>
			public ClientInfo ReceiveHeartBeat(string hostname)
			{
				ClientInfo temp = this.GetClient(hostname);
				ClientInfo ci = null;
				if(temp != null)
				{
					temp.lastheartbeat = DateTime.Now;
					ci = temp;
				}
				else
				{
					ci = this.AddClient(hostname);
				}
				return ci;
			}
		}
		internal class DispatchTask
		{
			public int testcase = -1;
			public string assembly = "";
			public string clienthost = "";
			public string feature = "";
			public int taskid = 0;
		}
		#endregion
	}
}
