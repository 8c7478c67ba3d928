/*
 * Declares plain data types for a release: a manifest of files with hashes, sizes and archive
 * fields, a holder pairing a manifest with bytes, a signature and a base URL, a progress report,
 * and an integrity exception. None of them holds logic, so other code fills and reads their public
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace GalaxyLauncher
{
    public sealed class ReleaseFile
    {
        public string path;
        public string sha256;
        public long size;
        public long archive_offset;
        public long compressed_size;
        public int compression;
        public bool keep_if_present;
    }

    public sealed class ReleaseManifest
    {
        public long version;
        public long archive_version;
        public string channel;
        public string brand;
        public List<ReleaseFile> files;
    }

    public sealed class TrustedRelease
    {
        public ReleaseManifest Manifest;
        public byte[] Bytes;
        public string Signature;
        public string BaseUrl;
    }

    public sealed class UpdateProgress
    {
        public int Percent;
        public string Message;

        /// <summary>
        /// Stores both values as given; the percent is not checked or clamped to any range.
        /// </summary>
        public UpdateProgress(int percent, string message)
        {
            Percent = percent;
            Message = message;
        }
    }

    public sealed class IntegrityException : Exception
    {
        /// <summary>
        /// Passes the message unchanged to the base Exception.
        /// </summary>
        public IntegrityException(string message) : base(message) { }
    }
}
