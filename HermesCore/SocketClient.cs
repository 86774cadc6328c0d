using System;
using System.Net.Sockets;
using System.Text;

namespace Calranex.Automation.Test.Solution.HermesCore
{
	/// <summary>
	/// sends one message to host:port, closes its sending side and reads the reply to its end;
	/// the reply goes to OnReceive when it is set.
	/// </summary>
	public class SocketClient
	{
		public delegate void ReceiveFeedbackHandle(string feedback);
		public int port = 0;
		public ReceiveFeedbackHandle OnReceive = null;

		public void Send(string host, string message)
		{
			string feedback = "";
			try
			{
				using(TcpClient client = new TcpClient(host, port))
				{
					client.Client.Send(Encoding.UTF8.GetBytes(message));
					client.Client.Shutdown(SocketShutdown.Send);
					feedback = SocketServer.ReadToEnd(client.Client);
				}
			}
			catch(SocketException e)
			{
				Console.WriteLine("{0}:{1} {2}", host, port, e.Message);
				return;
			}
			if(OnReceive != null)
			{
				OnReceive(feedback);
			}
		}
	}
}
