/*
 * Keeps the game's system folder in line with a signed release manifest. CheckAndUpdate fetches
 * release.json and its signature from the first reachable server. Trust checks the RSA signature
 * over the raw bytes, then every path, before the manifest is used. Files that are missing, or
 * whose size or SHA-256 differ, are then fetched by byte range from one archive file, unless
 * marked to be kept when present. Each is unpacked into a fresh staging folder under the game root
 * and checked there; only when the whole set matches are files moved over the live ones, and the
 * staging folder is deleted whatever happens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GalaxyLauncher {
public static class Core {
    /// <summary>
    /// RSA public key in .NET XML form; Trust verifies every manifest signature against it, so a
    /// manifest passes only if signed with the matching private key.
    /// </summary>
    public const string PublicKey = "<RSAKeyValue><Modulus>oGwZMy9mWujAW2JjtyvPz2SN8FKlBIfgQbYl4yC0VbEl10Q9SK1tQy32+UJIJmh0SMxhfrxDfz4iXkm1DFNOCxILwj5UkQXMHLV87dmr6+r0o6dUIyWey6lK2rQnHtW85C22vzXErFsgKM5xiEShRWyY/5STcY+UP+rHhZ4p0OOQs3YXD0sx/oPS5Rq1wbeFj2yBHpYqkJDFu1r4iGlbf3qlF64asHQqOcm3YiLmNhJEYQwuCqpH278VH7wFAGMEg/TYrvfUZaO1LvcKQuGUXYF14Ew/bD6eEkznNoF80jrez5LpvalRNixUzTA5t13oAOLX32PqqRm3kyfZ+omjNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Second server, tried after the default one when no override is given.
    /// </summary>
    public const string FallbackUrl = "https://mirror.downloads.example/updates/interlude/";

    /// <summary>
    /// With offset, asks only for maxBytes bytes from there (HTTP Range). Network failures stay
    /// WebException or IOException, so callers can move on to their next source.
    /// </summary>
    public static byte[] DownloadBytes(string url, long maxBytes, long offset = -1) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // Both timeouts are 30 s: one for getting the response, one for each read from it.
        req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.UserAgent = "AlroVel.eu-Launcher/1.2";
        // Without an offset, maxBytes caps the whole body; with one the range is inclusive, so
        // offset 1000 and maxBytes 500 asks for bytes 1000 to 1499.
        if (offset >= 0) req.AddRange(offset, offset + maxBytes - 1);
        using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (MemoryStream output = new MemoryStream()) {
            byte[] buffer = new byte[64*1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, read);
                // The cap is checked after each chunk, so at most one 64 KiB buffer past maxBytes
                // is held; this IntegrityException is not caught by the server loop in
                // CheckAndUpdate.
                if (output.Length > maxBytes) throw new IntegrityException("The server sent more data than expected.");
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// A path relative to the game root, inside system/, with forward slashes and no empty, "."
    /// or ".." part, so it can never leave the game root.
    /// </summary>
    public static bool ValidPath(string path) {
        // The prefix check ignores case, so "SYSTEM/l2.ini" passes.
        if (path == null || !path.StartsWith("system/", StringComparison.OrdinalIgnoreCase)) return false;
        if (path.Contains('\\') || path.Contains(':')) return false;
        // Splitting on '/' turns "system/" or "system//x" into an empty part and "system/../x"
        // into a ".." part, and either is refused.
        return path.Split('/').All(part => part != "" && part != "." && part != "..");
    }

    /// <summary>
    /// Only a process whose main module is this root's system/L2.exe counts, so a copy of the game
    /// running from another folder does not block an update.
    /// </summary>
    public static bool GameRunning(string root) {
        string exe = Path.Combine(Path.GetFullPath(root), "system", "L2.exe");
        foreach (Process process in Process.GetProcessesByName("L2")) {
            // A process that has exited, or that belongs to another user, is not this game.
            try {
                if (String.Equals(process.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true;
            } catch (Win32Exception) { } catch (InvalidOperationException) { }
        }
        return false;
    }

    /// <summary>
    /// True only when all three subfolders exist directly inside folder.
    /// </summary>
    public static bool IsGameRoot(string folder) {
        return new[] { "system", "maps", "textures" }.All(name => Directory.Exists(Path.Combine(folder, name)));
    }

    /// <summary>
    /// Each call makes a new folder under root/.alrovel named by a 32-hex-digit GUID, so a run
    /// never writes into a leftover of an earlier one.
    /// </summary>
    public static string NewStage(string root) {
        string stage = Path.Combine(root, ".alrovel", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        return stage;
    }

    public static void CleanStage(string root, string stage) {
        // A locked leftover must not hide the error that brought us here; the next stage is new.
        try { Directory.Delete(stage, true); } catch { }
    }

    /// <summary>
    /// Lower-case hex of the SHA-256 with the dashes removed; Matches compares it ignoring case
    /// anyway.
    /// </summary>
    public static string FileHash(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream input = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Maps a manifest path onto a folder by swapping '/' for the platform separator; Trust has
    /// passed every manifest path through ValidPath first.
    /// </summary>
    static string Local(string root, ReleaseFile file) {
        return Path.Combine(root, file.path.Replace('/', Path.DirectorySeparatorChar));
    }

    public static bool Matches(string root, ReleaseFile file) {
        string path = Local(root, file);
        // The length check runs first, so a file of the wrong size is never hashed.
        return File.Exists(path) && new FileInfo(path).Length == file.size &&
            String.Equals(FileHash(path), file.sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static byte[] LauncherBytes() {
        return File.ReadAllBytes(typeof(Core).Assembly.Location);
    }

    /// <summary>
    /// Like FullClient.Verify, the signature is checked over the raw bytes before any parsing.
    /// </summary>
    static TrustedRelease Trust(byte[] json, string signature, string baseUrl) {
        // PersistKeyInCsp false keeps the imported public key out of the machine's key store.
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
            key.PersistKeyInCsp = false;
            key.FromXmlString(PublicKey);
            // The base64 text is trimmed so a trailing newline in release.sig still decodes; the
            // check is PKCS#1 v1.5 over SHA-256 of the bytes exactly as received.
            if (!key.VerifyData(json, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature.Trim())))
                throw new IntegrityException("Release manifest verification failed.");
        }
        ReleaseManifest manifest = new JavaScriptSerializer().Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(json));
        // One path outside system/ rejects the whole manifest; an empty file list passes.
        if (manifest == null || manifest.files == null || manifest.files.Any(f => !ValidPath(f.path)))
            throw new IntegrityException("Invalid release manifest.");
        return new TrustedRelease { Manifest = manifest, Bytes = json, Signature = signature, BaseUrl = baseUrl };
    }

    public static TrustedRelease Embedded() {
        Func<string, byte[]> resource = name => {
            using (Stream input = typeof(Core).Assembly.GetManifestResourceStream("GalaxyLauncher." + name))
            using (MemoryStream output = new MemoryStream()) {
                input.CopyTo(output);
                return output.ToArray();
            }
        };
        // With no base URL the result carries the signed file list but no server to fetch from.
        return Trust(resource("release.json"), Encoding.ASCII.GetString(resource("release.sig")), null);
    }

    public static void CheckAndUpdate(string root, Action<UpdateProgress> progress, string overrideUrl) {
        // Making the root absolute first keeps GameRunning's comparison and every Local path
        // absolute.
        root = Path.GetFullPath(root);
        if (GameRunning(root)) throw new InvalidOperationException("Close Lineage II first.");
        FullClient.Progress(progress, 0, "Checking for updates...");
        // Sources are tried as in FullClient.Install.
        string[] bases = overrideUrl != null ? new[] { overrideUrl } : new[] { "https://downloads.example/updates/interlude/", FallbackUrl };
        TrustedRelease release = null;
        foreach (string candidate in bases) {
            try {
                // Trimming and re-adding the slash makes a URL with or without a trailing slash
                // behave the same.
                string baseUrl = candidate.TrimEnd('/') + "/";
                // Caps are 4 MiB for the manifest and 2048 bytes for the signature.
                byte[] manifest = DownloadBytes(baseUrl + "release.json", 4 * 1024 * 1024);
                release = Trust(manifest, Encoding.ASCII.GetString(DownloadBytes(baseUrl + "release.sig", 2048)), baseUrl);
                break;
            } catch (WebException) { continue; }
            catch (IOException) { continue; }
        }
        if (release == null) throw new InvalidOperationException("The update server cannot be reached. Try again later.");

        // A keep_if_present file is left alone whenever it exists, even if it differs; any other
        // file is fetched only when missing or not matching size and hash.
        List<ReleaseFile> pending = release.Manifest.files.Where(f => !(f.keep_if_present && File.Exists(Local(root, f))) && !Matches(root, f)).ToList();
        string stage = NewStage(root);
        try {
            string archive = release.BaseUrl + "releases/" + release.Manifest.archive_version + "/release.dat";
            // With three pending files the bar shows 0, 30 and 60; with none the loop never runs,
            // so there is no division by zero.
            for (int i = 0; i < pending.Count; i++) {
                ReleaseFile file = pending[i];
                // Downloads use 0 to 90 percent of the bar, evenly per file.
                FullClient.Progress(progress, i * 90 / pending.Count, "Updating " + file.path);
                // A file with nothing in the archive is empty; no range is asked for it.
                byte[] packed = file.compressed_size > 0 ? DownloadBytes(archive, file.compressed_size, file.archive_offset) : new byte[0];
                string staged = Local(stage, file);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                // Compression 1 means raw Deflate; any other value is copied as stored.
                using (Stream input = file.compression == 1 ? (Stream)new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress) : new MemoryStream(packed))
                using (FileStream output = File.Create(staged)) {
                    byte[] buffer = new byte[64*1024];
                    int read;
                    // Unpacking stops as soon as it passes the signed size.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0 && output.Length <= file.size) output.Write(buffer, 0, read);
                }
                // At most one 64 KiB buffer can land past the signed size, and this size and hash
                // check then rejects the file; the game root is still untouched here.
                if (!Matches(stage, file)) throw new IntegrityException("Checksum mismatch for " + file.path + ". Update stopped.");
            }
            // Only a fully verified set is moved into place.
            foreach (ReleaseFile file in pending) {
                string destination = Local(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // File.Move refuses an existing destination, so the old file is deleted first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(Local(stage, file), destination);
            }
        } finally {
            // Runs on success and on failure, so no staging folder is left behind.
            CleanStage(root, stage);
        }
        FullClient.Progress(progress, 100, "The system files are up to date.");
    }
}
}
