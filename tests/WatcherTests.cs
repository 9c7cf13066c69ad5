/*
 * Tests the singleton CoreFilesWatcher against a fresh temporary directory, polling every 100 ms
 * for *.txt files. It checks that each new or changed file is reported once to every registered
 * user, that reports keep flowing when one user throws, and that reports are held while suspended
 * and delivered on resume. The test class is itself a notify user and counts the names it hears
 * under a lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lanralin.Misc;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    public class WatcherTests : ICoreFileNotifyUser
    {
        /// <summary>
        /// Always throws, so the test can show that one failing user blocks neither later users nor
        /// other files.
        /// </summary>
        class Thrower : ICoreFileNotifyUser
        {
            public void OnNotifyCoreFile(FileInfo fi) { throw new IOException("busy"); }
        }


        readonly List<string> heard = new List<string>();

        public void OnNotifyCoreFile(FileInfo fi)
        {
            lock (heard)
                heard.Add(fi.Name);
        }

        int Heard(string name)
        {
            lock (heard)
                return heard.Count(x => x == name);
        }

        [Fact]
        public void NewAndChangedFilesAreReportedOnceUnlessSuspended()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-watch-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // old.txt exists before Initialize, and it is expected once, only after it changes.
            File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
            CoreFilesWatcher w = CoreFilesWatcher.Instance;
            w.CheckInterval = 100;
            w.Initialize(dir, "*.txt");
            // a user that throws, told first, keeps neither this user nor the other files untold
            Thrower thrower = new Thrower();
            w.RegisterNotifyUser(thrower);
            w.RegisterNotifyUser(this);

            File.WriteAllText(Path.Combine(dir, "new.txt"), "new");
            Assert.True(CoreFixture.WaitFor(() => Heard("new.txt") == 1));
            File.AppendAllText(Path.Combine(dir, "old.txt"), " and more");
            Assert.True(CoreFixture.WaitFor(() => Heard("old.txt") == 1));
            // Waiting five intervals checks that new.txt is not reported a second time.
            Thread.Sleep(500);
            Assert.Equal(1, Heard("new.txt"));

            // While suspended, a new file goes unreported; after Resume it is reported exactly
            // once.
            w.Suspend();
            File.WriteAllText(Path.Combine(dir, "later.txt"), "later");
            Thread.Sleep(500);
            Assert.Equal(0, Heard("later.txt"));
            w.Resume();
            Assert.True(CoreFixture.WaitFor(() => Heard("later.txt") == 1));
            // The watcher is a shared singleton, so both users are removed before the test ends.
            w.UnRegisterNotifyUser(this);
            w.UnRegisterNotifyUser(thrower);
        }
    }
}
