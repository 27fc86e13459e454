/*
 * Installs or removes the translation through the engine, behind a right-to-left window whose
 * layout depends on whether a port executable is configured. On first show, a background thread
 * searches for game locations; the results are merged into the shared targets list, with no two
 * entries sharing a mod folder. Status then rebuilds the labels and button states from that list
 * and from the engine's installed check. Engine callbacks and worker results reach the controls
 * only through UI, which marshals them with BeginInvoke. The searching flag and Busy keep the
 * buttons disabled while work is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal class NxForm : Form {
    static readonly Color Navy = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);
    static readonly Color Gold = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt = Color.FromArgb(225, 230, 240);
    static readonly Color Red = Color.FromArgb(150, 40, 40);
    static readonly Color Dim = Color.FromArgb(150, 160, 180);

    RichTextBox log;
    ProgressBar bar;
    Button bPort, bNx, bRemove, bManual;
    Label sPort, sNx;
    CheckBox cLang;

    NxCfg cfg;
    NxEngine eng;
    List<NxTarget> targets = new List<NxTarget>();
    bool hasPort;
    bool searching;

    public NxForm() {
        cfg = NxCfg.Load();
        // hasPort is true when a port executable name is configured. It is fixed for the life of
        // the form and chooses between the two-button layout and the single wide button.
        hasPort = cfg.Port.Length > 0;
        // Engine messages can arrive from worker threads, so they are routed through UI. The error
        // flag picks Salmon; otherwise the default text colour is used.
        eng = new NxEngine(cfg, (m, err) => UI(() => Log(m, err ? Color.Salmon : (Color?)null)));
        // The value is clamped because ProgressBar rejects values outside its default 0 to 100
        // range: 130 becomes 100 and -5 becomes 0.
        eng.Progress = p => UI(() => bar.Value = Math.Max(0, Math.Min(100, p)));
        Text = cfg.Title + " - " + cfg.Brand;
        ClientSize = new Size(760, 640);
        BackColor = Navy;
        ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10f);
        // A missing or unreadable icon resource is ignored, and the form keeps the default icon.
        try { Icon = new Icon(NxCfg.Res("app.ico")); } catch { }

        var head = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        head.Paint += (s, e) => {
            // Draws a 3-pixel gold gradient strip at y 186, along the bottom edge of the 190-pixel
            // header.
            using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f))
                e.Graphics.FillRectangle(b, 0, 186, Width, 3);
        };
        var pic = new PictureBox {
            Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent };
        // If the logo cannot be loaded, the picture box is left empty rather than failing startup.
        try { pic.Image = Image.FromStream(NxCfg.Res("logo.png")); } catch { }
        var title = new Label { Text = cfg.Title, Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Gold,
            AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var sub = new Label { Text = cfg.Subtitle, Font = new Font("Segoe UI", 12f), ForeColor = Txt,
            AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var cr = new Label { Text = cfg.Credit, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold,
            AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        head.Controls.AddRange(new Control[] { pic, title, sub, cr });

        var where = new Label { Text = hasPort ? "وين تلعب؟ اضغط على واحد والتثبيت يصير تلقائي:"
            : "اضغط «ثبّت التعريب» والتثبيت يصير تلقائي:",
            AutoSize = true, Location = new Point(20, 200), ForeColor = Gold };

        // With a port, the emulator button shares the row at width 350 from x 390. Without one, it
        // spans the full 720 pixels from x 20.
        int w = hasPort ? 350 : 720;
        bPort = Btn("ثبّت على " + cfg.PortName, Gold, Navy, new Point(20, 226), 350);
        bPort.Height = 54;
        bPort.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bPort.Visible = hasPort;
        bNx = Btn(hasPort ? "ثبّت على السويتش (المحاكي)" : "ثبّت التعريب", Gold, Navy, new Point(hasPort ? 390 : 20, 226), w);
        bNx.Height = 54;
        bNx.Font = new Font("Segoe UI", 14f, FontStyle.Bold);

        sPort = new Label { Location = new Point(20, 284), Size = new Size(350, 44),
            ForeColor = Dim, Visible = hasPort, Font = new Font("Segoe UI", 9f) };
        sNx = new Label { Location = new Point(hasPort ? 390 : 20, 284), Size = new Size(w, 44),
            ForeColor = Dim, Font = new Font("Segoe UI", 9f) };

        cLang = new CheckBox { Text = "اضبط لغة اللعبة على الإنجليزية تلقائياً (لازم عشان يظهر التعريب)",
            Checked = true, AutoSize = true, Location = new Point(20, 332), ForeColor = Txt };

        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(20, 362), 350);
        bRemove.Height = 36;
        bManual = Btn("ما لقيته؟ حدد مكانه يدوياً", Panel2, Txt, new Point(390, 362), 350);
        bManual.Height = 36;
        bManual.Visible = false;

        bar = new ProgressBar { Location = new Point(20, 410), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox { Location = new Point(20, 430), Size = new Size(720, 194),
            BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true,
            Font = new Font("Segoe UI", 10f) };
        Controls.AddRange(new Control[] { head, where, bPort, bNx, sPort, sNx, cLang, bRemove, bManual, bar, log });

        bPort.Click += (s, e) => Run(true, Ports.ToList(), cfg.PortName);
        bNx.Click += (s, e) => Run(true, Nx.ToList(), "السويتش");
        // Removal covers every known target that is either reported as installed or still has its
        // romfs folder on disk.
        bRemove.Click += (s, e) => Run(false, targets.Where(t => eng.IsInstalled(t) || Directory.Exists(t.RomfsDir)).ToList(), "");
        bManual.Click += (s, e) => AddManual();
        Shown += (s, e) => {
            Log("مرحباً بك في مثبت تعريب " + cfg.Brand + ".", Gold);
            foreach (string note in cfg.Notes) Log(note, Color.Orange);
            AutoFind();
        };
    }

    /// <summary>
    /// Targets whose Kind is "port" are the PC version; every other kind is treated as an emulator
    /// target.
    /// </summary>
    IEnumerable<NxTarget> Ports { get { return targets.Where(t => t.Kind == "port"); } }
    IEnumerable<NxTarget> Nx { get { return targets.Where(t => t.Kind != "port"); } }

    Button Btn(string t, Color bg, Color fg, Point p, int w) {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat,
            Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }

    /// <summary>
    /// Moving the selection to the end before appending makes the colour apply only to the new
    /// line. This method touches the control directly, so it must run on the UI thread.
    /// </summary>
    void Log(string s, Color? c = null) {
        log.SelectionStart = log.TextLength;
        log.SelectionColor = c ?? Txt;
        log.AppendText(s + "\n");
        log.ScrollToCaret();
    }

    /// <summary>
    /// The action is dropped if the window handle does not exist yet. BeginInvoke queues it without
    /// waiting, so queued messages still run in the order they were posted.
    /// </summary>
    void UI(Action a) { if (IsHandleCreated) BeginInvoke(a); }

    /// <summary>
    /// Busy(false) first enables everything, then Status disables the buttons that have no matching
    /// targets.
    /// </summary>
    void Busy(bool b) {
        bPort.Enabled = bNx.Enabled = bRemove.Enabled = bManual.Enabled = !b;
        if (!b) Status();
    }

    string Where(IEnumerable<NxTarget> ts) {
        var list = ts.ToList();
        if (list.Count == 0) return null;
        // Shows at most two targets, each marked installed or found. For three targets, the text
        // is two lines followed by "  (+1)".
        return string.Join("\n", list.Take(2).Select(t => (eng.IsInstalled(t) ? "✔ مثبت — " : "لقيته: ") + t.Label))
            + (list.Count > 2 ? ("  (+" + (list.Count - 2) + ")") : "");
    }

    void Status() {
        var p = Where(Ports);
        var q = Where(Nx);
        sPort.Text = p ?? "ما لقيت " + cfg.PortName + " في جهازك.";
        sPort.ForeColor = p == null ? Color.Orange : Color.LightGreen;
        sNx.Text = q ?? "ما لقيت محاكي سويتش في جهازك.";
        sNx.ForeColor = q == null ? Color.Orange : Color.LightGreen;
        bPort.Enabled = p != null;
        bNx.Enabled = q != null;
        bRemove.Enabled = targets.Any(t => eng.IsInstalled(t) || Directory.Exists(t.RomfsDir));
        // The manual button stays hidden during a search. With a port, it appears only when
        // neither kind was found; without a port, it appears when no emulator was found.
        bManual.Visible = !searching && (p == null || q == null) && (hasPort ? (p == null && q == null) : q == null);
    }

    /// <summary>
    /// Duplicates are matched by mod folder, ignoring case; the entry already in the list is kept
    /// and the new one is skipped.
    /// </summary>
    void Fill(List<NxTarget> found) {
        foreach (var t in found)
            if (!targets.Any(x => x.ModDir.Equals(t.ModDir, StringComparison.OrdinalIgnoreCase))) targets.Add(t);
    }

    void AutoFind() {
        Log(hasPort ? ("جارٍ البحث عن " + cfg.PortName + " ومحاكيات السويتش في جهازك...")
            : "جارٍ البحث عن محاكيات السويتش في جهازك...");
        // Raising searching before the thread starts keeps the manual button hidden until results
        // arrive. The buttons are disabled by hand here because Busy(true) is not used.
        searching = true;
        sPort.Text = sNx.Text = "جارٍ البحث...";
        bPort.Enabled = bNx.Enabled = bRemove.Enabled = false;
        new Thread(() => {
            List<NxTarget> found = new List<NxTarget>();
            // Any failure in the search is treated as "nothing found", so the user gets the
            // manual-selection hint instead of an error.
            try { found = eng.FindTargets(); } catch { }
            UI(() => {
                searching = false;
                Fill(found);
                Busy(false);
                // The counts include targets added manually earlier, not only those from this
                // search.
                int p = Ports.Count(), q = Nx.Count();
                if (p + q == 0) { Log("ما لقيت اللعبة تلقائياً. اضغط «ما لقيته؟ حدد مكانه يدوياً».", Color.Orange); return; }
                if (hasPort && p > 0 && q > 0) Log("لقيت " + cfg.PortName + " والمحاكي. اضغط على اللي تلعب عليه.", Color.LightGreen);
                else if (p > 0) Log("لقيت " + cfg.PortName + ". اضغط «ثبّت على " + cfg.PortName + "».", Color.LightGreen);
                else Log("لقيت " + (q == 2 ? "محاكيين" : q == 1 ? "محاكي واحد" : "" + q + " محاكيات") + ". اضغط زر التثبيت.", Color.LightGreen);
            });
        }) { IsBackground = true }.Start();
    }

    // اختيار يدوي: ملف تشغيل البورت أولاً، وإلا مجلد المحاكي (اللي فيه البرنامج) أو مجلد البيانات/البطاقة.
    void AddManual() {
        // The executable picker is offered only when a port is configured. Cancelling it falls
        // through to the folder picker.
        string picked = null;
        if (hasPort) using (var d = new OpenFileDialog {
            Title = "اختر ملف تشغيل " + cfg.PortName + " (" + cfg.Port + ") — أو اضغط إلغاء لاختيار مجلد المحاكي",
            Filter = cfg.Port + "|" + cfg.Port + "|exe|*.exe", CheckFileExists = true }) {
            if (d.ShowDialog(this) == DialogResult.OK) picked = d.FileName;
        }
        if (picked == null) using (var d = new FolderBrowserDialog {
            Description = "اختر مجلد المحاكي (اللي فيه البرنامج) أو مجلد بياناته أو بطاقة ذاكرة السويتش",
            ShowNewFolderButton = false }) {
            if (d.ShowDialog(this) == DialogResult.OK) picked = d.SelectedPath;
        }
        if (picked == null) return;
        // The engine returns null for a location it does not recognise, and that is reported to
        // the user instead of being added.
        var t = eng.TargetFromFolder(picked);
        if (t == null) { Log("ما عرفت هذا المكان. اختر ملف تشغيل البورت أو مجلد المحاكي نفسه.", Color.Orange); return; }
        Fill(new List<NxTarget> { t });
        // Status is called directly because no background work is involved here.
        Status();
        Log("أُضيف: " + t.Label + " — " + t.DataDir, Color.LightGreen);
    }

    void Run(bool install, List<NxTarget> sel, string what) {
        // An empty selection only logs a message, naming what was missing for installs.
        if (sel.Count == 0) { Log(install ? "ما لقيت " + what + " في جهازك." : "التعريب غير مثبت في أي مكان.", Color.Orange); return; }
        // Installation is refused while the game or an emulator is running, and the check is made
        // per kind present in the selection.
        if (sel.Any(t => t.Kind == "port") && eng.PortRunning()) { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }
        if (sel.Any(t => t.Kind != "port") && NxEngine.EmulatorRunning()) { Log("أغلق المحاكي أولاً ثم أعد المحاولة.", Color.Orange); return; }
        // The checkbox is read here on the UI thread, so the worker never touches the control.
        bool lang = cLang.Checked;
        Busy(true);
        bar.Value = 0;
        new Thread(() => {
            bool all = true;
            foreach (var t in sel) {
                try {
                    // Each C# 5 foreach iteration gets a fresh t, so the queued lambda logs the
                    // target of its own iteration.
                    UI(() => Log((install ? "جارٍ التثبيت في: " : "جارٍ الإزالة من: ") + t.Label));
                    // A failure on one target does not stop the rest; it only clears all, which
                    // selects the error summary at the end.
                    bool ok = install ? eng.Install(t, lang) : eng.Remove(t);
                    all = all && ok;
                } catch (Exception e) { all = false; UI(() => Log("خطأ: " + e.Message, Color.Salmon)); }
            }
            UI(() => {
                Busy(false);
                if (!all) Log("انتهت العملية مع أخطاء، راجع الرسائل أعلاه. ملفات اللعبة نفسها لم تُمس.", Color.Salmon);
                else if (install) {
                    // The "launch from the port" message is used only when every selected target
                    // is a port.
                    Log(sel.All(t => t.Kind == "port") ? "تم تثبيت التعريب بنجاح! شغّل اللعبة من " + cfg.PortName + "." : "تم تثبيت التعريب بنجاح! شغّل اللعبة من المحاكي.", Color.LightGreen);
                    Log("تعريب: " + cfg.Brand, Gold);
                } else Log("تمت إزالة التعريب. ملفات اللعبة نفسها لم تُمس.", Color.LightGreen);
            });
        }) { IsBackground = true }.Start();
    }
}
