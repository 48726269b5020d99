using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TdxBanlv.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the action on a new UI thread, closing each form it opens once the UI is idle; gives the forms' type names.
        /// </summary>
        internal static List<string> CloseForms(Action action)
        {
            var seen = new List<string>();
            Exception error = null;
            EventHandler idle = (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    seen.Add(form.GetType().Name);
                    form.Close();
                }
            };
            var thread = new Thread(() =>
            {
                Application.Idle += idle;
                try { action(); }
                catch (Exception e) { error = e; }
                finally { Application.Idle -= idle; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
            return seen;
        }

        static void Main()
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void MainWarnsWhileAnotherInstanceRunsElseOpensMainWindowOffline()
        {
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                var other = new Thread(() =>
                {
                    using (var mutex = new Mutex(true, "TdxBanlv"))
                    {
                        held.Set();
                        release.WaitOne();
                        mutex.ReleaseMutex();
                    }
                });
                other.Start();
                held.WaitOne();
                Assert.Equal(new[] { "MessageBoxForm" }, CloseForms(Main));
                release.Set();
                other.Join();
            }
            Assert.Equal(new[] { "FrmIndex" }, CloseForms(Main));
        }

        [Fact]
        public void GetLocalIpAddressFiltersByFamily()
        {
            var all = Program.GetLocalIpAddress(string.Empty);
            Assert.Equal(Dns.GetHostAddresses(Dns.GetHostName()).Select(a => a.ToString()), all);
            Assert.Equal(all.Where(a => IPAddress.Parse(a).AddressFamily == AddressFamily.InterNetwork),
                Program.GetLocalIpAddress("InterNetwork"));
        }
    }
}
