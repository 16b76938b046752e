// Stand-in for one polled module (a device), not its firmware: it listens on the given address,
// port 23, and answers each telnet command line with the reply that the answers file gives for that
// command (each line: the command, a tab, the reply), or with an error line for an unknown command.
// The file is read anew for each connection, so a changed file shows on the next poll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModuleStandIn
{
    public static class Module
    {
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Module.exe ADDRESS ANSWERS_FILE");
                Environment.Exit(2);
            }
            Start(IPAddress.Parse(args[0]), args[1]);
            Console.WriteLine("module stand-in on " + args[0] + ":23, answers from " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens until the returned listener is stopped.</summary>
        public static TcpListener Start(IPAddress Address, string AnswersFile)
        {
            var listener = new TcpListener(Address, 23);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client, AnswersFile)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }//listener stopped
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(TcpClient Client, string AnswersFile)
        {
            var answers = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(AnswersFile))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0)
                    answers[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
            using (Client)
            using (var reader = new StreamReader(Client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(Client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                try
                {
                    string command, reply;
                    while ((command = reader.ReadLine()) != null)
                        writer.WriteLine(answers.TryGetValue(command, out reply) ? reply : "ERROR unknown command: " + command);
                }
                catch (IOException) { }//connection closed by the poller
            }
        }
    }
}
