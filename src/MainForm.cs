/*
 * Main window of a duplicate-file finder. The user keeps a list of root folders, which is saved to
 * a settings file. StartCheck runs a Scanner over those roots on a background thread, and the
 * resulting DupGroup list is stored in groups. ApplyFilter narrows groups by kind into view, which
 * feeds the virtual sets list. Selecting a set fills the members pane with placeholders, and photo
 * thumbnails are then loaded on the thread pool. Ticks set FileItem.Remove, and RemoveExtras
 * passes the ticked groups to Actions on a worker thread. Every worker thread posts its UI changes
 * back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RalleFen
{
    /// <summary>
    /// The form owns all scan results and selection state, and builds its whole layout in the
    /// constructor.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Used as the caption of the message boxes and as the start of the window title.
        /// </summary>
        const string AppName = "JALDATRO Duplicate Finder";

        /// <summary>
        /// Holds the root paths as plain strings; Save writes them back in this order.
        /// </summary>
        readonly ListBox folders = new ListBox { Height = 74, Dock = DockStyle.Fill, IntegralHeight = false,
                                                 Font = new Font("Segoe UI", 9.5f) };
        /// <summary>
        /// Virtual mode: rows are not stored in the control but built on demand from view by
        /// RetrieveVirtualItem, so VirtualListSize must be kept equal to view.Count (done in
        /// ApplyFilter).
        /// </summary>
        readonly ListView sets = new ListView { View = View.Details, FullRowSelect = true, VirtualMode = true,
                                                Dock = DockStyle.Fill, HideSelection = false, MultiSelect = false,
                                                Font = new Font("Segoe UI", 9.5f) };
        /// <summary>
        /// Shows the copies of the selected set; each item's image index equals its position in
        /// g.Files and in thumbs.
        /// </summary>
        readonly ListView members = new ListView { View = View.LargeIcon, CheckBoxes = true, Dock = DockStyle.Fill,
                                                   MultiSelect = false, Font = new Font("Segoe UI", 9f) };
        /// <summary>
        /// 176 × 132 matches the bitmaps drawn by Placeholder and Thumb, so those images are shown
        /// without being stretched.
        /// </summary>
        readonly ImageList thumbs = new ImageList { ImageSize = new Size(176, 132),
                                                    ColorDepth = ColorDepth.Depth24Bit };
        readonly ComboBox filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260,
                                                  Font = new Font("Segoe UI", 9.5f) };
        readonly ProgressBar bar = new ProgressBar { Width = 260, Height = 18,
                                                     Style = ProgressBarStyle.Continuous };
        readonly Label status = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f),
                                            Padding = new Padding(0, 8, 0, 0) };
        readonly Label summary = new Label { AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                                             ForeColor = Theme.Blue, Padding = new Padding(0, 8, 10, 0) };
        readonly Label setTitle = new Label { Dock = DockStyle.Top, Height = 46,
                                              Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                                              ForeColor = Theme.Blue, Padding = new Padding(6, 4, 6, 0) };
        /// <summary>
        /// Kept as fields because SetBusy and RemoveExtras enable, disable or rewire them after
        /// construction.
        /// </summary>
        Button btnCheck, btnStop, btnRemove, btnErrors;

        /// <summary>
        /// groups is the full result of the last check; view is the subset that passes the kind
        /// filter, and indices in sets and Current refer to view.
        /// </summary>
        List<DupGroup> groups = new List<DupGroup>();
        List<DupGroup> view = new List<DupGroup>();
        /// <summary>
        /// Snapshot of the folder list taken when a check starts; RemoveExtras uses it, so later
        /// edits to the list do not affect it until the next check.
        /// </summary>
        List<string> roots = new List<string>();
        /// <summary>
        /// The scanner of the last check, kept after it ends so SetBusy and ShowErrors can read its
        /// Errors; Stop sets its Cancel flag.
        /// </summary>
        Scanner scanner;
        /// <summary>
        /// Incremented by each ShowMembers call; thumbnail callbacks carry the value they started
        /// with and drop their image once it no longer matches.
        /// </summary>
        int thumbGen;
        /// <summary>
        /// busy is true while a check or a remove runs, and is set during a restore as well.
        /// filling is true while ShowMembers adds items, so Members_ItemCheck ignores the Checked
        /// values set during population.
        /// </summary>
        bool busy, filling;
        /// <summary>
        /// Kinds chosen for the last check, starting as all of Kinds.Order; it is persisted under
        /// "kinds=".
        /// </summary>
        HashSet<string> lastKinds = new HashSet<string>(Kinds.Order);
        /// <summary>
        /// Collect folders used before; every later check skips them, so copies moved there are not
        /// reported again.
        /// </summary>
        readonly List<string> collects = new List<string>();
        /// <summary>
        /// Per-user folder under AppData holding settings.txt and the "logs" folder passed to
        /// Actions.Delete.
        /// </summary>
        readonly string dataDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "JALDATRO Duplicate Finder");

        public MainForm()
        {
            Text = AppName + " 2.0 – JALDATRO ZENRORIO";
            Size = new Size(1280, 820);
            MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ----- top bar -----
            var top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Blue };
            top.Controls.Add(new Label { Text = AppName, ForeColor = Color.White,
                Font = new Font("Segoe UI", 17, FontStyle.Bold), AutoSize = true, Location = new Point(14, 9) });
            top.Controls.Add(new Label { AutoSize = true, Location = new Point(380, 20), ForeColor = Theme.Gold,
                Text = "photos · videos · music · documents · any file  —  same content found, extra copies moved to a collect folder or deleted" });

            // ----- folders -----
            var panelF = new TableLayoutPanel { Dock = DockStyle.Top, Height = 132, ColumnCount = 2,
                                                Padding = new Padding(10, 8, 10, 4) };
            panelF.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panelF.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));
            var left = new Panel { Dock = DockStyle.Fill };
            // folders (Fill) is added before its Top label, so the label takes the top edge and
            // the list fills the rest.
            left.Controls.Add(folders);
            left.Controls.Add(new Label { Text = "Folders / drives to check (the copy in the first folder is kept):",
                Dock = DockStyle.Top, Height = 20, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            panelF.Controls.Add(left, 0, 0);

            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            flow.Controls.Add(Theme.Btn("+ Add folder / drive", Theme.Blue, (s, e) => AddFolder(), 170));
            flow.Controls.Add(Theme.Btn("+ Add NAS / network path", Theme.Blue, (s, e) => AddNetwork(), 170));
            // The change is saved at once; nothing happens when no folder is selected.
            flow.Controls.Add(Theme.Btn("− Remove folder", Color.Gray, (s, e) =>
            { if (folders.SelectedIndex >= 0) { folders.Items.RemoveAt(folders.SelectedIndex); Save(); } }, 140));
            btnCheck = Theme.Btn("▶  Check for duplicates", Theme.Green, (s, e) => StartCheck(), 230);
            // Only raises the scanner's flag; the scan itself must notice it. During RemoveExtras
            // a second handler is attached to this button.
            btnStop = Theme.Btn("■ Stop", Theme.Red, (s, e) => { if (scanner != null) scanner.Cancel = true; }, 90);
            btnStop.Enabled = false;
            flow.Controls.Add(btnCheck); flow.Controls.Add(btnStop);
            flow.Controls.Add(bar); flow.Controls.Add(status);
            panelF.Controls.Add(flow, 1, 0);

            // ----- sets -----
            sets.Columns.Add("Set", 55);
            sets.Columns.Add("Kind", 120);
            sets.Columns.Add("File", 230);
            sets.Columns.Add("Copies", 60, HorizontalAlignment.Right);
            sets.Columns.Add("Size each", 85, HorizontalAlignment.Right);
            sets.Columns.Add("Can free", 85, HorizontalAlignment.Right);
            // The row for position e.ItemIndex is rebuilt from view on every request, so tick
            // changes show after sets.Invalidate.
            sets.RetrieveVirtualItem += (s, e) => e.Item = SetRow(view[e.ItemIndex]);
            sets.SelectedIndexChanged += (s, e) => ShowMembers();

            var bar2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(4, 4, 0, 0) };
            bar2.Controls.Add(new Label { Text = "Show:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            // Index 0 means no filter; the other entries are Kinds.Order names, which ApplyFilter
            // compares with g.Kind.
            filter.Items.Add("All kinds");
            foreach (var k in Kinds.Order) filter.Items.Add(k);
            filter.SelectedIndex = 0;
            filter.SelectedIndexChanged += (s, e) => ApplyFilter();
            bar2.Controls.Add(filter);

            var cSets = new Panel { Dock = DockStyle.Fill };
            cSets.Controls.Add(sets); cSets.Controls.Add(bar2);

            // ----- members -----
            members.LargeImageList = thumbs;
            members.ItemCheck += Members_ItemCheck;
            members.DoubleClick += (s, e) => OpenSelected(false);
            var mm = new ContextMenuStrip();
            // Keep only works on copies that have not been moved or deleted yet; see KeepSelected.
            mm.Items.Add("★ Keep this copy (others become duplicates)", null, (s, e) => KeepSelected());
            mm.Items.Add("Open", null, (s, e) => OpenSelected(false));
            mm.Items.Add("Show in its folder", null, (s, e) => OpenSelected(true));
            members.ContextMenuStrip = mm;

            var cMem = new Panel { Dock = DockStyle.Fill };
            cMem.Controls.Add(members);
            cMem.Controls.Add(setTitle);
            cMem.Controls.Add(new Label { Text = "Ticked = extra copy (will be removed).  ★ KEEP = stays in its place.  Right-click a photo to keep that one instead.  Double-click to open.",
                Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.DimGray, Padding = new Padding(6, 3, 0, 0) });

            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 560, BorderStyle = BorderStyle.FixedSingle };
            split.Panel1.Controls.Add(cSets);
            split.Panel2.Controls.Add(cMem);

            // ----- bottom -----
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50,
                                               Padding = new Padding(8, 6, 8, 4), BackColor = Theme.Light };
            bottom.Controls.Add(summary);
            btnRemove = Theme.Btn("Remove extra copies…", Theme.Red, (s, e) => RemoveExtras(), 200);
            bottom.Controls.Add(btnRemove);
            bottom.Controls.Add(Theme.Btn("Tick all extra copies", Theme.Blue, (s, e) => TickAll(true), 170));
            bottom.Controls.Add(Theme.Btn("Untick all", Color.Gray, (s, e) => TickAll(false), 100));
            bottom.Controls.Add(Theme.Btn("Put moved files back…", Theme.Blue, (s, e) => RestoreFromLog(), 190));
            bottom.Controls.Add(Theme.Btn("Save report (Excel/CSV)", Theme.Blue, (s, e) => SaveReport(), 190));
            btnErrors = Theme.Btn("Problems (0)", Color.Gray, (s, e) => ShowErrors(), 120);
            bottom.Controls.Add(btnErrors);

            // Added in reverse order of docking: top is added last so it takes the top edge,
            // panelF goes under it, bottom takes the bottom edge, and split fills what is left.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(panelF);
            Controls.Add(top);

            // Settings are loaded after every control exists, because LoadSettings fills folders
            // directly.
            LoadSettings();
            UpdateSummary();
            // A running job can only be left by answering Yes. Closing then sets the scanner's
            // Cancel flag; the worker threads are background threads, so they do not keep the
            // process alive.
            FormClosing += (s, e) =>
            {
                if (busy && MessageBox.Show("Work is still running. Stop and close?", AppName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                { e.Cancel = true; return; }
                if (scanner != null) scanner.Cancel = true;
            };
        }

        // ---------------- folders ----------------

        void AddFolder()
        {
            // Cancelling the dialog adds nothing; a chosen path still goes through the checks in
            // AddRoot.
            using (var d = new FolderBrowserDialog { Description = "Choose a folder or drive to check for duplicates",
                                                     ShowNewFolderButton = false })
                if (d.ShowDialog(this) == DialogResult.OK) AddRoot(d.SelectedPath);
        }
        void AddNetwork()
        {
            // Blank or whitespace-only answers are ignored; other answers are trimmed before being
            // added.
            string p = Ask.Text(this, "NAS / network folder",
                "Type the network path, for example:\n\\\\Wdmycloudex4100\\Photos", "\\\\");
            if (!string.IsNullOrWhiteSpace(p)) AddRoot(p.Trim());
        }
        void AddRoot(string p)
        {
            // The path must exist when it is added; a check happens later, when it may no longer
            // exist.
            if (!Directory.Exists(p))
            { MessageBox.Show("This folder cannot be opened:\n" + p, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Scanner.IsInside is tried in both directions, so a new path that lies within a
            // listed folder, or contains one, is refused; no two roots in the list overlap.
            foreach (string x in folders.Items)
                if (Scanner.IsInside(p, x) || Scanner.IsInside(x, p))
                { MessageBox.Show("This folder is already inside (or contains) one in the list:\n" + x, AppName); return; }
            folders.Items.Add(p); Save();
        }

        // ---------------- check ----------------

        void StartCheck()
        {
            // Also blocks a second check while a remove or restore is running, because SetBusy
            // disables Check but a direct call could still arrive.
            if (busy) return;
            if (folders.Items.Count == 0) { MessageBox.Show("First add a folder or drive to check.", AppName); return; }
            // A null result means the user cancelled; otherwise the chosen set is stored and saved
            // before the scan starts.
            var kinds = KindsForm.Ask(this, lastKinds);
            if (kinds == null) return;
            lastKinds = kinds; Save();

            roots = folders.Items.Cast<string>().ToList();
            scanner = new Scanner { WantKinds = kinds };
            // The default collect folder of each root's drive, plus every collect folder used
            // before, is skipped, so copies already collected are not found again as duplicates.
            foreach (string r in roots) scanner.SkipFolders.Add(DefaultCollect(r));
            scanner.SkipFolders.AddRange(collects);

            // Old results are cleared first so the lists are empty while the scan runs.
            groups = new List<DupGroup>();
            ApplyFilter();
            SetBusy(true, "Starting…");

            new Thread(() =>
            {
                var sw = Stopwatch.StartNew();
                long last = 0;
                // Runs on the worker thread. Updates are throttled to one every 250 ms, except for
                // the "Done" stage: calls 100 ms and 200 ms after the last update are dropped, and
                // one at 260 ms gets through.
                scanner.Progress = (stage, a, b) =>
                {
                    if (sw.ElapsedMilliseconds - last < 250 && stage != "Done") return;
                    last = sw.ElapsedMilliseconds;
                    BeginInvoke(new Action(() =>
                    {
                        status.Text = stage + (b > 0 ? "  " + a.ToString("N0") + " / " + b.ToString("N0") : "");
                        // Percent done as a × 100 / b, capped at 100: a = 3 and b = 8 give 37. A
                        // stage without a total (b = 0) shows an empty bar.
                        bar.Value = b > 0 ? (int)Math.Min(100, a * 100 / b) : 0;
                    }));
                };
                List<DupGroup> res = null;
                // An exception ends up in scanner.Errors and leaves res null; the completion code
                // uses this to tell "Check stopped" apart from a normal or cancelled run.
                try { res = scanner.Run(roots); }
                catch (Exception ex) { scanner.Errors.Add("Check stopped: " + ex.Message); }
                BeginInvoke(new Action(() =>
                {
                    // Runs on the UI thread; a failed run leaves an empty list rather than null,
                    // so groups is never null.
                    groups = res ?? new List<DupGroup>();
                    SetBusy(false, (res == null ? "Check stopped. " : scanner.Cancel ? "Stopped. " : "Done. ")
                        + scanner.FilesSeen.ToString("N0") + " files checked in " + sw.Elapsed.ToString(@"hh\:mm\:ss"));
                    ApplyFilter();
                    // Selecting row 0 raises SelectedIndexChanged, which fills the members pane
                    // for the first set.
                    if (view.Count > 0) { sets.SelectedIndices.Clear(); sets.SelectedIndices.Add(0); }
                    else if (res == null) MessageBox.Show("The check stopped with a problem, so its result is not complete. See Problems.", AppName);
                    else if (!scanner.Cancel) MessageBox.Show("No duplicates found in the chosen kinds of files.", AppName);
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shared by checks, removes and restores. Remove is disabled while busy, and the Problems
        /// button shows the error count of the last scanner, turning gold when there is at least
        /// one error.
        /// </summary>
        void SetBusy(bool b, string text)
        {
            busy = b;
            btnCheck.Enabled = !b; btnStop.Enabled = b; btnRemove.Enabled = !b;
            status.Text = text;
            if (!b) bar.Value = 0;
            UseWaitCursor = false;
            if (scanner != null)
            {
                btnErrors.Text = "Problems (" + scanner.Errors.Count + ")";
                btnErrors.BackColor = scanner.Errors.Count > 0 ? Theme.Gold : Color.Gray;
            }
        }

        // ---------------- filter / list ----------------

        void ApplyFilter()
        {
            // SelectedIndex 0 (or −1) means all kinds; any other index keeps only the groups whose
            // Kind equals the chosen entry.
            string k = filter.SelectedIndex <= 0 ? null : (string)filter.SelectedItem;
            view = groups.Where(g => k == null || g.Kind == k).ToList();
            sets.VirtualListSize = view.Count;
            sets.Invalidate();
            // The members pane is emptied because the selected row may now point at a different
            // group.
            members.Items.Clear();
            setTitle.Text = view.Count == 0 ? "" : "Choose a set on the left to see its copies";
            UpdateSummary();
        }

        ListViewItem SetRow(DupGroup g)
        {
            // Columns in order: set number, kind, name of the keeper (or of the first file when
            // there is none), copy count, size per copy, and bytes that can be freed.
            var it = new ListViewItem(g.No.ToString());
            it.SubItems.Add(g.Kind);
            it.SubItems.Add(g.Keeper != null ? g.Keeper.Name : g.Files[0].Name);
            it.SubItems.Add(g.Files.Count.ToString());
            it.SubItems.Add(Actions.Size(g.Size));
            // A set counts as done when each copy is either the keeper or has a non-empty State;
            // the row is then shown in green and its last column reads "done ✓".
            bool done = g.Files.All(f => f.Keep || f.State != "");
            it.SubItems.Add(done ? "done ✓" : Actions.Size(g.Wasted));
            if (done) it.ForeColor = Theme.Green;
            return it;
        }

        DupGroup Current
        {
            // Returns null when nothing is selected or when the selected index lies beyond the
            // current view.
            get { return sets.SelectedIndices.Count > 0 && sets.SelectedIndices[0] < view.Count
                    ? view[sets.SelectedIndices[0]] : null; }
        }

        void ShowMembers()
        {
            DupGroup g = Current;
            // Incrementing the generation first makes any thumbnail still loading for the previous
            // set discard itself.
            int gen = ++thumbGen;
            filling = true;
            members.BeginUpdate();
            members.Items.Clear();
            // The ImageList does not dispose the bitmaps it holds, so the old thumbnails are
            // disposed before the list is cleared.
            foreach (Image im in thumbs.Images) im.Dispose();
            thumbs.Images.Clear();
            if (g == null) { members.EndUpdate(); filling = false; return; }

            setTitle.Text = "Set " + g.No + " · " + g.Kind + " · " + g.Files.Count + " copies of "
                + Actions.Size(g.Size) + " each · " + (g.Keeper != null ? "keeping: " + g.Keeper.Path : "");

            for (int i = 0; i < g.Files.Count; i++)
            {
                FileItem f = g.Files[i];
                thumbs.Images.Add(Placeholder(f));
                // The first label line is "★ KEEP", the file's State in capitals, or "DUPLICATE";
                // then come the name and the shortened folder. Image index i ties the item to
                // thumbs[i].
                var it = new ListViewItem((f.Keep ? "★ KEEP" : f.State != "" ? f.State.ToUpper() : "DUPLICATE")
                                          + "\n" + f.Name + "\n" + Short(f.Folder), i)
                         {
                             Tag = f,
                             Checked = f.Remove && !f.Keep && f.State == ""
                         };
                it.ForeColor = f.Keep ? Theme.Green : f.State != "" ? Color.Gray : Theme.Red;
                it.ToolTipText = f.Path + "\n" + f.Modified.ToString("dd-MM-yyyy HH:mm");
                members.Items.Add(it);
            }
            members.ShowItemToolTips = true;
            members.EndUpdate();
            filling = false;

            // Whether real thumbnails are loaded depends on the first file of the set; other kinds
            // keep their placeholders.
            if (Kinds.IsPhoto(g.Files[0]))
            {
                // Paths are read here on the UI thread; a moved copy is read from its new
                // location.
                var paths = g.Files.Select(x => Tuple.Create(x.State == "Moved" ? x.NewPath : x.Path, x)).ToList();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    for (int i = 0; i < paths.Count; i++)
                    {
                        Image img = Thumb(paths[i].Item1, paths[i].Item2);
                        if (img == null) continue;
                        int idx = i;
                        BeginInvoke(new Action(() =>
                        {
                            // A newer ShowMembers call (a changed generation) or a shorter image
                            // list means this image belongs to another set, so it is dropped;
                            // otherwise it replaces the placeholder, which is then disposed.
                            if (gen != thumbGen || idx >= thumbs.Images.Count) { img.Dispose(); return; }
                            Image old = thumbs.Images[idx];
                            thumbs.Images[idx] = img;
                            old.Dispose();
                            members.Invalidate();
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// Keeps the last 45 characters after an ellipsis: a 60-character folder path becomes "…"
        /// plus its final 45 characters, 46 in all. Shorter strings are returned unchanged.
        /// </summary>
        static string Short(string s) { return s.Length > 46 ? "…" + s.Substring(s.Length - 45) : s; }

        Image Placeholder(FileItem f)
        {
            // Same size as the thumbs image size, so the placeholder can later be swapped for a
            // real thumbnail at the same index.
            var bmp = new Bitmap(176, 132);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(f.Keep ? Color.FromArgb(221, 239, 224) : Color.FromArgb(251, 227, 227));
                // Shows the extension in capitals, centred: "photo.jpg" becomes "JPG". A file
                // without an extension gives an empty text.
                string ext = (Path.GetExtension(f.Path) ?? "").TrimStart('.').ToUpper();
                using (var fn = new Font("Segoe UI", 22, FontStyle.Bold))
                using (var br = new SolidBrush(Theme.Blue))
                {
                    SizeF s = g.MeasureString(ext, fn);
                    g.DrawString(ext, fn, br, (176 - s.Width) / 2, (132 - s.Height) / 2);
                }
                Mark(g, f);
            }
            return bmp;
        }

        /// <summary>
        /// Draws a 6-pixel frame inset by 3 pixels, plus a filled badge sized to its text; green
        /// with "KEEP" for the keeper, red with "DUPLICATE" for every other copy.
        /// </summary>
        static void Mark(Graphics g, FileItem f)
        {
            using (var pen = new Pen(f.Keep ? Theme.Green : Theme.Red, 6))
                g.DrawRectangle(pen, 3, 3, 170, 126);
            string t = f.Keep ? "KEEP" : "DUPLICATE";
            using (var fn = new Font("Segoe UI", 9, FontStyle.Bold))
            using (var br = new SolidBrush(f.Keep ? Theme.Green : Theme.Red))
            {
                SizeF s = g.MeasureString(t, fn);
                g.FillRectangle(br, 6, 6, s.Width + 8, s.Height + 2);
                g.DrawString(t, fn, Brushes.White, 10, 7);
            }
        }

        Image Thumb(string path, FileItem f)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read even while another program has it open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image src = Image.FromStream(fs, false, false))
                {
                    var bmp = new Bitmap(176, 132);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Scale factor that fits the image inside 176 × 132 and keeps its shape. A
                        // 3000 × 4000 image gives r = min(0.0587, 0.033) = 0.033, so it is drawn
                        // 99 × 132, starting 38 pixels from the left.
                        double r = Math.Min(176.0 / src.Width, 132.0 / src.Height);
                        int w = (int)(src.Width * r), h = (int)(src.Height * r);
                        g.DrawImage(src, (176 - w) / 2, (132 - h) / 2, w, h);
                        Mark(g, f);
                    }
                    return bmp;
                }
            }
            catch { return null; }
        }

        void Members_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Ignores the Checked values set while ShowMembers fills the list.
            if (filling) return;
            FileItem f = (FileItem)members.Items[e.Index].Tag;
            // The keeper and copies already moved or deleted cannot be ticked; forcing NewValue
            // back undoes the click.
            if (f.Keep || f.State != "") { e.NewValue = CheckState.Unchecked; return; }
            f.Remove = e.NewValue == CheckState.Checked;
            sets.Invalidate(); // update the Can free column
            // Posted so the summary is updated after the event has finished.
            BeginInvoke(new Action(UpdateSummary));
        }

        void KeepSelected()
        {
            DupGroup g = Current;
            if (g == null || members.SelectedItems.Count == 0) return;
            FileItem f = (FileItem)members.SelectedItems[0].Tag;
            // A moved or deleted copy cannot become the keeper.
            if (f.State != "") return;
            g.SetKeeper(f);
            // Copies that were already processed are unticked, so they never count as removable.
            foreach (FileItem x in g.Files) if (x.State != "") x.Remove = false;
            sets.Invalidate();
            // Rebuilds the pane so labels, colours and ticks reflect the new keeper.
            ShowMembers();
            UpdateSummary();
        }

        void OpenSelected(bool folder)
        {
            if (members.SelectedItems.Count == 0) return;
            FileItem f = (FileItem)members.SelectedItems[0].Tag;
            // A moved copy is opened from its new location.
            string p = f.State == "Moved" ? f.NewPath : f.Path;
            try
            {
                // explorer's /select switch opens the folder with the file highlighted; the quotes
                // keep paths that contain spaces together.
                if (folder) Process.Start("explorer.exe", "/select,\"" + p + "\"");
                else Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, AppName); }
        }

        // ---------------- remove ----------------

        void TickAll(bool on)
        {
            // Only touches sets in the current view, so tick changes follow the kind filter;
            // keepers and processed copies are skipped.
            foreach (DupGroup g in view) foreach (FileItem f in g.Files)
                if (!f.Keep && f.State == "") f.Remove = on;
            sets.Invalidate(); ShowMembers(); UpdateSummary();
        }

        void UpdateSummary()
        {
            // Totals are taken over view, not groups. "No results yet" appears only when the last
            // check found nothing; a filter that matches no set shows zero counts instead.
            int ticked = view.Sum(g => g.RemoveCount);
            long extra = view.Sum(g => g.Wasted);
            summary.Text = groups.Count == 0 ? "No results yet"
                : view.Count.ToString("N0") + " sets · " + ticked.ToString("N0") + " extra copies ticked · "
                  + Actions.Size(extra) + " can be freed";
        }

        void RemoveExtras()
        {
            // Only sets in the current view that have at least one tick are handled.
            var todo = view.Where(g => g.RemoveCount > 0).ToList();
            int n = todo.Sum(g => g.RemoveCount);
            if (n == 0) { MessageBox.Show("No extra copies are ticked.", AppName); return; }
            long bytes = todo.Sum(g => g.Wasted);
            // Suggests the default collect folder of the first root; before any check, a folder on
            // the Desktop is suggested instead.
            string suggest = roots.Count > 0 ? DefaultCollect(roots[0])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "JALDATRO Duplicates");
            // The last argument tells the dialog whether any copy lies on a UNC path (one starting
            // with \\). A null answer means cancelled.
            var ch = RemoveForm.Ask(this, n, bytes, suggest, todo.Any(g => g.Files.Any(f => f.Path.StartsWith(@"\\"))));
            if (ch == null) return;

            // Deleting needs a second Yes; moving needs no confirmation here.
            if (ch.Delete)
            {
                if (MessageBox.Show("Delete " + n.ToString("N0") + " extra copies (" + Actions.Size(bytes) + ")?\n\n"
                    + "One copy of every file stays in its place." + (ch.Recycle
                        ? "\nFiles on this PC's own drives go to the Recycle Bin; files on USB/NAS are deleted for ever."
                        : "\nThey are deleted for ever."),
                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            else
            {
                // A target that Scanner.IsInside relates to any checked root is refused.
                foreach (string r in roots)
                    if (Scanner.IsInside(r, ch.Target))
                    { MessageBox.Show("The collect folder cannot contain a folder that is being checked.\nChoose another place.", AppName); return; }
                // The target is remembered and saved so every later check skips it.
                if (!collects.Contains(ch.Target))
                { collects.Add(ch.Target); Save(); }
            }

            SetBusy(true, ch.Delete ? "Deleting extra copies…" : "Moving extra copies…");
            // The local stop flag is read by the worker through the () => stop delegate. The extra
            // Click handler is removed when the job ends, so it does not stay attached to the Stop
            // button.
            bool stop = false; btnStop.Enabled = true;
            EventHandler stopper = (s, e) => { stop = true; };
            btnStop.Click += stopper;

            new Thread(() =>
            {
                Actions.Outcome o;
                // Reports on every 25th item and on the last one; Math.Max keeps a zero total from
                // dividing by zero. For example, a = 50 and b = 200 give 25%.
                Action<long, long> prog = (a, b) =>
                {
                    if (a % 25 == 0 || a == b)
                        BeginInvoke(new Action(() => { status.Text = (ch.Delete ? "Deleting " : "Moving ") + a.ToString("N0") + " / " + b.ToString("N0");
                                                       bar.Value = (int)(a * 100 / Math.Max(1, b)); }));
                };
                try
                {
                    // Delete writes its log under dataDir\logs; Move gets the chosen target. Both
                    // receive the stop delegate.
                    o = ch.Delete ? Actions.Delete(todo, ch.Recycle, Path.Combine(dataDir, "logs"), prog, () => stop)
                                  : Actions.MoveTo(todo, ch.Target, prog, () => stop);
                }
                catch (Exception ex) { o = new Actions.Outcome(); BeginInvoke(new Action(() => MessageBox.Show("Could not start: " + ex.Message, AppName))); }
                BeginInvoke(new Action(() =>
                {
                    // Runs on the UI thread: detaches the stopper, clears busy and redraws sets,
                    // members and summary with the new file states.
                    btnStop.Click -= stopper;
                    SetBusy(false, "Finished.");
                    sets.Invalidate(); ShowMembers(); UpdateSummary();
                    MessageBox.Show((ch.Delete ? "Deleted: " : "Moved: ") + o.Done.ToString("N0") + " files ("
                        + Actions.Size(o.Bytes) + ")"
                        + (o.Skipped > 0 ? "\nSkipped for safety: " + o.Skipped.ToString("N0") + " (kept copy missing or file changed)" : "")
                        + (o.Failed > 0 ? "\nCould not be done: " + o.Failed.ToString("N0") : "")
                        + "\n\nA list of every file is saved in:\n" + o.LogFile
                        + (ch.Delete ? "" : "\n\nAll duplicates are collected in:\n" + ch.Target
                          + "\nCheck them, then delete that folder when you are sure. \"Put moved files back\" can undo this move."),
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (!ch.Delete) try { Process.Start("explorer.exe", "\"" + ch.Target + "\""); } catch { }
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Example: "D:\Photos" gives "D:\JALDATRO Duplicates". If the root cannot be resolved, the
        /// folder itself is used.
        /// </summary>
        string DefaultCollect(string root)
        {
            // A path that cannot be resolved falls back to the path itself. For a UNC path such as
            // \\server\share\Photos the root is \\server\share, so the collect folder goes at the
            // top of the share.
            string drive; try { drive = Path.GetPathRoot(Path.GetFullPath(root)); } catch { drive = root; }
            if (string.IsNullOrEmpty(drive)) drive = root;
            return Path.Combine(drive, "JALDATRO Duplicates");
        }

        void RestoreFromLog()
        {
            // The filter first offers only files named like a duplicates log, with any CSV file as
            // the second choice.
            using (var d = new OpenFileDialog { Title = "Choose the log file in the collect folder (JALDATRO duplicates log ….csv)",
                                                Filter = "Duplicates log|JALDATRO duplicates log*.csv|CSV|*.csv" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show("Put all files listed in this log back to their original places?", AppName,
                        MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                SetBusy(true, "Putting files back…");
                string file = d.FileName;
                // There is no Stop during a restore; progress is shown only on every 25th file.
                new Thread(() =>
                {
                    Actions.Outcome o = Actions.Restore(file, (a, b) =>
                    { if (a % 25 == 0) BeginInvoke(new Action(() => status.Text = "Putting back " + a.ToString("N0") + " / " + b.ToString("N0"))); });
                    // groups is not updated here, so the sets keep the states they had before the
                    // restore.
                    BeginInvoke(new Action(() =>
                    {
                        SetBusy(false, "Finished.");
                        MessageBox.Show("Put back: " + o.Done.ToString("N0") + "\nNot needed / skipped: " + o.Skipped.ToString("N0")
                            + "\nFailed: " + o.Failed.ToString("N0") + "\n\nRun 'Check for duplicates' again to refresh the list.", AppName);
                    }));
                }) { IsBackground = true }.Start();
            }
        }

        void SaveReport()
        {
            // The report covers all groups, not just the filtered view.
            if (groups.Count == 0) { MessageBox.Show("Run a check first.", AppName); return; }
            using (var d = new SaveFileDialog { FileName = "JALDATRO duplicate report " + DateTime.Now.ToString("yyyy-MM-dd") + ".csv",
                                                Filter = "CSV (opens in Excel)|*.csv" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(true) writes a byte-order mark, which Excel needs to read non-ASCII
                // names correctly.
                using (var w = new StreamWriter(d.FileName, false, new System.Text.UTF8Encoding(true)))
                {
                    w.WriteLine("Set,Kind,Status,File,Folder,Size,Modified,Now at");
                    foreach (DupGroup g in groups) foreach (FileItem f in g.Files)
                        w.WriteLine(Actions.Csv(g.No, g.Kind, f.Keep ? "KEEP" : f.State != "" ? f.State : (f.Remove ? "DUPLICATE (ticked)" : "DUPLICATE (not ticked)"),
                            f.Name, f.Folder, Actions.Size(f.Size), f.Modified.ToString("dd-MM-yyyy HH:mm"), f.NewPath));
                }
                MessageBox.Show("Report saved:\n" + d.FileName, AppName);
            }
        }

        void ShowErrors()
        {
            // Shows at most the first 5000 errors of the last scanner; before any check, the text
            // is empty and "No problems." is shown.
            string text = scanner == null ? "" : string.Join(Environment.NewLine, scanner.Errors.Take(5000));
            using (var f = new Form { Text = "Files that could not be read (they were skipped)", Size = new Size(900, 500),
                                      StartPosition = FormStartPosition.CenterParent })
            {
                f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                    Dock = DockStyle.Fill, Text = text == "" ? "No problems." : text, WordWrap = false,
                    Font = new Font("Consolas", 9) });
                f.ShowDialog(this);
            }
        }

        void LoadSettings()
        {
            try
            {
                string p = Path.Combine(dataDir, "settings.txt");
                if (!File.Exists(p)) return;
                // One key=value pair per line. Duplicate folders are dropped, and kinds not found
                // in Kinds.Order are ignored.
                foreach (string l in File.ReadAllLines(p, System.Text.Encoding.UTF8))
                {
                    if (l.StartsWith("folder=")) { string f = l.Substring(7); if (!folders.Items.Contains(f)) folders.Items.Add(f); }
                    if (l.StartsWith("collect=")) collects.Add(l.Substring(8));
                    if (l.StartsWith("kinds=")) lastKinds = new HashSet<string>(l.Substring(6).Split('|').Where(k => Kinds.Order.Contains(k)));
                }
                // An empty or fully unknown kinds line falls back to all kinds.
                if (lastKinds.Count == 0) lastKinds = new HashSet<string>(Kinds.Order);
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole settings file each time: folders in list order, then kinds, then the
        /// collect folders without duplicates (compared ignoring case). Failures are ignored.
        /// </summary>
        void Save()
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                var lines = folders.Items.Cast<string>().Select(p => "folder=" + p).ToList();
                lines.Add("kinds=" + string.Join("|", lastKinds));
                lines.AddRange(collects.Distinct(StringComparer.OrdinalIgnoreCase).Select(c => "collect=" + c));
                File.WriteAllLines(Path.Combine(dataDir, "settings.txt"), lines, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
