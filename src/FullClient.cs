/*
 * Installs a complete game client into an empty folder from a signed remote package. Install tries
 * each base URL until one serves a manifest that Verify accepts by RSA signature and fixed field
 * checks. It then downloads the archive into a stage folder from Core and checks its length and
 * SHA-256. Every zip entry is screened through ValidPath before anything is extracted. Once the
 * extracted tree matches the embedded manifest, its top-level entries are moved into the target
 * folder, the running launcher's bytes are written as the executable and the regular update runs.
 * On failure the moved entries go back into the stage, and the stage is cleaned in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GalaxyLauncher {
/// <summary>
/// Field names match the JSON keys so JavaScriptSerializer can fill them by name; the values mean
/// nothing until Verify has range-checked them.
/// </summary>
public sealed class FullRelease {
    public string brand;
    public string channel;
    public string filename;
    public string sha256;
    public long version;
    public long size;
    public long expanded_size;
    public int file_count;
}

public static class FullClient {
    /// <summary>
    /// Top-level folders an archive entry may start with, matched case-insensitively by ValidPath.
    /// </summary>
    static readonly string[] Roots = {
        "animations", "forcefeedback", "l2text", "maps", "music", "systextures",
        "sounds", "staticmeshes", "textures", "voice", "system"
    };

    /// <summary>
    /// The signature is checked over the raw bytes before they are deserialized, and the base64
    /// text is trimmed first so a trailing newline in the signature file still decodes; any failure
    /// throws IntegrityException.
    /// </summary>
    public static FullRelease Verify(byte[] json, string signature) {
        // Verify the EXACT byte stream that will be parsed.
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
            // Keeps the imported public key from being saved into a key container.
            key.PersistKeyInCsp = false;
            key.FromXmlString(Core.PublicKey);
            if (!key.VerifyData(json, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature.Trim())))
                throw new IntegrityException("Full client manifest verification failed.");
        }
        FullRelease release = new JavaScriptSerializer().Deserialize<FullRelease>(Encoding.UTF8.GetString(json));
        // Besides the fixed identity fields, this bounds the archive to 20 GiB, the expanded data
        // to 40 GiB and the count to 1 to 100000 files, and requires 64 hex digits, so later size
        // arithmetic and comparisons run on sane values.
        if (release == null || release.brand != "AlroVel.eu" || release.channel != "interlude-full" ||
            release.filename != "AlroVel-Interlude.zip" || release.version <= 0 || release.size <= 0 ||
            release.size > 20L * 1024L * 1024L * 1024L || release.expanded_size <= 0 ||
            release.expanded_size > 40L * 1024L * 1024L * 1024L || release.file_count < 1 || release.file_count > 100000 ||
            release.sha256 == null || release.sha256.Length != 64 || release.sha256.Any(c => !Uri.IsHexDigit(c)))
            throw new IntegrityException("Invalid full client manifest.");
        return release;
    }

    /// <summary>
    /// Two fixed names may sit at the top level; any other path must pass Core.ValidPath with a
    /// "system/" prefix, start with a listed root and contain a slash, so "maps/a.unr" passes while
    /// a bare "maps" fails.
    /// </summary>
    public static bool ValidPath(string path) {
        if (path == "AlroVel.exe" || path == "README-AlroVel.txt") return true;
        if (!Core.ValidPath("system/" + path)) return false;
        if (!Roots.Contains(path.Split('/')[0], StringComparer.OrdinalIgnoreCase)) return false;
        return path.Contains('/');
    }

    /// <summary>
    /// A null callback simply means no progress is reported.
    /// </summary>
    internal static void Progress(Action<UpdateProgress> progress, int percent, string message) {
        if (progress != null) progress(new UpdateProgress(percent, message));
    }

    public static void Install(string root, Action<UpdateProgress> progress, string overrideUrl) {
        root = Path.GetFullPath(root);
        // Rejects drive roots: "D:\" trims to "D:", length 2, while "D:\Game" passes.
        if (root.TrimEnd('\\').Length <= 3) throw new InvalidOperationException("Choose a separate new game folder.");
        if (Core.GameRunning(root)) throw new InvalidOperationException("Close Lineage II first.");
        // The folder may already exist, but it may hold only the ".alrovel" entry.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any(p => Path.GetFileName(p) != ".alrovel"))
            throw new InvalidOperationException("Choose an empty or new folder for the full game. For an existing client, use Download system.");

        // An override replaces both default sources; the first candidate that yields a verified
        // manifest wins.
        string[] bases = overrideUrl != null ? new[] { overrideUrl } : new[] { "https://downloads.example/updates/interlude/", Core.FallbackUrl };
        string baseUrl = null;
        FullRelease release = null;
        foreach (string candidate in bases) {
            try {
                byte[] manifest = Core.DownloadBytes(candidate.TrimEnd('/') + "/full-client.json", 1024 * 64);
                release = Verify(manifest, Encoding.ASCII.GetString(Core.DownloadBytes(candidate.TrimEnd('/') + "/full-client.sig", 2048)));
                baseUrl = candidate.TrimEnd('/') + "/";
                break;
            } catch (WebException) { continue; }
            catch (IOException) { continue; }
        }
        if (release == null) throw new InvalidOperationException("The full Interlude package is not available on our server yet. Try again later.");

        DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
        // Room is needed for the archive, the extracted copy and 1 GiB spare: with size 4 GiB and
        // expanded_size 8 GiB, at least 13 GiB must be free.
        if (drive.AvailableFreeSpace < release.size + release.expanded_size + 1024L*1024L*1024L)
            throw new InvalidOperationException("Not enough free disk space for the full game and temporary archive.");

        string stage = Core.NewStage(root);
        string zip = Path.Combine(stage, "client.zip");
        string extracted = Path.Combine(stage, "payload");
        Directory.CreateDirectory(extracted);
        // Records each entry moved into root so the catch block can move them back, newest first.
        List<string> movedIn = new List<string>();
        try {
            Progress(progress, 1, "Downloading Interlude: " + release.filename);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + "releases/" + release.version + "/" + release.filename);
            req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.UserAgent = "AlroVel.eu-FullSetup/1.2";
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(zip)) {
                byte[] buffer = new byte[256*1024];
                long total = 0; int read, lastPercent = -1;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    total += read;
                    // Stops as soon as the stream exceeds the declared size, so an oversized
                    // response can't fill the disk.
                    if (total > release.size) throw new IntegrityException("Full archive size mismatch.");
                    output.Write(buffer, 0, read);
                    // Maps download progress onto 0–55: 512 MB of 1024 MB gives 27; a report goes
                    // out only when that integer changes.
                    int percent = (int)(total * 55 / release.size);
                    if (percent != lastPercent) { lastPercent = percent; Progress(progress, percent, "Interlude download: " + (total / 1048576) + " / " + (release.size / 1048576) + " MB"); }
                }
                if (total != release.size) throw new IntegrityException("The full client download is incomplete.");
            }

            Progress(progress, 56, "Verifying the full client SHA256 checksum...");
            // Compared case-insensitively because the manifest may give its hex digits in either
            // case.
            if (!String.Equals(Core.FileHash(zip), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new IntegrityException("Full client checksum mismatch. Installation stopped.");
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long actualBytes = 0; int actualFiles = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zip)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // Directory entries are skipped; folders are created from the file paths
                    // instead.
                    if (entry.FullName.EndsWith("/")) continue;
                    // This first pass extracts nothing; it rejects bad paths, case-insensitive
                    // duplicates and entries whose Unix file-type bits in the upper half of
                    // ExternalAttributes mark a symbolic link.
                    if (!ValidPath(entry.FullName) || !names.Add(entry.FullName) || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000))
                        throw new IntegrityException("Invalid file path in the full client archive.");
                    actualBytes += entry.Length; actualFiles += 1;
                    // Running totals can't pass the manifest values, so the check below only has
                    // to catch archives that fall short.
                    if (actualBytes > release.expanded_size || actualFiles > release.file_count) throw new IntegrityException("Archive contents exceed the verified size.");
                }
                if (actualBytes != release.expanded_size || actualFiles != release.file_count) throw new IntegrityException("Full client file count mismatch.");
                actualFiles = 0;
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    if (entry.FullName.EndsWith("/")) continue;
                    string destination = Path.Combine(extracted, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination);
                    actualFiles += 1;
                    // Spreads extraction over 57–92 every 20 files: with file_count 1000, the
                    // 500th file reports 57 + 17 = 74.
                    if (actualFiles % 20 == 0) Progress(progress, 57 + actualFiles * 35 / release.file_count, "Installing Interlude: " + entry.FullName);
                }
            }
            if (!Core.IsGameRoot(extracted) || !File.Exists(Path.Combine(extracted, "system", "L2.exe"))) throw new IntegrityException("The archive does not contain a complete Interlude client.");

            // Verify the game core before committing.
            foreach (ReleaseFile file in Core.Embedded().Manifest.files)
                if (file.compressed_size > 0 && !Core.Matches(extracted, file)) throw new IntegrityException("The full client system does not match the verified release.");

            // Only top-level entries are moved, so each file or folder tree goes into root in one
            // move.
            foreach (string source in Directory.GetFileSystemEntries(extracted)) {
                string destination = Path.Combine(root, Path.GetFileName(source));
                if (Directory.Exists(source)) Directory.Move(source, destination);
                else File.Move(source, destination);
                movedIn.Add(destination);
            }
            // This replaces any AlroVel.exe from the archive with the running launcher's own
            // bytes.
            File.WriteAllBytes(Path.Combine(root, "AlroVel.exe"), Core.LauncherBytes());
            // Runs the regular update on the new folder, so its progress reports follow the
            // install's.
            Core.CheckAndUpdate(root, progress, overrideUrl);
            Progress(progress, 100, "Full Interlude installed. Click PLAY GALAXY.");
        } catch {
            // Moves installed entries back into the stage in reverse order; a failed move is
            // ignored so the rest are still tried, and then the original exception is rethrown.
            foreach (string installed in movedIn.AsEnumerable().Reverse()) {
                try {
                    string backup = Path.Combine(extracted, Path.GetFileName(installed));
                    if (Directory.Exists(installed)) Directory.Move(installed, backup);
                    else if (File.Exists(installed)) File.Move(installed, backup);
                } catch { }
            }
            throw;
        } finally {
            // Runs after success and after rollback alike.
            Core.CleanStage(root, stage);
        }
    }
}
}
