// Stand-in for the copier bridge, the separate host program that publishes the master
// account's trade events. It only sends each line typed on standard input as one frame.
using System;
using NetMQ;
using NetMQ.Sockets;

namespace BridgePublisher
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // 5559 is the PRIMARY channel and 5569 the SECONDARY one.
            int port = args.Length > 0 ? int.Parse(args[0]) : 5559;

            using (var pubSocket = new PublisherSocket())
            {
                pubSocket.Bind($"tcp://*:{port}");
                Console.WriteLine($">> Bridge stand-in publishing on port {port}; type one message a line.");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    pubSocket.SendFrame(line);
                }
            }
        }
    }
}
