/*
 * Runs the launcher end to end by copying its exe into a fresh temp folder, starting it under mono
 * and checking its output, and checks the splash form's fade in process. Launch builds the folder
 * and process, AssertDialogThenExit finds and dismisses the error window with xdotool, and Pump
 * runs the message loop until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LauncherTests {
    /// <summary>
    /// Walks up parent folders from the test output directory until one contains a stubs folder.
    /// </summary>
    static string Stubs() {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
        return Path.Combine(d, "stubs");
    }

    // Runs the built exe with mono from a new folder whose name holds a space, with the stand-in
    // engine beside it when asked.
    static Process Launch(bool engine, bool stubsOnPath, out string dir) {
        // The space in the folder name checks that the exe path survives being passed as one
        // quoted argument.
        dir = Path.Combine(Path.GetTempPath(), "onyx " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Copy(typeof(SplashForm).Assembly.Location, Path.Combine(dir, "OnyxLauncher.exe"));
        if (engine) File.Copy(Path.Combine(Stubs(), "Optimiser.ps1"), Path.Combine(dir, "Optimiser.ps1"));
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "OnyxLauncher.exe") + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        // Putting the stubs folder first makes its executables win the PATH lookup; the test that
        // leaves it off relies on the engine then failing to start.
        if (stubsOnPath) psi.EnvironmentVariables["PATH"] = Stubs() + ":" + psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["ONYX_ENGINE_SECONDS"] = "2";
        return Process.Start(psi);
    }

    static string Run(string file, string args) {
        var psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi)) return p.StandardOutput.ReadToEnd().Trim();
    }

    // The error dialog opens, Return dismisses it, and the launcher exits without an engine.
    static void AssertDialogThenExit(Process p) {
        // timeout caps the wait at 60 seconds, --sync blocks until a matching window exists, and
        // only the first window id is used.
        string w = Run("timeout", "60 xdotool search --sync --name \"ONYX Optimiser\"").Split('\n')[0];
        Assert.NotEqual("", w);
        Run("xdotool", "windowfocus --sync " + w + " key Return");
        Assert.True(p.WaitForExit(30000));
        Assert.DoesNotContain("ONYX engine started", p.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void EngineStartsInTheExeFolderAndTheLauncherEndsWithIt() {
        string dir;
        Process p = Launch(true, true, out dir);
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        // The trailing newline makes the match require the whole folder path, not a prefix of it.
        Assert.Contains("ONYX engine started in " + dir + "\n", p.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void MissingOptimiserShowsTheDialog() {
        string dir;
        AssertDialogThenExit(Launch(false, true, out dir));
    }

    [Fact]
    public void EngineThatCannotStartShowsTheDialog() {
        string dir;
        AssertDialogThenExit(Launch(true, false, out dir));
    }

    [Fact]
    public void SplashFadesInAndBeginCloseFadesItOut() {
        var splash = new SplashForm();
        splash.Show();
        Assert.True(splash.Opacity < 1.0);
        Pump(() => splash.Opacity >= 1.0);
        splash.BeginClose();
        // A second call during the fade-out must still end with the form disposed.
        splash.BeginClose();
        Pump(() => splash.IsDisposed);
        // Once closed, the bar animation stops instead of ticking on while the engine runs.
        Assert.False(((System.Windows.Forms.Timer)typeof(SplashForm).GetField("anim",
            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(splash)).Enabled);
    }

    static void Pump(Func<bool> done) {
        var sw = Stopwatch.StartNew();
        // DoEvents lets the form's timers tick, and the assertion fails the test after ten
        // seconds.
        while (!done()) { Assert.True(sw.ElapsedMilliseconds < 10000); Application.DoEvents(); Thread.Sleep(5); }
    }
}
