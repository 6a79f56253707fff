/*
 * Single-instance launcher that runs Optimiser.ps1 from the executable's folder in a hidden
 * PowerShell process and shows a fading splash window while that script starts. Main claims a
 * named mutex; a second launch instead brings an existing window titled "ONYX Optimiser" or "ONYX"
 * forward and quits. A 220 ms timer in Main polls the child's main window title, then asks
 * SplashForm to fade out and to watch the process. The message loop has no main form, so it ends
 * only when WatchExit sees the child exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal class OnyxLauncher {
    /// <summary>
    /// Kept in a static field for the whole run so the named mutex stays owned until this process
    /// ends, which makes any later launch see created as false.
    /// </summary>
    static Mutex mutex;
    [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

    [STAThread]
    static void Main() {
        bool created;
        mutex = new Mutex(true, "ONYX_OPTIMISER_SINGLE_INSTANCE", out created);
        if (!created) {
            // The full title is tried first, then "ONYX", which is also the splash's Text, so a
            // second launch can surface whichever of those windows the first instance is showing.
            IntPtr h = FindWindow(null, "ONYX Optimiser");
            if (h == IntPtr.Zero) h = FindWindow(null, "ONYX");
            if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); }
            return;
        }

        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string ps1 = Path.Combine(dir, "Optimiser.ps1");
        if (!File.Exists(ps1)) {
            MessageBox.Show("Optimiser.ps1 was not found next to this executable.", "ONYX Optimiser",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var splash = new SplashForm();

        var psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        // The script path is wrapped in quotes so a folder containing spaces reaches PowerShell as
        // one argument.
        psi.Arguments = "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + ps1 + "\"";
        psi.UseShellExecute = false;
        psi.WorkingDirectory = dir;

        Process proc = null;
        try { proc = Process.Start(psi); } catch { }
        if (proc == null) {
            MessageBox.Show("Could not start the ONYX engine.", "ONYX Optimiser",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // At 220 ms per tick, the 400-tick cap ends the wait after about 88 seconds even if no
        // ONYX window ever appears.
        int ticks = 0;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 220;
        t.Tick += delegate {
            ticks++;
            try {
                proc.Refresh();
                // An early exit of the script is handled like success: the splash fades, and
                // WatchExit ends the loop on its next 800 ms check.
                if (proc.HasExited) { t.Stop(); splash.BeginClose(); splash.WatchExit(proc, t); return; }
                string title = proc.MainWindowTitle;
                // Any main window whose title contains ONYX, in any letter case, counts as the
                // script's interface being up.
                if (!string.IsNullOrEmpty(title) && title.IndexOf("ONYX", StringComparison.OrdinalIgnoreCase) >= 0) {
                    t.Stop();
                    splash.BeginClose();
                    splash.WatchExit(proc, t);
                }
            } catch { }
            if (ticks > 400) { t.Stop(); splash.BeginClose(); splash.WatchExit(proc, t); }
        };
        t.Start();

        splash.Show();
        // Closing the splash does not end this loop; only Application.ExitThread in WatchExit
        // does.
        Application.Run();
    }
}

internal class SplashForm : Form {
    System.Windows.Forms.Timer anim;
    /// <summary>
    /// segX is the sliding bar's offset inside the track; op tracks Opacity as a double so both
    /// fades step it by fixed amounts.
    /// </summary>
    int segX = 0;
    double op;
    int phase = 0; // 0 fade-in, 1 hold, 2 fade-out
    Process watch;
    System.Windows.Forms.Timer watchTimer;

    public SplashForm() {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 216);
        BackColor = Color.FromArgb(12, 12, 16);
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Text = "ONYX";
        Opacity = 0.03;
        anim = new System.Windows.Forms.Timer();
        anim.Interval = 33;
        anim.Tick += delegate {
            // The bar moves 7 px per tick; after 259 the next step (266) wraps to 0, so one sweep
            // takes 38 ticks, about 1.25 s.
            segX += 7; if (segX > 260) segX = 0;
            // op starts at 0, not the initial 0.03, and gains 0.09 per 33 ms tick: the 12th tick
            // reaches 1.08, clamps to 1.0 and switches to hold, about 0.4 s. Once BeginClose sets
            // phase 2, this stops raising opacity.
            if (phase == 0) { op += 0.09; if (op >= 1.0) { op = 1.0; phase = 1; } Opacity = op; }
            Invalidate();
        };
        anim.Start();
    }

    protected override CreateParams CreateParams {
        get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
    }

    /// <summary>
    /// Repainted on every anim tick: a border, a diamond logo beside ONYX, a status line and the
    /// sliding bar.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        using (Pen p = new Pen(Color.FromArgb(38, 38, 43))) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

        using (Font large = new Font("Segoe UI", 15f, FontStyle.Bold)) {
            string t = "ONYX";
            SizeF sz = g.MeasureString(t, large);
            int d = 22, gap = 10;
            float total = d + gap + sz.Width;
            // Centres the logo, gap and text as one group horizontally.
            float left = (ClientSize.Width - total) / 2f;
            float cy = 52f;
            // With d = 22 the integer half and quarter are 11 and 5, so the diamond spans 22 px
            // and the notch painted over it in the background colour leaves a 10 px hollow centre.
            Point[] diamond = new Point[] {
                new Point((int)(left + d/2), (int)(cy - d/2)), new Point((int)(left + d), (int)cy),
                new Point((int)(left + d/2), (int)(cy + d/2)), new Point((int)left, (int)cy) };
            using (SolidBrush b = new SolidBrush(Color.FromArgb(219, 227, 251))) g.FillPolygon(b, diamond);
            Point[] notch = new Point[] {
                new Point((int)(left + d/2), (int)(cy - d/4)), new Point((int)(left + d/2 + d/4), (int)cy),
                new Point((int)(left + d/2), (int)(cy + d/4)), new Point((int)(left + d/2 - d/4), (int)cy) };
            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillPolygon(bg, notch);
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(238, 241, 252)))
                g.DrawString(t, large, tb, left + d + gap, cy - sz.Height / 2f);
        }

        using (Font small = new Font("Segoe UI", 8.5f)) {
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(135, 141, 171))) {
                SizeF sz = g.MeasureString("Starting up...", small);
                g.DrawString("Starting up...", small, sb, (ClientSize.Width - sz.Width) / 2f, 116f);
            }
        }

        int x = 60, y = 152, w = 300, hgt = 7;
        using (SolidBrush track = new SolidBrush(Color.FromArgb(27, 27, 32))) g.FillRectangle(track, x, y, w, hgt);
        using (SolidBrush seg = new SolidBrush(Color.FromArgb(219, 227, 251))) g.FillRectangle(seg, x + segX, y, 64, hgt);
    }

    /// <summary>
    /// The phase guard means repeated calls start only one fade-out timer. From full opacity, op
    /// drops by 0.12 every 28 ms and passes 0.02 on the 9th tick, about a quarter second, then anim
    /// is disposed and the form closes.
    /// </summary>
    public void BeginClose() {
        if (phase == 2) return;
        phase = 2;
        System.Windows.Forms.Timer fo = new System.Windows.Forms.Timer();
        fo.Interval = 28;
        fo.Tick += delegate {
            op -= 0.12;
            if (op <= 0.02) { op = 0.0; fo.Stop(); anim.Dispose(); Close(); }
            Opacity = op;
        };
        fo.Start();
    }

    /// <summary>
    /// Any earlier watcher is stopped and replaced, so repeated calls leave one 800 ms timer; an
    /// exception while refreshing the process ends the loop just as its exit does.
    /// </summary>
    public void WatchExit(Process proc, System.Windows.Forms.Timer stopTick) {
        watch = proc;
        if (watchTimer != null) { watchTimer.Stop(); watchTimer.Dispose(); }
        watchTimer = new System.Windows.Forms.Timer();
        watchTimer.Interval = 800;
        watchTimer.Tick += delegate {
            try {
                watch.Refresh();
                if (watch.HasExited) { watchTimer.Stop(); Application.ExitThread(); }
            } catch { watchTimer.Stop(); Application.ExitThread(); }
        };
        watchTimer.Start();
    }
}
