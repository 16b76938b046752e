/*
 * Runs the Communication polling thread against real TCP endpoints on loopback addresses: a module
 * answering from a file, an address with no listener, and a listener that accepts but never
 * replies. Each test switches cyclic reads off, enqueues its periodic requests, switches them on,
 * then polls the result queues for up to 5 s (100 waits of 50 ms). The finally blocks set Closing
 * and stop the listeners even when an assertion fails.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Monitor.Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// Lines are command, tab, reply; the tests expect readings of 15, 24 and 33 from the three
        /// replies, a sum of 72.
        /// </summary>
        public const string Answers = "val1\tval1 = 0 0 0 0 10 5\nval2\tval2 = 0 0 0 0 20 4\nval3\tval3 = 0 0 0 0 30 3\n";
        /// <summary>
        /// Sent without CR LF; Telnet appends it to each line.
        /// </summary>
        static readonly List<byte[]> Commands = new[] { "val1", "val2", "val3" }.Select(s => Encoding.ASCII.GetBytes(s)).ToList();

        [Fact]
        public void Polling_thread_reads_answering_stopped_and_silent_modules()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Answers);
            TcpListener answering = ModuleStandIn.Module.Start(IPAddress.Parse("127.0.0.5"), file);
            // Accepts the connection but reads nothing, so each command waits out the reply
            // timeout.
            var silent = new TcpListener(IPAddress.Parse("127.0.0.7"), 23);//accepts, never replies
            silent.Start();
            var comm = new Communication();
            try
            {
                string[] modules = { "127.0.0.5", "127.0.0.6", "127.0.0.7" };
                var max = new ConcurrentQueue<ModuleValue[]>();
                var current = new ConcurrentQueue<ModuleValue[]>();
                comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = false;
                comm.RequestPeriodic.Enqueue(new ModRegPeriodic(new DispatchKey(modules, true), Commands, 500, max));
                comm.RequestPeriodic.Enqueue(new ModRegPeriodic(new DispatchKey(modules, false), Commands, 500, current));
                comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = true;

                ModuleValue[] m, c;
                // Waits on the Current queue, which is enqueued after Max; the Max queue must then
                // already hold its batch from the same pass.
                for (int i = 0; i < 100 && current.Count == 0; i++)
                    Thread.Sleep(50);
                Assert.True(max.TryDequeue(out m));
                Assert.True(current.TryDequeue(out c));

                Assert.Equal(new[] { 15, 24, 33 }, m[0].value);
                Assert.Equal(72, m[0].iSum);
                Assert.Equal("OK", m[0].status);
                Assert.Null(m[1].value);
                // Only the prefix is checked, since ConnectSync appends either "timeout" or the
                // socket error message.
                Assert.StartsWith("No connection", m[1].status);
                Assert.Null(m[2].value);
                Assert.Equal("No reply", m[2].status);
                // One entry per module, numbered from 1 in list order, including the two modules
                // that gave no readings.
                Assert.Equal(new[] { 1, 2, 3 }, c.Select(v => v.iMNum));
                Assert.Equal(m[0].value, c[0].value);
                Assert.NotSame(m[0].value, c[0].value);//the peak diagram raises its own arrays
            }
            finally
            {
                comm.CommPar[Communication.CommParameters.Closing] = true;
                answering.Stop();
                silent.Stop();
            }
        }

        /// <summary>
        /// A hand-on entry is queued before two reading entries on the same single module; each of
        /// the three queues must get its own one-module batch with sum 72, so neither the order nor
        /// a duplicate reading key loses a result.
        /// </summary>
        [Fact]
        public void Each_entry_due_in_a_pass_gets_readings_whatever_comes_first()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Answers);
            TcpListener answering = ModuleStandIn.Module.Start(IPAddress.Parse("127.0.0.5"), file);
            var comm = new Communication();
            try
            {
                string[] modules = { "127.0.0.5" };
                var queues = new[] { new ConcurrentQueue<ModuleValue[]>(), new ConcurrentQueue<ModuleValue[]>(), new ConcurrentQueue<ModuleValue[]>() };
                comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = false;
                comm.RequestPeriodic.Enqueue(new ModRegPeriodic(new DispatchKey(modules, false), Commands, 500, queues[0]));
                comm.RequestPeriodic.Enqueue(new ModRegPeriodic(new DispatchKey(modules, true), Commands, 500, queues[1]));
                comm.RequestPeriodic.Enqueue(new ModRegPeriodic(new DispatchKey(modules, true), Commands, 500, queues[2]));
                comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = true;

                // Waits until every queue holds a batch, at most 5 s.
                for (int i = 0; i < 100 && queues.Any(q => q.Count == 0); i++)
                    Thread.Sleep(50);
                foreach (var q in queues)
                {
                    ModuleValue[] v;
                    Assert.True(q.TryDequeue(out v));
                    Assert.Equal(1, v.Single().iMNum);
                    Assert.Equal(72, v[0].iSum);
                }
            }
            finally
            {
                comm.CommPar[Communication.CommParameters.Closing] = true;
                answering.Stop();
            }
        }
    }
}
