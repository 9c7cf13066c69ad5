/*
 * Reads daily rows, news pages, message groups, file downloads and item links from the fixture's
 * Core, and compares them with the data the fixture's server holds. The download test reads a file
 * eight bytes at a time and checks the joined bytes against the file on disk.
 */
using System.IO;
using System.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    [Collection("Core")]
    public class DayNewsTests
    {
        readonly CoreFixture f;

        public DayNewsTests(CoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void DailyRowsComeFromTheCore()
        {
            LanralinDayResponse teva = f.Core.LanralinDayQuery("Date,Close", "TEVA");
            Assert.Equal(new[] { "Date", "Close" }, teva.Columns);
            Assert.Equal(new[] { "2026-12-10|119.4", "2026-12-11|120.5" }, teva.Rows.Select(r => string.Join("|", r)));
            // With no item given, the Item query returns one row for each of the three items.
            Assert.Equal(3, f.Core.LanralinDayQuery("Item").Rows.Length);
            Assert.Equal("סוג נייר", f.Core.LanralinDayQueryInfo("Date,sec_type_code").Fields[1].Caption);
            Assert.Equal("119.4", f.Core.LanralinDayScalar("Close").Value);
            LanralinDayResponse hodek = f.Core.Hodek(new Item("TEVA"));
            // The Hodek result is read by column name, so the position of Close is looked up
            // rather than assumed.
            Assert.Equal("120.5", hodek.Rows[0][System.Array.IndexOf(hodek.Columns, "Close")]);
            Assert.Single(f.Core.LanralinDayQ(new Item("LUMI"), "Date,Close").Rows);
        }

        [Fact]
        public void NewsPagesAndMessagesComeFromTheCore()
        {
            Assert.Equal("/news/pages", f.Core.GetNewsPagesPath());
            Assert.Equal("סקירת שוק", f.Core.GetInfoPage("market").Title);
            Assert.Null(f.Core.GetInfoPage("nope"));
            Assert.Equal(new[] { "טבע עלתה ב-1%", "הבנקים ירדו" }, f.Core.GetMsgGroup("market").Messages);
        }

        [Fact]
        public void DownloadReadsAFileChunkByChunk()
        {
            // An empty path gives -2. A missing file, or a path that climbs out of the files
            // folder, gives -1. A real file gives a positive id.
            Assert.Equal(-2, f.Core.StartDownload(""));
            Assert.Equal(-1, f.Core.StartDownload("files/none.txt"));
            Assert.Equal(-1, f.Core.StartDownload("../secret.txt"));
            int id = f.Core.StartDownload("files/sectypes.txt");
            Assert.True(id > 0);

            MemoryStream all = new MemoryStream();
            // The offset steps by the chunk size. An empty chunk marks the end of the file, and no
            // chunk may be longer than eight bytes.
            for (int pos = 0; ; pos += 8)
            {
                MemoryStream chunk = new MemoryStream();
                f.Core.ProcessDownload(id, pos, 8).CopyTo(chunk);
                if (chunk.Length == 0)
                    break;
                Assert.True(chunk.Length <= 8);
                chunk.WriteTo(all);
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(CoreFixture.ServerDir, "files/sectypes.txt")), all.ToArray());
        }

        [Fact]
        public void ItemLinkFollowsTheCoreFormat()
        {
            // The symbol is escaped, so its space becomes %20; an unknown kind gives a URL error
            // string.
            Assert.Equal("https://items.example/view?u=TEVA%20IT", f.Core.GetItemUrl("TEVA IT", null));
            Assert.StartsWith("!error!URL!", f.Core.GetItemUrl("TEVA", "nokind"));
        }
    }
}
