/*
 * Checks the scanner and the file actions against real files in a fresh temporary folder that is
 * removed after each test. Make gives each file its bytes and a modified time of January 1 of a
 * chosen year, so tests control which copy is oldest. CheckPair builds the most common case: one
 * photo in the first root and an identical copy below the second, scanned together. The tests
 * cover finding sets, picking the copy to keep, moving, restoring, deleting, CSV log fields and
 * the rules that leave files out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalleFen;
using Xunit;

public class CoreTests : IDisposable
{
    readonly string tmp = Path.Combine(Path.GetTempPath(), "dupfinder-" + Guid.NewGuid().ToString("N"));
    string A { get { return Path.Combine(tmp, "photos"); } }
    string B { get { return Path.Combine(tmp, "backup"); } }

    /// <summary>
    /// xUnit calls Dispose after each test, so every test starts with an empty folder.
    /// </summary>
    public void Dispose() { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }

    string Make(string path, byte[] data, int year = 2024)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        // Only the year varies. For example, 2000 makes a file older than 2010, and that decides
        // which copy is kept.
        File.SetLastWriteTime(path, new DateTime(year, 1, 1));
        return path;
    }
    static byte[] Bytes(string s) { return System.Text.Encoding.UTF8.GetBytes(s); }

    // One photo in the first root and its copy below the second, as the program checks them
    List<DupGroup> CheckPair()
    {
        Make(Path.Combine(A, "beach.jpg"), Bytes("sand and sea"));
        Make(Path.Combine(B, "trip", "beach.jpg"), Bytes("sand and sea"));
        return new Scanner().Run(new[] { A, B });
    }

    // ---------------- jobs ----------------

    [Fact]
    public void CheckFindsSetAndKeepsCopyInFirstRootThenOldest()
    {
        string newer = Make(Path.Combine(A, "new.jpg"), Bytes("same photo"), 2024);
        string older = Make(Path.Combine(A, "old", "old.jpg"), Bytes("same photo"), 2010);
        string oldest = Make(Path.Combine(B, "c.jpg"), Bytes("same photo"), 2000);

        var groups = new Scanner().Run(new[] { A, B });

        var g = Assert.Single(groups);
        // Both sides are sorted, so the test does not depend on the order in which the scanner
        // lists files.
        Assert.Equal(new[] { newer, older, oldest }.OrderBy(p => p), g.Files.Select(f => f.Path).OrderBy(p => p));
        // The 2010 file is kept rather than the older 2000 one, because a copy in the first root
        // wins before age is compared.
        Assert.Equal(older, g.Keeper.Path);
    }

    [Fact]
    public void MoveKeepsFolderShapeAndLogsIt()
    {
        var groups = CheckPair();
        string copy = Path.Combine(B, "trip", "beach.jpg"), target = Path.Combine(tmp, "collect");

        // Both callbacks do nothing, and the second always returns false.
        var o = Actions.MoveTo(groups, target, (a, b) => { }, () => false);

        // The copy's path below the scanned folder, including the root name "backup", is rebuilt
        // under the collect folder.
        string dest = Path.Combine(target, "backup", "trip", "beach.jpg");
        Assert.Equal(1, o.Done);
        Assert.False(File.Exists(copy));
        Assert.True(File.Exists(dest));
        Assert.True(File.Exists(Path.Combine(A, "beach.jpg")));
        // The last log line must end with the quoted state "moved".
        Assert.EndsWith("\"moved\"", File.ReadAllLines(o.LogFile).Last());
        var moved = groups[0].Files.Single(f => f.Path == copy);
        Assert.Equal("Moved", moved.State);
        Assert.Equal(dest, moved.NewPath);
    }

    [Fact]
    public void RestorePutsMovedFileBack()
    {
        var groups = CheckPair();
        var moved = Actions.MoveTo(groups, Path.Combine(tmp, "collect"), (a, b) => { }, () => false);

        // Restore works only from the log written by the move, so the move must run first.
        var o = Actions.Restore(moved.LogFile, (a, b) => { });

        Assert.Equal(1, o.Done);
        Assert.True(File.Exists(Path.Combine(B, "trip", "beach.jpg")));
    }

    [Fact]
    public void DeleteRemovesExtraCopyWhenNotRecycled()
    {
        var groups = CheckPair();
        // The recycler is replaced with one that always returns false. The test still expects the
        // copy to be gone and marked Deleted.
        Actions.Recycler = p => false;

        var o = Actions.Delete(groups, true, Path.Combine(tmp, "logs"), (a, b) => { }, () => false);

        Assert.Equal(1, o.Done);
        Assert.False(File.Exists(Path.Combine(B, "trip", "beach.jpg")));
        Assert.Equal("Deleted", groups[0].Files.Single(f => !f.Keep).State);
    }

    [Fact]
    public void CsvRoundTripsCommasAndQuotes()
    {
        // The fields hold a comma, escaped quotes and an empty field, and each must survive
        // writing and reading back unchanged.
        var fields = new[] { "MOVE", "C:\\a, b\\\"x\".jpg", "", "12" };
        Assert.Equal(fields, Actions.ParseCsv(Actions.Csv(fields)));
    }

    [Fact]
    public void KeepThisCopyMovesKeepAndCounts()
    {
        var g = new DupGroup();
        for (int i = 0; i < 3; i++) g.Files.Add(new FileItem { Path = "f" + i, Size = 10 });
        // After f2 is made the keeper, the other two files are the ones to remove. 2 copies at 10
        // bytes each give the expected 20 wasted bytes.
        g.SetKeeper(g.Files[2]);

        Assert.Same(g.Files[2], g.Keeper);
        Assert.Equal(2, g.RemoveCount);
        Assert.Equal(20, g.Wasted);
        // A copy that is already Moved no longer counts, so the count drops from 2 to 1.
        g.Files[0].State = "Moved";
        Assert.Equal(1, g.RemoveCount);
    }

    // ---------------- rules ----------------

    [Fact]
    public void CheckLeavesOutUnwantedKindsSkippedFoldersAndUniqueSizes()
    {
        // Each pair is left out for a different reason: the text files are not of the wanted kind,
        // the second photo is in a skipped folder, and u.jpg has no file of the same size. The
        // scan must therefore find no sets at all.
        Make(Path.Combine(A, "a.txt"), Bytes("same text"));
        Make(Path.Combine(B, "a.txt"), Bytes("same text"));
        Make(Path.Combine(A, "p.jpg"), Bytes("photo"));
        Make(Path.Combine(B, "skip", "p.jpg"), Bytes("photo"));
        Make(Path.Combine(B, "u.jpg"), Bytes("a photo of its own size"));
        var s = new Scanner { WantKinds = new HashSet<string> { "Photos" } };
        s.SkipFolders.Add(Path.Combine(B, "skip"));

        Assert.Empty(s.Run(new[] { A, B }));
    }

    [Fact]
    public void LargeFilesWithSameStartAndEndButOtherMiddleAreNoSet()
    {
        var one = new byte[200 * 1024];
        var two = (byte[])one.Clone();
        // The two files are 200 KiB of zeros that differ only at byte 102400, in the middle. They
        // must not form a set.
        two[100 * 1024] = 1;
        Make(Path.Combine(A, "big.jpg"), one);
        Make(Path.Combine(B, "big.jpg"), two);

        Assert.Empty(new Scanner().Run(new[] { A, B }));
    }

    [Fact]
    public void MoveSkipsCopyWhoseKeptCopyChanged()
    {
        var groups = CheckPair();
        // The kept copy is edited after the scan, so its copy is skipped and left in place instead
        // of moved.
        File.AppendAllText(Path.Combine(A, "beach.jpg"), "edited");

        var o = Actions.MoveTo(groups, Path.Combine(tmp, "collect"), (a, b) => { }, () => false);

        Assert.Equal(1, o.Skipped);
        Assert.True(File.Exists(Path.Combine(B, "trip", "beach.jpg")));
    }

    [Fact]
    public void InsideMeansBelowOrSameFolderNotSiblingWithSamePrefix()
    {
        Assert.True(Scanner.IsInside(Path.Combine(A, "2020"), A));
        Assert.True(Scanner.IsInside(A, A));
        // "photos2" starts with the text of "photos" but is a sibling folder, not inside it.
        Assert.False(Scanner.IsInside(A + "2", A));
    }
}
