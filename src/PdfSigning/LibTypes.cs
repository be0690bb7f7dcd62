/*
 * Holds shared internal types for PDF signing: bit flags that mix file-operation and
 * verification-result values, stage and mode enums, a per-signature record, progress delegates
 * over SharpZipLib event arguments, and small interfaces for text transforms, zip-entry streams
 * and byte buffers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace PdfSigning
{
    [Flags]
    internal enum Options
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
        Create = 8,
        Delete = 0x10,
        Append = 0x20,
        Replace = 0x40,
        Hidden = 0x80,
        Archive = 0x100,
        Compress = 0x200,
        Encrypt = 0x400,
        Sparse = 0x800,
        Temporary = 0x1000,
        /// <summary>
        /// Valid has the same value as None, so test for it with equality; HasFlag(Options.Valid)
        /// is true for every value.
        /// </summary>
        Valid = 0,
        /// <summary>
        /// Result bits start above the file-operation bits, so both can share one value, for
        /// example Tampered | NoTimestamp = 0x402000.
        /// </summary>
        Tampered = 0x2000,
        PartialCoverage = 0x4000,
        ChainFailed = 0x8000,
        Errored = 0x10000,
        Indeterminate = 0x20000,
        SignerMismatch = 0x40000,
        TimestampFailed = 0x80000,
        TimestampErrored = 0x100000,
        TimestampIndeterminate = 0x200000,
        NoTimestamp = 0x400000,
        Aborted = 0x800000
    }

    /// <summary>
    /// The stages of one signature's verification, in the order SignatureVerifier runs them.
    /// </summary>
    internal enum VerificationStage
    {
        Begin,
        Validate,
        Finish
    }

    /// <summary>
    /// Values are explicit and not in declaration order, so casting any int other than 0, 8, 9, 11
    /// or 99 gives an unnamed Mode.
    /// </summary>
    internal enum Mode
    {
        Low = 8,
        Off = 0,
        Medium = 9,
        High = 11,
        Maximum = 99
    }

    internal enum Stage
    {
        Created = 0,
        Opened = 1,
        Reading = 2,
        Writing = 3,
        Signed = 4,
        Closed = 5
    }

    /// <summary>
    /// As a struct it is copied on assignment, but SignerCertificate, TsaCertificate and Properties
    /// are references shared by copies.
    /// </summary>
    internal struct FileRecord
    {
        public string FileName;

        public bool CoversWholeDocument;

        public DateTime SignDate;

        public DateTime TimestampDate;

        public byte[] SignerCertificate;

        public byte[] TsaCertificate;

        public Rectangle Region;

        public int Length;
        /// <summary>
        /// default(FileRecord) leaves this null, so it must be created before entries are added.
        /// </summary>
        public Dictionary<Options, string> Properties;

        public bool IsDocumentTimestamp;
    }

    internal delegate void TransferEventHandler(object sender, ProgressEventArgs e);
    internal delegate void StatusEventHandler(object sender, ScanEventArgs e);

    internal interface ITextTransformer
    {
        string ProcessText(string text);

        string RestoreText(string text);
    }

    internal interface IStreamProvider
    {
        Stream OpenStream(ZipEntry source, string text);
    }

    internal interface IByteBuffer
    {
        short BlockSize { get; }

        void Write(byte[] buffer, int offset, int count);

        byte[] ReadAll();
    }
}
