using System;
using Calranex.Automation.Test.Solution.HermesCore;

namespace Calranex.Automation.Test.Solution.HermesServer
{
    public class ClassTest
    {
        public static void Main(string[] args)
        {
            HermesServer obj = new HermesServer();
            obj.Start();
            // The loop ends once the server reports it is no longer running, so "exit" stops
            // the harness indirectly; closed input ends the loop too, and the server runs on until
            // "exit" reaches port 20481.
            while (obj.Running)
            {
                string line = Console.ReadLine();
                if (line == null)
                {
                    break;
                }

                if (line == "sim")
                {
                    SocketClient client = new SocketClient();
                    client.port = 20481;
                    client.Send("test-host-1.example", "assign owner:public|type:testcases|value:1,2,3|mode:redundant|count:1");
                    // Clients are assigned after the test cases, in a separate message.
                    client.Send("test-host-1.example", "assignclients owner:public|clients:test-host-1.example");
                }
                else if(line == "stop")
                {
                    SocketClient client = new SocketClient();
                    // Stop requests go to port 20482, while assignments and exit go to 20481.
                    client.port = 20482;
                    client.Send("test-host-1.example", "stop owner:public");
                }
                else if(line == "exit")
                {
                    SocketClient client = new SocketClient();
                    client.port = 20481;
                    client.Send("test-host-1.example", "exit");
                }
                
            }
        }
    }
}
