using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Monitor.Tests
{
    /// <summary>
    /// The main window as the program starts it, polling the module stand-ins that tests/App.config
    /// names (127.0.0.2 and 127.0.0.3); needs a display.
    /// </summary>
    public class MonitorTests : IDisposable
    {
        readonly string file2 = Path.GetTempFileName(), file3 = Path.GetTempFileName();
        readonly TcpListener module2, module3;
        readonly Monitor form;

        public MonitorTests()
        {
            File.WriteAllText(file2, CommunicationTests.Answers);
            File.WriteAllText(file3, CommunicationTests.Answers);
            module2 = ModuleStandIn.Module.Start(IPAddress.Parse("127.0.0.2"), file2);
            module3 = ModuleStandIn.Module.Start(IPAddress.Parse("127.0.0.3"), file3);
            form = new Monitor();
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            module2.Stop();
            module3.Stop();
        }

        Diagram Line(string name)
        {
            // Single throws when no diagram or more than one has the name.
            return form.bsDiagrams.Cast<Diagram>().Single(d => d.Name == name);
        }

        /// <summary>
        /// Up to 500 rounds of 20 ms, about 10 s; the final Assert fails the test when the
        /// condition never comes true.
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                // The Windows Forms timer ticks and the form paints only through the message loop
                // of this thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        void Raise(string method, MouseEventArgs e)
        {
            // Invoking the protected Control method through reflection still dispatches to the
            // form's override, such as Monitor.OnMouseMove.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
        }

        bool CurrentSumIs(int sum)
        {
            var l = Line("Current").ListData;
            // Both modules must have been read: module 1 with the wanted sum and module 2 with a
            // reading.
            return l.Count == 2 && l[0].iSum == sum && l[1].value != null;
        }

        [Fact]
        public void Max_keeps_peaks_and_Current_the_latest_reading()
        {
            PumpUntil(() => CurrentSumIs(72));
            File.WriteAllText(file2, CommunicationTests.Answers.Replace("10 5", "60 5"));
            // Replacing "10 5" in module 1's file turns VAL1 from 15 into 65, so the sum becomes
            // 65 + 24 + 33 = 122.
            PumpUntil(() => CurrentSumIs(122));
            Assert.Equal(122, Line("Max").ListData[0].iSum);
            File.WriteAllText(file2, CommunicationTests.Answers.Replace("10 5", "1 5"));
            // With "1 5" VAL1 drops to 6 and the sum to 63, yet Max keeps its peaks of 122 and 65.
            PumpUntil(() => CurrentSumIs(63));
            Assert.Equal(122, Line("Max").ListData[0].iSum);
            Assert.Equal(65, Line("Max").ListData[0].value[0]);

            // The hint over module 1 of the Current line shows the latest reading.
            Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, form.ab.iGetXFromTime(1), form.ob.iGetYfromVal(63), 0));
            Diagram current = Line("Current");
            Assert.True(current.bMouseOver);
            Assert.False(Line("Max").bMouseOver);
            // The pointer at module 1 and value 63 hits only Current, whose hint holds the latest
            // reading.
            Assert.Equal(new object[] { 6, 24, 33, 63, 1, "127.0.0.2", "OK" }, current.curValues);

            form.Close();
            // Closing the form sets the flag that ends the polling thread.
            Assert.True((bool)form.comm.CommPar[Communication.CommParameters.Closing]);
        }

        [Fact]
        public void A_batch_with_fewer_or_more_modules_than_the_last_is_drawn_and_hinted()
        {
            PumpUntil(() => CurrentSumIs(72));
            form.comm.CommPar[Communication.CommParameters.ReqestCyclicReads] = false;
            Thread.Sleep(500);
            Diagram current = Line("Current");
            // Calling the timer's protected OnTick raises Tick at once, without waiting for the
            // 100 ms interval.
            MethodInfo onTick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
            Action tick = () => onTick.Invoke(form.tmr_refresh, new object[] { EventArgs.Empty });
            tick();
            // A batch with one module, after the two-module batches that polling produced.
            var one = new ModuleValue(current.mrp.DK, 1, new[] { 15, 24, 33 }, "OK");
            current.mrp.Result.Enqueue(new[] { one });
            tick();
            // Moving off module 1 and zooming the ordinate walk all modules that the line holds.
            Wheel(form.cs.Xoffset + 1, 1);
            // Wheeling next to the axis, away from the module 1 point, leaves Current without the
            // pointer.
            Assert.False(current.bMouseOver);

            int repaints = 0;
            form.Invalidated += (s, e) => repaints++;
            current.mrp.Result.Enqueue(new[] { one, new ModuleValue(current.mrp.DK, 2, new[] { 1, 2, 3 }, "OK") });
            tick();
            // A batch with more modules than the last causes exactly one repaint request.
            Assert.Equal(1, repaints);
        }

        void Wheel(int x, int notches)
        {
            Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, 100, 0));
            for (int i = 0; i < Math.Abs(notches); i++)
                Raise("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, x, 100, Math.Sign(notches) * SystemInformation.MouseWheelScrollDelta));
        }

        [Fact]
        public void Mouse_wheel_over_the_ordinate_zooms_it()
        {
            int zero = form.ob.iGetYfromVal(0);
            // 100 × 50 / 20 = 250 px at the starting scale.
            Assert.Equal(250, zero - form.ob.iGetYfromVal(100));
            // Each notch out takes a quarter off; the 1-2-5 step on the fifth keeps the scale.
            Wheel(form.cs.Xoffset + 1, -5);
            // After five notches out, 100 units span 59 px.
            Assert.Equal(59, zero - form.ob.iGetYfromVal(100));
            // Zooming in steps down to one unit a division and stops there; away from the axis the
            // wheel does nothing.
            Wheel(form.cs.Xoffset + 1, 30);
            // At one unit per division the zoom stops, since the wheel handler rejects less than
            // one unit per division; one unit then spans 64 px.
            Assert.Equal(64, zero - form.ob.iGetYfromVal(1));
            Wheel(form.cs.Xoffset + 100, -1);
            // 100 px from the axis the ordinate does not report the pointer, so the wheel leaves
            // the scale unchanged.
            Assert.Equal(64, zero - form.ob.iGetYfromVal(1));
        }

        [Fact]
        public void Settings_exports_each_diagram_beside_the_other()
        {
            PumpUntil(() => CurrentSumIs(72) && Line("Max").ListData.Count == 2);
            var settings = new Settings(form);
            settings.Show();
            string path = Path.GetTempFileName();
            // The file is deleted so that its existence signals the export's write.
            File.Delete(path);
            settings.vExport(path);
            Control button = settings.Controls["btnExport"], bar = settings.Controls["pbExport"];
            // The export ends asynchronously; the button is enabled again and the progress bar
            // hidden once it is done.
            PumpUntil(() => File.Exists(path) && button.Enabled && !bar.Visible);
            string[] lines = File.ReadAllLines(path);
            // A header line and one line for each of the two modules.
            Assert.Equal(3, lines.Length);
            // The seven columns of each diagram stand side by side, Max first, then Current.
            Assert.Equal("Module\tIP\tVAL1\tVAL2\tVAL3\tSUM\tSTATUS\tModule\tIP\tVAL1\tVAL2\tVAL3\tSUM\tSTATUS", lines[0]);
            Assert.Equal("2\t127.0.0.3\t15\t24\t33\t72\tOK\t2\t127.0.0.3\t15\t24\t33\t72\tOK", lines[2]);
            settings.Dispose();
        }
    }
}
