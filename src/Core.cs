/*
 * Finds files with identical contents under one or more roots, then moves, recycles or deletes the
 * extra copies and logs every change to a CSV file. Scanner.Run walks each root into one flat list
 * of FileItem and groups the files by size. It splits those groups by a hash of each file's first
 * and last 64 KB, and for files over 128 KB it splits them again by a hash of the whole file. Each
 * remaining set becomes a DupGroup, and ChooseKeeper marks one copy Keep and the rest Remove.
 * Actions works only from those flags: MoveTo and Delete re-check each file with Safe, write a log
 * row, and set State so the file drops out of RemoveCount. Restore reads a MoveTo log back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalleFen
{
    // ------------------------------------------------------------------
    // One file that can be looked at
    public class FileItem
    {
        /// <summary>
        /// Holds FileInfo.FullName from the scan; Name and Folder are computed from it on each
        /// read.
        /// </summary>
        public string Path = "";
        /// <summary>
        /// Length at scan time; Safe compares the file's current length against this before any
        /// move or delete.
        /// </summary>
        public long Size;
        public DateTime Modified;
        public string Kind = "Other";
        /// <summary>
        /// Position of this file's root in the list given to Run; ChooseKeeper prefers the lowest
        /// value.
        /// </summary>
        public int RootIndex;                 // order of disk check
        /// <summary>
        /// The root string exactly as passed to Run; Relative cuts it off the front of Path to
        /// rebuild the folder shape.
        /// </summary>
        public string Root = "";              // the disk the file was found on
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public string Folder { get { return System.IO.Path.GetDirectoryName(Path) ?? ""; } }
        // filled in while checking
        public bool Keep, Remove;
        /// <summary>
        /// Empty means nothing has been done to the file yet; RemoveCount counts only files whose
        /// State is still empty.
        /// </summary>
        public string State = "";             // Moved / Deleted / Recycle Bin
        public string NewPath = "";           // where Move put it
    }

    // ------------------------------------------------------------------
    // A group of files that are all the same
    public class DupGroup
    {
        /// <summary>
        /// One-based position in the final sorted result, set at the end of Run.
        /// </summary>
        public int No;
        /// <summary>
        /// Every file in a group has the same length because groups are built from one size bucket,
        /// so the first file stands for all.
        /// </summary>
        public long Size { get { return Files.Count > 0 ? Files[0].Size : 0; } }
        public string Kind { get { return Files.Count > 0 ? Files[0].Kind : ""; } }
        /// <summary>
        /// Null when no file is marked Keep; Safe then refuses to act on any file of the group.
        /// </summary>
        public FileItem Keeper { get { return Files.FirstOrDefault(f => f.Keep); } }
        /// <summary>
        /// Drops to zero for a file once MoveTo or Delete clears its Remove flag and sets its
        /// State.
        /// </summary>
        public int RemoveCount { get { return Files.Count(f => f.Remove && !f.Keep && f.State == ""); } }
        /// <summary>
        /// Example: three 10 MB copies with one keeper give 2 × 10 MB = 20 MB.
        /// </summary>
        public long Wasted { get { return RemoveCount * Size; } }
        public List<FileItem> Files = new List<FileItem>();

        /// <summary>
        /// Compares by reference, so at most one file is kept; if k is not in Files, every file
        /// gets Remove and Keeper becomes null.
        /// </summary>
        public void SetKeeper(FileItem k)
        {
            foreach (var f in Files)
            {
                f.Keep = f == k;
                f.Remove = f != k;
            }
        }
    }

    // ------------------------------------------------------------------
    // What kind of file it is
    public static class Kinds
    {
        /// <summary>
        /// Display order of the categories; Run sorts groups by index in this array, and the last
        /// entry is the fallback that Of returns.
        /// </summary>
        public static readonly string[] Order = { "Photos", "Videos", "Music / audio", "Documents (PDF, Word, Excel…)", "Zip / archives", "All other files" };
        /// <summary>
        /// Keys carry the leading dot and ignore case, so ".JPG" and ".jpg" map alike.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static Kinds()
        {
            Add("Photos", "jpg jpeg jpe jfif png gif bmp webp tif tiff heic heif raw cr2 cr3 nef arw dng orf rw2 srw psd ico");
            Add("Videos", "mp4 mov avi mkv 3gp wmv m4v mpg mpeg flv webm mts m2ts vob ts");
            Add("Music / audio", "mp3 wav m4a aac flac ogg wma amr opus mid midi");
            Add("Documents (PDF, Word, Excel…)", "pdf doc docx xls xlsx xlsm ppt pptx pps ppsx txt rtf odt ods odp csv cdr ai eps xps epub");
            Add("Zip / archives", "zip rar 7z tar gz tgz bz2 xz iso cab");
        }
        static void Add(string kind, string exts)
        {
            // Splits on single spaces and prefixes a dot to match what Path.GetExtension returns;
            // a later Add of the same extension would overwrite the earlier kind.
            foreach (var e in exts.Split(' ')) Map["." + e] = kind;
        }
        public static string Of(string path)
        {
            string k;
            // Only the last extension counts, so "a.tar.gz" gives ".gz" and lands in archives; a
            // name with no extension gives "" and falls to "All other files".
            return Map.TryGetValue(System.IO.Path.GetExtension(path) ?? "", out k) ? k : "All other files";
        }
        public static bool IsPhoto(FileItem f) { return f.Kind == "Photos"; }
    }

    // ------------------------------------------------------------------
    // The search
    public class Scanner
    {
        /// <summary>
        /// Starts with all six categories; Walk drops any file whose kind is not in this set.
        /// </summary>
        public HashSet<string> WantKinds = new HashSet<string>(Kinds.Order);
        public List<string> SkipFolders = new List<string>();
        /// <summary>
        /// The default of 1 leaves out empty files, which would otherwise all match one another.
        /// </summary>
        public long MinSize = 1;                 // bytes

        /// <summary>
        /// Volatile so a flag set from another thread is seen by the loops in Walk and Run, which
        /// check it between steps.
        /// </summary>
        public volatile bool Cancel;
        /// <summary>
        /// No-op by default so callers need not set it; Walk passes 0, 0 because the total is not
        /// known while listing.
        /// </summary>
        public Action<string, long, long> Progress = (s, a, b) => { };  // text, done, total
        public long FilesSeen, BytesHashed;
        /// <summary>
        /// Collects problems as text instead of throwing, so a single unreadable file or folder
        /// does not stop the scan.
        /// </summary>
        public readonly List<string> Errors = new List<string>();

        // Folders that are never gone through
        static readonly string[] SystemDirs = { "$RECYCLE.BIN", "System Volume Information", "$WinREAgent", ".Trash-1000", "#recycle", ".recycle" };

        /// <summary>
        /// The order of roots matters: it sets RootIndex, and that decides which copy is kept.
        /// </summary>
        public List<DupGroup> Run(IList<string> roots)
        {
            var all = new List<FileItem>();
            for (int i = 0; i < roots.Count; i++) Walk(roots[i], i, all);
            // A cancel during the walk returns nothing; a cancel during the compare phase still
            // returns the groups found so far, sorted and numbered.
            if (Cancel) return new List<DupGroup>();

            // A size held by one file alone cannot have a duplicate, so only sizes shared by two
            // or more files are read at all.
            var bySize = (from f in all group f by f.Size into g where g.Count() > 1 select g).ToList();
            // Counts every file that will get a quick hash, which is the total used for progress.
            long compareTotal = bySize.Sum(g => (long)g.Count());
            long done = 0;
            var result = new List<DupGroup>();

            foreach (var size in bySize)
            {
                if (Cancel) break;
                var files = size.ToList();
                // first a quick check of the start and the end
                var quick = new Dictionary<string, List<FileItem>>();
                foreach (var f in files)
                {
                    done++;
                    if (done % 50 == 0) Progress("Comparing files", done, compareTotal);
                    string h = Hash(f, quick: true);
                    // An unreadable file is dropped here and never joins a group.
                    if (h == null) continue;
                    List<FileItem> l;
                    if (!quick.TryGetValue(h, out l)) quick[h] = l = new List<FileItem>();
                    l.Add(f);
                }
                foreach (var same in quick.Values.Where(x => x.Count > 1))
                {
                    IEnumerable<List<FileItem>> groups;
                    // At 128 KB or less the quick hash already covers the whole file; for a 100 KB
                    // file it reads 65536 bytes and then the other 36864 bytes.
                    if (same[0].Size <= 128 * 1024)
                    {
                        groups = new[] { same };           // small files: the quick check is enough
                    }
                    else
                    {
                        // Larger files are hashed in full, and one quick bucket may split into
                        // several groups or into none.
                        var full = new Dictionary<string, List<FileItem>>();
                        foreach (var f in same)
                        {
                            // Breaking here keeps the files already hashed, so groups can still
                            // form from a partly hashed bucket.
                            if (Cancel) break;
                            string h = Hash(f, quick: false);
                            if (h == null) continue;
                            List<FileItem> l;
                            if (!full.TryGetValue(h, out l)) full[h] = l = new List<FileItem>();
                            l.Add(f);
                        }
                        groups = full.Values.ToArray();
                    }
                    // Buckets left with a single file after the full hash are not duplicates.
                    foreach (var g in groups.Where(x => x.Count > 1))
                    {
                        var dup = new DupGroup();
                        dup.Files.AddRange(g);
                        ChooseKeeper(dup);
                        result.Add(dup);
                    }
                }
            }
            // by kind, then biggest amounts of wasted space first
            result = result.OrderBy(g => Array.IndexOf(Kinds.Order, g.Kind)).ThenByDescending(g => g.Wasted).ToList();
            // Numbers are given after the sort, so No follows display order.
            for (int i = 0; i < result.Count; i++) result[i].No = i + 1;
            Progress("Done", compareTotal, compareTotal);
            return result;
        }

        // The copy to keep: the one on the disk or folder listed first, then the oldest copy
        public static void ChooseKeeper(DupGroup g)
        {
            // Tie-breaks in order: earliest root, then oldest last-write time, then shortest path,
            // then path alphabetically ignoring case, so the choice does not depend on listing
            // order.
            var keep = g.Files.OrderBy(f => f.RootIndex).ThenBy(f => f.Modified).ThenBy(f => f.Path.Length).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).First();
            g.SetKeeper(keep);
        }

        // ------------------------------------------------------------------
        void Walk(string root, int ri, List<FileItem> all)
        {
            // Uses its own stack instead of recursion; subfolders come off in reverse order of
            // listing.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0 && !Cancel)
            {
                string dir = stack.Pop();
                // Checked for each popped folder, including the root, so a skipped folder's whole
                // subtree is never listed.
                if (SkipFolders.Any(s => IsInside(dir, s)))
                    continue;
                // Empty defaults mean a folder that cannot be listed simply contributes nothing.
                string[] files = new string[0], subs = new string[0];
                try { files = Directory.GetFiles(dir); }
                catch (Exception e) { Errors.Add("Folder not readable: " + dir + " – " + e.Message); }
                // Unlike file-listing failures, failures to list subfolders are not recorded in
                // Errors.
                try { subs = Directory.GetDirectories(dir); }
                catch { }

                foreach (var path in files)
                {
                    try
                    {
                        string k = Kinds.Of(path);
                        // The extension check comes first, so unwanted files cost no FileInfo
                        // query.
                        if (!WantKinds.Contains(k)) continue;
                        var fi = new FileInfo(path);
                        if ((fi.Attributes & FileAttributes.System) != 0) continue;
                        if (fi.Length < MinSize) continue;
                        all.Add(new FileItem
                        {
                            Path = fi.FullName, Size = fi.Length, Modified = fi.LastWriteTime,
                            Kind = k, RootIndex = ri, Root = root
                        });
                        // Counts only files that passed every filter, not every file looked at.
                        FilesSeen++;
                        if (FilesSeen % 500 == 0) Progress("Listing files: " + FilesSeen.ToString("N0") + " found", 0, 0);
                    }
                    catch (Exception e) { Errors.Add("Skipped: " + path + " – " + e.Message); }
                }
                foreach (var sub in subs)
                {
                    try
                    {
                        var d = new DirectoryInfo(sub);
                        // Reparse points are not followed, so a junction pointing back up the tree
                        // cannot make the walk loop or list the same files twice.
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue; // joined folder, skip
                        // Matched by folder name alone, at any depth and ignoring case.
                        if (SystemDirs.Any(s => string.Equals(d.Name, s, StringComparison.OrdinalIgnoreCase))) continue;
                        stack.Push(sub);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute first; a path equal to the folder counts as inside, and an
        /// empty folder never matches.
        /// </summary>
        public static bool IsInside(string path, string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            // The trailing separator (a backslash on Windows, '/' under Mono) keeps "C:\Photos2" from
            // counting as inside "C:\Photos"; case is ignored as Windows paths are.
            string p = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string f = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
        }

        // Quick check: a start and an end part. Full check: the whole file.
        string Hash(FileItem f, bool quick)
        {
            // Size of each part read by the quick check; a quick hash covers at most two parts
            // (128 KB).
            const int part = 64 * 1024;
            try
            {
                // Shares read, write and delete access so that files other programs hold open can
                // still be read.
                using (var md5 = MD5.Create())
                using (var fs = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024))
                {
                    byte[] h;
                    if (quick)
                    {
                        var buf = new byte[part * 2];
                        // Reads the start: the whole file if it is under 64 KB, otherwise its
                        // first 65536 bytes.
                        int n = ReadFull(fs, buf, 0, (int)Math.Min(part, f.Size));
                        int m = 0;
                        // Example: a 1 MB file hashes its first 65536 bytes and its last 65536
                        // bytes; changes in the middle go unseen, which is why files over 128 KB
                        // also get a full hash.
                        if (f.Size > part * 2) { fs.Seek(-part, SeekOrigin.End); m = ReadFull(fs, buf, n, part); }
                        else if (f.Size > part) m = ReadFull(fs, buf, n, (int)(f.Size - n));
                        h = md5.ComputeHash(buf, 0, n + m);
                        // Counts the bytes actually read, not the file size.
                        BytesHashed += n + m;
                    }
                    else
                    {
                        h = md5.ComputeHash(fs);
                        BytesHashed += f.Size;
                    }
                    // Hex bytes joined by dashes; used only as a dictionary key.
                    return BitConverter.ToString(h);
                }
            }
            catch (Exception e)
            {
                // Returns null so Run leaves the file out of every group.
                lock (Errors) Errors.Add("Could not read: " + f.Path + " – " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are read
        /// or the stream ends, and returns how many it got.
        /// </summary>
        static int ReadFull(Stream s, byte[] b, int off, int count)
        {
            int cur = 0;
            while (cur < count)
            {
                int n = s.Read(b, off + cur, count - cur);
                if (n <= 0) break;
                cur += n;
            }
            return cur;
        }
    }

    // ------------------------------------------------------------------
    // Moving, recycling and deleting. Every file is checked again just
    // before the change, in case it changed since the check.
    public static class Actions
    {
        /// <summary>
        /// Done counts files changed, Bytes is the sum of their sizes, Skipped counts files Safe
        /// turned away, and Failed counts exceptions.
        /// </summary>
        public class Outcome
        {
            public int Done, Failed, Skipped;
            public long Bytes;
            public string LogFile = "";
        }

        /// <summary>
        /// Creates the target and writes the log inside it; only files marked Remove and not Keep
        /// are taken.
        /// </summary>
        public static Outcome MoveTo(List<DupGroup> groups, string target, Action<long, long> progress, Func<bool> cancel)
        {
            var o = new Outcome();
            Directory.CreateDirectory(target);
            // The time stamp to the second keeps logs of separate runs from overwriting one
            // another.
            o.LogFile = Path.Combine(target, "JALDATRO duplicates log " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".csv");
            // Each file is paired with its group because Safe and KeptPath need the group's
            // keeper.
            var list = groups.SelectMany(g => g.Files.Where(f => f.Remove && !f.Keep).Select(f => new { g, f })).ToList();
            long step = 0;
            // UTF8Encoding(true) writes a byte order mark so the CSV is read as UTF-8.
            using (var log = new StreamWriter(o.LogFile, false, new UTF8Encoding(true)))
            {
                // Restore skips this header and reads the columns by position: 0 is the action, 1
                // the original place, 2 the new place, 5 the result.
                log.WriteLine("Action,Original place,Moved to,Kept copy,Size (bytes),Result");
                foreach (var item in list)
                {
                    // A cancel stops before the next file; files already moved stay moved and are
                    // in the log.
                    if (cancel()) break;
                    progress(++step, list.Count);
                    string why = Safe(item.g, item.f);
                    if (why != null) { o.Skipped++; log.WriteLine(Csv("MOVE", item.f.Path, "", KeptPath(item.g), item.f.Size, "skipped: " + why)); continue; }
                    string dest = "";
                    try
                    {
                        string rel = Relative(item.f);
                        // Unique picks a free name so no existing file in the target is
                        // overwritten.
                        dest = Unique(Path.Combine(target, rel));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // On the same volume a rename is enough; otherwise the file is copied, the
                        // copy's length checked, and only then the original deleted.
                        if (SameVolume(item.f.Path, dest))
                        {
                            File.Move(item.f.Path, dest);
                        }
                        else
                        {
                            File.Copy(item.f.Path, dest, false);
                            // On a length mismatch the copy is removed and the throw lands in the
                            // catch below, so the original stays and the row says error.
                            if (new FileInfo(dest).Length != item.f.Size) { File.Delete(dest); throw new IOException("copy size did not match"); }
                            // Clears attributes such as read-only, which would otherwise make
                            // File.Delete fail.
                            File.SetAttributes(item.f.Path, FileAttributes.Normal);
                            File.Delete(item.f.Path);
                        }
                        o.Done++; o.Bytes += item.f.Size;
                        log.WriteLine(Csv("MOVE", item.f.Path, dest, KeptPath(item.g), item.f.Size, "moved"));
                        // Clearing Remove means a second run will not pick the file up again.
                        item.f.Remove = false; item.f.State = "Moved"; item.f.NewPath = dest;
                    }
                    catch (Exception e)
                    {
                        o.Failed++;
                        log.WriteLine(Csv("MOVE", item.f.Path, dest, KeptPath(item.g), item.f.Size, "error: " + e.Message));
                    }
                    // Flushing every 200 files keeps most of the log on disk even if the process
                    // stops partway.
                    if (step % 200 == 0) log.Flush();
                }
            }
            return o;
        }

        // Recycles when the file is on a local drive and recycling is wanted, otherwise deletes.
        public static Outcome Delete(List<DupGroup> groups, bool recycle, string logDir, Action<long, long> progress, Func<bool> cancel)
        {
            // Works like MoveTo, but removes files in place and writes the log to logDir instead
            // of next to the files.
            var o = new Outcome();
            Directory.CreateDirectory(logDir);
            o.LogFile = Path.Combine(logDir, "JALDATRO deleted duplicates " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".csv");
            var list = groups.SelectMany(g => g.Files.Where(f => f.Remove && !f.Keep).Select(f => new { g, f })).ToList();
            long step = 0;
            using (var log = new StreamWriter(o.LogFile, false, new UTF8Encoding(true)))
            {
                log.WriteLine("Action,Original place,Moved to,Kept copy,Size (bytes),Result");
                foreach (var item in list)
                {
                    if (cancel()) break;
                    progress(++step, list.Count);
                    string why = Safe(item.g, item.f);
                    if (why != null) { o.Skipped++; log.WriteLine(Csv("DELETE", item.f.Path, "", KeptPath(item.g), item.f.Size, "skipped: " + why)); continue; }
                    try
                    {
                        // Attributes are cleared before the recycle attempt as well as before a
                        // plain delete.
                        File.SetAttributes(item.f.Path, FileAttributes.Normal);
                        // Recycling is tried only when asked for; a false result, including one
                        // caught from an exception, falls through to a permanent File.Delete.
                        bool recycled = recycle && Recycle(item.f.Path);
                        if (!recycled) File.Delete(item.f.Path);
                        o.Done++; o.Bytes += item.f.Size;
                        log.WriteLine(Csv("DELETE", item.f.Path, recycled ? "Recycle Bin" : "", KeptPath(item.g), item.f.Size, recycled ? "sent to Recycle Bin" : "deleted"));
                        item.f.Remove = false; item.f.State = recycled ? "Recycle Bin" : "Deleted";
                    }
                    catch (Exception e)
                    {
                        o.Failed++;
                        log.WriteLine(Csv("DELETE", item.f.Path, "", KeptPath(item.g), item.f.Size, "error: " + e.Message));
                    }
                }
            }
            return o;
        }

        // Move back again, using a move log written before
        public static Outcome Restore(string logFile, Action<long, long> progress)
        {
            // Reverses a MoveTo log row by row, taking each file from the "Moved to" column back
            // to the "Original place" column.
            var o = new Outcome { LogFile = logFile };
            // Skip(1) drops the header row written by MoveTo.
            var rows = File.ReadAllLines(logFile, Encoding.UTF8).Skip(1).ToList();
            long step = 0;
            foreach (var line in rows)
            {
                progress(++step, rows.Count);
                var c = ParseCsv(line);
                // Only rows for moves that succeeded are undone; skipped and error rows, and rows
                // from a delete log, count as skipped.
                if (c.Count < 6 || c[0] != "MOVE" || c[5] != "moved") { o.Skipped++; continue; }
                try
                {
                    if (!File.Exists(c[2])) { o.Skipped++; continue; }      // already moved or deleted
                    if (File.Exists(c[1])) { o.Skipped++; continue; }       // the old place is used again
                    Directory.CreateDirectory(Path.GetDirectoryName(c[1]));
                    // Across volumes, the moved file is removed only when the copy's length
                    // matches it.
                    if (SameVolume(c[2], c[1])) File.Move(c[2], c[1]);
                    else { File.Copy(c[2], c[1]); if (new FileInfo(c[1]).Length == new FileInfo(c[2]).Length) File.Delete(c[2]); }
                    o.Done++;
                }
                catch { o.Failed++; }
            }
            // Restore does not check a cancel flag and runs through every row.
            return o;
        }

        // The file, or its kept copy, must not have changed since the check
        static string Safe(DupGroup g, FileItem f)
        {
            // Returns null when the change may go ahead, otherwise a reason that goes into the log
            // row.
            var keep = g.Keeper;
            // The keeper itself is never removed, and a group with no keeper is never touched.
            if (keep == null || keep == f) return "no kept copy";
            try
            {
                if (!File.Exists(keep.Path)) return "kept copy not found";
                // Only length is compared, so a same-size change to either file is not noticed
                // here.
                if (new FileInfo(keep.Path).Length != keep.Size) return "kept copy changed";
                if (!File.Exists(f.Path)) return "file not found";
                if (new FileInfo(f.Path).Length != f.Size) return "file changed since check";
            }
            catch (Exception e) { return e.Message; }
            return null;
        }

        /// <summary>
        /// Empty string when the group has no keeper, so the log column is left blank.
        /// </summary>
        static string KeptPath(DupGroup g) { var k = g.Keeper; return k != null ? k.Path : ""; }

        // Keeps the folder shape under a folder named after the disk or folder
        static string Relative(FileItem f)
        {
            // Example: root "E:\Trip" and file "E:\Trip\Beach\x.jpg" give name "Trip" and tail
            // "Beach\x.jpg", so the result is "Trip\Beach\x.jpg".
            string root = f.Root.TrimEnd('\\', '/');
            string name = Path.GetFileName(root);
            // For a drive root such as "D:\", GetFileName finds no name, so the drive letter
            // without punctuation is used: "D".
            if (string.IsNullOrEmpty(name)) name = root.Replace(":", "").Replace("\\", "").Replace("/", "");
            if (string.IsNullOrEmpty(name)) name = "Drive";
            // When the path is not longer than the root, only the file name is kept.
            string tail = f.Path.Length > root.Length ? f.Path.Substring(root.Length).TrimStart('\\', '/') : f.Name;
            // Invalid characters are replaced in the folder name only; the tail keeps its own
            // separators.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(name, tail);
        }

        /// <summary>
        /// Example: if "a.jpg" exists it tries "a (2).jpg", then "a (3).jpg", and so on until a
        /// name is free.
        /// </summary>
        static string Unique(string p)
        {
            if (!File.Exists(p)) return p;
            string dir = Path.GetDirectoryName(p), name = Path.GetFileNameWithoutExtension(p), ext = Path.GetExtension(p);
            for (int i = 2; ; i++)
            {
                string t = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(t)) return t;
            }
        }

        /// <summary>
        /// Compares path roots ignoring case; any exception gives false, which makes callers copy
        /// and delete instead of rename.
        /// </summary>
        static bool SameVolume(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Set at start-up. It puts the file in the Recycle Bin.
        public static Func<string, bool> Recycler = p => false;
        /// <summary>
        /// Any exception from the hook becomes false, so Delete falls back to a permanent delete.
        /// </summary>
        static bool Recycle(string p)
        {
            try { return Recycler(p); } catch { return false; }
        }

        /// <summary>
        /// Quotes every value and doubles inner quotes, so a"b becomes "a""b"; commas inside values
        /// then survive.
        /// </summary>
        public static string Csv(params object[] v)
        {
            return string.Join(",", v.Select(x => "\"" + Convert.ToString(x).Replace("\"", "\"\"") + "\""));
        }
        /// <summary>
        /// Reverses Csv: a doubled quote inside quotes becomes one quote, and a comma outside
        /// quotes ends a field.
        /// </summary>
        public static List<string> ParseCsv(string line)
        {
            var r = new List<string>();
            var cur = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') q = false;
                    else cur.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { r.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field is always added, so an empty line gives one empty field, which
            // Restore skips as too short.
            r.Add(cur.ToString());
            return r;
        }

        /// <summary>
        /// Uses 1024-based units; for example 1572864 gives "1.5 MB" and 500 gives "500 bytes", and
        /// the decimal mark follows the current culture.
        /// </summary>
        public static string Size(long b)
        {
            if (b >= 1024 * 1024 * 1024) return (b / 1073741824.0).ToString("0.00") + " GB";
            if (b >= 1024 * 1024) return (b / 1048576.0).ToString("0.0") + " MB";
            if (b >= 1024) return (b / 1024.0).ToString("0") + " KB";
            return b + " bytes";
        }
    }
}
