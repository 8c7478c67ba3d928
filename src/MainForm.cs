/*
 * A single window with a folder box, three buttons, a progress bar and a status line. Each button
 * hands a job to Run, which runs it on a background thread. Report and Run's completion step post
 * back to the UI thread with BeginInvoke, and the busy flag, touched only there, allows one job at
 * a time. RequestPlay starts the game only after the system update returns without an error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GalaxyLauncher {
public sealed class MainForm : Form {
    // Points Install and CheckAndUpdate at another update server; unset, they use their defaults.
    static readonly string OverrideUrl = Environment.GetEnvironmentVariable("GALAXY_UPDATE_URL");

    /// <summary>
    /// Internal so tests can point the form at a folder.
    /// </summary>
    internal readonly TextBox Folder = new TextBox();
    readonly ProgressBar bar = new ProgressBar();
    readonly Label status = new Label();
    /// <summary>
    /// Set by Run and cleared by its completion callback; clicks while it is set are ignored.
    /// </summary>
    bool busy;

    public MainForm() {
        Text = "AlroVel.eu Launcher";
        ClientSize = new Size(480, 150);
        Folder.SetBounds(10, 10, 460, 24);
        // Defaults to the launcher's own folder.
        Folder.Text = Application.StartupPath;
        bar.SetBounds(10, 80, 460, 20);
        status.SetBounds(10, 110, 460, 36);
        Controls.AddRange(new Control[] { Folder, bar, status });
        // Buttons are 150 pixels wide at 10, 165 and 320, leaving 5-pixel gaps.
        AddButton("PLAY GALAXY", 10, RequestPlay);
        AddButton("Download system", 165, delegate() { Run(root => Core.CheckAndUpdate(root, Report, OverrideUrl)); });
        AddButton("Full game", 320, delegate() { Run(root => FullClient.Install(root, Report, OverrideUrl)); });
    }

    void AddButton(string text, int left, Action click) {
        Button button = new Button { Text = text };
        button.SetBounds(left, 40, 150, 30);
        button.Click += delegate { click(); };
        Controls.Add(button);
    }

    void Report(UpdateProgress p) {
        // Called from the worker thread, so the change is posted to the UI thread; BeginInvoke
        // needs the window handle to exist.
        BeginInvoke((Action)delegate() { bar.Value = p.Percent; status.Text = p.Message; });
    }

    /// <summary>
    /// Runs one job at a time on a background thread; its failure message is written for the user.
    /// </summary>
    void Run(Action<string> job) {
        if (busy) return;
        busy = true;
        // Read here on the UI thread so the worker never touches the TextBox.
        string root = Folder.Text;
        Thread worker = new Thread(delegate() {
            string failure = null;
            // Any exception ends the job and only its message is shown; on success the job's last
            // Report message stays.
            try { job(root); } catch (Exception e) { failure = e.Message; }
            BeginInvoke((Action)delegate() {
                busy = false;
                if (failure != null) status.Text = failure;
            });
        });
        worker.IsBackground = true;
        worker.Start();
    }

    public void RequestPlay() {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        Run(delegate(string root) {
            Core.CheckAndUpdate(root, Report, OverrideUrl);
            string system = Path.Combine(Path.GetFullPath(root), "system");
            // Started directly, with the system folder as working directory.
            Process.Start(new ProcessStartInfo(Path.Combine(system, "L2.exe")) { WorkingDirectory = system, UseShellExecute = false });
            Report(new UpdateProgress(100, "Lineage II started. Good game!"));
        });
    }
}
}
