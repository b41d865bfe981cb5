/*
 * Builds and runs a window that lists the drives, scans the ticked ones into a folder tree with
 * size bars, and exports that tree as an HTML report. On load, command-line arguments choose the
 * language and can name drives to scan at once. LoadDrives fills the drive list and adds one root
 * tree node per drive, each tagged with a NodeInfo holding its path. A drive scan and the first
 * expansion of a folder both go through ScanInto. ScanInto registers a ScanJob in the shared jobs
 * list, sizes the direct subfolders on worker threads, and posts sorted snapshots to RenderPartial
 * on the UI thread; the final snapshot ends in FinishJob. Export reads only the rendered tree,
 * never the disk, so it holds exactly what has been scanned so far.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

/// <summary>LumaSpace – Windows-Pendant zu WinDirStat.</summary>
internal class MainForm : Form {
    /// <summary>
    /// Each item's Tag is the DriveInfo.Name string with its trailing backslash. IsDriveChecked,
    /// CheckedDrives, ScanDrive and the startup argument matching all compare against this string.
    /// </summary>
    private ListView drives;
    private TreeView tree;
    private Button scanBtn, adminBtn, cancelBtn, exportBtn, langDe, langEn;
    private Label targetLbl, brandLbl, titleLbl;
    private LinkLabel siteLink;
    private StatusStrip status;
    private ToolStripStatusLabel statusLabel;
    private ToolStripProgressBar progress;
    private ContextMenuStrip treeMenu;

    /// <summary>
    /// Cancel is volatile because the UI thread sets it while worker threads poll it without a
    /// lock. Node lets IsScanning refuse a second scan of a node that is already being filled.
    /// </summary>
    private class ScanJob { public volatile bool Cancel; public TreeNode Node; }
    /// <summary>
    /// Every read and write of this list takes a lock on it, because the final cleanup path can
    /// remove a job from a pool thread. A non-empty list means busy: UpdateButtons disables Scan
    /// and Admin and enables Stop.
    /// </summary>
    private readonly List<ScanJob> jobs = new List<ScanJob>();

    // Fortschritt = gesamter Scan (alle Ordner), monoton.
    private int totalFolders, doneFolders;

    /// <summary>
    /// Only builds and wires the controls here. Positions that depend on the final header width,
    /// and the initial drive load, wait for the Load handler.
    /// </summary>
    public MainForm() {
        Text = "LumaSpace – Speicherplatz-Analyse";
        Width = 900; Height = 660;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(680, 480);
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.White;

        // If the icon cannot be read from the executable, the failure is swallowed and the form
        // keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // --- Branding-Kopf ---
        Panel header = new Panel();
        header.Dock = DockStyle.Top; header.Height = 58;
        header.BackColor = Color.FromArgb(23, 18, 51);
        PictureBox logo = new PictureBox();
        logo.SizeMode = PictureBoxSizeMode.Zoom; logo.Location = new Point(10, 7); logo.Size = new Size(44, 44);
        logo.BackColor = Color.Transparent;
        // When the embedded resource "logo" is missing, the stream is null and the picture box
        // stays empty; any decoding error is also swallowed.
        try { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo")) { if (s != null) logo.Image = Image.FromStream(s); } } catch { }
        titleLbl = new Label(); titleLbl.Text = "LumaSpace"; titleLbl.AutoSize = true; titleLbl.ForeColor = Color.White;
        titleLbl.Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold); titleLbl.Location = new Point(64, 8);
        titleLbl.BackColor = Color.Transparent;
        siteLink = new LinkLabel(); siteLink.Text = "lumaspace.example"; siteLink.AutoSize = true;
        siteLink.BackColor = Color.Transparent; siteLink.Font = new Font("Segoe UI", 9f);
        siteLink.LinkColor = Color.White; siteLink.ActiveLinkColor = Color.FromArgb(255, 110, 196);
        siteLink.VisitedLinkColor = Color.White; siteLink.LinkBehavior = LinkBehavior.HoverUnderline;
        siteLink.Location = new Point(190, 20);
        // Clicking the link asks the shell to open the site address; any failure is ignored.
        siteLink.LinkClicked += (s, e) => { try { Process.Start("https://lumaspace.example"); } catch { } };
        brandLbl = new Label(); brandLbl.Text = Localization.Translate("brand"); brandLbl.AutoSize = true;
        brandLbl.ForeColor = Color.FromArgb(255, 110, 196); brandLbl.Font = new Font("Segoe UI", 8.5f);
        brandLbl.Location = new Point(66, 34); brandLbl.BackColor = Color.Transparent;
        // Sprachumschalter (EN ist die Grundsprache)
        langEn = new Button { Text = "EN", Size = new Size(40, 26), FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        langDe = new Button { Text = "DE", Size = new Size(40, 26), FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        // Anchored top-right so both buttons follow the header's right edge on resize. Their first
        // Location is set in Load, once header.Width is known.
        langEn.Anchor = langDe.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        langEn.Font = langDe.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        langEn.FlatAppearance.BorderColor = langDe.FlatAppearance.BorderColor = Color.FromArgb(255, 110, 196);
        langEn.Click += (s, e) => SetLang("en");
        langDe.Click += (s, e) => SetLang("de");
        header.Controls.Add(logo); header.Controls.Add(titleLbl); header.Controls.Add(siteLink); header.Controls.Add(brandLbl);
        header.Controls.Add(langEn); header.Controls.Add(langDe);

        // --- Toolbar ---
        Panel toolbar = new Panel();
        toolbar.Dock = DockStyle.Top; toolbar.Height = 44; toolbar.Padding = new Padding(8, 7, 8, 5);
        scanBtn = new Button { Text = Localization.Translate("btnScan"), AutoSize = false, Size = new Size(130, 30), Location = new Point(8, 7) };
        scanBtn.Click += (s, e) => StartScan();
        adminBtn = new Button { Text = Localization.Translate("btnAdmin"), Size = new Size(150, 30), Location = new Point(144, 7) };
        adminBtn.Click += (s, e) => RelaunchAsAdmin();
        cancelBtn = new Button { Text = Localization.Translate("btnStop"), Size = new Size(90, 30), Location = new Point(302, 7), Enabled = false };
        // Stop only flags every job. Jobs leave the list in FinishJob when their final render
        // arrives, so the buttons stay in the busy state until each worker loop has exited.
        cancelBtn.Click += (s, e) => { lock (jobs) foreach (ScanJob j in jobs) j.Cancel = true; statusLabel.Text = Localization.Translate("stopReq"); };
        exportBtn = new Button { Text = Localization.Translate("btnExport"), Size = new Size(90, 30), Location = new Point(398, 7) };
        exportBtn.Click += (s, e) => ExportHtml();
        targetLbl = new Label(); targetLbl.Text = Localization.Translate("hintCheck"); targetLbl.AutoSize = true; targetLbl.ForeColor = Color.DimGray;
        targetLbl.Location = new Point(500, 14);
        toolbar.Controls.Add(scanBtn); toolbar.Controls.Add(adminBtn); toolbar.Controls.Add(cancelBtn);
        toolbar.Controls.Add(exportBtn); toolbar.Controls.Add(targetLbl);

        // --- Laufwerksliste ---
        drives = new ListView();
        // This height is temporary: FitDriveListHeight later sets it from the bounds of the last
        // row.
        drives.Dock = DockStyle.Top; drives.Height = 158; // wird nach dem Laden angepasst
        drives.View = View.Details; drives.FullRowSelect = true; drives.GridLines = true;
        drives.HideSelection = true; drives.MultiSelect = false;
        drives.CheckBoxes = true; // Laufwerk anwählen = Scan-Ziel (Windows)
        drives.Columns.Add(Localization.Translate("colDrive"), 230);
        drives.Columns.Add(Localization.Translate("colType"), 110);
        drives.Columns.Add(Localization.Translate("colTotal"), 100, HorizontalAlignment.Right);
        drives.Columns.Add(Localization.Translate("colUsed"), 100, HorizontalAlignment.Right);
        drives.Columns.Add(Localization.Translate("colFree"), 100, HorizontalAlignment.Right);
        drives.Columns.Add(Localization.Translate("colUsedPct"), 80, HorizontalAlignment.Right);
        // Ticking a drive changes the scan target label and forces a repaint, because
        // Tree_DrawNode colours a drive's root row only while that drive is ticked.
        drives.ItemChecked += (s, e) => { UpdateTarget(); tree.Invalidate(); };
        // Auswahl wird sofort aufgehoben; nur die Haken bestimmen das Ziel
        drives.ItemSelectionChanged += (s, e) => { if (e.IsSelected) e.Item.Selected = false; };

        // --- Baum (zweispaltig: Ordner, Größe, Graphik in einer Zeile) ---
        tree = new TreeView();
        tree.Dock = DockStyle.Fill; tree.HideSelection = false; tree.FullRowSelect = true;
        tree.ItemHeight = 22;
        // Owner drawing hands every row to Tree_DrawNode, which paints the background, the size
        // bar and the text itself.
        tree.DrawMode = TreeViewDrawMode.OwnerDrawText; // Knoten je nach Anwahl/Graph individuell zeichnen
        tree.ShowLines = true;
        // BeforeExpand starts a lazy scan the first time a folder carrying a placeholder child is
        // opened.
        tree.BeforeExpand += Tree_BeforeExpand;
        tree.DrawNode += Tree_DrawNode;
        // Rechte Maustaste markiert die Zeile direkt unter dem Cursor und öffnet das Menü dort
        tree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) tree.SelectedNode = e.Node; };
        treeMenu = new ContextMenuStrip();
        treeMenu.Items.Add(Localization.Translate("menuOpen"), null, (s, e) => OpenInExplorer());
        treeMenu.Items.Add(Localization.Translate("menuCopy"), null, (s, e) => CopyPath());
        tree.ContextMenuStrip = treeMenu;

        // --- Statusleiste ---
        status = new StatusStrip();
        // This initial text is replaced by LoadDrives as soon as the form loads.
        statusLabel = new ToolStripStatusLabel("Bereit");
        statusLabel.Spring = true; statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        progress = new ToolStripProgressBar(); progress.Visible = false; progress.Width = 190;
        status.Items.Add(statusLabel); status.Items.Add(progress);

        // Docked controls added later are laid out first. So header, toolbar and drive list stack
        // from the top, the status strip takes the bottom, and the tree, added first, fills what
        // remains.
        Controls.Add(tree);
        Controls.Add(status);
        Controls.Add(drives);
        Controls.Add(toolbar);
        Controls.Add(header);

        // Runs once the form is created and sized, so header.Width and titleLbl.Right are final
        // here.
        Load += (s, e) => {
            langEn.Location = new Point(header.Width - 50, 16);
            langDe.Location = new Point(header.Width - 94, 16);
            // Places the link right of the title with a 10 px gap, its bottom 2 px above the
            // title's bottom.
            siteLink.Location = new Point(titleLbl.Right + 10, titleLbl.Bottom - siteLink.Height - 2);
            // Argumente: --lang=xx = Sprache, sonstige = Laufwerke für Auto-Scan
            string[] parts = Environment.GetCommandLineArgs();
            List<string> want = new List<string>();
            // Index 0 is the executable itself, so arguments start at 1. Any argument that is not
            // a language switch is a drive name with its trailing backslash removed, e.g. "C:\"
            // becomes "C:".
            for (int i = 1; i < parts.Length; i++) {
                // Substring(7) is the text after "--lang=". Anything but "de" falls back to
                // English, so "--lang=fr" gives "en".
                if (parts[i].StartsWith("--lang=")) Localization.Lang = parts[i].Substring(7) == "de" ? "de" : "en";
                else want.Add(parts[i].TrimEnd('\\'));
            }
            // Runs before LoadDrives so drive type names and the status text come out in the
            // chosen language.
            ApplyLang();
            LoadDrives();
            // LoadDrives has already ticked the first drive. When drives were passed in, every
            // tick is replaced by whether the item's trimmed Tag is in the set, compared without
            // regard to case. A scan starts only if at least one name matched.
            if (want.Count > 0) {
                HashSet<string> set = new HashSet<string>(want, StringComparer.OrdinalIgnoreCase);
                bool any = false;
                foreach (ListViewItem it in drives.Items) {
                    it.Checked = set.Contains(((string)it.Tag).TrimEnd('\\'));
                    if (it.Checked) any = true;
                }
                if (any) StartScan();
            }
        };
    }

    /// <summary>
    /// Windows Forms, the clipboard call in CopyPath and the save dialog need the main thread in a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    // --------------------------------------------------------------------
    // Sprache / Admin
    // --------------------------------------------------------------------
    private static bool IsAdmin() {
        // Any failure to read the current identity counts as not elevated.
        try { using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        } catch { return false; }
    }

    private void SetLang(string lang) {
        // Codes other than "de" and "en" are ignored, leaving the language unchanged.
        if (lang != "de" && lang != "en") return;
        Localization.Lang = lang;
        ApplyLang();
    }

    /// <summary>
    /// Re-reads every visible text through Localization. It runs both at startup and when a
    /// language button is pressed, and then refreshes the target label and the button states.
    /// </summary>
    private void ApplyLang() {
        bool admin = IsAdmin();
        // The elevation suffix is appended untranslated whenever the process runs as
        // administrator.
        Text = Localization.Translate("title") + (admin ? "  (Administrator)" : string.Empty);
        brandLbl.Text = Localization.Translate("brand");
        scanBtn.Text = Localization.Translate("btnScan");
        adminBtn.Text = Localization.Translate("btnAdmin");
        cancelBtn.Text = Localization.Translate("btnStop");
        exportBtn.Text = Localization.Translate("btnExport");
        drives.Columns[0].Text = Localization.Translate("colDrive"); drives.Columns[1].Text = Localization.Translate("colType");
        drives.Columns[2].Text = Localization.Translate("colTotal"); drives.Columns[3].Text = Localization.Translate("colUsed");
        drives.Columns[4].Text = Localization.Translate("colFree"); drives.Columns[5].Text = Localization.Translate("colUsedPct");
        // The menu is built with exactly two items, in this order, so the guard only protects
        // these index lookups.
        if (treeMenu.Items.Count >= 2) {
            treeMenu.Items[0].Text = Localization.Translate("menuOpen");
            treeMenu.Items[1].Text = Localization.Translate("menuCopy");
        }
        // The button of the active language gets the bright colour and the other one the dark one.
        Color onC = Color.FromArgb(255, 45, 155), offC = Color.FromArgb(40, 32, 74);
        langDe.BackColor = (Localization.Lang == "de") ? onC : offC;
        langEn.BackColor = (Localization.Lang == "en") ? onC : offC;
        UpdateTarget();
        UpdateButtons();
    }

    private void UpdateButtons() {
        // The lock is held only to read the count; the controls are updated after it is released.
        bool busy;
        lock (jobs) busy = jobs.Count > 0;
        scanBtn.Enabled = !busy; adminBtn.Enabled = !busy; cancelBtn.Enabled = busy;
    }

    // --------------------------------------------------------------------
    // Als Administrator neu starten. Angehakte Laufwerke werden nach dem
    // Neustart automatisch gescannt. Lehnt der Nutzer die Windows-Abfrage
    // ab, bleibt alles wie es ist.
    // --------------------------------------------------------------------
    private void RelaunchAsAdmin() {
        // Already elevated: a restart would change nothing, so it scans the ticked drives
        // directly.
        if (IsAdmin()) { StartScan(); return; }
        // Restarting closes this window, so it is refused while any scan job is still registered.
        lock (jobs) if (jobs.Count > 0) {
            MessageBox.Show(Localization.Translate("msgAdminBusy"), "LumaSpace");
            return;
        }
        try {
            List<string> args = new List<string>();
            args.Add("--lang=" + Localization.Lang);
            // Each ticked drive is passed quoted, with its trailing backslash removed, e.g. "C:".
            // A backslash right before the closing quote would be read as escaping that quote when
            // the new process parses its arguments. The Load handler of the new process ticks
            // these drives and scans them.
            foreach (string drive in CheckedDrives()) args.Add("\"" + drive.TrimEnd('\\') + "\"");
            ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
            // With shell execute, the "runas" verb makes Windows show the elevation prompt.
            psi.UseShellExecute = true; psi.Verb = "runas";
            psi.Arguments = string.Join(" ", args.ToArray());
            Process.Start(psi);
            // The window closes only after Process.Start returned, so a failed start leaves it
            // open.
            Close();
        } catch (System.ComponentModel.Win32Exception) {
            // UAC abgelehnt → weiter ohne Neustart
        } catch (Exception ex) {
            // Failures other than a declined prompt are shown with their message.
            MessageBox.Show(Localization.TranslateFormat("msgAdminFail", ex.Message), "LumaSpace");
        }
    }

    // --------------------------------------------------------------------
    // Laufwerke
    // --------------------------------------------------------------------
    private static bool Ready(DriveInfo d) {
        // IsReady can throw for some devices, so an exception counts as not ready.
        try { return d.IsReady; } catch { return false; }
    }
    private static DriveType SafeType(DriveInfo d) {
        // Reading the drive type can also throw; Unknown is used instead.
        try { return d.DriveType; } catch { return DriveType.Unknown; }
    }
    /// <summary>
    /// Maps a drive type to its translated label; every type not listed gets the "typeUnknown"
    /// text.
    /// </summary>
    private string DriveTypeName(DriveType t) {
        switch (t) {
            case DriveType.Fixed: return Localization.Translate("typeFixed");
            case DriveType.Removable: return Localization.Translate("typeRemovable");
            case DriveType.Network: return Localization.Translate("typeNetwork");
            case DriveType.CDRom: return Localization.Translate("typeCD");
            case DriveType.Ram: return Localization.Translate("typeRam");
            default: return Localization.Translate("typeUnknown");
        }
    }

    private void LoadDrives() {
        // Resets all scan state. Every job is flagged cancelled and the list is cleared so the
        // buttons show idle, then both progress counters go back to zero.
        lock (jobs) { foreach (ScanJob j in jobs) j.Cancel = true; jobs.Clear(); }
        UpdateButtons();
        progress.Visible = false;
        Interlocked.Exchange(ref totalFolders, 0); Interlocked.Exchange(ref doneFolders, 0);
        drives.Items.Clear();
        tree.Nodes.Clear();
        // Nach Größe sortiert, nicht bereite Laufwerke zuletzt
        List<DriveInfo> all = new List<DriveInfo>();
        try { all.AddRange(DriveInfo.GetDrives()); } catch { }
        // Sorts ready drives by TotalSize, largest first, and gives drives that are not ready a
        // key of -1 so they end up last. Example: 500 GB ready, 1 TB ready and one drive not ready
        // sort as 1 TB, 500 GB, then the unready one.
        all.Sort((a, b) => (Ready(b) ? b.TotalSize : -1L).CompareTo(Ready(a) ? a.TotalSize : -1L));
        foreach (DriveInfo d in all) {
            bool ready = Ready(d);
            string label = string.Empty;
            // The volume label is read only for ready drives, and a failure to read it leaves the
            // label empty.
            try { if (ready && !string.IsNullOrEmpty(d.VolumeLabel)) label = " (" + d.VolumeLabel + ")"; } catch { }
            ListViewItem item = new ListViewItem(d.Name.TrimEnd('\\') + label);
            item.SubItems.Add(DriveTypeName(SafeType(d)));
            if (ready) {
                // Used space is total minus free, e.g. total 1000 GB and free 250 GB give 750 GB
                // used.
                long total = d.TotalSize, free = d.TotalFreeSpace, used = total - free;
                item.SubItems.Add(Formatter.Size(total));
                item.SubItems.Add(Formatter.Size(used));
                item.SubItems.Add(Formatter.Size(free));
                // The percentage is used over total, 0.75 in the example above. A zero total shows
                // a dash instead of dividing by zero.
                item.SubItems.Add(total > 0 ? Formatter.Pct((double)used / total) : "–");
                // Drives more than 90 % full are drawn red, e.g. total 1000 and used 950, which is
                // above 900.
                if (total > 0 && used > total * 0.9) item.ForeColor = Color.Firebrick;
            } else {
                item.SubItems.Add("–"); item.SubItems.Add("–"); item.SubItems.Add("–");
                item.SubItems.Add(Localization.Translate("notReady")); item.ForeColor = Color.Gray;
            }
            // The Tag keeps the name with its backslash, e.g. "C:\". ScanDrive finds the drive's
            // root node by comparing it with that node's NodeInfo.Path.
            item.Tag = d.Name;
            drives.Items.Add(item);

            // The root gets no placeholder child, so it cannot be expanded, and BeforeExpand never
            // fires for it, until ScanDrive fills it.
            TreeNode root = new TreeNode(d.Name.TrimEnd('\\') + label);
            root.Tag = new NodeInfo(d.Name);
            tree.Nodes.Add(root);
        }
        // The first item, which after sorting is the largest ready drive, is ticked by default;
        // the Load handler may override this from the arguments.
        if (drives.Items.Count > 0) { drives.Items[0].Selected = true; drives.Items[0].Checked = true; }
        FitDriveListHeight();
        statusLabel.Text = IsAdmin() ? Localization.TranslateFormat("statusAdmin", drives.Items.Count) : Localization.TranslateFormat("statusReady", drives.Items.Count);
    }

    // Liste zeigt immer alle Zeilen ungescrollt (WinDirStat-Art)
    private void FitDriveListHeight() {
        // Row bounds can be measured only once the list's handle exists, so the call defers itself
        // until then.
        if (!drives.IsHandleCreated) { BeginInvoke((Action)FitDriveListHeight); return; }
        // With no rows, the height is fixed at 52 px.
        if (drives.Items.Count == 0) { drives.Height = 52; return; }
        Rectangle last = drives.Items[drives.Items.Count - 1].Bounds;
        // A zero row height means layout has not happened yet, so it tries again on a later
        // message.
        if (last.Height <= 0) { BeginInvoke((Action)FitDriveListHeight); return; }
        // Sets the height to the bottom of the last row plus 10 px, so every row shows without
        // scrolling.
        drives.Height = last.Bottom + 10;
    }

    /// <summary>
    /// Linear search by Tag equality; a path that matches no item counts as not ticked.
    /// </summary>
    private bool IsDriveChecked(string drivePath) {
        foreach (ListViewItem it in drives.Items)
            if ((string)it.Tag == drivePath) return it.Checked;
        return false;
    }

    private List<string> CheckedDrives() {
        List<string> r = new List<string>();
        foreach (ListViewItem it in drives.Items)
            if (it.Checked) r.Add((string)it.Tag);
        return r;
    }

    private void UpdateTarget() {
        List<string> checkedD = CheckedDrives();
        // With nothing ticked, the label shows the hint text instead of a target list.
        if (checkedD.Count == 0) { targetLbl.Text = Localization.Translate("hintCheck"); return; }
        List<string> parts = new List<string>();
        foreach (string d in checkedD) parts.Add(d.TrimEnd('\\'));
        // Lists the ticked drives without backslashes and joined by commas, e.g. "C:, D:".
        targetLbl.Text = Localization.TranslateFormat("targetN", string.Join(", ", parts.ToArray()));
    }

    // --------------------------------------------------------------------
    // Scan pro Laufwerk (alle angehakten Laufwerke laufen parallel)
    // --------------------------------------------------------------------
    private void StartScan() {
        // Reads the ticks at call time. It is also called from Load and RelaunchAsAdmin, where it
        // shows the same message when nothing is ticked.
        List<string> checkedD = CheckedDrives();
        if (checkedD.Count == 0) {
            MessageBox.Show(Localization.Translate("msgCheckDrive"),
                "LumaSpace");
            return;
        }
        // Each drive gets its own job and worker pool, so all ticked drives are scanned at the
        // same time.
        foreach (string d in checkedD) ScanDrive(d);
    }

    private void ScanDrive(string d) {
        TreeNode node = null;
        // Finds the root node whose NodeInfo.Path equals the item's Tag, e.g. "C:\".
        foreach (TreeNode n in tree.Nodes) {
            NodeInfo info = n.Tag as NodeInfo;
            if (info != null && info.Path == d) { node = n; break; }
        }
        // Does nothing for an unknown drive or for one that is already being scanned.
        if (node == null || IsScanning(node)) return; // läuft schon
        node.Nodes.Clear();
        ((NodeInfo)node.Tag).Scanned = true;
        ScanInto(node, d);
    }

    private bool IsScanning(TreeNode node) {
        lock (jobs) { foreach (ScanJob j in jobs) if (j.Node == node) return true; }
        return false;
    }

    /// <summary>
    /// Placeholder children carry a NodeInfo with an empty path, so the check skips them. Scanned
    /// is set before the scan starts, which means a node is scanned only once, however often it is
    /// expanded again.
    /// </summary>
    private void Tree_BeforeExpand(object sender, TreeViewCancelEventArgs e) {
        NodeInfo info = e.Node.Tag as NodeInfo;
        if (info == null || info.Scanned || string.IsNullOrEmpty(info.Path)) return;
        info.Scanned = true;
        e.Node.Nodes.Clear();
        ScanInto(e.Node, info.Path);
    }

    /// <summary>
    /// Result for one direct subfolder. Sub tells whether it has subfolders of its own and
    /// therefore gets a placeholder child. Note is "junction", "denied" or null.
    /// </summary>
    private class Item { public string Path; public long Size; public bool Sub; public string Note; }

    // "junction" | "denied" | null (normal gelesen)
    private static string TopNote(string path) {
        // A reparse-point folder is reported as "junction" before any read is tried; an error
        // while reading its attributes falls through to the access test.
        try {
            DirectoryInfo di = new DirectoryInfo(path);
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return "junction";
        } catch { }
        // Reading at most one entry tests whether the folder can be listed. An access error gives
        // "denied"; any other error, or an empty folder, gives null.
        try { foreach (string e in Directory.EnumerateFileSystemEntries(path)) break; return null; }
        catch (UnauthorizedAccessException) { return "denied"; }
        catch { return null; }
    }

    /// <summary>
    /// Runs on the UI thread. It registers the job and shows a "calculating" row, then sizes the
    /// subfolders on a pool thread so the window stays responsive.
    /// </summary>
    private void ScanInto(TreeNode node, string path) {
        ScanJob job = new ScanJob();
        job.Node = node;
        // The job is registered before the buttons are updated, so they switch to the busy state
        // at once.
        lock (jobs) jobs.Add(job);
        UpdateButtons();
        progress.Visible = true;
        node.Nodes.Clear();
        // The placeholder row gets an empty-path NodeInfo, so SelPath, the CSV export and
        // BeforeExpand all ignore it.
        node.Nodes.Add(new TreeNode(Localization.Translate("calc")) { ForeColor = Color.Gray, Tag = new NodeInfo(string.Empty) });
        node.Expand();
        tree.Invalidate();

        ThreadPool.QueueUserWorkItem(delegate(object _) {
            string[] subs;
            // If the folder's subfolders cannot be listed, it is treated as having none, and only
            // its own files are counted later.
            try { subs = Directory.GetDirectories(path); } catch { subs = new string[0]; }
            int n = subs.Length;
            List<Item> results = new List<Item>();
            object rlock = new object();
            int next = 0, lastTick = 0;
            // totalFolders and doneFolders are shared by all jobs that run at the same time. The
            // bar therefore shows progress over every folder queued so far, and its maximum can
            // grow while it runs.
            Interlocked.Add(ref totalFolders, n);
            // Math.Max keeps the maximum at 1 or more. BeginInvoke throws once the form is gone,
            // and that failure is ignored.
            try { BeginInvoke((Action)(() => { progress.Maximum = Math.Max(1, totalFolders); progress.Value = Math.Min(doneFolders, progress.Maximum); })); } catch { }

            // Copies the results under the lock and sorts them largest first. RenderPartial then
            // works on its own list while the workers keep adding.
            Action pushRender = delegate() {
                List<Item> snap;
                lock (rlock) snap = new List<Item>(results);
                snap.Sort(delegate(Item x, Item y) { return y.Size.CompareTo(x.Size); });
                try { BeginInvoke((Action)(() => RenderPartial(node, job, snap, n, false, 0L, 0))); } catch { }
            };
            // The thread count is the processor count limited to the range 2 to 8, e.g. 1 core
            // gives 2 threads, 4 give 4 and 16 give 8.
            int threads = Math.Min(8, Math.Max(2, Environment.ProcessorCount));
            List<Thread> workers = new List<Thread>();
            for (int w = 0; w < threads; w++) {
                Thread t = new Thread(delegate() {
                    while (!job.Cancel) {
                        // The atomic increment hands out each subfolder index exactly once across
                        // all threads; the first call returns 1, so idx is 0.
                        int idx = Interlocked.Increment(ref next) - 1;
                        if (idx >= n) break;
                        string p = subs[idx];
                        SetStatus(Localization.TranslateFormat("scanning", p));
                        string note = TopNote(p);
                        // A junction is counted as 0 bytes and never entered. A denied folder
                        // still goes through DirSize, which adds whatever it can read.
                        long sz = (note == "junction") ? 0L : DirSize(p, job);
                        // Only folders read normally are checked for subfolders, so junction and
                        // denied rows never get an expand placeholder.
                        bool has = (note == null) && HasSubDirs(p);
                        lock (rlock) results.Add(new Item { Path = p, Size = sz, Sub = has, Note = note });
                        Interlocked.Increment(ref doneFolders);
                        try { BeginInvoke((Action)(() => { if (progress.Visible) progress.Value = Math.Min(doneFolders, progress.Maximum); })); } catch { }
                        int now = Environment.TickCount;
                        // A partial render is pushed once more than 180 ms have passed since the
                        // last recorded one, so the tree fills in while large folders are still
                        // being sized.
                        if (now - lastTick > 180) { lastTick = now; pushRender(); }
                    }
                });
                t.IsBackground = true;
                workers.Add(t);
                t.Start();
            }
            // This pool thread blocks until every worker has run out of indices or seen Cancel.
            foreach (Thread t in workers) t.Join();

            // Direkt im Ordner liegende Dateien zählen (nicht nur Unterordner)
            long fileBytes = 0; int fileCount = 0;
            // Files lying directly in the folder are added only when the scan was not cancelled; a
            // file whose length cannot be read is skipped.
            if (!job.Cancel) {
                try {
                    foreach (FileInfo fi in new DirectoryInfo(path).EnumerateFiles()) {
                        try { fileBytes += fi.Length; fileCount++; } catch { }
                    }
                } catch { }
            }

            List<Item> finalSnap;
            lock (rlock) finalSnap = new List<Item>(results);
            finalSnap.Sort(delegate(Item x, Item y) { return y.Size.CompareTo(x.Size); });
            // If the form can no longer take the final render, the job is removed here instead,
            // because FinishJob will never run for it.
            try { BeginInvoke((Action)(() => RenderPartial(node, job, finalSnap, n, true, fileBytes, fileCount))); }
            catch { lock (jobs) jobs.Remove(job); }
        });
    }

    /// <summary>
    /// Runs on the UI thread and rebuilds all children of the node from a snapshot on every call,
    /// putting back the rows that were expanded already. Only the final call sets the folder's
    /// total and ends the job.
    /// </summary>
    private void RenderPartial(TreeNode node, ScanJob job, List<Item> snap, int total, bool final, long fileBytes, int fileCount) {
        // The snapshot is sorted largest first, so its first entry is the maximum, and bars are
        // relative to the largest sibling. Example: 8 GB and 2 GB give bar fractions 1.0 and 0.25.
        long max = snap.Count > 0 ? snap[0].Size : 0;
        tree.BeginUpdate();
        // An expanded row keeps its node, so a scan still running in it fills a row of the tree.
        Dictionary<string, TreeNode> kept = new Dictionary<string, TreeNode>();
        foreach (TreeNode k in node.Nodes) { NodeInfo ki = k.Tag as NodeInfo; if (ki != null && ki.Scanned) kept[ki.Path] = k; }
        node.Nodes.Clear();

        foreach (Item it in snap) {
            string name = System.IO.Path.GetFileName(it.Path.TrimEnd('\\'));
            // When the path has no last part, the whole path is shown as the name.
            if (name == string.Empty) name = it.Path;
            if (it.Note != null) {
                // Hinweis auf Rechte, wenn möglich
                bool hint = it.Note == "denied" && !IsAdmin();
                string kind = (it.Note == "denied" && IsAdmin()) ? "deniedNoHint" : it.Note;
                Color c = (it.Note == "denied" && hint) ? Color.Firebrick : Color.Gray;
                // These rows get no bar, but they keep their path so they can still be opened,
                // copied or exported.
                NodeInfo ni = new NodeInfo(it.Path); ni.Size = it.Size; ni.Bar = false; ni.InfoColor = c;
                TreeNode leafNode = new TreeNode(name + "   —   " + Localization.Translate(kind));
                leafNode.Tag = ni;
                node.Nodes.Add(leafNode); // Junction/verweigert: kein Platzhalter-Kind
                continue;
            }
            NodeInfo info = new NodeInfo(it.Path);
            info.Size = it.Size;
            info.Bar = true;
            info.Frac = max > 0 ? (double)it.Size / max : 0.0;
            TreeNode old;
            if (kept.TryGetValue(it.Path, out old)) { ((NodeInfo)old.Tag).Frac = info.Frac; node.Nodes.Add(old); continue; }
            TreeNode child = new TreeNode(name + "   —   " + Formatter.Size(it.Size));
            child.Tag = info;
            node.Nodes.Add(child);
            // The empty placeholder child gives the row an expand glyph; opening it makes
            // BeforeExpand scan that folder.
            if (it.Sub) child.Nodes.Add(new TreeNode(string.Empty) { Tag = new NodeInfo(string.Empty) });
        }
        // While not final, a grey row reports how many subfolders are done out of the total.
        if (!final) node.Nodes.Add(new TreeNode(Localization.TranslateFormat("calcMore", snap.Count, total)) { ForeColor = Color.Gray, Tag = new NodeInfo(string.Empty) });
        else {
            // Gesamtgröße = Dateien dieses Ordners + alle Unterordner (WinDirStat-Art)
            long sum = fileBytes;
            foreach (Item it in snap) sum += it.Size;
            NodeInfo ni = node.Tag as NodeInfo;
            if (ni != null) ni.Size = sum;
            // The files row has an empty path, so the CSV export skips it, while the HTML export
            // still lists it with its bar.
            if (fileCount > 0) {
                NodeInfo fi = new NodeInfo(string.Empty);
                fi.Size = fileBytes; fi.InfoColor = Color.SteelBlue;
                node.Nodes.Add(new TreeNode(Localization.TranslateFormat("filesHere", fileCount, Formatter.Size(fileBytes))) { Tag = fi });
            }
            // A folder that produced no rows at all says either cancelled or empty, depending on
            // the job's flag.
            if (node.Nodes.Count == 0) {
                NodeInfo ei = new NodeInfo(string.Empty); ei.InfoColor = Color.Gray;
                node.Nodes.Add(new TreeNode(job.Cancel ? Localization.Translate("cancelled") : Localization.Translate("empty")) { Tag = ei });
            }
        }
        node.Expand();
        tree.EndUpdate();
        tree.Invalidate();

        // Partial renders leave the job registered; only the final one hands it to FinishJob.
        if (final) FinishJob(job);
    }

    private void FinishJob(ScanJob job) {
        bool alldone;
        // The job is removed and the remaining count read under the same lock, so only the job
        // that empties the list resets the progress counters.
        lock (jobs) { jobs.Remove(job); alldone = jobs.Count == 0; }
        NodeInfo info = job.Node.Tag as NodeInfo;
        // Reports the path of the job's node, or an empty string when its tag holds no NodeInfo.
        statusLabel.Text = job.Cancel ? Localization.Translate("cancelledStatus") : Localization.TranslateFormat("done", info == null ? string.Empty : info.Path);
        UpdateButtons();
        // When the last job is done, the bar is hidden and both counters return to zero, so the
        // next scan starts fresh.
        if (alldone) { progress.Visible = false; progress.Value = 0;
            Interlocked.Exchange(ref totalFolders, 0); Interlocked.Exchange(ref doneFolders, 0); }
    }

    // --------------------------------------------------------------------
    // Größenberechnung
    // --------------------------------------------------------------------
    private static bool HasSubDirs(string path) {
        // Any() stops after the first subfolder; an unreadable folder counts as having none.
        try { return Directory.EnumerateDirectories(path).Any(); } catch { return false; }
    }

    /// <summary>
    /// Recursive total size of a folder. It returns 0 at once when the job is cancelled, and the
    /// bytes counted so far when cancelled midway.
    /// </summary>
    private long DirSize(string path, ScanJob job) {
        if (job.Cancel) return 0;
        DirectoryInfo dir;
        try {
            dir = new DirectoryInfo(path);
            // A reparse-point folder counts as 0, as does one whose attributes cannot be read.
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return 0; // Symlink/Junction ignorieren
        } catch { return 0; }
        long total = 0;
        try {
            // EnumerateFileSystemInfos liefert File- UND Directory-Einträge in EINEM FindFirstFile-Durchlauf,
            // inkl. ihrer Größe in der Enumeration – kein extra CreateFile/GetFileSize je Datei mehr nötig.
            foreach (FileSystemInfo f in dir.EnumerateFileSystemInfos()) {
                if (job.Cancel) return total;
                try {
                    if ((f.Attributes & FileAttributes.Directory) != 0) {
                        // Nested reparse-point folders are skipped, so links are never followed
                        // into other trees.
                        if ((f.Attributes & FileAttributes.ReparsePoint) == 0)
                            total += DirSize(f.FullName, job);
                    } else {
                        // Files contribute their Length; an entry that throws is skipped by the
                        // catch below, and a folder that cannot be listed adds nothing.
                        total += ((FileInfo)f).Length;
                    }
                } catch { }
            }
        } catch { }
        return total;
    }

    // --------------------------------------------------------------------
    // Graphik in der Ordner-Zeile
    // Farben: Grün → Gelb → Rot
    // --------------------------------------------------------------------
    private static Color Lerp(Color a, Color b, double t) {
        // Blends each channel from a toward b: t = 0 gives a and t = 1 gives b. The result is
        // always opaque.
        return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }

    private static Color BarColor(double f) {
        Color green = Color.FromArgb(76, 175, 80), yellow = Color.FromArgb(255, 193, 7), red = Color.FromArgb(229, 57, 53);
        // Fractions below 0.5 run from green to yellow, the rest from yellow to red. E.g. f = 0.25
        // lands halfway between green and yellow, f = 1.0 on full red.
        Color c = (f < 0.5) ? Lerp(green, yellow, f / 0.5) : Lerp(yellow, red, (f - 0.5) / 0.5);
        return Lerp(c, Color.White, 0.55); // gedeckt; dunkler Text bleibt gut lesbar
    }

    private void Tree_DrawNode(object sender, DrawTreeNodeEventArgs e) {
        NodeInfo info = e.Node.Tag as NodeInfo;
        Rectangle rect = e.Bounds;
        // Rows without a visible area fall back to default drawing.
        if (rect.Width <= 0 || rect.Height <= 0) { e.DrawDefault = true; return; }
        bool full;
        // Drive roots are highlighted while their drive is ticked; every other row only while it
        // is selected.
        if (info != null && e.Node.Level == 0 && !string.IsNullOrEmpty(info.Path)) {
            // Laufwerkszeile: farbig nur wenn das Laufwerk auch zum Scannen angehakt ist
            full = IsDriveChecked(info.Path);
        } else {
            full = (e.State & TreeNodeStates.Selected) != 0;
        }
        // The background and the bar run to the tree's client width, not just to the end of the
        // text.
        int right = Math.Max(rect.Right, tree.ClientSize.Width - 4);
        Rectangle rowRect = new Rectangle(rect.X, rect.Y, right - rect.X, rect.Height);
        using (SolidBrush bg = new SolidBrush(full ? Color.FromArgb(205, 225, 255) : tree.BackColor)) {
            e.Graphics.FillRectangle(bg, rowRect);
        }
        if (info != null && info.Bar && info.Frac > 0) {
            // The bar width is the fraction of the row width, at least 2 px. Example: Frac 0.25 on
            // a 400 px row gives 100 px.
            int w = Math.Max(2, (int)Math.Round(info.Frac * (right - rect.X)));
            using (SolidBrush b = new SolidBrush(BarColor(info.Frac))) {
                e.Graphics.FillRectangle(b, new Rectangle(rect.X, rect.Y + 2, w, rect.Height - 4));
            }
        }
        // Rows that carry an InfoColor use it for their text; all others use near-black.
        Color tc = (info != null && info.InfoColor != Color.Empty) ? info.InfoColor : Color.FromArgb(20, 20, 24);
        TextRenderer.DrawText(e.Graphics, e.Node.Text, tree.Font,
            new Point(rect.X + 3, rect.Y + 2), tc, TextFormatFlags.NoPrefix);
    }

    // --------------------------------------------------------------------
    // Dateien wie in Windows öffnen (Explorer)
    // --------------------------------------------------------------------
    private string SelPath() {
        // Returns null when nothing is selected or the selected row has an empty path, such as a
        // placeholder, progress, files or empty row.
        TreeNode n = tree.SelectedNode;
        NodeInfo info = n == null ? null : n.Tag as NodeInfo;
        return (info != null && !string.IsNullOrEmpty(info.Path)) ? info.Path : null;
    }

    private void OpenInExplorer() {
        string p = SelPath();
        if (p == null) return;
        // The path is quoted and its trailing backslash removed, for the same quoting reason as in
        // RelaunchAsAdmin.
        try { Process.Start("explorer.exe", "\"" + p.TrimEnd('\\') + "\""); }
        catch (Exception ex) { MessageBox.Show(Localization.TranslateFormat("msgOpenFail", ex.Message), "LumaSpace"); }
    }

    private void CopyPath() {
        string p = SelPath();
        if (p == null) return;
        // Clipboard errors are ignored silently.
        try { Clipboard.SetText(p); } catch { }
    }

    // --------------------------------------------------------------------
    // Export (HTML + CSV)
    // --------------------------------------------------------------------
    private static string Esc(string s) {
        // Ampersands are replaced first, so the entities added by the later replacements are not
        // escaped a second time.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    /// <summary>
    /// Turns the same colour the tree uses for a bar into a hex string such as "#RRGGBB" for the
    /// report.
    /// </summary>
    private static string BarHex(double f) {
        Color c = BarColor(f);
        return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
    }

    private void ExportHtml() {
        List<TreeNode> roots = new List<TreeNode>();
        foreach (TreeNode n in tree.Nodes) {
            NodeInfo ni = n.Tag as NodeInfo;
            // Only roots that were scanned and have child rows are exported.
            if (ni != null && ni.Scanned && n.Nodes.Count > 0) roots.Add(n);
        }
        if (roots.Count == 0) { MessageBox.Show(Localization.Translate("msgExportNothing"), "LumaSpace"); return; }

        using (SaveFileDialog sfd = new SaveFileDialog()) {
            sfd.Filter = Localization.Translate("htmlFilter");
            sfd.FileName = "LumaSpace-Report.html";
            if (sfd.ShowDialog() != DialogResult.OK) return;
            // The CSV name is the chosen HTML file name without folder or extension, plus ".csv",
            // e.g. "LumaSpace-Report.csv". It serves only as the download name.
            string csvPath = Path.GetFileNameWithoutExtension(sfd.FileName) + ".csv";

            StringBuilder csv = new StringBuilder();
            csv.Append(Localization.Translate("csvHeader")).Append("\r\n");
            // Roots start at depth 0 and each tree level adds 1.
            foreach (TreeNode n in roots) WriteCsvNode(csv, n, 0);
            // kodiert wie Excel es erwartet: BOM + UTF-8, base64 für die Data-URI
            byte[] body = Encoding.UTF8.GetBytes(csv.ToString());
            // The array is three bytes longer; the three prefix bytes are set first and the body
            // is copied in after them at offset 3.
            byte[] csvBytes = new byte[body.Length + 3];
            csvBytes[0] = 0xEF; csvBytes[1] = 0xBB; csvBytes[2] = 0xBF;
            Array.Copy(body, 0, csvBytes, 3, body.Length);
            // Base64 lets the CSV bytes sit inside the data URI of the link.
            string b64 = Convert.ToBase64String(csvBytes);

            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"").Append(Localization.Lang).Append("\"><head><meta charset=\"utf-8\">");
            sb.Append("<title>LumaSpace Report</title><style>");
            sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;margin:0;background:#0c0a1a;color:#15202b}");
            sb.Append(".head{background:linear-gradient(90deg,#171233,#2a1150);color:#fff;padding:18px 24px}");
            sb.Append(".head h1{margin:0;font-size:22px;letter-spacing:.5px}");
            sb.Append(".head .b{color:#ff6ec4;font-size:13px;margin-top:3px}");
            sb.Append(".head a{color:#fff;font-size:12px;text-decoration:none;border-bottom:1px solid #ff6ec4}");
            sb.Append(".ebtn{display:inline-block;background:#ff2d9b;color:#fff !important;font-size:12px;font-weight:700;padding:3px 11px;border-radius:5px;text-decoration:none;border:0;margin-left:10px}");
            sb.Append(".wrap{padding:20px 24px}");
            sb.Append(".card{background:#fff;border-radius:12px;padding:14px 18px;margin:0 0 20px;box-shadow:0 4px 16px rgba(0,0,0,.35)}");
            sb.Append(".dh{font-size:17px;font-weight:800;color:#8a1760;margin:0 0 2px}");
            sb.Append(".dt{color:#555;font-size:13px;margin:0 0 10px}");
            sb.Append("table{border-collapse:collapse;width:100%;font-size:13px}");
            sb.Append("td{padding:4px 8px;border-bottom:1px solid #f0f0f3;white-space:nowrap}");
            sb.Append("td.sz{text-align:right;font-variant-numeric:tabular-nums;width:120px;color:#222}");
            sb.Append("td.bar{width:42%}");
            sb.Append(".bg{height:15px;border-radius:3px;min-width:2px}");
            sb.Append(".muted{color:#999}");
            sb.Append(".foot{color:#b7add6;font-size:11px;padding:0 24px 20px}");
            sb.Append("</style></head><body>");
            sb.Append("<div class=\"head\"><h1>LumaSpace</h1><div class=\"b\">Nordlicht Studio · ").Append(Esc(Localization.Translate("repTitle"))).Append("</div>");
            sb.Append("<div style=\"margin-top:6px\"><a href=\"https://lumaspace.example\">lumaspace.example</a>");
            // The download attribute together with the data URI lets the reader save the CSV
            // straight from the page, with no second file written to disk.
            sb.Append("<a class=\"ebtn\" download=\"").Append(Esc(csvPath)).Append("\" href=\"data:text/csv;charset=utf-8;base64,").Append(b64).Append("\">");
            sb.Append(Esc(Localization.Translate("btnExcel"))).Append("</a></div></div>");
            sb.Append("<div class=\"wrap\">");
            foreach (TreeNode d in roots) {
                // The drive total is the Size that RenderPartial's final call stored on the root
                // NodeInfo.
                long driveTot = ((NodeInfo)d.Tag).Size;
                sb.Append("<div class=\"card\"><div class=\"dh\">").Append(Esc(d.Text)).Append("</div>");
                sb.Append("<div class=\"dt\">").Append(Esc(Localization.Translate("repTotal"))).Append(": ").Append(Formatter.Size(driveTot)).Append("</div><table>");
                WriteHtmlNode(sb, d, 0, driveTot);
                sb.Append("</table></div>");
            }
            // The footer carries the local time the report was generated.
            sb.Append("</div><div class=\"foot\">").Append(Esc(Localization.Translate("repGenerated"))).Append(": ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append(" · © 2026 Alex Beispiel · Nordlicht Studio</div>");
            sb.Append("</body></html>");
            try {
                // Write errors are shown with their message, and the status line stays unchanged.
                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                statusLabel.Text = Localization.TranslateFormat("statusExported", sfd.FileName);
            } catch (Exception ex) { MessageBox.Show(Localization.TranslateFormat("msgExportFail", ex.Message), "LumaSpace"); }
        }
    }

    /// <summary>
    /// Writes depth;"name";"path";bytes;formatted size for every row that has a path, then recurses
    /// into the row's children. Example row for a first-level folder: 1;"Users";"C:\Users";1234;...
    /// Placeholder, progress and files rows are skipped.
    /// </summary>
    private void WriteCsvNode(StringBuilder sb, TreeNode n, int depth) {
        NodeInfo info = n.Tag as NodeInfo;
        if (info != null && !string.IsNullOrEmpty(info.Path)) {
            string name = System.IO.Path.GetFileName(info.Path.TrimEnd('\\'));
            if (name == string.Empty) name = info.Path;
            sb.Append(depth).Append(";\"").Append(name).Append("\";\"").Append(info.Path).Append("\";")
              .Append(info.Size).Append(";").Append(Formatter.Size(info.Size)).Append("\r\n");
        }
        foreach (TreeNode c in n.Nodes) WriteCsvNode(sb, c, depth + 1);
    }

    /// <summary>
    /// Unlike the tree, bars here are relative to the drive total, not to the largest sibling.
    /// Indent is 8 + 20 px per level, e.g. level 2 gives 48 px. Every rendered row is listed, info
    /// rows included.
    /// </summary>
    private void WriteHtmlNode(StringBuilder sb, TreeNode node, int level, long driveTot) {
        foreach (TreeNode n in node.Nodes) {
            NodeInfo info = n.Tag as NodeInfo;
            double f = (driveTot > 0 && info != null && info.Size > 0) ? (double)info.Size / driveTot : 0.0;
            int indent = 8 + level * 20;
            sb.Append("<tr><td style=\"padding-left:").Append(indent).Append("px\">").Append(Esc(n.Text)).Append("</td>");
            sb.Append("<td class=\"bar\">");
            // The width is the rounded percent, at least 1, e.g. f = 0.004 rounds to 0 and becomes
            // 1 %.
            if (f > 0) { int w = (int)Math.Round(f * 100); if (w < 1) w = 1; sb.Append("<div class=\"bg\" style=\"width:").Append(w).Append("%;background:").Append(BarHex(f)).Append("\"></div>"); }
            sb.Append("</td></tr>");
            // Recurses only into children already in the tree, so folders never expanded appear
            // without content.
            if (n.Nodes.Count > 0) WriteHtmlNode(sb, n, level + 1, driveTot);
        }
    }

    /// <summary>
    /// Called from worker threads and marshalled to the UI thread. Text longer than 120 characters
    /// is cut to 120 plus an ellipsis.
    /// </summary>
    private void SetStatus(string text) {
        try { BeginInvoke((Action)(() => { statusLabel.Text = text.Length > 120 ? text.Substring(0, 120) + "…" : text; })); } catch { }
    }
}
