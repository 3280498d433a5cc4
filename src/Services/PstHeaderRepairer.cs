/*
 * Repairs a PST header in a copy of the file and leaves the source untouched. Repair copies the
 * source to the working path and parses its first 564 bytes. If the header is structurally sound,
 * it patches structural fields and CRCs in place; if not, it hands off to RepairDamagedHeader,
 * which tries candidate versions until one gives a header passing the structural and CRC checks.
 * CreateRecoveryCandidates writes one patched copy per version for later retry passes. Every edit
 * happens in a byte buffer that WriteHeader writes over the start of the file, and each path
 * recomputes CRCs after its last field change, because an earlier edit would leave them stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxsaTra.loggers;
using IxsaTra.Models;

namespace IxsaTra.Services
{
    public sealed class PstHeaderRepairer
    {
        /// <summary>
        /// Full header length read and written; RepairStructuralFields and RepairFinalHeaderForFile
        /// refuse buffers shorter than this.
        /// </summary>
        private const int HeaderSize = 564;
        /// <summary>
        /// 479 = 8 + 471, the end of the bytes the partial CRC is computed over; headers shorter
        /// than this are rejected.
        /// </summary>
        private const int MinimumHeaderSize = 479;

        private const uint PstMagic = 0x4E444221;
        private const ushort PstClientMagic = 0x4D53;

        /// <summary>
        /// Written to offsets 14 and 15 only when the parsed header reports the platform bytes
        /// invalid.
        /// </summary>
        private const byte PlatformCreateValue = 0x01;
        private const byte PlatformAccessValue = 0x01;

        /// <summary>
        /// EOF field locations: 8 bytes at 184 for versions other than 14 and 15, and 4 bytes at
        /// 168 for versions 14 and 15.
        /// </summary>
        private const int RootFileEofOffset = 184;
        private const int AnsiRootFileEofOffset = 168;
        private const int SentinelOffset = 512;
        private const int CryptMethodOffset = 513;

        /// <summary>
        /// Repairs the PST header inside the working file only.
        /// The source file is never modified.
        /// </summary>
        public HeaderValidationResult Repair(
            string sourcePath,
            string workingPath)
        {
            try
            {
                // Fails before any file is created when the source is missing or the target path
                // is blank.
                if (!File.Exists(sourcePath))
                {
                    return Failed("Source PST file was not found.");
                }

                if (string.IsNullOrWhiteSpace(workingPath))
                {
                    return Failed("Repair path is empty.");
                }

                // A bare file name gives an empty directory, so nothing is created and the file
                // lands in the current directory.
                string sDir = Path.GetDirectoryName(workingPath);

                if (!string.IsNullOrWhiteSpace(sDir))
                {
                    Directory.CreateDirectory(sDir);
                }

                // overwrite: true replaces any earlier working copy, so each call starts from the
                // source bytes.
                File.Copy(sourcePath, workingPath, overwrite: true);

                byte[] buffer = ReadHeader(workingPath);

                // A file shorter than 479 bytes cannot hold the partial CRC range and is reported
                // as incomplete.
                if (buffer.Length < MinimumHeaderSize)
                {
                    return Failed("PST header is incomplete.");
                }

                PstHeader header = PstHeader.FromBytes(buffer, buffer.Length);

                // A structurally invalid header skips the in-place patch and goes through the
                // version-trial path instead.
                if (!header.IsStructurallyValid)
                {
                    return RepairDamagedHeader(sourcePath, workingPath, header);
                }

                // Passes the file's own version as the fallback, so only fields the parser flagged
                // are changed. The exceptions are the client version, sentinel, crypt method and
                // bytes 514–515, which are always normalised.
                RepairStructuralFields(buffer, header, header.Version);

                // CRCs are checked against a fresh parse of the patched buffer, since the
                // structural edits can change the bytes the CRCs cover.
                bool bCrcRepaired = RepairCrcs(
                    buffer,
                    PstHeader.FromBytes(buffer, buffer.Length));

                if (bCrcRepaired)
                {
                    WriteHeader(workingPath, buffer);
                }

                // Re-parsed after the CRC step so the checks below see the bytes as they now stand
                // in memory.
                PstHeader repairedHeader =
                    PstHeader.FromBytes(buffer, buffer.Length);

                if (!repairedHeader.IsStructurallyValid)
                {
                    return Failed("Repaired PST header is structurally invalid.");
                }

                if (!repairedHeader.PartialCrcValid)
                {
                    return Failed("Repaired PST partial CRC is invalid.");
                }

                // Only Unicode headers carry a full CRC, so ANSI headers pass this check without
                // one.
                if (repairedHeader.IsUnicode && !repairedHeader.FullCrcValid)
                {
                    return Failed("Repaired PST full CRC is invalid.");
                }

                // Runs even when nothing else was rewritten: it sets the EOF field to the working
                // file's size, then recomputes and writes the CRCs.
                if (!RepairFinalHeaderForFile(workingPath))
                {
                    return Failed("Final PST header synchronization failed.");
                }

                // WasRepaired is true only when the CRC step changed bytes in the buffer.
                return new HeaderValidationResult
                {
                    Success = true,
                    WasRepaired = bCrcRepaired,
                    WorkingPath = workingPath,
                    Header = repairedHeader
                };
            }
            catch (Exception ex)
            {
                // WriteHeader rethrows write failures, and they arrive here as a failed result
                // carrying the exception message.
                return Failed("Header repair failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates multiple recovery header variants for fallback retry passes.
        /// </summary>
        public IReadOnlyList<string> CreateRecoveryCandidates(
            string sourcePath,
            string candidateFolder,
            string baseName)
        {
            try
            {
                // Returns an empty list, never null, for a missing source, a blank folder, a short
                // header or any outer failure.
                List<string> retVal = new List<string>();

                if (!File.Exists(sourcePath))
                {
                    return retVal;
                }

                if (string.IsNullOrWhiteSpace(candidateFolder))
                {
                    return retVal;
                }

                Directory.CreateDirectory(candidateFolder);

                // The header is read once from the source; each version gets its own clone, so
                // edits made for one never carry into the next.
                byte[] originalBuffer = ReadHeader(sourcePath);

                if (originalBuffer.Length < MinimumHeaderSize)
                {
                    return retVal;
                }

                PstHeader header = PstHeader.FromBytes(originalBuffer, originalBuffer.Length);

                List<ushort> versions = BuildVersionOrder(header);

                foreach (ushort version in versions)
                {
                    try
                    {
                        // The file name carries the version: base name Archive and version 23 give
                        // Archive_HeaderRecovery_23.pst. An existing file of that name is
                        // overwritten.
                        string sCandidatePath = Path.Combine(
                            candidateFolder,
                            baseName + "_HeaderRecovery_" + version + ".pst");

                        File.Copy(sourcePath, sCandidatePath, overwrite: true);

                        byte[] candidateBuffer = (byte[])originalBuffer.Clone();

                        // The original parse supplies the validity flags, so the same fields are
                        // patched for every version and only the version-dependent bytes differ.
                        RepairStructuralFields(candidateBuffer, header, version);

                        PstHeader repairedHeader = PstHeader.FromBytes(
                            candidateBuffer,
                            candidateBuffer.Length);

                        // The header passed here is parsed from the patched buffer, so the CRC
                        // checks reflect the bytes just written.
                        RepairCrcs(candidateBuffer, repairedHeader);

                        WriteHeader(sCandidatePath, candidateBuffer);

                        PstHeader candidateHeader = PstHeader.FromBytes(
                            candidateBuffer,
                            candidateBuffer.Length);

                        // Candidates that still fail any check are deleted and left out of the
                        // returned list.
                        if (!candidateHeader.IsStructurallyValid)
                        {
                            DeleteFile(sCandidatePath);
                            continue;
                        }

                        if (!candidateHeader.PartialCrcValid)
                        {
                            DeleteFile(sCandidatePath);
                            continue;
                        }

                        if (candidateHeader.IsUnicode && !candidateHeader.FullCrcValid)
                        {
                            DeleteFile(sCandidatePath);
                            continue;
                        }

                        retVal.Add(sCandidatePath);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one version is logged and the loop moves on to the next
                        // version.
                        CLogger.GetObject().WriteLog(
                            ex.Message,
                            228,
                            "CreateRecoveryCandidates");
                    }
                }

                return retVal;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Repairs structurally invalid headers from knowledge of Microsoft PST formats.
        /// </summary>
        private HeaderValidationResult RepairDamagedHeader(
            string sourcePath,
            string workingPath,
            PstHeader header)
        {
            try
            {
                string sDir = Path.GetDirectoryName(workingPath);

                if (!string.IsNullOrWhiteSpace(sDir))
                {
                    Directory.CreateDirectory(sDir);
                }

                // Versions are tried most likely first; the first that passes every check is
                // written, and the rest are not tried.
                List<ushort> versions = BuildVersionOrder(header);

                foreach (ushort version in versions)
                {
                    try
                    {
                        // Re-read from the source each time so every attempt starts from the
                        // source bytes, not from an earlier attempt's edits.
                        byte[] buffer = ReadHeader(sourcePath);

                        if (buffer.Length < MinimumHeaderSize)
                        {
                            continue;
                        }

                        // The header passed in, not a fresh parse, decides which fields count as
                        // invalid for every attempt.
                        RepairStructuralFields(buffer, header, version);

                        PstHeader repairedHeader = PstHeader.FromBytes(buffer, buffer.Length);

                        RepairCrcs(buffer, repairedHeader);

                        PstHeader finalHeader = PstHeader.FromBytes(buffer, buffer.Length);

                        if (!finalHeader.IsStructurallyValid)
                        {
                            continue;
                        }

                        if (!finalHeader.PartialCrcValid)
                        {
                            continue;
                        }

                        if (finalHeader.IsUnicode && !finalHeader.FullCrcValid)
                        {
                            continue;
                        }

                        // Only the header bytes are written. The rest of the working file is the
                        // copy Repair made before calling here.
                        WriteHeader(workingPath, buffer);

                        return new HeaderValidationResult
                        {
                            Success = true,
                            WasRepaired = true,
                            WorkingPath = workingPath,
                            Header = finalHeader
                        };
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            ex.Message,
                            316,
                            "RepairDamagedHeader");
                    }
                }

                // Reached when every version fails its checks or throws; no header has been
                // written in that case.
                return Failed("PST header structural recovery failed.");
            }
            catch (Exception ex)
            {
                return Failed("PST header structural recovery failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds repair version order from most likely to least likely.
        /// </summary>
        private static List<ushort> BuildVersionOrder(PstHeader header)
        {
            try
            {
                List<ushort> versions = new List<ushort>();

                // Keeps the detected family first: version 24 gives 24, 23, 15, 14, and version 15
                // gives 15, 14, 23, 24.
                if (header.Version == 23 || header.Version == 24)
                {
                    versions.Add(header.Version);
                    versions.Add(header.Version == 23 ? (ushort)24 : (ushort)23);
                    versions.Add(15);
                    versions.Add(14);
                    return versions;
                }

                if (header.Version == 14 || header.Version == 15)
                {
                    versions.Add(header.Version);
                    versions.Add(header.Version == 14 ? (ushort)15 : (ushort)14);
                    versions.Add(23);
                    versions.Add(24);
                    return versions;
                }

                // Unrecognised versions, such as 0 from a zeroed header, try 23 and 24 before 14
                // and 15.
                versions.Add(23);
                versions.Add(24);
                versions.Add(15);
                versions.Add(14);

                return versions;
            }
            catch
            {
                return new List<ushort> { 23, 24, 15, 14 };
            }
        }

        /// <summary>
        /// Repairs primary PST structural fields from known Microsoft PST format.
        /// </summary>
        private static void RepairStructuralFields(
            byte[] buffer,
            PstHeader header,
            ushort version)
        {
            try
            {
                // Buffers shorter than 564 bytes are left untouched, so only CRC repair applies to
                // them.
                if (buffer == null || buffer.Length < HeaderSize)
                {
                    return;
                }

                if (header == null)
                {
                    return;
                }

                if (!header.MagicValid)
                {
                    WriteUInt32(buffer, 0, PstMagic);
                }

                if (!header.ClientMagicValid)
                {
                    WriteUInt16(buffer, 8, PstClientMagic);
                }

                // The candidate version is written only when the stored one is flagged invalid. A
                // valid stored version is kept even while another candidate is being tried.
                if (!header.VersionValid)
                {
                    WriteUInt16(buffer, 10, version);
                }

                // The client version is always written: 14 when the candidate is 14 or 15, and 19
                // for any other version.
                WriteUInt16(
                    buffer,
                    12,
                    version == 14 || version == 15 ? (ushort)14 : (ushort)19);

                if (!header.PlatformValid)
                {
                    buffer[14] = PlatformCreateValue;
                    buffer[15] = PlatformAccessValue;
                }

                // The byte at 512 ends up as 0x80 whatever it held before.
                if (buffer[SentinelOffset] != 0x80)
                {
                    buffer[SentinelOffset] = 0x80;
                }

                byte nCryptMethod = buffer[CryptMethodOffset];

                // An unknown crypt method becomes 1; the accepted values 0, 1, 2 and 0x10 are left
                // as they are.
                if (nCryptMethod != 0 &&
                    nCryptMethod != 1 &&
                    nCryptMethod != 2 &&
                    nCryptMethod != 0x10)
                {
                    buffer[CryptMethodOffset] = 1;
                }

                // Bytes 514 and 515 are always cleared, whatever the version.
                buffer[514] = 0;
                buffer[515] = 0;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers rely on the later validity checks to
                // catch a partial patch.
                CLogger.GetObject().WriteLog(
                    "RepairStructuralFields failed: " + ex,
                    518,
                    "RepairStructuralFields");
            }
        }

        /// <summary>
        /// Repairs CRC fields in memory.
        /// </summary>
        private static bool RepairCrcs(byte[] buffer, PstHeader header)
        {
            try
            {
                // Returns true only when a new CRC value was written into the buffer.
                bool bChanged = false;

                if (buffer == null)
                {
                    return false;
                }

                if (buffer.Length < MinimumHeaderSize)
                {
                    return false;
                }

                // The partial CRC decision uses the caller's parse, so callers must pass a header
                // parsed after their last edit.
                if (!header.PartialCrcValid)
                {
                    uint nCalculatedPartialCrc = PstCrc32.Compute(
                        buffer,
                        8,
                        471);

                    WriteUInt32(buffer, 4, nCalculatedPartialCrc);
                    bChanged = true;
                }

                // Parsed again to get IsUnicode and the stored full CRC from the bytes as they now
                // stand.
                PstHeader updated = PstHeader.FromBytes(
                    buffer,
                    buffer.Length);

                // The full CRC is written at offset 524 when it is missing or differs; 528 bytes
                // are needed to hold it.
                if (updated.IsUnicode && buffer.Length >= 528)
                {
                    uint nCalculatedFullCrc = PstCrc32.Compute(
                        buffer,
                        8,
                        516);

                    if (!updated.StoredFullCrc.HasValue ||
                        updated.StoredFullCrc.Value != nCalculatedFullCrc)
                    {
                        WriteUInt32(buffer, 524, nCalculatedFullCrc);
                        bChanged = true;
                    }
                }

                return bChanged;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a damaged PST header without treating the source file as proof
        /// that the PST engine can open it.
        /// </summary>
        private static byte[] ReadHeader(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return Array.Empty<byte>();
                }

                if (!File.Exists(path))
                {
                    return Array.Empty<byte>();
                }

                // FileShare.Read keeps other writers out during the read. The loop below handles
                // short reads, since Stream.Read may return fewer bytes than asked.
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    int nLength = (int)Math.Min(HeaderSize, stream.Length);

                    if (nLength <= 0)
                    {
                        return Array.Empty<byte>();
                    }

                    byte[] buffer = new byte[nLength];
                    int nOffset = 0;

                    while (nOffset < buffer.Length)
                    {
                        int nRead = stream.Read(
                            buffer,
                            nOffset,
                            buffer.Length - nOffset);

                        if (nRead <= 0)
                        {
                            break;
                        }

                        nOffset += nRead;
                    }

                    // Trims to the bytes actually read so length checks against 479 and 564 see
                    // the real amount.
                    if (nOffset != buffer.Length)
                    {
                        Array.Resize(ref buffer, nOffset);
                    }

                    return buffer;
                }
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Writes the repaired header back into the working file.
        /// </summary>
        private static void WriteHeader(string path, byte[] buffer)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                if (buffer == null || buffer.Length == 0)
                {
                    return;
                }

                // FileMode.Open never creates a file, so the target must already exist; every
                // caller here copies the source to that path first.
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Write,
                    FileShare.None))
                {
                    // Overwrites only the first buffer.Length bytes from offset 0 and leaves the
                    // rest of the file as it was.
                    stream.Position = 0;
                    stream.Write(buffer, 0, buffer.Length);
                    // flushToDisk: true asks the operating system to commit the bytes before
                    // returning.
                    stream.Flush(flushToDisk: true);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    692,
                    "WriteHeader");

                // A header that never reached the disk is a failed repair for every caller.
                throw;
            }
        }

        /// <summary>
        /// Writes UInt32 little-endian.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            try
            {
                // An out-of-range offset writes nothing and raises no error.
                if (buffer == null ||
                    offset < 0 ||
                    offset + 4 > buffer.Length)
                {
                    return;
                }

                // Least significant byte first: 0x12345678 is stored as 78 56 34 12.
                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    722,
                    "WriteUInt32");
            }
        }

        /// <summary>
        /// Writes UInt16 little-endian.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 2 > buffer.Length)
                {
                    return;
                }

                // Little-endian: 0x4D53 is stored as 53 4D.
                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    746,
                    "WriteUInt16");
            }
        }

        /// <summary>
        /// Deletes a file if it exists.
        /// </summary>
        private static void DeleteFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    767,
                    "DeleteFile");
            }
        }

        /// <summary>
        /// Creates a failed result.
        /// </summary>
        private static HeaderValidationResult Failed(string message)
        {
            try
            {
                // WorkingPath is empty in every failed result, and Header is a default PstHeader.
                return new HeaderValidationResult
                {
                    Success = false,
                    WasRepaired = false,
                    WorkingPath = string.Empty,
                    Header = new PstHeader(),
                    ErrorMessage = message ?? "Header repair failed."
                };
            }
            catch
            {
                return new HeaderValidationResult
                {
                    Success = false,
                    ErrorMessage = "Header repair failed."
                };
            }
        }

        /// <summary>
        /// Repairs final PST header fields after all recovered PST objects
        /// are copied into the working file.
        /// </summary>
        private static bool RepairFinalHeaderForFile(string pstPath)
        {
            try
            {
                // Returns false rather than throwing for missing, short or unreadable files;
                // Repair turns false into a failed result.
                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !File.Exists(pstPath))
                {
                    return false;
                }

                FileInfo fileInfo = new FileInfo(pstPath);

                if (fileInfo.Length < HeaderSize)
                {
                    return false;
                }

                byte[] buffer = ReadHeader(pstPath);

                if (buffer.Length < HeaderSize)
                {
                    return false;
                }

                // Rewritten from the file's actual size, e.g. a 271,360-byte file stores 271,360
                // at offset 184, or in 4 bytes at offset 168 in an ANSI file.
                ulong nRealFileLength = (ulong)fileInfo.Length;

                /*
                    Root.ibFileEof
                    Actual allocated file length.
                */
                ushort nVersion = PstHeader.FromBytes(buffer, buffer.Length).Version;

                // Versions 14 and 15 take the 4-byte EOF field at 168.
                if (nVersion == 14 || nVersion == 15)
                {
                    WriteUInt32(
                        buffer,
                        AnsiRootFileEofOffset,
                        (uint)nRealFileLength);
                }
                else
                {
                    // Any other version, including unrecognised ones, gets the 8-byte field at
                    // 184.
                    WriteUInt64(
                        buffer,
                        RootFileEofOffset,
                        nRealFileLength);
                }

                /*
                    Sentinel must be 0x80 for stable PST access.
                */
                buffer[SentinelOffset] = 0x80;

                /*
                    Crypt method must be valid.
                */
                byte nCryptMethod = buffer[CryptMethodOffset];

                if (nCryptMethod != 0 &&
                    nCryptMethod != 1 &&
                    nCryptMethod != 2 &&
                    nCryptMethod != 0x10)
                {
                    // Same rule as RepairStructuralFields: unknown values become 1 and accepted
                    // ones are written back unchanged.
                    nCryptMethod = 1;
                }

                buffer[CryptMethodOffset] = nCryptMethod;

                /*
                    Reserved bytes must remain zero.
                */
                buffer[514] = 0;
                buffer[515] = 0;

                // CRCs are recomputed last because the edits above all change bytes inside the
                // CRC-covered ranges.
                PstHeader header = PstHeader.FromBytes(buffer, buffer.Length);

                RepairCrcs(buffer, header);

                // A write failure throws out of WriteHeader and is caught below, so the method
                // returns false.
                WriteHeader(pstPath, buffer);

                return true;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairFinalHeaderForFile failed: " + ex,
                    877,
                    "RepairFinalHeaderForFile");

                return false;
            }
        }

        /// <summary>
        /// Writes UInt64 little-endian.
        /// </summary>
        private static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    // Least significant byte first: 271,360 (0x42400) is stored as 00 24 04 00 00
                    // 00 00 00.
                    buffer[offset + i] = (byte)((value >> (i * 8)) & 0xFF);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 904, "WriteUInt64");
            }
        }

        /// <summary>
        /// Calculates the expected last AMap offset from PST group layout.
        /// </summary>
        private static ulong CalculateLastAmapOffset(ulong fileLength)
        {
            const ulong PAGE_SIZE = 512;

            /*
                First AMap page offset.
            */
            const ulong AMAP_OFFSET = 0x4400;

            /*
                Bytes covered by one AMap page.
            */
            const ulong AMAP_SIZE_BYTES = 496 * PAGE_SIZE;

            try
            {
                if (fileLength < AMAP_OFFSET)
                {
                    return 0;
                }

                ulong nGroupCount =
                    (fileLength - AMAP_OFFSET) / AMAP_SIZE_BYTES;

                ulong nLastAmap =
                    AMAP_OFFSET + (nGroupCount * AMAP_SIZE_BYTES);

                if (nLastAmap >= fileLength)
                {
                    if (nLastAmap >= AMAP_SIZE_BYTES)
                    {
                        nLastAmap -= AMAP_SIZE_BYTES;
                    }
                    else
                    {
                        nLastAmap = 0;
                    }
                }

                return nLastAmap;
            }
            catch
            {
                return 0;
            }
        }
    }
}
