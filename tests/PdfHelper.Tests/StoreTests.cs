using System.IO;
using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>两份记录都在 AppData 指向的临时目录；每次 Get/Load 都重读文件，等于重启后读到的内容。</summary>
    public class StoreTests
    {
        [Fact]
        public void Positions_KeptAcrossReload_LatestPerFile_AtMost30()
        {
            Positions.Clear();
            string dir = TestPdf.NewDir();
            string a = Path.Combine(dir, "a.pdf"), b = Path.Combine(dir, "b.pdf");

            Positions.Set(b, 0, 2);
            Positions.Set(a, 5, 1.25);
            // Paths that differ only in case are the same file, and the latest Set replaces the
            // earlier entry.
            Positions.Set(a.ToUpperInvariant(), 7, 1.5);

            ReadPos pa = Positions.Get(a);
            Assert.Equal(7, pa.Page);
            Assert.Equal(1.5, pa.Zoom);
            // Page 0 is stored as 1, the first page.
            Assert.Equal(1, Positions.Get(b).Page);
            // The store keeps one line per file.
            Assert.Equal(2, File.ReadAllLines(Positions.StoreFileForCheck()).Length);

            // 再记 29 份，共 31 份：最旧的 b 被挤掉
            for (int i = 0; i < 29; i++) Positions.Set(Path.Combine(dir, i + ".pdf"), 1, 1);
            // At most 30 files are kept and the oldest is evicted. The entry for a survives
            // because it was updated after b.
            Assert.Null(Positions.Get(b));
            Assert.NotNull(Positions.Get(a));
        }

        [Fact]
        public void RecentDocs_KeptAcrossReload_NewestFirst_AtMost10()
        {
            RecentDocs.Clear();
            string dir = TestPdf.NewDir();
            string a = Path.Combine(dir, "a.pdf"), b = Path.Combine(dir, "b.pdf");

            RecentDocs.Push(a);
            RecentDocs.Push(b);
            // The "." segment is normalized away, so this moves a to the front instead of adding a
            // second entry.
            RecentDocs.Push(Path.Combine(dir, ".", "a.pdf"));
            Assert.Equal(new[] { a, b }, RecentDocs.Load());

            // After these pushes there would be 11 entries, so the cap of 10 drops b, the oldest.
            for (int i = 0; i < 9; i++) RecentDocs.Push(Path.Combine(dir, i + ".pdf"));
            var list = RecentDocs.Load();
            Assert.Equal(10, list.Count);
            Assert.Equal(Path.Combine(dir, "8.pdf"), list[0]);
            Assert.DoesNotContain(b, list);
        }
    }
}
