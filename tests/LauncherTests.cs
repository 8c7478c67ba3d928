/*
 * Integration tests that run the real install, update and play paths in fresh temp folders against
 * the server named by GALAXY_UPDATE_URL. Installed does a full install that most tests start from.
 * Stubs locates the test assets (sample client, signing key, served files) four folders above the
 * test binaries. Sign uses openssl with that key, so a test can sign its own manifests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GalaxyLauncher {
// Needs the stand-in update server at GALAXY_UPDATE_URL and an X display; tests/run.sh starts both.
public class LauncherTests {
    static readonly string Server = Environment.GetEnvironmentVariable("GALAXY_UPDATE_URL");
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    static string NewFolder() {
        return Path.Combine(Path.GetTempPath(), "galaxy-" + Guid.NewGuid().ToString("N"));
    }

    static string Installed() {
        string root = NewFolder();
        FullClient.Install(root, null, Server);
        return root;
    }

    static string Sign(byte[] data) {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, data);
        Process.Start(new ProcessStartInfo("openssl", "dgst -sha256 -sign " + Path.Combine(Stubs, "release-key.pem") + " -out " + file + ".sig " + file) { UseShellExecute = false }).WaitForExit();
        // openssl writes the raw signature beside the data file; it is returned as base64, the
        // form release.sig holds.
        return Convert.ToBase64String(File.ReadAllBytes(file + ".sig"));
    }

    [Fact]
    public void FullGameInstallsTheClientIntoANewFolder() {
        string root = Installed();
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "client", "maps", "sample.unr")), File.ReadAllBytes(Path.Combine(root, "maps", "sample.unr")));
        Assert.True(File.Exists(Path.Combine(root, "system", "L2.exe")));
        // The install is expected to place an exact copy of the running launcher in the root.
        Assert.Equal(Core.LauncherBytes(), File.ReadAllBytes(Path.Combine(root, "AlroVel.exe")));
        // An empty .alrovel shows the staging folders were removed.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, ".alrovel")));
    }

    [Fact]
    public void DownloadSystemReplacesStaleFilesAndKeepsThePlayersSettings() {
        string root = Installed();
        string system = Path.Combine(root, "system");
        // Three kinds of drift: a stale executable, a missing l2.ini and a player-edited
        // option.ini.
        File.WriteAllText(Path.Combine(system, "L2.exe"), "old build");
        File.Delete(Path.Combine(system, "l2.ini"));
        File.WriteAllText(Path.Combine(system, "option.ini"), "[Video]\nGamma=3\n");

        Core.CheckAndUpdate(root, null, Server);

        // Expected sizes and hashes come from the launcher's embedded manifest.
        foreach (ReleaseFile file in Core.Embedded().Manifest.files)
            if (!file.keep_if_present) Assert.True(Core.Matches(root, file), file.path);
        Assert.Equal("[Video]\nGamma=3\n", File.ReadAllText(Path.Combine(system, "option.ini")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, ".alrovel")));
    }

    [Fact]
    public void PlayUpdatesAndStartsTheGameInItsSystemFolder() {
        string system = Path.Combine(Installed(), "system");
        File.WriteAllText(Path.Combine(system, "l2.ini"), "stale");
        string started = Path.Combine(system, "started.txt");
        using (MainForm form = new MainForm()) {
            form.Folder.Text = Path.GetDirectoryName(system);
            // Reading Handle creates the window, which the BeginInvoke calls in Report and Run
            // need.
            IntPtr ignoreHandle = form.Handle;
            form.RequestPlay();
            // Waits up to 600 × 50 ms, 30 s, for the game's marker file, pumping messages so
            // posted updates run.
            for (int i = 0; i < 600 && !File.Exists(started); i++) {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // Lets the job's last messages reach the form before it is disposed.
            Thread.Sleep(500);
            Application.DoEvents();
        }
        // The game writes its working directory, so this proves it started in system.
        Assert.Equal(system, File.ReadAllText(started));
        Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "client", "system", "l2.ini")), File.ReadAllText(Path.Combine(system, "l2.ini")));
    }

    [Fact]
    public void PlayRequestReachesOnlyAListeningLauncher() {
        // A fresh name per run keeps runs from reaching each other's pipes.
        string name = "GalaxyTest" + Guid.NewGuid().ToString("N");
        string received = null;
        Thread listener = new Thread(delegate() {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("LOCAL\\" + name, PipeDirection.In, 1)) {
                pipe.WaitForConnection();
                byte[] buffer = new byte[16];
                received = Encoding.ASCII.GetString(buffer, 0, pipe.Read(buffer, 0, buffer.Length));
            }
        });
        listener.Start();
        // Gives the listener time to create the pipe before the launcher connects.
        Thread.Sleep(300);
        Assert.True(Program.SignalExistingLauncher(name));
        listener.Join(5000);
        Assert.Equal("PLAY", received);
        // Nothing listens under this name, so the signal is expected to fail.
        Assert.False(Program.SignalExistingLauncher(name + "Closed"));
    }

    [Fact]
    public void VerifyRefusesABadSignatureAndOutOfBoundsManifests() {
        // The JSON stops at file_count, so good gets 2 and outOfBounds 0 from the same prefix.
        string json = "{\"brand\":\"AlroVel.eu\",\"channel\":\"interlude-full\",\"filename\":\"AlroVel-Interlude.zip\",\"sha256\":\"" + new string('a', 64) + "\",\"version\":1,\"size\":10,\"expanded_size\":20,\"file_count\":";
        byte[] good = Encoding.UTF8.GetBytes(json + "2}"), outOfBounds = Encoding.UTF8.GetBytes(json + "0}");
        Assert.Equal(2, FullClient.Verify(good, Sign(good)).file_count);
        // outOfBounds under good's signature fails the signature check; signed in its own right it
        // passes and is refused as invalid, showing the signature is checked before the content.
        Assert.Equal("Full client manifest verification failed.", Assert.Throws<IntegrityException>(() => FullClient.Verify(outOfBounds, Sign(good))).Message);
        Assert.Equal("Invalid full client manifest.", Assert.Throws<IntegrityException>(() => FullClient.Verify(outOfBounds, Sign(outOfBounds))).Message);
    }

    [Fact]
    public void PathsStayInsideTheGameRoot() {
        Assert.True(Core.ValidPath("system/l2.ini"));
        // Refused in turn for lying outside system/ and for a backslash, a colon and a ".." part.
        foreach (string path in new[] { "maps/sample.unr", "system\\l2.ini", "system/c:l2.ini", "system/../AlroVel.exe" })
            Assert.False(Core.ValidPath(path), path);
        Assert.True(FullClient.ValidPath("AlroVel.exe") && FullClient.ValidPath("maps/sample.unr"));
        foreach (string path in new[] { "maps", "other/l2.ini", "maps/../../l2.ini" })
            Assert.False(FullClient.ValidPath(path), path);
    }

    [Fact]
    public void FullGameRefusesAFolderThatIsNotEmpty() {
        string root = NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "system"));
        Assert.Contains("use Download system", Assert.Throws<InvalidOperationException>(() => FullClient.Install(root, null, Server)).Message);
        // The refused install created nothing; only the pre-made system folder remains.
        Assert.Equal(new[] { Path.Combine(root, "system") }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void DownloadSystemRefusesAManifestWhoseSignatureDoesNotMatch() {
        string root = Installed();
        string bad = Path.Combine(Stubs, "www", "tampered");
        Directory.CreateDirectory(bad);
        File.Copy(Path.Combine(Stubs, "www", "release.sig"), Path.Combine(bad, "release.sig"), true);
        // Same signature over changed content: only the version number differs.
        File.WriteAllText(Path.Combine(bad, "release.json"), File.ReadAllText(Path.Combine(Stubs, "www", "release.json")).Replace("\"version\": 1", "\"version\": 2"));
        File.WriteAllText(Path.Combine(root, "system", "l2.ini"), "stale");

        Assert.Throws<IntegrityException>(() => Core.CheckAndUpdate(root, null, Server + "tampered/"));
        // Nothing was written, so the stale file is untouched.
        Assert.Equal("stale", File.ReadAllText(Path.Combine(root, "system", "l2.ini")));
    }
}
}
