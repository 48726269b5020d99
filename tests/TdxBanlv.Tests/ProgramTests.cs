/*
 * Tests Program's Main, checkUpdateLoad, UserID and GetLocalIpAddress. Program code that opens
 * forms is run through CloseForms, which gives it its own STA thread, closes every open form
 * whenever that thread goes idle and returns the forms' type names, so message boxes cannot block
 * a test. Main is tried with the named mutex "TdxBanlv" held by another thread and then free, and
 * the update check runs against a local UpdateServer. Parallel runs are switched off
 * assembly-wide, since the tests share the static SoftUpdate.tdupdateurl, a named mutex and the
 * updater file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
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
                // The ToList snapshot lets the loop go on while closing a form removes it from
                // Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    seen.Add(form.GetType().Name);
                    form.Close();
                }
            };
            var thread = new Thread(() =>
            {
                // Application.Idle is raised per thread, so subscribing inside the new thread ties
                // the handler to the message loop that the action starts.
                Application.Idle += idle;
                // An exception is kept and rethrown on the test thread after Join, so the test
                // fails instead of the UI thread dying unseen.
                try { action(); }
                catch (Exception e) { error = e; }
                finally { Application.Idle -= idle; }
            });
            // Windows Forms needs a single-threaded apartment; without it, forms and message boxes
            // cannot be shown on this thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
            return seen;
        }

        static void Main()
        {
            // Program.Main is non-public, so it is reached by reflection; anything it throws
            // arrives wrapped in a TargetInvocationException.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void MainWarnsWhileAnotherInstanceRunsElseOpensMainWindowOffline()
        {
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                // This thread owns the named mutex until release is set, as another running
                // instance would, and releases it itself because only the owning thread may.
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
                // While the mutex is held, Main is expected to show just one message box; once it
                // is free, just the main window.
                Assert.Equal(new[] { "MessageBoxForm" }, CloseForms(Main));
                release.Set();
                other.Join();
            }
            Assert.Equal(new[] { "FrmIndex" }, CloseForms(Main));
        }

        [Fact]
        public void CheckUpdateLoadStartsUpdaterElseRefusesMissingOrAlteredOne()
        {
            Func<List<string>> check = () =>
            {
                bool result = false;
                // The result is written from the UI thread and read only after CloseForms has
                // joined it.
                List<string> seen = CloseForms(() => result = Program.checkUpdateLoad());
                Assert.True(result);
                return seen;
            };
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TdxAutoUpdater.exe");
            using (var server = new UpdateServer())
            {
                server.Xml = "<item><version>1.0.0.1</version></item>";
                Assert.Empty(check());
                string cpu = new ManagementClass("Win32_Processor").GetInstances().Cast<ManagementObject>().First()["ProcessorId"].ToString();
                // The expected UserID is the processor id followed by the first up, non-loopback
                // adapter's address in hex without separators, or by a single space when there is
                // no such adapter.
                string mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => n.GetPhysicalAddress().ToString()).DefaultIfEmpty(" ").First();
                Assert.Equal(cpu + mac, Program.UserID);

                // Without the updater executable, one message box is expected; the file is moved
                // back in finally so later tests still find it.
                File.Move(updater, updater + ".away");
                try { Assert.Equal(new[] { "MessageBoxForm" }, check()); }
                finally { File.Move(updater + ".away", updater); }

                server.Xml = "<item><version>1.0.0.0</version></item>";
                Assert.Equal(new[] { "MessageBoxForm" }, check());
            }
        }

        [Fact]
        public void GetLocalIpAddressFiltersByFamily()
        {
            // An empty family gives every address DNS returns for the host name, as strings in the
            // same order; "InterNetwork" keeps only the IPv4 ones.
            var all = Program.GetLocalIpAddress(string.Empty);
            Assert.Equal(Dns.GetHostAddresses(Dns.GetHostName()).Select(a => a.ToString()), all);
            Assert.Equal(all.Where(a => IPAddress.Parse(a).AddressFamily == AddressFamily.InterNetwork),
                Program.GetLocalIpAddress("InterNetwork"));
        }
    }
}
