using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace TdxBanlv.Tests
{
    public class SoftUpdateTests
    {
        /// <summary>
        /// Stands for the program's UI thread: what a download posts back waits here until the test runs it.
        /// </summary>
        class PostedQueue : SynchronizationContext
        {
            /// <summary>
            /// A BlockingCollection lets the test wait, with a timeout, for the next posted
            /// callback.
            /// </summary>
            public readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                // The callback is only queued here; it runs once the test takes it and calls it.
                Posted.Add(() => d(state));
            }
        }

        [Fact]
        public void DownloadsLandInProgramFolderAndReportFinish()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string source = Path.Combine(dir, "source.dat");
            // The source holds 200000 zero bytes, so each saved copy can be checked by its length
            // alone.
            File.WriteAllBytes(source, new byte[200000]);
            string url = new Uri(source).AbsoluteUri;
            var soft = new SoftUpdate(dir, "TdxBanlv");
            int finished = 0;
            soft.UpdateFinish += () => finished++;
            var ui = new PostedQueue();
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ui);
            // Each download resets the progress counter to 0, starts, and then runs posted
            // callbacks until UpdateFinish fires; it expects exactly one more finish, progress at
            // 100, a 200000-byte file under the given name and the given FinalZipName.
            Action<Action, string, string> download = (start, name, zipName) =>
            {
                CommonMethod.autostep = 0;
                int before = finished;
                start();
                Action next;
                // The loop ends once the finish count moves, or when nothing is posted for 20
                // seconds, and the asserts below then report the timeout.
                while (finished == before && ui.Posted.TryTake(out next, TimeSpan.FromSeconds(20)))
                    next();
                Assert.Equal(before + 1, finished);
                Assert.Equal(100, CommonMethod.autostep);
                Assert.Equal(200000, new FileInfo(Path.Combine(dir, name)).Length);
                Assert.Equal(zipName, soft.FinalZipName);
            };
            try
            {
                // The expected FinalZipName joins dir and the name with a backslash; after saving
                // to other.zip it is still expected to name Update_HisData.zip, while UpdateJJ
                // gives Update_Lhdata.zip.
                download(() => soft.Update(url), "Update_HisData.zip", dir + "\\Update_HisData.zip");
                download(() => soft.Update(url, "other.zip"), "other.zip", dir + "\\Update_HisData.zip");
                download(() => soft.UpdateJJ(url), "Update_Lhdata.zip", dir + "\\Update_Lhdata.zip");

                List<string> shown = new List<string>();
                using (var server = new UpdateServer())
                {
                    // The server answers 404 for anything but the XML, so this download fails; its
                    // posted callback is run through CloseForms, which expects it to show one
                    // message box.
                    soft.UpdateJJ(SoftUpdate.tdupdateurl + "/missing.zip");
                    Action failed;
                    while (shown.Count == 0 && ui.Posted.TryTake(out failed, TimeSpan.FromSeconds(20)))
                        shown = ProgramTests.CloseForms(failed);
                }
                Assert.Equal(new[] { "MessageBoxForm" }, shown);
                // The failure is expected not to raise UpdateFinish, so the count stays at the
                // three successful downloads.
                Assert.Equal(3, finished);
            }
            finally
            {
                // The previous context is restored so that later code on this thread does not post
                // into the queue.
                SynchronizationContext.SetSynchronizationContext(old);
            }
        }

        [Fact]
        public void IsUpdateComparesServerVersionAndFillsDataUrls()
        {
            using (var server = new UpdateServer())
            {
                server.Xml = "<item><version>1.0.0.1</version><dataurl>d{0}</dataurl>"
                    + "<jjurl>j{0}/{1}</jjurl><wpurl>w{0}/{1}</wpurl></item>";
                var soft = new SoftUpdate();
                Assert.True(soft.IsUpdate);
                Assert.Equal("1.0.0.1", soft.NewVerson);
                // Jjurl and Wpurl are expected to use the latest weekday: on a Sunday the day
                // steps back two days to Friday, and both month and day come from that Friday,
                // while LsJJData uses today's month.
                DateTime day = DateTime.Now;
                while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                    day = day.AddDays(-1);
                Assert.Equal("j" + day.ToString("yyyyMM") + "/" + day.ToString("yyyyMMdd"), SoftUpdate.Jjurl);
                Assert.Equal("w" + day.ToString("yyyyMM") + "/" + day.ToString("yyyyMMdd"), SoftUpdate.Wpurl);
                Assert.Equal("d" + DateTime.Now.ToString("yyyyMM"), SoftUpdate.LsJJData);

                server.Xml = "<item><version>1.0.0.0</version></item>";
                // After only the server's XML changes, IsUpdate is expected to flip, so each read
                // asks the server again.
                Assert.False(soft.IsUpdate);
            }
            SoftUpdate.tdupdateurl = "http://127.0.0.1:1";
            Assert.ThrowsAny<Exception>(() => new SoftUpdate().IsUpdate);
        }
    }
}
