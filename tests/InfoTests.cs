/*
 * Tests what the client learns about its Core. One-shot reads cover the version, properties, URLs
 * and paths. The info thread covers permissions, hierarchy changes, parameters and file copies.
 * InfoOwner records each (previous, new) pair an info user reports, under a lock because reports
 * come from another thread. The last test calls FileInfoUser.ProcessResult directly with
 * hand-written XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    public class InfoOwner : ICoreInfoUserOwner
    {
        public readonly List<(string Prev, string New)> Changes = new List<(string, string)>();

        public void OnCoreInfoValueChanged(string prevValue, string newValue)
        {
            lock (Changes)
                Changes.Add((prevValue, newValue));
        }
    }

    [Collection("Core")]
    public class InfoTests
    {
        readonly CoreFixture f;

        public InfoTests(CoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void CoreInfoAndPropertiesComeFromTheCore()
        {
            // The Version attribute text and the numeric CoreVersion must agree.
            Assert.Equal("5.0", (string)f.Core.GetCoreInfo().Attribute("Version"));
            Assert.Equal(5.0, f.Core.CoreVersion);
            Assert.Equal("http://localhost:4071/chat", f.Core.GetCoreProperty("ChatServerUrl"));
            Assert.Equal("http://localhost:4071/chat", f.Core.GetChatUrl());
            Assert.Equal("http://localhost:4071/rss", f.Core.GetRssUrl());
            // An unknown property comes back as an empty string, not null.
            Assert.Equal("", f.Core.GetCoreProperty("nope"));
            Assert.Equal("מניות", f.Core.GetCoreUserProperty("Desk"));
            // The HTTP URL uses the port one above the fixture's TCP port.
            Assert.EndsWith("localhost:" + (f.Port + 1) + "/Lanralin/Core/", f.Core.GetCoreHttpUrl());
            Assert.Equal("/srv/files", f.Core.GetCorePath("/srv/files"));
            Assert.True(f.Main.Connected > 0);
        }

        [Fact]
        public void InfoThreadTellsItsUsers()
        {
            ClusterUser clusterUser = new ClusterUser();
            ClientCluster c = f.Core.CreateCluster("bank;last", clusterUser);
            c.Enabled = true;
            f.Core.RegisterCluster(c);
            InfoOwner paramsOwner = new InfoOwner(), fileOwner = new InfoOwner();
            ParamsInfoUser paramsUser = new ParamsInfoUser(paramsOwner);
            // A fresh temp folder gives the file user an empty target, so the copied file can be
            // compared with the server's file.
            string target = Path.Combine(Path.GetTempPath(), "core-files-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            FileInfoUser fileUser = new FileInfoUser(fileOwner, "sectypes.txt", target);
            f.Core.RegisterCoreClientUser(paramsUser);
            f.Core.RegisterCoreClientUser(fileUser);
            try
            {
                Assert.True(f.Core.AllowPermission(2));
                int perms = f.Main.Permissions;
                // The command makes the server push new permissions. The wait checks that 5 is
                // granted and 2 is taken away, and the next command restores 2 for later tests.
                f.Core.ProviderCommand("perms 1;5");
                Assert.True(CoreFixture.WaitFor(() => f.Main.Permissions > perms && f.Core.AllowPermission(5) && !f.Core.AllowPermission(2)));
                f.Core.ProviderCommand("perms 1;2;3");
                Assert.True(CoreFixture.WaitFor(() => f.Core.AllowPermission(2)));

                f.Core.ProviderCommand("hier");
                Assert.True(CoreFixture.WaitFor(() => clusterUser.Hierarchy > 0));

                // The params user reports a first value without being asked. Writing the same
                // params back brings a second report, whose previous value is the first report's
                // new value.
                Assert.True(CoreFixture.WaitFor(() => paramsOwner.Changes.Count > 0));
                f.Core.SetParams(f.Core.GetParams());
                Assert.True(CoreFixture.WaitFor(() => paramsOwner.Changes.Count > 1));
                Assert.Equal(paramsOwner.Changes[0].New, paramsOwner.Changes[1].Prev);

                Assert.True(CoreFixture.WaitFor(() => fileOwner.Changes.Count > 0));
                Assert.Equal(File.ReadAllText(Path.Combine(CoreFixture.ServerDir, "files/sectypes.txt")), File.ReadAllText(Path.Combine(target, "sectypes.txt")));
            }
            finally
            {
                // Unregistering in finally keeps these users and the cluster from running on into
                // later tests.
                f.Core.UnRegisterCoreClientUser(paramsUser);
                f.Core.UnRegisterCoreClientUser(fileUser);
                f.Core.UnRegisterCluster(c);
            }
        }

        [Fact]
        public void FileInfoUserKeepsItsTimeUntilACopyTakesPlace()
        {
            FileInfoUser fileUser = new FileInfoUser(new InfoOwner(), "sectypes.txt", Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N")));
            // no Dir yet, so nothing is copied: the next pass must see the file as changed still
            fileUser.ProcessResult(XElement.Parse("<CoreInfo><FilesInfo><File Name='sectypes.txt' Length='5' Time='2026-01-02 03:04:05'/></FilesInfo></CoreInfo>"));
            // FileTime stays at MinValue and LastValue stays null, even though the XML gave a file
            // time.
            Assert.Equal((System.DateTime.MinValue, null), (fileUser.FileTime, fileUser.LastValue));
        }
    }
}
