using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Calranex.Automation.Test.Solution.HermesCore
{
	/// <summary>
	/// listens on port; each connection carries one UTF-8 message, read to its end.
	/// The message "exit" goes to OnExit, any other to OnReceived, whose handler answers on the socket.
	/// Then the connection is closed.
	/// </summary>
	public class SocketServer
	{
		public delegate void ReceivedHandler(string cmd, Socket accept);
		public delegate void ExitHandler(object param);
		public int port = 0;
		public ReceivedHandler OnReceived = null;
		public ExitHandler OnExit = null;

		public void Listen()
		{
			TcpListener listener = TcpListener.Create(port);
			listener.Start();
			while(true)
			{
				Socket accept = listener.AcceptSocket();
				try
				{
					string message = ReadToEnd(accept);
					if(message.Trim() == "exit")
					{
						if(OnExit != null)
						{
							OnExit(accept);
						}
					}
					else if(OnReceived != null)
					{
						OnReceived(message, accept);
					}
				}
				catch(Exception e)
				{
					Console.WriteLine(e);
				}
				finally
				{
					accept.Close();
				}
			}
		}
		/// <summary>
		/// reads what the peer sends until it closes its sending side.
		/// </summary>
		internal static string ReadToEnd(Socket socket)
		{
			MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[4096];
			int count;
			while((count = socket.Receive(buffer)) > 0)
			{
				ms.Write(buffer, 0, count);
			}
			return Encoding.UTF8.GetString(ms.ToArray());
		}
	}
}
