/*
 * Drives the main form through each user job on its own STA thread and checks what the form shows,
 * reading its private controls by reflection. WithForm owns the form's lifetime. AddDrive builds a
 * temporary folder tree of known sizes and registers it as a ticked drive. ScanWith clicks a
 * button and then pumps messages until the cancel button is disabled again. Modal catches the
 * dialog a click opens and answers or closes it. RuleTests calls the formatter and translation
 * lookup directly. Tests run one at a time because they change the static language, PATH and the
 * clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job in ../shared/JOBS.md, through MainForm as Main shows it.
public class JobTests {
    // Runs the body on one STA thread, as Main does, with a shown MainForm.
    static void WithForm(Action<MainForm> body) {
        // Set inside the thread and read after Join, so a failed assertion in the body is thrown
        // again on the test thread.
        Exception err = null;
        Thread t = new Thread(() => {
            MainForm f = new MainForm();
            // Show plus one DoEvents lets the form finish its startup work before the body runs.
            // The finally resets the language so a German test cannot leak into the next one.
            try { f.Show(); Application.DoEvents(); body(f); } catch (Exception e) { err = e; }
            finally { f.Dispose(); Localization.Lang = "en"; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        if (err != null) throw new Exception(err.Message, err);
    }

    static T Get<T>(MainForm f, string name) {
        // GetField returns null for an unknown name, so a misspelt field fails here with a
        // NullReferenceException rather than an assertion.
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    static void PumpUntil(Func<bool> done) {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(sw.Elapsed.TotalSeconds < 30, "timed out");
            // DoEvents lets the form handle queued messages while the loop waits; without it
            // nothing the form posts to itself could arrive and the loop would time out.
            Application.DoEvents(); Thread.Sleep(5);
        }
    }

    static void Click(MainForm f, string button) { Get<Button>(f, button).PerformClick(); }

    // Pumps until every scan job has ended.
    static void WaitIdle(MainForm f) { PumpUntil(() => !Get<Button>(f, "cancelBtn").Enabled); }

    static void ScanWith(MainForm f, string button) { Click(f, button); WaitIdle(f); }

    // A temporary folder added as a ticked drive with its root node, as LoadDrives makes them:
    // big (4000 bytes, with sub), small (1000), empty, link (to big) and one 500-byte file.
    static TreeNode AddDrive(MainForm f) {
        // A GUID-named folder keeps each run apart from leftovers of earlier runs.
        string root = Path.Combine(Path.GetTempPath(), "ls" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "big", "sub"));
        Directory.CreateDirectory(Path.Combine(root, "small"));
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        File.WriteAllBytes(Path.Combine(root, "big", "a.bin"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(root, "big", "sub", "b.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(root, "small", "c.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(root, "top.bin"), new byte[500]);
        // Uses the ln command to make link a relative symbolic link to big. The scan shows it as
        // "(link)" and leaves it out of the totals.
        Process ln = Process.Start("ln", "-s big " + root + "/link");
        ln.WaitForExit();
        Assert.Equal(0, ln.ExitCode);
        return AddDrive(f, root);
    }

    static TreeNode AddDrive(MainForm f, string root) {
        ListViewItem item = new ListViewItem(root) { Tag = root };
        Get<ListView>(f, "drives").Items.Add(item);
        TreeNode node = new TreeNode(root) { Tag = new NodeInfo(root) };
        Get<TreeView>(f, "tree").Nodes.Add(node);
        // Ticked only after the node exists, so whatever reacts to the tick finds both the list
        // item and its tree node.
        item.Checked = true;
        return node;
    }

    static TreeNode Scanned(MainForm f) {
        TreeNode root = AddDrive(f);
        ScanWith(f, "scanBtn");
        return root;
    }

    static TreeNode Row(TreeNode parent, string name) {
        // Rows read "name   —   size", so the separator in the prefix keeps "big" from matching a
        // longer name that starts with it.
        foreach (TreeNode n in parent.Nodes) if (n.Text.StartsWith(name + "   —   ")) return n;
        throw new Exception("no row " + name);
    }

    // Runs act; the first window it opens is handed to answer (closed when there is none) and its
    // message, or else its caption, is returned; null when none opened.
    static string Modal(Action act, Action<Form> answer = null) {
        string seen = null;
        // The Windows Forms timer ticks on this thread. It only fires while act pumps messages, as
        // a modal dialog's loop does.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) => {
            Form m = null;
            // Takes the last open form that is not the main form.
            foreach (Form o in Application.OpenForms) if (!(o is MainForm)) m = o;
            if (m == null) return;
            timer.Stop();
            // A message box keeps its text in the private msgbox_text field. Other windows fall
            // back to their caption.
            FieldInfo text = m.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            seen = text != null ? (string)text.GetValue(m) : m.Text;
            // The timer is stopped first, so only the first window is handled.
            if (answer != null) answer(m); else m.Close();
        };
        timer.Start();
        try { act(); } finally { timer.Dispose(); }
        return seen;
    }

    [Fact]
    public void StartListsDrivesAndCountsThem() {
        WithForm(f => {
            ListView drives = Get<ListView>(f, "drives");
            DriveInfo[] all = DriveInfo.GetDrives();
            // Expects one list row and one tree node per drive the system reports.
            Assert.Equal(all.Length, drives.Items.Count);
            Assert.Equal(all.Length, Get<TreeView>(f, "tree").Nodes.Count);
            foreach (ListViewItem it in drives.Items) {
                // Each row has six columns, and columns 1 to 5 must hold text.
                Assert.Equal(6, it.SubItems.Count);
                for (int i = 1; i < 6; i++) Assert.NotEqual(string.Empty, it.SubItems[i].Text);
            }
            Assert.StartsWith(all.Length + " drives", Get<ToolStripStatusLabel>(f, "statusLabel").Text);
        });
    }

    [Fact]
    public void TickingDrivesSetsTheTarget() {
        WithForm(f => {
            ListView drives = Get<ListView>(f, "drives");
            Label target = Get<Label>(f, "targetLbl");
            drives.Items[0].Checked = true;
            Assert.Equal("Target: " + drives.Items[0].Tag, target.Text);
            drives.Items[0].Checked = false;
            Assert.Equal("Tick drive(s), then “Start Scan”.", target.Text);
        });
    }

    [Fact]
    public void StartScanSizesAndSortsTheFolders() {
        WithForm(f => {
            // Scanning with nothing ticked shows this message and leaves the scan button enabled.
            Assert.Equal("Please tick at least one drive above.", Modal(() => Click(f, "scanBtn")));
            Assert.True(Get<Button>(f, "scanBtn").Enabled);

            TreeNode root = Scanned(f);
            NodeInfo big = (NodeInfo)root.Nodes[0].Tag, small = (NodeInfo)root.Nodes[1].Tag;
            // big is 3000 + 1000 = 4000 bytes, and 4000 / 1024 ≈ 3.906 gives "3.9 KB". small stays
            // below 1024 and is shown in bytes with a thousands separator.
            Assert.Equal("big   —   3.9 KB", root.Nodes[0].Text);
            Assert.Equal("small   —   1,000 B", root.Nodes[1].Text);
            // Frac is relative to the largest sibling, so small gets 1000 / 4000 = 0.25.
            Assert.Equal(1.0, big.Frac);
            Assert.Equal(0.25, small.Frac);
            Assert.Equal("empty   —   0 B", Row(root, "empty").Text);
            Assert.Equal("link   —   (link)", Row(root, "link").Text);
            Assert.Equal("[Files here: 1]   —   500 B", root.Nodes[root.Nodes.Count - 1].Text);
            // 4000 + 1000 + 500 = 5500 bytes. Nothing is counted twice through the link.
            Assert.Equal(5500, ((NodeInfo)root.Tag).Size);
            Assert.Equal("Done: " + ((NodeInfo)root.Tag).Path, Get<ToolStripStatusLabel>(f, "statusLabel").Text);
        });
    }

    [Fact]
    public void ExpandingAFolderScansItOnce() {
        WithForm(f => {
            TreeNode big = Scanned(f).Nodes[0];
            big.Expand();
            WaitIdle(f);
            // After expanding, big holds sub (1000 B) and its own a.bin: 3000 / 1024 ≈ 2.93 gives
            // "2.9 KB".
            Assert.Equal(new[] { "sub   —   1,000 B", "[Files here: 1]   —   2.9 KB" },
                new[] { big.Nodes[0].Text, big.Nodes[1].Text });
            // Expanding again starts no new job, so the cancel button stays disabled.
            big.Collapse(); big.Expand();
            Assert.False(Get<Button>(f, "cancelBtn").Enabled);

            // A row expanded while its drive's scan still renders (slow is sized after it) keeps
            // its own rows.
            string d = Path.Combine(Path.GetTempPath(), "ls" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(d, "big", "sub"));
            // Two thousand empty folders make slow take long enough to size that the first row can
            // be expanded mid-scan.
            for (int i = 0; i < 2000; i++) Directory.CreateDirectory(Path.Combine(d, "slow", "s" + i));
            Get<ListView>(f, "drives").Items[0].Checked = false;
            TreeNode drive = AddDrive(f, d);
            // Fires on repaint once the root shows big plus the placeholder for slow, and expands
            // big at that moment.
            Get<TreeView>(f, "tree").Invalidated += (s, e) => {
                if (drive.Nodes.Count == 2 && drive.Nodes[1].Text == "… still calculating (1/2)") drive.Nodes[0].Expand();
            };
            ScanWith(f, "scanBtn");
            // sub holds no files, so it reads 0 B.
            Assert.Equal("sub   —   0 B", Row(drive, "big").Nodes[0].Text);
        });
    }

    [Fact]
    public void StopCancelsTheScan() {
        WithForm(f => {
            AddDrive(f);
            Click(f, "scanBtn");
            Click(f, "cancelBtn");
            // The stop message appears right after the click, before the job has wound down.
            Assert.Equal("Stop requested…", Get<ToolStripStatusLabel>(f, "statusLabel").Text);
            WaitIdle(f);
            Assert.Equal("Cancelled.", Get<ToolStripStatusLabel>(f, "statusLabel").Text);
            Assert.True(Get<Button>(f, "scanBtn").Enabled && Get<Button>(f, "adminBtn").Enabled);
        });
    }

    [Fact]
    public void AdminScanScansWhenElevated() {
        Assert.Equal("root", Environment.UserName); // not elevated, the button restarts the host
        WithForm(f => {
            TreeNode root = AddDrive(f);
            // Elevated, the admin button scans in this process like the normal scan and marks the
            // window title.
            ScanWith(f, "adminBtn");
            Assert.Equal(5500, ((NodeInfo)root.Tag).Size);
            Assert.EndsWith("(Administrator)", f.Text);
        });
    }

    [Fact]
    public void LanguageButtonsSwitchTexts() {
        WithForm(f => {
            Click(f, "langDe");
            Assert.StartsWith("LumaSpace – Speicherplatz-Analyse", f.Text);
            Assert.Equal("▶  Scan starten", Get<Button>(f, "scanBtn").Text);
            Assert.Equal("Laufwerk", Get<ListView>(f, "drives").Columns[0].Text);
            // German uses a decimal comma.
            Assert.Equal("1,5 KB", Formatter.Size(1536));
            Click(f, "langEn");
            Assert.Equal("▶  Start Scan", Get<Button>(f, "scanBtn").Text);
            Assert.Equal("Drive", Get<ListView>(f, "drives").Columns[0].Text);
            Assert.Equal("1.5 KB", Formatter.Size(1536));
        });
    }

    [Fact]
    public void ExportWritesTheReportWithItsCsv() {
        WithForm(f => {
            Assert.Equal("Nothing to export. Please scan first.", Modal(() => Click(f, "exportBtn")));
            TreeNode root = Scanned(f);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
            Modal(() => Click(f, "exportBtn"), d => {
                // Swaps the default file name in the save dialog for a temporary path, then
                // confirms the dialog.
                foreach (Control c in d.Controls) if (c.Text == "LumaSpace-Report.html") c.Text = path;
                ((Button)d.AcceptButton).PerformClick();
            });
            string html = File.ReadAllText(path);
            Assert.Contains("<div class=\"dh\">" + root.Text + "</div>", html);
            Assert.Contains("Total used: 5.4 KB", html);
            Assert.Contains(">big   —   3.9 KB</td>", html);
            // The CSV is embedded as a base64 data URI that ends at the next double quote.
            string b64 = html.Substring(html.IndexOf("base64,") + 7);
            byte[] csv = Convert.FromBase64String(b64.Substring(0, b64.IndexOf('"')));
            // The CSV starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { csv[0], csv[1], csv[2] });
            string[] lines = System.Text.Encoding.UTF8.GetString(csv, 3, csv.Length - 3).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string p = ((NodeInfo)root.Tag).Path;
            Assert.Equal("Level;Name;Path;Size (bytes);Size", lines[0]);
            // Fields are separated by semicolons with name and path quoted. Level 0 is the drive
            // root, 5500 bytes shown as 5.4 KB.
            Assert.Equal("0;\"" + Path.GetFileName(p) + "\";\"" + p + "\";5500;5.4 KB", lines[1]);
            Assert.Equal("1;\"big\";\"" + p + "/big\";4000;3.9 KB", lines[2]);
            // A header plus five rows.
            Assert.Equal(6, lines.Length);
        });
    }

    [Fact]
    public void OpenInExplorerRunsExplorer() {
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        string path = Environment.GetEnvironmentVariable("PATH");
        WithForm(f => {
            Get<TreeView>(f, "tree").SelectedNode = Scanned(f).Nodes[0];
            ToolStripItem open = Get<ContextMenuStrip>(f, "treeMenu").Items[0];
            try {
                // With the stubs folder first on PATH, opening succeeds and no message window
                // appears.
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
                Assert.Null(Modal(open.PerformClick));
                // With PATH leading nowhere the program cannot be started, and an error message
                // names the failure.
                Environment.SetEnvironmentVariable("PATH", "/nonexistent");
                Assert.StartsWith("Could not open:", Modal(open.PerformClick));
            } finally { Environment.SetEnvironmentVariable("PATH", path); }
        });
    }

    [Fact]
    public void CopyPathPutsThePathOnTheClipboard() {
        WithForm(f => {
            TreeNode small = Scanned(f).Nodes[1];
            Get<TreeView>(f, "tree").SelectedNode = small;
            // The second menu entry copies the selected node's path.
            Get<ContextMenuStrip>(f, "treeMenu").Items[1].PerformClick();
            Assert.Equal(((NodeInfo)small.Tag).Path, Clipboard.GetText());
        });
    }
}

// The texts and number formats that every job shows.
public class RuleTests {
    [Fact]
    public void FormatterPicksUnitAndCulture() {
        try {
            // Below 1024 the size stays in bytes with grouping; from 1024 it moves to KB with one
            // decimal.
            Assert.Equal("1,023 B", Formatter.Size(1023));
            Assert.Equal("1.0 KB", Formatter.Size(1024));
            // 5 × 2^60 bytes is 5120 PB, because PB is the largest unit.
            Assert.Equal("5,120.0 PB", Formatter.Size(5L << 60));
            Assert.Equal("-5 B", Formatter.Size(-5));
            // Takes a fraction: 0.456 becomes 45.6 per cent, shown as 46.
            Assert.Equal("46 %", Formatter.Pct(0.456));
            Localization.Lang = "de";
            Assert.Equal("1.023 B", Formatter.Size(1023));
            // 12.345 is about 1,234.5 per cent, shown with German dot grouping.
            Assert.Equal("1.235 %", Formatter.Pct(12.345));
        } finally { Localization.Lang = "en"; }
    }

    [Fact]
    public void TranslateFallsBackAndFormats() {
        try {
            Assert.Equal("noSuchKey", Localization.Translate("noSuchKey"));
            Assert.Equal("Done: /", Localization.TranslateFormat("done", "/"));
            // Language codes are case-sensitive: "DE" is unknown and falls back to English.
            Localization.Lang = "DE";
            Assert.Equal("Done: /", Localization.TranslateFormat("done", "/"));
            Localization.Lang = "de";
            Assert.Equal("Fertig: /", Localization.TranslateFormat("done", "/"));
        } finally { Localization.Lang = "en"; }
    }
}
