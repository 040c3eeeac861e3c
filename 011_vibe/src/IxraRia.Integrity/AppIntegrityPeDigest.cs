using System;
using System.IO;
using System.Security.Cryptography;

namespace IxraRia.Integrity;

/// <summary>
/// Computes the build-time-invariant digest of a PE file: the file's bytes with its Authenticode
/// parts excluded (the signature lives in the CERTIFICATE_TABLE directory's reserved, extractable
/// range), so that stripping an existing signature - or letting a signing tool append a signature
/// and its FileSecurity entry - provably leaves the digest unchanged.
/// </summary>
public static class AppIntegrityPeDigest
{
    private const int ReadBufferSize = 65536;

    /// <param name="ContentLength">Number of leading bytes streamed through the hash - the
    /// signature-free form of the file used to anchor the cross-check when the on-disk file is
    /// already signed.</param>
    /// <param name="Sha256">SHA-256 of the content; <see langword="null"/> when not computed.</param>
    public readonly record struct Digest(long ContentLength, byte[]? Sha256);

    /// <summary>
    /// Computes the digest for the file at <paramref name="path"/>. Paths containing
    /// directory-traversal segments are rejected.
    /// </summary>
    public static Digest Compute(string path, bool computeHash)
    {
        // Ordinal substring match, so any path containing two consecutive dots is rejected, not
        // just '..' segments.
        if (path.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException("Path must not contain directory-traversal segments ('..').", nameof(path));
        using FileStream stream = File.OpenRead(path);
        return Compute(stream, computeHash);
    }

    internal static Digest Compute(Stream stream, bool computeHash)
    {
        // The layout must be read first. It decides the content length and which header bytes are
        // left out of the hash.
        PeLayout layout = PeLayout.Read(stream);
        long contentLength = layout.ContentLength(stream.Length);
        return computeHash ? new Digest(contentLength, HashContent(stream, layout, contentLength)) : new Digest(contentLength, null);
    }

    /// <summary>
    /// The CheckSum field (4 bytes) and the CERTIFICATE_TABLE directory entry (8 bytes) are
    /// skipped, along with everything from the certificate table on. These are the parts that
    /// signing rewrites or appends.
    /// </summary>
    private static byte[] HashContent(Stream stream, in PeLayout layout, long contentLength)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[ReadBufferSize];
        long fileLength = stream.Length;
        if (!layout.IsPe)
        {
            // Non-PE file: hash straight through up to the content length.
            HashRange(hash, stream, buffer, 0, contentLength);
            return hash.GetHashAndReset();
        }
        HashRange(hash, stream, buffer, 0, layout.ChecksumOffset);                          // [0, CheckSum)
        HashRange(hash, stream, buffer, layout.ChecksumOffset + PeLayout.ChecksumFieldSize, layout.SecurityDirOffset); // (CheckSum, SecurityDir)
        // For an unsigned file the content length is the file end rounded up to 8, so it can run
        // past the real end by up to 7 bytes. Those bytes are hashed as zeros. For example, a
        // 1001-byte file hashes 1001 file bytes plus 7 zeros, giving a content length of 1008.
        long checksummedEnd = Math.Min(contentLength, fileLength);
        HashRange(hash, stream, buffer, layout.SecurityDirOffset + PeLayout.SecurityDirEntrySize, checksummedEnd); // (SecurityDir, checksummed end)
        long zeroPadding = contentLength - fileLength;                                      // file shorter than content length: missing region zeros
        if (zeroPadding > 0)
            HashZeros(hash, buffer, zeroPadding);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// An empty or inverted range hashes nothing. Otherwise it seeks to 'from' itself, so earlier
    /// reads of the stream position do not matter. A short stream throws IOException rather than
    /// hashing a partial range.
    /// </summary>
    private static void HashRange(IncrementalHash hash, Stream stream, byte[] buffer, long from, long to)
    {
        long remaining = to - from;
        if (remaining <= 0)
            return;
        stream.Position = from;
        while (remaining > 0)
        {
            int read = stream.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
            if (read <= 0)
                throw new IOException($"unexpected end of stream hashing range [{from}, {to}) at offset {to - remaining}");
            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }
    }

    private static void HashZeros(IncrementalHash hash, byte[] buffer, long count)
    {
        // Clearing once is enough, because the loop never writes into the buffer.
        Array.Clear(buffer, 0, (int)Math.Min(count, buffer.Length));
        while (count > 0)
        {
            int chunk = (int)Math.Min(count, buffer.Length);
            hash.AppendData(buffer, 0, chunk);
            count -= chunk;
        }
    }

    // PE header field offsets. The e_lfanew value, signature, and COFF fields are identical in
    // PE32 (optional-header magic 0x10b) and PE32+ (0x20b); only the optional header's internal
    // layout differs.
    private readonly record struct PeLayout(bool IsPe, long CertTableOffset, long CertTableSize, int ChecksumOffset, int SecurityDirOffset)
    {
        public const int ChecksumFieldSize = 4;     // CheckSum DWORD
        public const int SecurityDirEntrySize = 8;  // CERTIFICATE_TABLE directory entry

        private const int Pe32Magic = 0x10B;
        private const int Pe32PlusMagic = 0x20B;
        private const int SecurityDirectoryIndex = 4; // CERTIFICATE_TABLE = data directory index 4

        /// <summary>
        /// Signed: 4096 bytes of content plus a certificate table at 4096 gives 4096. Unsigned
        /// 4093-byte file: 4096. Non-PE: the exact file length.
        /// </summary>
        public long ContentLength(long fileLength)
            => !IsPe
                ? fileLength
                : CertTableSize > 0 ? CertTableOffset : Align8(fileLength); // signed: up to the certificate table; unsigned: file end rounded up to 8

        /// <summary>
        /// Reads the PE layout. Fail-closed: any malformed or unexpected structure - the file
        /// then hashes as its whole bytes - yields a digest mismatch against the release-time
        /// record, i.e. a clean integrity failure, never an exception or a wrong 'unsigned' answer.
        /// </summary>
        public static PeLayout Read(Stream stream)
        {
            long fileLength = stream.Length;
            using BinaryReader r = new(stream, System.Text.Encoding.ASCII, leaveOpen: true);
            // A DOS header is 0x40 bytes and starts with "MZ" (0x5A4D little-endian).
            if (fileLength < 0x40 || ReadUInt16At(r, 0) != 0x5A4D)
                return NotPe();

            int e_lfanew = ReadInt32At(r, 0x3C);
            // 26 covers the "PE\0\0" signature (4), the COFF header (20) and the optional-header
            // magic (2).
            if (e_lfanew <= 0 || e_lfanew + 26 > fileLength || ReadUInt32At(r, e_lfanew) != 0x00004550)
                return NotPe();

            int optionalHeaderStart = e_lfanew + 4 + 20;
            int sizeOfOptionalHeader = ReadUInt16At(r, e_lfanew + 4 + 16);
            // 96 bytes is the PE32 optional header before its data directories. It keeps CheckSum
            // (+64) and NumberOfRvaAndSizes (+92) in bounds. The extra PE32+ space is checked
            // below.
            if (sizeOfOptionalHeader < 96 || optionalHeaderStart + sizeOfOptionalHeader > fileLength)
                return NotPe();

            int magic = ReadUInt16At(r, optionalHeaderStart);
            int dataDirOffset, numberOfRvaAndSizesOffset;
            if (magic == Pe32Magic)
            {
                dataDirOffset = optionalHeaderStart + 96;
                numberOfRvaAndSizesOffset = optionalHeaderStart + 92;
            }
            else if (magic == Pe32PlusMagic)
            {
                dataDirOffset = optionalHeaderStart + 112;
                numberOfRvaAndSizesOffset = optionalHeaderStart + 108;
            }
            else
            {
                return NotPe();
            }

            int checksumOffset = optionalHeaderStart + 64;
            int securityDirOffset = dataDirOffset + SecurityDirectoryIndex * SecurityDirEntrySize;
            // The data directory must fit within the declared optional header; a malformed
            // header fails the size cross-check rather than producing a stray 'unsigned' digest.
            if (securityDirOffset + SecurityDirEntrySize > optionalHeaderStart + sizeOfOptionalHeader)
                return NotPe();

            long certTableOffset = 0, certTableSize = 0;
            // The CERTIFICATE_TABLE entry is read only if the directory count includes index 4.
            // Otherwise the file is treated as unsigned.
            if (ReadUInt32At(r, numberOfRvaAndSizesOffset) > SecurityDirectoryIndex)
            {
                certTableOffset = ReadUInt32At(r, securityDirOffset);
                certTableSize = ReadUInt32At(r, securityDirOffset + 4);
                // An empty certificate table, one overlapping the headers or one past the end of
                // the file is treated as absent. The file then hashes as unsigned.
                if (certTableSize <= 0 || certTableOffset < securityDirOffset + SecurityDirEntrySize || certTableOffset + certTableSize > fileLength)
                {
                    certTableOffset = 0;
                    certTableSize = 0;
                }
            }

            return new PeLayout(true, certTableOffset, certTableSize, checksumOffset, securityDirOffset);
        }

        private static PeLayout NotPe() => new(false, 0, 0, 0, 0);
        /// <summary>
        /// 1001 becomes 1008, while 1008 stays 1008.
        /// </summary>
        private static long Align8(long value) => (value + 7L) & ~7L;

        private static ushort ReadUInt16At(BinaryReader reader, long offset) { reader.BaseStream.Position = offset; return reader.ReadUInt16(); }
        private static int ReadInt32At(BinaryReader reader, long offset) { reader.BaseStream.Position = offset; return reader.ReadInt32(); }
        private static uint ReadUInt32At(BinaryReader reader, long offset) { reader.BaseStream.Position = offset; return reader.ReadUInt32(); }
    }
}
