using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaTra.Services
{
    /// <summary>
    /// Best-effort PST recovery helper.
    /// Attempts to repair a damaged Outlook PST/ANSI PST header and root references
    /// by scanning for valid NBT/BBT pages and rebuilding the Unicode header.
    /// This does not guarantee full data recovery.
    /// </summary>
    public sealed class PstDeepRecovery
    {
        // Outlook PST / NDB constants

        private const byte PtypeBbt = 0x80;

        /// <summary>
        /// Page-type byte for NBT pages. The scans and IsValidPage compare it with both trailer
        /// bytes 496 and 497, so a page whose two type bytes disagree is never taken as a B-tree
        /// page of either kind.
        /// </summary>
        private const byte PtypeNbt = 0x81;

        /// <summary>
        /// Written little-endian at offset 0, so the bytes on disk are 0x21 0x42 0x44 0x4E.
        /// ValidateAdditionalHeaderFields rejects any header whose first four bytes read back as a
        /// different value.
        /// </summary>
        private const uint PstMagic = 0x4E444221; // !BDN

        private const ushort ClientMagic = 0x4D53; // SM

        /// <summary>
        /// RepairCorruptedHeader writes this value at offset 10 in its final normalisation,
        /// whatever version RepairBasicHeaderFields kept earlier. ValidateAdditionalHeaderFields
        /// also accepts 24.
        /// </summary>
        private const ushort UnicodeVersion = 23;

        private const ushort ClientVersion = 19;

        /// <summary>
        /// Number of bytes read as the header and written back. Every header offset used in this
        /// class lies below it; the highest field is the 4-byte full CRC at 524..527. The recovery
        /// entry points refuse files shorter than this.
        /// </summary>
        private const int HeaderSize = 564;

        /// <summary>
        /// Size of every NBT, BBT and allocation map page. Scans step by this amount starting at
        /// offset 512, and root and child offsets must be multiples of it to count as page
        /// references.
        /// </summary>
        private const int PageSize = 512;

        /// <summary>
        /// Length covered by each page CRC, bytes 0..495. Trailer fields are addressed relative to
        /// it: the CRC at +4 (byte 500) and the page BID at +8 (byte 504). Entry loops also stop or
        /// reject once an entry would cross this boundary.
        /// </summary>
        private const int PageDataSize = 496;

        /// <summary>
        /// The trailer starts here. Byte 496 holds the page type and byte 497 repeats it.
        /// </summary>
        private const int PageTrailerOffset = 496;

        // Outlook / LibPST header offsets

        private const int PstMagicOffset = 0;

        /// <summary>
        /// Receives the CRC over header bytes 8..478, written by RecalculateHeaderCrc and by
        /// RepairCorruptedHeader. ValidateAdditionalHeaderFields compares only the full CRC at
        /// FullCrcOffset.
        /// </summary>
        private const int HeaderCrcOffset = 4;

        private const int ClientMagicOffset = 8;

        private const int UnicodeVersionOffset = 10;

        private const int ClientVersionOffset = 12;

        private const int PlatformCreateOffset = 14;

        private const int PlatformAccessOffset = 15;

        /// <summary>
        /// Next page BID counter. RecoverBidNextP writes one more than the largest NBT or BBT page
        /// BID found by a scan; a zero result leaves the existing value in place.
        /// </summary>
        private const int BidNextPOffset = 32;

        private const int RootOffset = 180;

        /// <summary>
        /// Recorded file length. It is 8 bytes for Unicode headers; RepairBasicHeaderFields writes
        /// only 4 bytes here for ANSI headers. ValidateAdditionalHeaderFields and
        /// ValidateAllocationMaps require it to equal the real length exactly.
        /// </summary>
        private const int RootFileEofOffset = 184;

        private const int RootAMapLastOffset = 192;

        private const int RootCBAMapFreeOffset = 200;

        private const int RootCBPMapFreeOffset = 208;

        /// <summary>
        /// The four root fields at 216, 224, 232 and 240 hold the NBT root page BID, its file
        /// offset, the BBT root page BID and its offset. Every root-recovery path writes all four
        /// together, and each of them lies inside both header CRC ranges.
        /// </summary>
        private const int RootNbtBidOffset = 216;

        private const int RootNbtIbOffset = 224;

        private const int RootBbtBidOffset = 232;

        private const int RootBbtIbOffset = 240;

        /// <summary>
        /// RepairAllocationMaps sets this byte to 2 after rewriting every map.
        /// ValidateAllocationMaps accepts no other value, while ValidateAdditionalHeaderFields
        /// allows 0, 1 or 2.
        /// </summary>
        private const int RootAMapValidOffset = 248;

        private const int SentinelOffset = 512;

        private const int CryptMethodOffset = 513;

        /// <summary>
        /// Also used as the length argument of the full header CRC. That CRC therefore covers bytes
        /// 8..523 and ends just before its own 4-byte slot at 524, so the counter stored here lies
        /// inside the range.
        /// </summary>
        private const int BidNextBOffset = 516;

        private const int FullCrcOffset = 524;

        // Allocation map constants

        private const byte PtypeAmap = 0x84;

        /// <summary>
        /// Offset of the first allocation map page, 17,408 in decimal. Later maps sit at this
        /// offset plus whole multiples of AmapInterval, and every loop and calculation over maps
        /// uses this grid.
        /// </summary>
        private const ulong FirstAmapOffset = 0x4400;

        /// <summary>
        /// Distance between allocation maps. It equals 3,968 bits × 64 bytes per bit, so one map's
        /// bitmap covers exactly the bytes from its own offset up to the next map.
        /// </summary>
        private const ulong AmapInterval = 253952;

        /// <summary>
        /// Bitmap bytes per map: 496 × 8 = 3,968 allocation bits, the limit used by
        /// MarkAmapAllocation and CalculateAmapFreeBytes. It is also the length covered by each map
        /// page's CRC.
        /// </summary>
        private const int AmapBitmapSize = 496;

        private const int AmapPageSize = 512;

        private const int AmapBitsPerByte = 8;

        /// <summary>
        /// Bytes represented by one bitmap bit, so each clear bit adds 64 free bytes.
        /// ValidatePhysicalBbtBlock also uses it as the most bytes it reads from a block start.
        /// </summary>
        private const int AmapAllocationUnit = 64;

        /// <summary>
        /// Set by RepairNbtAndBbtCorruption once it has chosen a root pair. AdvancedRecoverPst and
        /// RecoverPhysicalBlocks on the same instance then write the cached roots into their header
        /// instead of searching again. The four root fields are filled only after the
        /// allocation-map rebuild succeeds, which is why both consumers also require every field to
        /// be non-zero.
        /// </summary>
        private bool _hasRepairedRoots = false;

        /// <summary>
        /// True only when the cached pair came from the strict SelectBestRootPair search.
        /// AdvancedRecoverPst reuses the cache only when this is set; RecoverPhysicalBlocks reuses
        /// it regardless.
        /// </summary>
        private bool _repairedRootsValidated = false;

        /// <summary>
        /// Root BIDs and offsets kept from the last successful RepairNbtAndBbtCorruption call; zero
        /// in any of them means nothing usable is cached.
        /// </summary>
        private ulong _repairedNbtBid = 0;

        private ulong _repairedNbtIb = 0;

        private ulong _repairedBbtBid = 0;

        private ulong _repairedBbtIb = 0;

        /// <summary>
        /// Public reset of the cache between files. _repairedRootsValidated is left as it is, but
        /// both consumers test _hasRepairedRoots first, so clearing that flag is enough to stop
        /// reuse.
        /// </summary>
        public void ClearRepairedRoots()
        {
            _hasRepairedRoots = false;
            _repairedNbtBid = 0;
            _repairedNbtIb = 0;
            _repairedBbtBid = 0;
            _repairedBbtIb = 0;
        }

        /// <summary>
        /// Reads one 512-byte page at an absolute offset and leaves the stream positioned after it.
        /// Null means no page: a null stream, offset 0 (where the header lives), a page running
        /// past the end, a short read, or a logged exception. Callers treat null as a missing or
        /// unusable page, not as an error. Example: a 10,000-byte file accepts offsets up to 9,488.
        /// </summary>
        private static byte[] ReadPage(FileStream stream, ulong offset)
        {
            try
            {
                if (stream == null)
                {
                    return null;
                }

                if (offset == 0)
                {
                    return null;
                }

                if (offset + PageSize > (ulong)stream.Length)
                {
                    return null;
                }

                byte[] pageData = new byte[PageSize];

                // The checked cast throws for offsets above long.MaxValue, and the catch below
                // turns that into null like the other refusals.
                stream.Position = checked((long)offset);

                int read = ReadExactly(stream, pageData);

                if (read != PageSize)
                {
                    return null;
                }

                return pageData;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 130, "ReadPage");

                return null;
            }
        }

        /// <summary>
        /// Full integrity test for one NBT or BBT page buffer, the same set of tests ScanPages
        /// applies inline. It passes only when both trailer type bytes equal the expected type, the
        /// count at 488 is between 1 and the maximum at 489, the entry size at 490 suits the level
        /// at 491 (leaf 32 for NBT, 24 for BBT, 24 for any intermediate page), the CRC of bytes
        /// 0..495 matches byte 500, and the BID at 504 is non-zero.
        /// </summary>
        private static bool IsValidPage(byte[] page, byte expectedType)
        {
            try
            {
                if (page == null || page.Length < PageSize)
                {
                    return false;
                }

                // PST trailer page type.
                if (page[PageTrailerOffset] != expectedType)
                {
                    return false;
                }

                // NBT and BBT pages have duplicate page type at offset 497.
                if (page[PageTrailerOffset + 1] != expectedType)
                {
                    return false;
                }

                // Entry metadata sits just before the trailer: count, maximum count, entry size
                // and level at bytes 488..491.
                byte entryCount = page[488];

                byte maxEntryCount = page[489];

                byte entrySize = page[490];

                byte level = page[491];

                // Basic validation.
                if (entryCount == 0 || entryCount > maxEntryCount)
                {
                    return false;
                }

                // Leaf pages store fixed index sizes.
                if (level == 0)
                {
                    if (expectedType == PtypeNbt && entrySize != 32)
                    {
                        return false;
                    }

                    if (expectedType == PtypeBbt && entrySize != 24)
                    {
                        return false;
                    }
                }
                else
                {
                    // Intermediate pages use key + child BID + child offset.
                    if (entrySize != 24)
                    {
                        return false;
                    }
                }

                // The stored CRC at 500..503 covers the 496 bytes before the trailer, including
                // the entry metadata at 488..491, so a page whose count or level byte changed also
                // fails here.
                uint crc = ReadUInt32(page, PageDataSize + 4);

                uint computed = PstCrc32.Compute(page, 0, PageDataSize);

                if (crc != computed)
                {
                    return false;
                }

                // Page BID from the trailer at 504. Zero is refused because the scans key their
                // dictionaries by this value and other code treats zero as absent.
                ulong bid = ReadUInt64(page, PageDataSize + 8);

                if (bid == 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        // Helpers

        private static int ReadExactly(Stream stream, byte[] buffer)
        {
            // Loops because Stream.Read may return fewer bytes than requested. It stops when Read
            // returns 0 at end of stream and returns the number of bytes actually filled, which
            // callers compare with the buffer length. An exception is logged and reported as 0
            // bytes, which every caller treats as a short read.
            try
            {
                int total = 0;

                while (total < buffer.Length)
                {
                    int read = stream.Read(buffer, total, buffer.Length - total);

                    if (read <= 0)
                    {
                        break;
                    }

                    total += read;
                }

                return total;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 274, "ReadExactly");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 16-bit read. An offset past the buffer end throws inside the try and comes
        /// back as 0 after logging, so callers see a zero field and many checks here then treat the
        /// value as absent.
        /// </summary>
        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            try
            {
                return (ushort)
                (
                    buffer[offset] |
                    (buffer[offset + 1] << 8)
                );
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 296, "ReadUInt16");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 32-bit read: the byte at offset is least significant, so bytes 01 02 03 04
        /// give 0x04030201. Out-of-range offsets are logged and return 0.
        /// </summary>
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            try
            {
                return buffer[offset]
                | ((uint)buffer[offset + 1] << 8)
                | ((uint)buffer[offset + 2] << 16)
                | ((uint)buffer[offset + 3] << 24);
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 319, "ReadUInt32");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 64-bit read used for BIDs, offsets and NIDs. Each byte is cast to ulong
        /// before shifting because a shift of an int by 32 or more uses only the low five bits of
        /// the count, which would fold the high bytes onto the low half. Out-of-range offsets are
        /// logged and return 0.
        /// </summary>
        private static ulong ReadUInt64(byte[] buffer, int offset)
        {
            try
            {
                return (ulong)buffer[offset]
                    | ((ulong)buffer[offset + 1] << 8)
                    | ((ulong)buffer[offset + 2] << 16)
                    | ((ulong)buffer[offset + 3] << 24)
                    | ((ulong)buffer[offset + 4] << 32)
                    | ((ulong)buffer[offset + 5] << 40)
                    | ((ulong)buffer[offset + 6] << 48)
                    | ((ulong)buffer[offset + 7] << 56);
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 346, "ReadUInt64");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 16-bit write into a header or page buffer. An offset beyond the buffer is
        /// logged rather than thrown, and the caller carries on with the buffer as it is.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            try
            {
                buffer[offset] = (byte)value;

                buffer[offset + 1] = (byte)(value >> 8);
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 369, "WriteUInt16");
            }
        }

        /// <summary>
        /// Little-endian 32-bit write used for the magic, the CRCs and the ANSI end-of-file field.
        /// Errors are logged, not thrown.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            try
            {
                buffer[offset] = (byte)value;

                buffer[offset + 1] = (byte)(value >> 8);

                buffer[offset + 2] = (byte)(value >> 16);

                buffer[offset + 3] = (byte)(value >> 24);
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 396, "WriteUInt32");
            }
        }

        /// <summary>
        /// Writes value least significant byte first, byte i receiving bits 8i..8i+7. Example:
        /// 0x4400 becomes 00 44 00 00 00 00 00 00.
        /// </summary>
        private static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    buffer[offset + i] = (byte)(value >> (i * 8));
                }
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 422, "WriteUInt64");
            }
        }

        /// <summary>
        /// Main entry point. sourcePath is never written: the file is copied to
        /// outputFolder/baseName_DeepRecovered.pst and both repair passes work on that copy in
        /// place, RepairCorruptedHeader first and RepairNbtAndBbtCorruption second, since the
        /// second pass reads the header the first one wrote. It returns the copy's path, or null
        /// with the copy deleted when either pass reports failure or the result is shorter than a
        /// header. Cancellation surfaces as OperationCanceledException; other errors are logged and
        /// give null.
        /// </summary>
        public async Task<string> TryRecoverAsync(
        string sourcePath,
        string outputFolder,
        string baseName,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    return null;
                }

                if (!File.Exists(sourcePath))
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(outputFolder))
                {
                    return null;
                }

                // Creates the folder when absent; a path that cannot be created throws and ends in
                // the general catch with null.
                Directory.CreateDirectory(outputFolder);

                // A null baseName yields just "_DeepRecovered.pst" because string concatenation
                // treats null as empty.
                string outputPath = Path.Combine(
                    outputFolder,
                    baseName + "_DeepRecovered.pst");

                // A failed delete is only logged; File.Copy below passes overwrite true, so an
                // existing output is still replaced when the copy itself can write it.
                DeleteFile(outputPath);

                File.Copy(sourcePath, outputPath, true);

                cancellationToken.ThrowIfCancellationRequested();

                // The repair is synchronous file I/O, so it runs on a pool thread. Passing the
                // token to Task.Run also keeps the work from starting if cancellation was
                // requested in between.
                bool headerRecovered = await Task.Run(
                    () => RepairCorruptedHeader(outputPath, cancellationToken),
                    cancellationToken);

                if (!headerRecovered)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Rebuild the NBT/BBT roots and allocation maps after header repair.
                bool nbtBbtRecovered = await Task.Run(
                    () => RepairNbtAndBbtCorruption(outputPath, cancellationToken),
                    cancellationToken);

                // A failure here discards the copy even though the header pass succeeded. It also
                // leaves the instance without cached roots, because every failure path of
                // RepairNbtAndBbtCorruption ends with _hasRepairedRoots false.
                if (!nbtBbtRecovered)
                {
                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "NBT/BBT REPAIR FAILED.",
                        501,
                        "TryRecoverAsync");

                    DeleteFile(outputPath);

                    return null;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The passes reopen the copy by path, so its presence is checked once more before
                // its length is read.
                if (!File.Exists(outputPath))
                {
                    return null;
                }

                FileInfo info = new FileInfo(outputPath);

                // A file shorter than 564 bytes cannot hold the header the passes wrote, so it is
                // removed and null returned.
                if (info.Length < HeaderSize)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                // Validate the recovered structure; a failure is only logged
                // and the candidate is still returned.
                if (!await Task.Run(
                    () => ValidateRecoveredStructure(outputPath, cancellationToken),
                    cancellationToken))
                {
                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "ValidateRecoveredStructure failed, but returning candidate anyway for Aspose validation.",
                        540,
                        "TryRecoverAsync");
                }

                // The returned path is the in-place repaired copy; it may still have failed
                // ValidateRecoveredStructure, so the caller decides whether it is usable.
                return outputPath;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 555, "TryRecoverAsync");

                return null;
            }
        }

        /// <summary>
        /// Derives a value for the header's next block BID counter from the BBT leaf pages of a
        /// scan. It reads each page again, keeps only those passing IsValidPage as 24-byte leaves,
        /// takes the largest entry BID with its two low bits cleared, and returns four more than
        /// that. Example: a largest entry BID of 0x1A6 becomes 0x1A4, and the result is 0x1A8. Zero
        /// means nothing usable, and every caller then leaves the header field unchanged.
        /// </summary>
        private ulong RecoverBidNextB(
        FileStream stream,
        Dictionary<ulong, ulong> bbtPages,
        CancellationToken cancellationToken)
        {
            try
            {
                if (stream == null ||
                    bbtPages == null ||
                    bbtPages.Count == 0)
                {
                    return 0;
                }

                ulong maxBid = 0;

                foreach (var kvp in bbtPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page = ReadPage(stream, kvp.Value);

                    if (page == null || !IsValidPage(page, PtypeBbt))
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte entrySize = page[490];

                    byte level = page[491];

                    // BBT leaf pages only.
                    if (level != 0 || entrySize != 24 || entryCount == 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < entryCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Leaf entries start at page offset 0. With 24-byte entries, index 20
                        // would end at byte 504, past the 496-byte data area, so at most 20
                        // entries (0..19) are read whatever the count byte says.
                        int itemOffset = i * entrySize;

                        if (itemOffset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong bid = ReadUInt64(page, itemOffset);

                        if (bid == 0)
                        {
                            continue;
                        }

                        // Ignore internal flags.
                        ulong clean = bid & ~3UL;

                        if (clean > maxBid)
                        {
                            maxBid = clean;
                        }
                    }
                }

                if (maxBid == 0)
                {
                    return 0;
                }

                // Keep alignment.
                return (maxBid + 4UL) & ~3UL;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 674, "RecoverBidNextB");

                return 0;
            }
        }

        /// <summary>
        /// Returns one more than the largest page BID across both scan dictionaries, whose keys are
        /// the trailer BIDs of accepted pages. Example: keys 0x50, 0x7C and 0x61 give 0x7D. Either
        /// dictionary may be null, and 0 is returned when there is no key at all, so callers keep
        /// the old header value.
        /// </summary>
        private ulong RecoverBidNextP(
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> bbtPages)
        {
            try
            {
                ulong maxBid = 0;

                if (nbtPages != null)
                {
                    foreach (KeyValuePair<ulong, ulong> kvp in nbtPages)
                    {
                        if (kvp.Key > maxBid)
                        {
                            maxBid = kvp.Key;
                        }
                    }
                }

                if (bbtPages != null)
                {
                    foreach (KeyValuePair<ulong, ulong> kvp in bbtPages)
                    {
                        if (kvp.Key > maxBid)
                        {
                            maxBid = kvp.Key;
                        }
                    }
                }

                if (maxBid == 0)
                {
                    return 0;
                }

                return maxBid + 1UL;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 731, "RecoverBidNextP");

                return 0;
            }
        }

        /// <summary>
        /// Finds a replacement NBT/BBT root pair from a strict page scan and writes it, with fresh
        /// BID counters, into the header buffer only; RepairCorruptedHeader then computes the CRCs
        /// and writes the buffer to disk. A pair needs a BBT tree passing ValidateCandidateTree and
        /// an NBT tree passing that check or ValidateNbtDataReferences. Without such a pair
        /// FindFallbackRootPair is tried, and when the strict scan finds no pages of one type the
        /// work is handed to TryTolerantRootRecovery.
        /// </summary>
        private bool TryRecoverRootReferences(
        FileStream stream,
        byte[] header,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null || header == null || header.Length < HeaderSize)
                {
                    return false;
                }

                // Two full passes over the file, one per page type; in each, the first offset seen
                // for a BID is the one kept.
                var nbtPages = ScanPages(
                    stream,
                    PtypeNbt,
                    cancellationToken);

                var bbtPages = ScanPages(
                    stream,
                    PtypeBbt,
                    cancellationToken);

                // With no strict pages of one type no strict pair can exist, so the CRC-free
                // tolerant search is tried instead; that path also recomputes the header CRCs
                // itself.
                if (nbtPages.Count == 0 || bbtPages.Count == 0)
                {
                    return TryTolerantRootRecovery(
                        stream,
                        header,
                        fileLength,
                        cancellationToken);
                }

                // Only pages at the deepest level found become candidates, so a level-1 page is
                // never offered as a root while any level-2 page survived the checks.
                var bbtCandidates = GetRootCandidates(
                    stream,
                    bbtPages,
                    PtypeBbt,
                    fileLength,
                    cancellationToken);

                if (bbtCandidates.Count == 0)
                {
                    return false;
                }

                var nbtCandidates = GetRootCandidates(
                    stream,
                    nbtPages,
                    PtypeNbt,
                    fileLength,
                    cancellationToken);

                if (nbtCandidates.Count == 0)
                {
                    return false;
                }

                // BBT provides BID -> IB mappings.
                // We need those mappings to validate NBT which references BIDs.
                Dictionary<ulong, ulong> bbtBlocks =
                    BuildBbtBlockMap(stream, bbtPages, cancellationToken);

                // An empty map means no BBT leaf entry pointed at a readable block, leaving
                // nothing to check NBT references against, so the method gives up here instead of
                // trying the fallback.
                if (bbtBlocks.Count == 0)
                {
                    return false;
                }

                PageCandidate bbtCandidate = null;
                PageCandidate nbtCandidate = null;

                // Starts at int.MinValue, and the null tests below let the first acceptable pair
                // win outright. GetRootCandidates leaves every Score at 0 and gives all candidates
                // of one type the same level, so all pairs tie and the first acceptable pair in
                // enumeration order is the one kept.
                int combinedBest = int.MinValue;

                foreach (var candidate in bbtCandidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The BBT tree must pass the strict check on its own, because its leaf entries
                    // are what NBT data references get resolved against.
                    if (!ValidateCandidateTree(
                        stream,
                        candidate,
                        PtypeBbt,
                        bbtPages,
                        fileLength,
                        cancellationToken))
                    {
                        continue;
                    }

                    foreach (var other in nbtCandidates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        bool nbValid = ValidateCandidateTree(
                            stream,
                            other,
                            PtypeNbt,
                            nbtPages,
                            fileLength,
                            cancellationToken);

                        // Accepting either test lets an NBT root whose tree has one damaged child
                        // still qualify when its leaf entries resolve through the BBT block map.
                        bool nbtPhysicalValid =
                            ValidateNbtDataReferences(
                                stream,
                                nbtPages,
                                other,
                                bbtBlocks,
                                cancellationToken);

                        if (!(nbValid || nbtPhysicalValid))
                        {
                            continue;
                        }

                        int score = candidate.Score + other.Score;

                        // Prefer roots that are valid trees, not just one that exists.
                        score += candidate.Level * 100;

                        score += other.Level * 100;

                        if (nbtCandidate == null ||
                            bbtCandidate == null ||
                            score > combinedBest)
                        {
                            nbtCandidate = other;

                            bbtCandidate = candidate;

                            combinedBest = score;
                        }
                    }
                }

                if (nbtCandidate == null || bbtCandidate == null)
                {
                    // Reached when no BBT candidate passed the strict tree check or no NBT
                    // candidate passed either test. The fallback pairs roots by shared block
                    // evidence and adds bonuses for whichever checks do pass.
                    var fallback = FindFallbackRootPair(
                        stream,
                        nbtCandidates,
                        bbtCandidates,
                        nbtPages,
                        bbtPages,
                        bbtBlocks,
                        fileLength,
                        cancellationToken);

                    // FindFallbackRootPair reports int.MinValue when no pair showed any NBT-to-BBT
                    // evidence, and that is treated as total failure.
                    if (fallback.Nbt != null &&
                        fallback.Bbt != null &&
                        fallback.Score != int.MinValue)
                    {
                        nbtCandidate = fallback.Nbt;

                        bbtCandidate = fallback.Bbt;

                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "ROOT RECOVERY FALLBACK | Using highest-scoring unvalidated root pair. NBT BID=0x" +
                            nbtCandidate.Bid.ToString("X") +
                            " BBT BID=0x" +
                            bbtCandidate.Bid.ToString("X"),
                            912,
                            "TryRecoverRootReferences");
                    }
                    else
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "ROOT RECOVERY FAILED | No mutually valid NBT/BBT root pair was found.",
                            921,
                            "TryRecoverRootReferences");

                        return false;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Root fields are written into the caller's buffer only; the CRCs are computed by
                // RepairCorruptedHeader after this returns.
                WriteUInt64(header, RootNbtBidOffset, nbtCandidate.Bid);

                WriteUInt64(header, RootNbtIbOffset, nbtCandidate.Offset);

                WriteUInt64(header, RootBbtBidOffset, bbtCandidate.Bid);

                WriteUInt64(header, RootBbtIbOffset, bbtCandidate.Offset);

                // BBT contains physical/data block allocations.
                ulong bidNextB = RecoverBidNextB(
                    stream,
                    bbtPages,
                    cancellationToken);

                // Zero from RecoverBidNextB means no BBT leaf entry was usable, so the existing
                // counter is kept rather than reset.
                if (bidNextB != 0)
                {
                    WriteUInt64(header, BidNextBOffset, bidNextB);
                }

                // Page BIDs from both trees.
                ulong bidNextP = RecoverBidNextP(
                    nbtPages,
                    bbtPages);

                if (bidNextP != 0)
                {
                    WriteUInt64(header, BidNextPOffset, bidNextP);
                }

                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "ROOT RECOVERY SUCCESS | NBT BID=0x" +
                    nbtCandidate.Bid.ToString("X") +
                    " | NBT IB=0x" +
                    nbtCandidate.Offset.ToString("X") +
                    " | BBT BID=0x" +
                    bbtCandidate.Bid.ToString("X") +
                    " | BBT IB=0x" +
                    bbtCandidate.Offset.ToString("X") +
                    " | Score=" +
                    combinedBest,
                    981,
                    "TryRecoverRootReferences");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "TryRecoverRootReferences failed: " + ex,
                    1005,
                    "TryRecoverRootReferences");

                return false;
            }
        }

        /// <summary>
        /// Breadth-first walk from one BBT root candidate through its intermediate pages,
        /// collecting page BIDs and offsets; BuildBbtBlockMap then turns the leaf entries of the
        /// collected pages into a BID-to-offset block map and skips the non-leaf ones. The root
        /// page is not validated here, and a child is followed only when the full scan found that
        /// BID at exactly the referenced offset, so the map reflects what this one root can reach.
        /// </summary>
        private Dictionary<ulong, ulong> GetReachableBbtBlocks(
        FileStream stream,
        PageCandidate bbtRoot,
        Dictionary<ulong, ulong> bbtPages,
        CancellationToken cancellationToken)
        {
            Dictionary<ulong, ulong> reachablePages = new Dictionary<ulong, ulong>();

            Queue<PageCandidate> queue = new Queue<PageCandidate>();

            queue.Enqueue(bbtRoot);

            reachablePages[bbtRoot.Bid] = bbtRoot.Offset;

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                byte[] page = ReadPage(stream, current.Offset);

                if (page == null)
                {
                    continue;
                }

                byte level = page[491];

                byte entryCount = page[488];

                byte entrySize = page[490];

                // Intermediate BBT pages reference child BBT pages.
                if (level > 0 && entrySize == 24)
                {
                    for (int i = 0; i < entryCount; i++)
                    {
                        // Intermediate entries hold the key at +0, the child BID at +8 and the
                        // child page offset at +16, eight bytes each.
                        ulong childBid = ReadUInt64(page, i * entrySize + 8);

                        ulong childOffset = ReadUInt64(page, i * entrySize + 16);

                        // Only follow children found by the page scan at the same offset;
                        // each page is queued once.
                        if (childBid != 0 &&
                            bbtPages.TryGetValue(childBid, out ulong offset) &&
                            offset == childOffset &&
                            reachablePages.TryAdd(childBid, childOffset))
                        {
                            queue.Enqueue(new PageCandidate
                            {
                                Bid = childBid,
                                Offset = childOffset
                            });
                        }
                    }
                }
            }

            return BuildBbtBlockMap(
                stream,
                reachablePages,
                cancellationToken);
        }

        /// <summary>
        /// Answers whether an NBT root shows any link to a given BBT block map: somewhere below the
        /// root a leaf entry must have a data or subnode BID that is in the map and whose block
        /// start gives 16 readable bytes. One such entry is enough, and the walk stops at the first
        /// hit. FindFallbackRootPair uses this as the minimum test before scoring a pair.
        /// </summary>
        private bool HasStrictNbtBbtEvidence(
        FileStream stream,
        PageCandidate nbtRoot,
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> selectedBbtBlocks,
        CancellationToken cancellationToken)
        {
            HashSet<ulong> visitedNbtPages =
                new HashSet<ulong>();

            return HasStrictNbtBbtEvidenceNode(
                stream,
                nbtRoot.Offset,
                nbtRoot.Bid,
                nbtPages,
                selectedBbtBlocks,
                visitedNbtPages,
                cancellationToken);
        }

        private bool HasStrictNbtBbtEvidenceNode(
        FileStream stream,
        ulong offset,
        ulong expectedBid,
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> selectedBbtBlocks,
        HashSet<ulong> visited,
        CancellationToken cancellationToken)
        {
            // Visited is keyed by BID. Meeting a BID again yields false for that branch, so a
            // reference loop cannot recurse forever, and the search goes on with the remaining
            // siblings.
            if (!visited.Add(expectedBid))
            {
                return false;
            }

            byte[] page = ReadPage(stream, offset);

            if (page == null)
            {
                return false;
            }

            byte level = page[491];
            byte entryCount = page[488];

            byte entrySize =
                page[490];

            // NBT intermediate page.
            if (level > 0)
            {
                if (entrySize != 24)
                {
                    return false;
                }

                for (int i = 0; i < entryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ulong childBid =
                        ReadUInt64(page, i * entrySize + 8);

                    ulong childOffset =
                        ReadUInt64(page, i * entrySize + 16);

                    if (childBid == 0)
                    {
                        continue;
                    }

                    // A child counts only when the strict scan found it at the referenced offset;
                    // other entries are skipped rather than treated as failures.
                    if (!nbtPages.TryGetValue(
                        childBid,
                        out ulong discoveredOffset))
                    {
                        continue;
                    }

                    if (discoveredOffset != childOffset)
                    {
                        continue;
                    }

                    bool childStrict =
                        HasStrictNbtBbtEvidenceNode(
                            stream,
                            childOffset,
                            childBid,
                            nbtPages,
                            selectedBbtBlocks,
                            visited,
                            cancellationToken);

                    if (childStrict)
                    {
                        return true;
                    }
                }

                return false;
            }

            // NBT leaf page.
            if (entrySize != 32)
            {
                return false;
            }

            for (int i = 0; i < entryCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                ulong bidData =
                    ReadUInt64(page, i * entrySize + 8);

                ulong bidSub =
                    ReadUInt64(page, i * entrySize + 16);

                // Either BID resolving to a readable block is enough to accept the whole tree as
                // linked to this BBT map.
                if (bidData != 0 &&
                    selectedBbtBlocks.TryGetValue(
                        bidData,
                        out ulong dataOffset) &&
                    ValidatePhysicalBlockReference(
                        stream,
                        dataOffset,
                        cancellationToken))
                {
                    return true;
                }

                if (bidSub != 0 &&
                    selectedBbtBlocks.TryGetValue(
                        bidSub,
                        out ulong subOffset) &&
                    ValidatePhysicalBlockReference(
                        stream,
                        subOffset,
                        cancellationToken))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries every BBT candidate with every NBT candidate. A pair is scored only when
        /// HasStrictNbtBbtEvidence finds an NBT leaf entry that resolves into the blocks reachable
        /// from that BBT root. Score: both Score values, 100 per level of each root, 500 per tree
        /// passing ValidateCandidateTree, and 1000 when ValidateNbtDataReferences succeeds against
        /// the full block map. Example: two level-2 roots passing every test score 200 + 200 + 500
        /// + 500 + 1000 = 2400. Nulls with int.MinValue mean no pair qualified.
        /// </summary>
        private (
        PageCandidate Nbt,
        PageCandidate Bbt,
        int Score)
        FindFallbackRootPair(
        FileStream stream,
        List<PageCandidate> nbtCandidates,
        List<PageCandidate> bbtCandidates,
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> bbtPages,
        Dictionary<ulong, ulong> bbtBlocks,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            PageCandidate bestNbtCandidate = null;

            PageCandidate bestBbtCandidate = null;

            int bestScore = int.MinValue;

            foreach (var bbtCandidate in bbtCandidates)
            {
                // The reachable map depends only on the BBT root, so it is built once per BBT
                // candidate and reused for every NBT candidate.
                Dictionary<ulong, ulong> reachableBbtBlocks =
                    GetReachableBbtBlocks(
                        stream,
                        bbtCandidate,
                        bbtPages,
                        cancellationToken);

                foreach (var nbtCandidate in nbtCandidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    bool structurallyCompatible =
                        HasStrictNbtBbtEvidence(
                            stream,
                            nbtCandidate,
                            nbtPages,
                            reachableBbtBlocks,
                            cancellationToken);

                    if (!structurallyCompatible)
                    {
                        continue;
                    }

                    int score =
                        bbtCandidate.Score +
                        nbtCandidate.Score;

                    score += bbtCandidate.Level * 100;

                    score += nbtCandidate.Level * 100;

                    // Bonus for strict validation.
                    if (ValidateCandidateTree(
                        stream,
                        bbtCandidate,
                        PtypeBbt,
                        bbtPages,
                        fileLength,
                        cancellationToken))
                    {
                        score += 500;
                    }

                    if (ValidateCandidateTree(
                        stream,
                        nbtCandidate,
                        PtypeNbt,
                        nbtPages,
                        fileLength,
                        cancellationToken))
                    {
                        score += 500;
                    }

                    // Bonus for physical data references.
                    if (ValidateNbtDataReferences(
                        stream,
                        nbtPages,
                        nbtCandidate,
                        bbtBlocks,
                        cancellationToken))
                    {
                        score += 1000;
                    }

                    // Strictly greater, so among equal scores the earliest pair in candidate order
                    // is kept.
                    if (score > bestScore)
                    {
                        bestScore = score;

                        bestNbtCandidate = nbtCandidate;

                        bestBbtCandidate = bbtCandidate;
                    }
                }
            }

            return (
                bestNbtCandidate,
                bestBbtCandidate,
                bestScore);
        }

        /// <summary>
        /// Returns root candidates for one tree type. Every scanned page is read again, must pass
        /// IsValidPage and fit inside fileLength, and only the pages at the highest level seen are
        /// returned. Example: pages at levels 0, 1, 2 and 2 yield the two level-2 pages. Candidates
        /// carry BID, offset and level, and Score stays 0. An empty list means no usable page or a
        /// logged exception.
        /// </summary>
        private List<PageCandidate> GetRootCandidates(
        FileStream stream,
        Dictionary<ulong, ulong> pages,
        byte expectedType,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                List<PageCandidate> candidates =
                    new List<PageCandidate>();

                int bestLevel = -1;

                foreach (KeyValuePair<ulong, ulong> kvp in pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The page is read again and IsValidPage runs on these fresh bytes; all
                    // callers pass dictionaries built by ScanPages.
                    byte[] page = ReadPage(stream, kvp.Value);

                    if (page == null || !IsValidPage(page, expectedType))
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte maxEntryCount = page[489];

                    byte entrySize =
                        page[490];

                    byte level = page[491];

                    // Basic page checks.
                    if (entryCount == 0 || entryCount > maxEntryCount)
                    {
                        continue;
                    }

                    if (level == 0)
                    {
                        if (expectedType == PtypeNbt && entrySize != 32)
                        {
                            continue;
                        }

                        if (expectedType == PtypeBbt && entrySize != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (entrySize != 24)
                        {
                            continue;
                        }
                    }

                    // Candidate must actually fit inside file.
                    if (kvp.Value + PageSize > fileLength)
                    {
                        continue;
                    }

                    // Keep only the deepest level found so far.
                    if (level > bestLevel)
                    {
                        bestLevel = level;

                        candidates.Clear();
                    }

                    // Runs after the reset above, so the page that raised bestLevel is itself
                    // added as the first candidate of the new level.
                    if (level == bestLevel)
                    {
                        candidates.Add(new PageCandidate
                        {
                            Bid = kvp.Key,
                            Offset = kvp.Value,
                            Level = level
                        });
                    }
                }

                return candidates;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 1271, "GetRootCandidates");

                return new List<PageCandidate>();
            }
        }

        /// <summary>
        /// Strict whole-tree check: every page reachable from the candidate must pass, so one
        /// damaged child rejects the root. The shared visited set is keyed by page offset.
        /// Exceptions other than cancellation are logged and count as invalid.
        /// </summary>
        private bool ValidateCandidateTree(
        FileStream stream,
        PageCandidate candidate,
        byte expectedType,
        Dictionary<ulong, ulong> knownPages,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                HashSet<ulong> visited = new HashSet<ulong>();

                return ValidateCandidateTreeNode(
                    stream,
                    candidate.Offset,
                    candidate.Bid,
                    expectedType,
                    knownPages,
                    fileLength,
                    visited,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 1307, "ValidateCandidateTree");

                return false;
            }
        }

        /// <summary>
        /// Validates one page and recurses into all its children. The page must be at a non-zero,
        /// 512-aligned offset inside fileLength, pass IsValidPage and carry expectedBid in its
        /// trailer. A leaf ends the recursion with success once its entry size suits the tree type.
        /// An intermediate page requires every child entry to be non-zero, to match the scan at the
        /// same offset, to be a valid page of lower level and to validate recursively.
        /// </summary>
        private bool ValidateCandidateTreeNode(
        FileStream stream,
        ulong pageOffset,
        ulong expectedBid,
        byte expectedType,
        Dictionary<ulong, ulong> knownPages,
        ulong fileLength,
        HashSet<ulong> visited,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Returning true for an offset seen before means a page shared by two parents, or
                // a reference loop, neither fails the tree nor is walked twice.
                if (!visited.Add(pageOffset))
                {
                    // circular references.
                    return true;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                if (pageOffset + PageSize > fileLength)
                {
                    return false;
                }

                byte[] page = ReadPage(stream, pageOffset);

                if (page == null)
                {
                    return false;
                }

                if (!IsValidPage(page, expectedType))
                {
                    return false;
                }

                ulong actualBid =
                    ReadUInt64(page, PageDataSize + 8);

                if (actualBid != expectedBid)
                {
                    return false;
                }

                byte entryCount = page[488];

                byte maxEntryCount = page[489];

                byte entrySize =
                    page[490];

                byte level = page[491];

                // Basic entry count sanity.
                if (entryCount == 0 || entryCount > maxEntryCount)
                {
                    return false;
                }

                // Leaf pages
                if (level == 0)
                {
                    // NBT leaf entries are 32 bytes.
                    if (expectedType == PtypeNbt && entrySize != 32)
                    {
                        return false;
                    }

                    // BBT leaf entries are 24 bytes.
                    if (expectedType == PtypeBbt && entrySize != 24)
                    {
                        return false;
                    }

                    return true;
                }

                // Intermediate pages
                if (entrySize != 24)
                {
                    return false;
                }

                for (int i = 0; i < entryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Entries start at page offset 0. With 24-byte entries an index of 20 or more
                    // would cross byte 496, and such a page is rejected outright here, whereas the
                    // tolerant walker only stops reading.
                    int offset = i * entrySize;

                    if (offset + 24 > PageDataSize)
                    {
                        return false;
                    }

                    ulong childBid =
                        ReadUInt64(page, offset + 8);

                    ulong childOffset =
                        ReadUInt64(page, offset + 16);

                    // No slack for intermediate pages: a single zero child BID or offset fails the
                    // whole tree.
                    if (childBid == 0 || childOffset == 0)
                    {
                        return false;
                    }

                    // Every child must be known from the full scan
                    // at exactly the referenced offset.
                    if (!knownPages.TryGetValue(childBid, out ulong knownOffset))
                    {
                        return false;
                    }

                    if (knownOffset != childOffset)
                    {
                        return false;
                    }

                    if (childOffset % PageSize != 0)
                    {
                        return false;
                    }

                    if (childOffset + PageSize > fileLength)
                    {
                        return false;
                    }

                    // The child is read and checked here and again in the recursive call; this
                    // first read supplies the child's own level byte for the comparison below
                    // before descending.
                    byte[] childPage = ReadPage(stream, childOffset);

                    if (childPage == null || !IsValidPage(childPage, expectedType))
                    {
                        return false;
                    }

                    // Child must be lower-level.
                    if (childPage[491] >= level)
                    {
                        return false;
                    }

                    if (!ValidateCandidateTreeNode(
                        stream,
                        childOffset,
                        childBid,
                        expectedType,
                        knownPages,
                        fileLength,
                        visited,
                        cancellationToken))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 1512, "ValidateCandidateTreeNode");

                return false;
            }
        }

        /// <summary>
        /// Checks only that 16 bytes can be read at a block offset inside the file; the bytes
        /// themselves are not inspected. Example: for a 1,000-byte file, offset 990 passes the
        /// bounds check, but the read returns 10 bytes and then 0, so the result is false.
        /// </summary>
        private bool ValidatePhysicalBlockReference(
        FileStream stream,
        ulong blockOffset,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null)
                {
                    return false;
                }

                if (blockOffset == 0)
                {
                    return false;
                }

                if (blockOffset >= (ulong)stream.Length)
                {
                    return false;
                }

                stream.Position = checked((long)blockOffset);

                byte[] header = new byte[16];

                int read = 0;

                while (read < header.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int bytesRead = stream.Read(
                        header,
                        read,
                        header.Length - read);

                    if (bytesRead <= 0)
                    {
                        return false;
                    }

                    read += bytesRead;
                }

                return read == header.Length;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "ValidatePhysicalBlockReference failed: " + ex,
                    1582,
                    "ValidatePhysicalBlockReference");

                return false;
            }
        }

        /// <summary>
        /// Same bounds check and 16-byte read as ValidatePhysicalBlockReference, and additionally
        /// at least one of the bytes must be non-zero, so a zero-filled region is rejected.
        /// </summary>
        private bool ValidatePhysicalBlockAtOffset(
        FileStream stream,
        ulong blockOffset,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null)
                {
                    return false;
                }

                if (blockOffset == 0)
                {
                    return false;
                }

                if (blockOffset >= (ulong)stream.Length)
                {
                    return false;
                }

                stream.Position = checked((long)blockOffset);

                byte[] buffer = new byte[16];

                int read = 0;

                while (read < buffer.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int bytesRead = stream.Read(
                        buffer,
                        read,
                        buffer.Length - read);

                    if (bytesRead <= 0)
                    {
                        return false;
                    }

                    read += bytesRead;
                }

                if (read != buffer.Length)
                {
                    return false;
                }

                for (int i = 0; i < buffer.Length; i++)
                {
                    if (buffer[i] != 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "ValidatePhysicalBlockAtOffset failed: " + ex,
                    1665,
                    "ValidatePhysicalBlockAtOffset");

                return false;
            }
        }

        /// <summary>
        /// Sanity check of a header buffer against the real file length, returning false at the
        /// first field out of range. Besides the magics, versions and platform bytes it requires
        /// the recorded end of file to equal the file length, non-zero aligned root offsets whose
        /// pages fit, AMapValid and crypt bytes from small fixed sets, a 4-aligned next block BID
        /// when set, and a matching full CRC. It reads fields only and never looks at pages.
        /// </summary>
        private bool ValidateAdditionalHeaderFields(
        byte[] header,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (header == null || header.Length < HeaderSize)
                {
                    return false;
                }

                if (fileLength < HeaderSize)
                {
                    return false;
                }

                // PST Magic
                uint pstMagic =
                    ReadUInt32(header, 0);

                if (pstMagic != PstMagic)
                {
                    return false;
                }

                // Client Magic
                ushort clientMagic =
                    ReadUInt16(header, ClientMagicOffset);

                if (clientMagic != ClientMagic)
                {
                    return false;
                }

                // Unicode Version
                ushort unicodeVersion =
                    ReadUInt16(header, UnicodeVersionOffset);

                if (unicodeVersion != UnicodeVersion && unicodeVersion != 24)
                {
                    return false;
                }

                // Client Version
                ushort clientVersion =
                    ReadUInt16(header, ClientVersionOffset);

                if (clientVersion != ClientVersion)
                {
                    return false;
                }

                // Platform
                if (header[PlatformCreateOffset] != 1)
                {
                    return false;
                }

                if (header[PlatformAccessOffset] != 1)
                {
                    return false;
                }

                // IB_FileEOF
                ulong fileEof =
                    ReadUInt64(header, RootFileEofOffset);

                // Exact equality, so a header written before the file was extended or shortened
                // fails. RepairBasicHeaderFields, RepairCorruptedHeader and RepairAllocationMaps
                // store the current length here.
                if (fileEof != fileLength)
                {
                    return false;
                }

                // AMapLast
                ulong amapLast =
                    ReadUInt64(header, RootAMapLastOffset);

                // Zero passes because RepairBasicHeaderFields does not set this field;
                // RepairAllocationMaps writes a real map offset.
                if (amapLast != 0)
                {
                    if (amapLast % PageSize != 0)
                    {
                        return false;
                    }

                    if (amapLast >= fileLength)
                    {
                        return false;
                    }
                }

                // AMap Free Counters
                ulong amapFree =
                    ReadUInt64(header, RootCBAMapFreeOffset);

                ulong pmapFree =
                    ReadUInt64(header, RootCBPMapFreeOffset);

                if (amapFree > fileLength)
                {
                    return false;
                }

                if (pmapFree > fileLength)
                {
                    return false;
                }

                // BBT / NBT Root
                ulong nbtBid =
                    ReadUInt64(header, RootNbtBidOffset);

                ulong nbtIb =
                    ReadUInt64(header, RootNbtIbOffset);

                ulong bbtBid =
                    ReadUInt64(header, RootBbtBidOffset);

                ulong bbtIb =
                    ReadUInt64(header, RootBbtIbOffset);

                if (nbtBid == 0 || nbtIb == 0)
                {
                    return false;
                }

                if (bbtBid == 0 || bbtIb == 0)
                {
                    return false;
                }

                if (nbtIb % PageSize != 0)
                {
                    return false;
                }

                if (bbtIb % PageSize != 0)
                {
                    return false;
                }

                if (nbtIb + PageSize > fileLength)
                {
                    return false;
                }

                if (bbtIb + PageSize > fileLength)
                {
                    return false;
                }

                // AMap Valid Flag
                byte amapValid =
                    header[RootAMapValidOffset];

                if (amapValid != 0 &&
                    amapValid != 1 &&
                    amapValid != 2)
                {
                    return false;
                }

                // Encryption
                byte crypt =
                    header[CryptMethodOffset];

                // The same four values that RepairBasicHeaderFields and RepairAllocationMaps keep
                // or normalise to.
                if (crypt != 0 &&
                    crypt != 1 &&
                    crypt != 2 &&
                    crypt != 0x10)
                {
                    return false;
                }

                // BID counters
                ulong bidNextB =
                    ReadUInt64(header, BidNextBOffset);

                if (bidNextB != 0)
                {
                    // BIDs are 4-byte aligned.
                    if ((bidNextB & 0x03) != 0)
                    {
                        return false;
                    }
                }

                ulong bidNextP =
                    ReadUInt64(header, BidNextPOffset);

                if (bidNextP != 0)
                {
                    // Do not reject large values here.
                    if (bidNextP <= 0)
                    {
                        return false;
                    }
                }

                // Full CRC
                uint fullCrc =
                    ReadUInt32(header, FullCrcOffset);

                // Only the full CRC at 524 is compared. Its range 8..523 covers every root field
                // and both BID counters, so any change to them after the CRC was last computed
                // makes this check fail.
                uint computed =
                    PstCrc32.Compute(
                        header,
                        8,
                        BidNextBOffset);

                if (fullCrc != computed)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 1914, "ValidateAdditionalHeaderFields");

                return false;
            }
        }

        /// <summary>
        /// Read-only post-check used by TryRecoverAsync, which only logs the outcome. It checks the
        /// header fields, then each root with ValidateTreeRoot, then the whole BBT tree strictly
        /// and the NBT tree's data references against a block map built from a fresh scan. Each
        /// ValidateTreeRoot call rescans the file, so this makes four full page scans in all. Every
        /// failure is logged with its reason and returns false.
        /// </summary>
        private bool ValidateRecoveredStructure(
        string pstPath,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (FileStream fs =
                    new FileStream(
                        pstPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read))
                {
                    byte[] header = new byte[HeaderSize];

                    int read = ReadExactly(
                        fs,
                        header);

                    if (read != HeaderSize)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: Invalid header length", 1943, "ValidateRecoveredStructure");

                        return false;
                    }

                    if (!ValidateAdditionalHeaderFields(
                        header,
                        (ulong)fs.Length,
                        cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: Header fields invalid", 1953, "ValidateRecoveredStructure");

                        return false;
                    }


                    ulong nbtBid =
                        ReadUInt64(
                            header,
                            RootNbtBidOffset);

                    ulong nbtIb =
                        ReadUInt64(
                            header,
                            RootNbtIbOffset);

                    ulong bbtBid =
                        ReadUInt64(
                            header,
                            RootBbtBidOffset);

                    ulong bbtIb =
                        ReadUInt64(
                            header,
                            RootBbtIbOffset);

                    if (!ValidateTreeRoot(
                        fs,
                        nbtIb,
                        nbtBid,
                        PtypeNbt,
                        cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: NBT root invalid", 1984, "ValidateRecoveredStructure");

                        return false;
                    }

                    if (!ValidateTreeRoot(
                        fs,
                        bbtIb,
                        bbtBid,
                        PtypeBbt,
                        cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: BBT root invalid", 1995, "ValidateRecoveredStructure");

                        return false;
                    }

                    // Scan pages.
                    var nbtPages = ScanPages(
                        fs,
                        PtypeNbt,
                        cancellationToken);

                    var bbtPages = ScanPages(
                        fs,
                        PtypeBbt,
                        cancellationToken);

                    // The block map comes from every scanned BBT leaf, not only those reachable
                    // from the header's BBT root, so NBT references may resolve through pages
                    // outside the chosen tree.
                    var bbtBlocks = BuildBbtBlockMap(fs, bbtPages, cancellationToken);

                    // Reject a header whose BBT yields no usable blocks.
                    if (bbtBlocks.Count == 0)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: No BBT blocks found", 2019, "ValidateRecoveredStructure");

                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    var bbtRoot = new PageCandidate
                    {
                        Bid = bbtBid,
                        Offset = bbtIb,
                        Level = 0
                    };

                    byte[] bbtRootPage = ReadPage(fs, bbtIb);

                    if (bbtRootPage == null)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: BBT root page read failed", 2040, "ValidateRecoveredStructure");

                        return false;
                    }

                    // Level is taken from the root page's own byte 491; the tree checks below do
                    // not read it.
                    bbtRoot.Level = bbtRootPage[491];

                    if (!ValidateCandidateTree(
                        fs,
                        bbtRoot,
                        PtypeBbt,
                        bbtPages,
                        (ulong)fs.Length,
                        cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: BBT tree invalid (invalid page / child BID missing)", 2056, "ValidateRecoveredStructure");

                        return false;
                    }

                    var nbtRoot = new PageCandidate
                    {
                        Bid = nbtBid,
                        Offset = nbtIb,
                        Level = 0
                    };

                    byte[] nbtRootPage =
                        ReadPage(
                            fs,
                            nbtIb);

                    if (nbtRootPage == null)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: NBT root page read failed", 2075, "ValidateRecoveredStructure");

                        return false;
                    }

                    nbtRoot.Level = nbtRootPage[491];

                    // The NBT entries must reference blocks found in the BBT map.
                    if (!ValidateNbtDataReferences(
                        fs,
                        nbtPages,
                        nbtRoot,
                        bbtBlocks,
                        cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateRecoveredStructure failed: NBT data references invalid (missing BBT BID or physical block unavailable)", 2089, "ValidateRecoveredStructure");

                        return false;
                    }

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 2104, "ValidateRecoveredStructure");

                return false;
            }
        }

        /// <summary>
        /// Runs the same single-page checks as IsValidRootReference and then a strict
        /// ValidateCandidateTree walk. It first scans the whole file for pages of the expected
        /// type, because the tree walk accepts a child only when the scan found its BID at the same
        /// offset, which makes every call a full scan. Exceptions other than cancellation are
        /// logged and give false.
        /// </summary>
        private bool ValidateTreeRoot(
            FileStream stream,
            ulong pageOffset,
            ulong expectedBid,
            byte expectedType,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (expectedBid == 0)
                {
                    return false;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                if (pageOffset + PageSize > (ulong)stream.Length)
                {
                    return false;
                }

                byte[] page =
                    ReadPage(
                        stream,
                        pageOffset);

                if (page == null)
                {
                    return false;
                }

                if (!IsValidPage(
                    page,
                    expectedType))
                {
                    return false;
                }

                ulong actualBid =
                    ReadUInt64(
                        page,
                        PageDataSize + 8);

                if (actualBid != expectedBid)
                {
                    return false;
                }

                // A full scan on every call; ValidateRecoveredStructure calls this twice, and
                // RepairCorruptedHeader does too when both header roots pass the quick checks.
                var pages = ScanPages(
                    stream,
                    expectedType,
                    cancellationToken);

                // The root's own BID must be known to the scan; ValidateCandidateTree checks only
                // children against the scan.
                if (!pages.ContainsKey(expectedBid))
                {
                    return false;
                }

                byte level = page[491];

                var candidate = new PageCandidate
                {
                    Bid = expectedBid,
                    Offset = pageOffset,
                    Level = level
                };

                return ValidateCandidateTree(
                    stream,
                    candidate,
                    expectedType,
                    pages,
                    (ulong)stream.Length,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 2204, "ValidateTreeRoot");

                return false;
            }
        }

        /// <summary>
        /// Quick single-page test of a header root: non-zero BID and offset, 512-byte alignment, a
        /// page inside the file, IsValidPage for the expected type, and a trailer BID equal to the
        /// header BID. Children are not examined, so RepairCorruptedHeader runs it before paying
        /// for the scans in ValidateTreeRoot.
        /// </summary>
        private bool IsValidRootReference(
            FileStream stream,
            ulong pageOffset,
            ulong expectedBid,
            byte expectedType,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // BID and offset must both be non-zero.
                if (expectedBid == 0)
                {
                    return false;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                // PST pages are 512-byte aligned.
                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                // Target page must fit inside the file.
                if (pageOffset + PageSize > (ulong)stream.Length)
                {
                    return false;
                }

                byte[] page = ReadPage(
                    stream,
                    pageOffset);

                if (page == null)
                {
                    return false;
                }

                if (!IsValidPage(
                    page,
                    expectedType))
                {
                    return false;
                }

                ulong actualBid =
                    ReadUInt64(
                        page,
                        PageDataSize + 8);

                // Trailer BID must exactly match header BID.
                if (actualBid != expectedBid)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 2273, "IsValidRootReference");

                return false;
            }
        }

        /// <summary>
        /// Linear scan of all pages and collect valid NBT/BBT pages.
        /// </summary>
        private Dictionary<ulong, ulong> ScanPages(
        FileStream stream,
        byte expectedType,
        CancellationToken cancellationToken)
        {
            // Walks offsets 512, 1024 and so on while a whole page fits, skipping offset 0 where
            // the header lives, and keeps pages passing the same tests as IsValidPage. The result
            // maps trailer BID to offset, and when two pages share a BID the lower offset wins.
            // Example: a 2,000-byte file is probed at 512 and 1024 only, since 1536 + 512 exceeds
            // 2,000. An exception returns an empty map, which callers treat as no pages found.
            try
            {
                Dictionary<ulong, ulong> result = new Dictionary<ulong, ulong>();

                // One buffer is reused for every offset; only numbers are copied out of it before
                // the next read overwrites it.
                byte[] page = new byte[PageSize];

                for (long offset = PageSize; offset + PageSize <= stream.Length; offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position = offset;

                    int read = ReadExactly(stream, page);

                    // A short read ends the scan because offsets only grow; ScanPagesTolerant
                    // skips that offset and continues instead.
                    if (read != PageSize)
                    {
                        break;
                    }

                    byte pageType = page[PageTrailerOffset];

                    if (pageType != expectedType)
                    {
                        continue;
                    }

                    if (page[PageTrailerOffset + 1] != pageType)
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte maxEntryCount = page[489];

                    byte entrySize = page[490];

                    byte level = page[491];

                    if (entryCount == 0 || entryCount > maxEntryCount)
                    {
                        continue;
                    }

                    if (level == 0)
                    {
                        if (expectedType == PtypeNbt && entrySize != 32)
                        {
                            continue;
                        }

                        if (expectedType == PtypeBbt && entrySize != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (entrySize != 24)
                        {
                            continue;
                        }
                    }

                    ulong bid = ReadUInt64(page, PageDataSize + 8);

                    if (bid == 0)
                    {
                        continue;
                    }

                    // The CRC is computed after the cheaper byte checks, so it runs only for pages
                    // that already look like the requested type.
                    uint computed =
                        PstCrc32.Compute(
                            page,
                            0,
                            PageDataSize);

                    uint actual =
                        ReadUInt32(
                            page,
                            PageDataSize + 4);

                    if (computed != actual)
                    {
                        continue;
                    }

                    // First occurrence wins; later pages carrying the same BID are ignored, so the
                    // lowest offset is what callers see.
                    if (!result.ContainsKey(bid))
                    {
                        result.Add(bid, (ulong)offset);
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 2417, "ScanPages");

                return new Dictionary<ulong, ulong>();
            }
        }

        /// <summary>
        /// Same walk and structural filters as ScanPages but without the CRC test, so pages with
        /// damaged contents but intact type bytes, counts, entry size and BID are still found. It
        /// bounds the walk by the fileLength argument instead of the stream length, skips short
        /// reads instead of stopping, and on an exception returns whatever it had already
        /// collected.
        /// </summary>
        private Dictionary<ulong, ulong> ScanPagesTolerant(
        FileStream stream,
        byte expectedType,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            Dictionary<ulong, ulong> result =
                new Dictionary<ulong, ulong>();

            try
            {
                if (stream == null || fileLength < PageSize)
                {
                    return result;
                }

                byte[] page = new byte[PageSize];

                for (ulong offset = PageSize;
                    offset + PageSize <= fileLength;
                    offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position =
                        checked((long)offset);

                    int bytesRead =
                        ReadExactly(stream, page);

                    if (bytesRead != PageSize)
                    {
                        continue;
                    }

                    byte pageType =
                        page[PageTrailerOffset];

                    if (pageType != expectedType)
                    {
                        continue;
                    }

                    if (page[PageTrailerOffset + 1] != expectedType)
                    {
                        continue;
                    }

                    byte entryCount =
                        page[488];

                    byte maxEntryCount =
                        page[489];

                    byte entrySize =
                        page[490];

                    byte level =
                        page[491];

                    // Basic sanity.
                    if (entryCount == 0 ||
                        entryCount > maxEntryCount)
                    {
                        continue;
                    }

                    // Leaf pages.
                    if (level == 0)
                    {
                        if (expectedType == PtypeNbt &&
                            entrySize != 32)
                        {
                            continue;
                        }

                        if (expectedType == PtypeBbt &&
                            entrySize != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Intermediate pages.
                        if (entrySize != 24)
                        {
                            continue;
                        }
                    }

                    ulong bid =
                        ReadUInt64(
                            page,
                            PageDataSize + 8);

                    if (bid == 0)
                    {
                        continue;
                    }

                    // CRC is intentionally not enforced
                    // in tolerant mode.

                    if (!result.ContainsKey(bid))
                    {
                        result.Add(bid, offset);
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "ScanPagesTolerant failed: " + ex,
                    2513,
                    "ScanPagesTolerant");

                return result;
            }
        }

        /// <summary>
        /// Tolerant counterpart of GetRootCandidates. Pages are read again without IsValidPage, so
        /// CRC mismatches are accepted, and the type, count and size checks are repeated here. Each
        /// candidate gets Score = entry count + 100 × level, which TryTolerantRootRecovery adds
        /// into pair scores. Example: a level-1 page with 12 entries scores 112. Only the deepest
        /// level is returned, and an exception returns the candidates gathered so far.
        /// </summary>
        private List<PageCandidate> GetRootCandidatesTolerant(
        FileStream stream,
        Dictionary<ulong, ulong> pages,
        byte expectedType,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            List<PageCandidate> candidates =
                new List<PageCandidate>();

            try
            {
                int bestLevel = -1;

                foreach (KeyValuePair<ulong, ulong> kvp in pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            kvp.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    byte pageType =
                        page[PageTrailerOffset];

                    byte entryCount =
                        page[488];

                    byte maxEntryCount =
                        page[489];

                    byte entrySize =
                        page[490];

                    byte level =
                        page[491];

                    // Must match the requested
                    // NBT/BBT page type.
                    if (pageType != expectedType)
                    {
                        continue;
                    }

                    if (page[PageTrailerOffset + 1] != expectedType)
                    {
                        continue;
                    }

                    // Basic sanity.
                    if (entryCount == 0 ||
                        entryCount > maxEntryCount)
                    {
                        continue;
                    }

                    // Leaf pages have fixed
                    // index sizes.
                    if (level == 0)
                    {
                        if (expectedType == PtypeNbt &&
                            entrySize != 32)
                        {
                            continue;
                        }

                        if (expectedType == PtypeBbt &&
                            entrySize != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Intermediate pages
                        // use 24-byte references.
                        if (entrySize != 24)
                        {
                            continue;
                        }
                    }

                    // Candidate must actually
                    // exist inside the file.
                    if (kvp.Value + PageSize > fileLength)
                    {
                        continue;
                    }

                    ulong bid =
                        ReadUInt64(
                            page,
                            PageDataSize + 8);

                    // Trailer BID must be valid.
                    if (bid == 0)
                    {
                        continue;
                    }

                    PageCandidate candidate =
                        new PageCandidate
                        {
                            Bid = bid,
                            Offset = kvp.Value,
                            Ib = kvp.Value,
                            Level = level,
                            PageType = expectedType,
                            IsValid = true,
                            Score =
                                entryCount +
                                (level * 100)
                        };

                    // Prefer the deepest
                    // roots first.
                    if (level > bestLevel)
                    {
                        bestLevel = level;

                        candidates.Clear();
                    }

                    if (level == bestLevel)
                    {
                        candidates.Add(candidate);
                    }
                }

                return candidates;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                .CLogger
                .GetObject()
                .WriteLog(
                    "GetRootCandidatesTolerant failed: " + ex,
                    2608,
                    "GetRootCandidatesTolerant");

                return candidates;
            }
        }

        /// <summary>
        /// Lenient tree check: a page passes when at least one of its leaf entries looks plausible
        /// or at least one child subtree passes, so damaged branches are skipped instead of failing
        /// the whole tree.
        /// </summary>
        private bool ValidateCandidateTreeTolerant(
        FileStream stream,
        PageCandidate candidate,
        byte expectedType,
        Dictionary<ulong, ulong> knownPages,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                HashSet<ulong> visited =
                    new HashSet<ulong>();

                return ValidateCandidateTreeTolerantNode(
                    stream,
                    candidate.Offset,
                    candidate.Bid,
                    expectedType,
                    knownPages,
                    fileLength,
                    visited,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "ValidateCandidateTreeTolerant failed: " + ex,
                        2641,
                        "ValidateCandidateTreeTolerant");

                return false;
            }
        }

        /// <summary>
        /// Unlike ValidateCandidateTreeNode, pages are not CRC-checked, and children unknown to the
        /// scan are still followed as long as they are aligned and inside the file; a child that
        /// the scan does know must sit at the scanned offset. A leaf passes when any entry is
        /// plausible: a BBT entry with non-zero BID, offset and size ending inside the file, or an
        /// NBT entry with a non-zero NID that fits in 32 bits.
        /// </summary>
        private bool ValidateCandidateTreeTolerantNode(
            FileStream stream,
            ulong pageOffset,
            ulong expectedBid,
            byte expectedType,
            Dictionary<ulong, ulong> knownPages,
            ulong fileLength,
            HashSet<ulong> visited,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (pageOffset == 0)
                {
                    return false;
                }

                if (pageOffset + PageSize > fileLength)
                {
                    return false;
                }

                if ((pageOffset % PageSize) != 0)
                {
                    return false;
                }

                // Prevent recursion loops.
                if (!visited.Add(pageOffset))
                {
                    // When Add fails the offset is already in the set, so this returns true: a
                    // revisited page counts as valid without being read again.
                    return visited.Contains(pageOffset);
                }

                byte[] page = ReadPage(stream, pageOffset);

                if (page == null)
                {
                    return false;
                }

                // Page type and its duplicate in the trailer.
                byte trailerPageType = page[PageTrailerOffset];
                // Trailer fields are read directly by position, 497 for the repeated type and 504
                // for the BID, without IsValidPage and so without the CRC test.
                byte trailerPageTypeRepeat = page[497];

                ulong trailerBid = ReadUInt64(page, 504);

                byte entryCount = page[488];
                byte maxEntryCount = page[489];
                byte entrySize = page[490];
                byte level = page[491];

                if (trailerPageType != expectedType)
                {
                    return false;
                }

                if (trailerPageTypeRepeat != expectedType)
                {
                    return false;
                }

                if (trailerBid != expectedBid)
                {
                    return false;
                }

                if (trailerBid == 0)
                {
                    return false;
                }

                if (entryCount == 0 || entryCount > maxEntryCount)
                {
                    return false;
                }

                // Intermediate pages use 24-byte entries.
                if (level > 0 && entrySize != 24)
                {
                    return false;
                }

                // Leaf pages
                if (level == 0)
                {
                    // NBT leaf
                    if (expectedType == PtypeNbt && entrySize != 32)
                    {
                        return false;
                    }

                    // BBT leaf
                    if (expectedType == PtypeBbt && entrySize != 24)
                    {
                        return false;
                    }

                    int validEntries = 0;

                    for (int i = 0; i < entryCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int itemOffset = i * entrySize;

                        // Reading stops, without rejecting the page, at the first entry that would
                        // cross byte 496; entries counted before that still count.
                        if (itemOffset + entrySize > PageDataSize)
                        {
                            break;
                        }

                        if (expectedType == PtypeBbt)
                        {
                            // BBT leaf entry
                            // BID : 0..7
                            // IB  : 8..15
                            // cb  : 16..17

                            ulong bid =
                                ReadUInt64(page, itemOffset);

                            ulong ib =
                                ReadUInt64(page, itemOffset + 8);

                            ushort cb =
                                ReadUInt16(page, itemOffset + 16);

                            if (bid == 0 || ib == 0 || cb == 0)
                            {
                                continue;
                            }

                            // Catches ib + cb wrapping past ulong.MaxValue before the end-of-file
                            // comparison.
                            if (ib + cb < ib)
                            {
                                continue;
                            }

                            if (ib + cb > fileLength)
                            {
                                continue;
                            }

                            validEntries++;
                        }
                        else
                        {
                            // NBT leaf entry
                            // NID : 0..7
                            ulong nid =
                                ReadUInt64(page, itemOffset);

                            // NIDs fit in 32 bits.
                            if (nid == 0 || (nid >> 32) != 0)
                            {
                                continue;
                            }

                            validEntries++;
                        }
                    }

                    // One plausible entry is enough for a leaf to pass.
                    return validEntries > 0;
                }

                // Intermediate pages
                // Key          : 0..7
                // Child BID    : 8..15
                // Child offset : 16..23

                int childValidCount = 0;

                for (int i = 0; i < entryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int itemOffset = i * entrySize;

                    // As in leaves, an entry that would cross byte 496 ends the loop; the children
                    // already validated decide the result.
                    if (itemOffset + 24 > PageDataSize)
                    {
                        break;
                    }

                    ulong childBid =
                        ReadUInt64(page, itemOffset + 8);

                    ulong childOffset =
                        ReadUInt64(page, itemOffset + 16);

                    if (childBid == 0 || childOffset == 0)
                    {
                        continue;
                    }

                    // Child offsets are always 512-byte aligned.
                    if ((childOffset % PageSize) != 0)
                    {
                        continue;
                    }

                    if (childOffset + PageSize > fileLength)
                    {
                        continue;
                    }

                    // If a child BID already exists in the scan,
                    // it must resolve to the exact same offset.
                    if (knownPages.TryGetValue(childBid, out ulong knownOffset))
                    {
                        if (knownOffset != childOffset)
                        {
                            continue;
                        }
                    }

                    if (ValidateCandidateTreeTolerantNode(
                        stream,
                        childOffset,
                        childBid,
                        expectedType,
                        knownPages,
                        fileLength,
                        visited,
                        cancellationToken))
                    {
                        childValidCount++;
                    }
                }

                return childValidCount > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "ValidateCandidateTreeTolerantNode failed: " + ex,
                        2790,
                        "ValidateCandidateTreeTolerantNode");

                return false;
            }
        }

        /// <summary>
        /// Last-resort root search used when the strict scans or strict pairing fail. It rescans
        /// with ScanPagesTolerant, builds a block map without readability checks, and pairs the
        /// deepest tolerant candidates. A BBT root must pass the tolerant tree check and an NBT
        /// root must pass it or ValidateNbtDataReferences. On success it writes roots, BID counters
        /// and both header CRCs into the buffer; false means no pair qualified or a scan found
        /// nothing.
        /// </summary>
        private bool TryTolerantRootRecovery(
        FileStream stream,
        byte[] header,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                Dictionary<ulong, ulong> nbtPages =
                    ScanPagesTolerant(
                        stream,
                        PtypeNbt,
                        fileLength,
                        cancellationToken);

                Dictionary<ulong, ulong> bbtPages =
                    ScanPagesTolerant(
                        stream,
                        PtypeBbt,
                        fileLength,
                        cancellationToken);

                if (nbtPages.Count == 0 || bbtPages.Count == 0)
                {
                    return false;
                }

                // Built without readability checks, so NBT references here can resolve to blocks
                // whose bytes were never read.
                Dictionary<ulong, ulong> bbtBlocks =
                    BuildTolerantBbtBlockMap(
                        stream,
                        bbtPages,
                        fileLength,
                        cancellationToken);

                List<PageCandidate> nbtCandidates =
                    GetRootCandidatesTolerant(
                        stream,
                        nbtPages,
                        PtypeNbt,
                        fileLength,
                        cancellationToken);

                List<PageCandidate> bbtCandidates =
                    GetRootCandidatesTolerant(
                        stream,
                        bbtPages,
                        PtypeBbt,
                        fileLength,
                        cancellationToken);

                PageCandidate bestNbt = null;
                PageCandidate bestBbt = null;

                int bestScore = int.MinValue;

                foreach (PageCandidate bbt in bbtCandidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only BBT roots passing the tolerant tree check are paired; unlike the NBT
                    // side there is no data-reference alternative for them.
                    if (!ValidateCandidateTreeTolerant(
                        stream,
                        bbt,
                        PtypeBbt,
                        bbtPages,
                        fileLength,
                        cancellationToken))
                    {
                        continue;
                    }

                    foreach (PageCandidate nbt in nbtCandidates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        bool nbtStructurallyValid =
                            ValidateCandidateTreeTolerant(
                                stream,
                                nbt,
                                PtypeNbt,
                                nbtPages,
                                fileLength,
                                cancellationToken);

                        bool nbtPhysicalValid =
                            ValidateNbtDataReferences(
                                stream,
                                nbtPages,
                                nbt,
                                bbtBlocks,
                                cancellationToken);

                        if (!(nbtStructurallyValid || nbtPhysicalValid))
                        {
                            continue;
                        }

                        int combinedScore =
                            nbt.Score + bbt.Score;

                        // Reward structural validity and
                        // physical BBT correlation.
                        if (nbtStructurallyValid)
                        {
                            combinedScore += 250;
                        }

                        if (nbtPhysicalValid)
                        {
                            combinedScore += 500;
                        }

                        // Levels count twice, once inside each Score and once here. Example: an
                        // NBT root at level 1 with 10 entries (Score 110) and a BBT root at level
                        // 1 with 8 entries (Score 108), both NBT tests passing, give 110 + 108 +
                        // 250 + 500 + 100 + 100 = 1168.
                        combinedScore += nbt.Level * 100;

                        combinedScore += bbt.Level * 100;

                        // Strictly greater, so ties keep the earlier pair in candidate order.
                        if (combinedScore > bestScore)
                        {
                            bestScore = combinedScore;

                            bestNbt = nbt;

                            bestBbt = bbt;
                        }
                    }
                }

                if (bestNbt == null || bestBbt == null)
                {
                    IxsaTra.loggers
                        .CLogger
                        .GetObject()
                        .WriteLog(
                            "TOLERANT ROOT RECOVERY FAILED | No structurally usable NBT/BBT pair was found.",
                            2917,
                            "TryTolerantRootRecovery");

                    return false;
                }

                WriteUInt64(
                    header,
                    RootNbtBidOffset,
                    bestNbt.Bid);

                WriteUInt64(
                    header,
                    RootNbtIbOffset,
                    bestNbt.Offset);

                WriteUInt64(
                    header,
                    RootBbtBidOffset,
                    bestBbt.Bid);

                WriteUInt64(
                    header,
                    RootBbtIbOffset,
                    bestBbt.Offset);

                ulong bidNextB =
                    RecoverBidNextB(
                        stream,
                        bbtPages,
                        cancellationToken);

                if (bidNextB != 0)
                {
                    WriteUInt64(
                        header,
                        BidNextBOffset,
                        bidNextB);
                }

                ulong bidNextP =
                    RecoverBidNextP(
                        nbtPages,
                        bbtPages);

                if (bidNextP != 0)
                {
                    WriteUInt64(
                        header,
                        BidNextPOffset,
                        bidNextP);
                }

                // Recomputed here because this method is reached from AdvancedRecoverPst and
                // TryAdvancedRootRecovery as well as from RepairCorruptedHeader, and the root
                // fields just written lie inside both CRC ranges.
                RecalculateHeaderCrc(header);

                IxsaTra.loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "TOLERANT ROOT RECOVERY SUCCESS | " +
                        "NBT BID=0x" + bestNbt.Bid.ToString("X") +
                        " | NBT IB=0x" + bestNbt.Offset.ToString("X") +
                        " | BBT BID=0x" + bestBbt.Bid.ToString("X") +
                        " | BBT IB=0x" + bestBbt.Offset.ToString("X") +
                        " | Score=" + bestScore,
                        2944,
                        "TryTolerantRootRecovery");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "TryTolerantRootRecovery failed: " + ex,
                        2961,
                        "TryTolerantRootRecovery");

                return false;
            }
        }

        /// <summary>
        /// Deletes the file when present. Failures, for example a file held open elsewhere, are
        /// logged and swallowed, so callers cannot tell whether a stale output remains.
        /// </summary>
        private static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 2981, "DeleteFile");
            }
        }

        /// <summary>
        /// Performs a non-destructive advanced recovery using rebuilt NBT/BBT page
        /// references. Does not modify the original source file. Produces a new recovered PST.
        /// </summary>
        public async Task<string> TryAdvancedRecoveryAsync(
        string sourcePath,
        string recoveryFolder,
        string fileName,
        CancellationToken cancellationToken)
        {
            // Writes recoveryFolder/fileName_AdvancedRecovered.pst through AdvancedRecoverPst on a
            // pool thread and returns its path, or null after deleting any output when recovery
            // fails or the file is shorter than a header. Roots cached by an earlier
            // TryRecoverAsync on this instance are reused inside AdvancedRecoverPst when they came
            // from the strict search.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    return null;
                }


                if (string.IsNullOrWhiteSpace(recoveryFolder))
                {
                    return null;
                }

                Directory.CreateDirectory(recoveryFolder);

                string outputPath = Path.Combine(
                recoveryFolder,
                fileName + "_AdvancedRecovered.pst");

                DeleteFile(outputPath);

                bool recovered = await Task.Run(
                () => AdvancedRecoverPst(sourcePath, outputPath, cancellationToken),
                cancellationToken);

                if (!recovered || !File.Exists(outputPath))
                {
                    DeleteFile(outputPath);

                    return null;
                }

                cancellationToken.ThrowIfCancellationRequested();

                FileInfo info = new FileInfo(outputPath);

                if (info.Length < HeaderSize)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                // ValidateRecoveredStructure is intentionally not run here;
                // the caller validates the recovered file.

                return outputPath;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                "TryAdvancedRecoveryAsync failed: " + ex,
                3061,
                "TryAdvancedRecoveryAsync");

                return null;
            }
        }


        /// <summary>
        /// Builds a new file from the source: the first 564 bytes are replaced by a repaired header
        /// and every later byte is copied unchanged, so the output keeps the source's length and
        /// page offsets. The header is normalised, the file is scanned strictly, and then either
        /// strictly validated cached roots are reused or TryAdvancedRootRecovery and then
        /// TryTolerantRootRecovery search for roots; both CRCs are recomputed last. False when the
        /// header is short, a strict scan finds nothing, no roots are found or the output path has
        /// no directory.
        /// </summary>
        private bool AdvancedRecoverPst(string sourcePath, string outputPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!File.Exists(sourcePath))
                {
                    return false;
                }

                using (FileStream src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ulong fileLen = checked((ulong)src.Length);

                    if (fileLen < (ulong)HeaderSize)
                    {
                        return false;
                    }

                    byte[] header = new byte[HeaderSize];

                    if (ReadExactly(src, header) != HeaderSize)
                    {
                        return false;
                    }

                    // Start from a normalized header.
                    RepairBasicHeaderFields(header, fileLen);

                    cancellationToken.ThrowIfCancellationRequested();

                    var nbtPages = ScanPages(src, PtypeNbt, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    var bbtPages = ScanPages(src, PtypeBbt, cancellationToken);

                    // Returning here means the tolerant search below is not reached for a file
                    // whose strict scan finds no pages of one type.
                    if (nbtPages.Count == 0 || bbtPages.Count == 0)
                    {
                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    bool rootsRecovered;

                    // Validated roots from an earlier NBT/BBT repair are kept
                    // instead of running root discovery again.
                    if (_hasRepairedRoots &&
                        _repairedRootsValidated &&
                        _repairedNbtBid != 0 &&
                        _repairedNbtIb != 0 &&
                        _repairedBbtBid != 0 &&
                        _repairedBbtIb != 0 &&
                        _repairedNbtIb < fileLen &&
                        _repairedBbtIb < fileLen)
                    {
                        // The cached offsets are compared only with this file's length. They were
                        // chosen on the file RepairNbtAndBbtCorruption last repaired and are
                        // written here without reading the pages they point to.
                        WriteUInt64(
                            header,
                            RootNbtBidOffset,
                            _repairedNbtBid);

                        WriteUInt64(
                            header,
                            RootNbtIbOffset,
                            _repairedNbtIb);

                        WriteUInt64(
                            header,
                            RootBbtBidOffset,
                            _repairedBbtBid);

                        WriteUInt64(
                            header,
                            RootBbtIbOffset,
                            _repairedBbtIb);

                        rootsRecovered = true;

                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "ADVANCED RECOVERY | Existing repaired NBT/BBT roots preserved | " +
                            "NBT BID=0x" + _repairedNbtBid.ToString("X") +
                            " | NBT IB=0x" + _repairedNbtIb.ToString("X") +
                            " | BBT BID=0x" + _repairedBbtBid.ToString("X") +
                            " | BBT IB=0x" + _repairedBbtIb.ToString("X"),
                            3153,
                            "AdvancedRecoverPst");
                    }
                    else
                    {
                        // Strict search first; if it fails, the tolerant search rescans the file
                        // without CRC checks.
                        rootsRecovered = TryAdvancedRootRecovery(
                            src,
                            header,
                            fileLen,
                            nbtPages,
                            bbtPages,
                            cancellationToken);

                        if (!rootsRecovered)
                        {
                            // Tolerant scan fallback.
                            rootsRecovered = TryTolerantRootRecovery(
                                src,
                                header,
                                fileLen,
                                cancellationToken);
                        }
                    }

                    if (!rootsRecovered)
                    {
                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Computed after all field writes, including those of the reuse branch, which
                    // does not compute the CRCs itself.
                    RecalculateHeaderCrc(header);

                    // Defensive directory check before creating output.
                    string outDir = Path.GetDirectoryName(outputPath);

                    if (string.IsNullOrWhiteSpace(outDir))
                    {
                        return false;
                    }

                    Directory.CreateDirectory(outDir);

                    DeleteFile(outputPath);

                    // FileMode.Create truncates any existing file, and FileShare.None keeps other
                    // handles out while it is written.
                    using (FileStream dst = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        dst.Write(header, 0, header.Length);

                        // Copying restarts at 564 so the original header bytes are not written
                        // again; the page data keeps its offsets, which the new root fields depend
                        // on.
                        src.Position = HeaderSize;

                        CopyStream(src, dst, cancellationToken);

                        // Flush(true) asks the operating system to write its buffers to disk
                        // before success is reported.
                        dst.Flush(true);

                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "AdvancedRecoverPst failed: " + ex,
                    3242,
                    "AdvancedRecoverPst");

                return false;
            }
        }

        /// <summary>
        /// Root search over scan results supplied by the caller. It builds a strict block map,
        /// falling back to the unverified map when empty, takes the deepest candidates and keeps
        /// the best pair whose BBT passes the strict tree check and whose NBT passes it or resolves
        /// data references; since candidates carry Score 0 and one level, that is the first such
        /// pair. Otherwise FindFallbackRootPair is used, and missing candidates send the work to
        /// TryTolerantRootRecovery. Success writes roots, counters and both CRCs into the buffer.
        /// </summary>
        private bool TryAdvancedRootRecovery(
        FileStream stream,
        byte[] header,
        ulong fileLength,
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> bbtPages,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null || header == null || header.Length < HeaderSize || nbtPages == null || bbtPages == null || nbtPages.Count == 0 || bbtPages.Count == 0)
                {
                    return false;
                }

                // Build BBT block map used to validate NBT data BIDs.
                var bbtBlocks = BuildBbtBlockMap(stream, bbtPages, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                // An empty strict map, for example when no block start could be read, is replaced
                // by the unverified map so NBT references can still be checked.
                if (bbtBlocks.Count == 0)
                {
                    bbtBlocks = BuildTolerantBbtBlockMap(
                        stream,
                        bbtPages,
                        fileLength,
                        cancellationToken);

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "ADVANCED ROOT RECOVERY | Using tolerant BBT map | Entries=" +
                        bbtBlocks.Count,
                        3289,
                        "TryAdvancedRootRecovery");
                }

                var nbtCandidates = GetRootCandidates(stream, nbtPages, PtypeNbt, fileLength, cancellationToken);

                var bbtCandidates = GetRootCandidates(stream, bbtPages, PtypeBbt, fileLength, cancellationToken);

                if (nbtCandidates.Count == 0 || bbtCandidates.Count == 0)
                {
                    // Last resort: tolerant discovery.
                    return TryTolerantRootRecovery(stream, header, fileLength, cancellationToken);
                }

                PageCandidate bestNbt = null;

                PageCandidate bestBbt = null;

                int bestComboScore = int.MinValue;

                foreach (var bbt in bbtCandidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!ValidateCandidateTree(stream, bbt, PtypeBbt, bbtPages, fileLength, cancellationToken))
                    {
                        continue;
                    }

                    foreach (var nbt in nbtCandidates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        bool nbtValid = ValidateCandidateTree(stream, nbt, PtypeNbt, nbtPages, fileLength, cancellationToken);

                        // Also accept NBT candidates whose data references resolve
                        // through the recovered BBT block map.
                        bool nbtPhysicalValid = ValidateNbtDataReferences(stream, nbtPages, nbt, bbtBlocks, cancellationToken);

                        if (!(nbtValid || nbtPhysicalValid))
                        {
                            continue;
                        }

                        int combo = nbt.Score + bbt.Score;

                        // Reward deep, valid roots heavily.
                        if (nbt.Level > 0)
                        {
                            // Guarded by Level > 0, but a level-0 root would add nothing anyway,
                            // so this score equals the one TryRecoverRootReferences computes.
                            combo += nbt.Level * 100;
                        }

                        if (bbt.Level > 0)
                        {
                            combo += bbt.Level * 100;
                        }

                        if (bestNbt == null ||
                            bestBbt == null ||
                            combo > bestComboScore)
                        {
                            bestNbt = nbt;

                            bestBbt = bbt;

                            bestComboScore = combo;
                        }
                    }
                }

                if (bestNbt == null || bestBbt == null)
                {
                    // Same fallback as in TryRecoverRootReferences; here its score is also carried
                    // into the success log.
                    var fallback = FindFallbackRootPair(
                        stream,
                        nbtCandidates,
                        bbtCandidates,
                        nbtPages,
                        bbtPages,
                        bbtBlocks,
                        fileLength,
                        cancellationToken);

                    if (fallback.Nbt != null &&
                        fallback.Bbt != null &&
                        fallback.Score != int.MinValue)
                    {
                        bestNbt = fallback.Nbt;
                        bestBbt = fallback.Bbt;
                        bestComboScore = fallback.Score;

                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "ADVANCED ROOT RECOVERY FALLBACK | Using highest-scoring unvalidated root pair. NBT BID=0x" +
                            bestNbt.Bid.ToString("X") +
                            " BBT BID=0x" +
                            bestBbt.Bid.ToString("X") +
                            " Score=" +
                            bestComboScore,
                            3448,
                            "TryAdvancedRootRecovery");
                    }
                    else
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "ADVANCED ROOT RECOVERY FAILED | No mutually valid NBT/BBT pair was found.",
                            3457,
                            "TryAdvancedRootRecovery");

                        return false;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                WriteUInt64(header, RootNbtBidOffset, bestNbt.Bid);

                WriteUInt64(header, RootNbtIbOffset, bestNbt.Offset);

                WriteUInt64(header, RootBbtBidOffset, bestBbt.Bid);

                WriteUInt64(header, RootBbtIbOffset, bestBbt.Offset);

                // Recover BID counters too.
                ulong bidNextB = RecoverBidNextB(stream, bbtPages, cancellationToken);

                if (bidNextB != 0)
                {
                    WriteUInt64(header, BidNextBOffset, bidNextB);
                }

                ulong bidNextP = RecoverBidNextP(nbtPages, bbtPages);

                if (bidNextP != 0)
                {
                    WriteUInt64(header, BidNextPOffset, bidNextP);
                }

                // Recomputed here so the buffer is consistent on return; AdvancedRecoverPst and
                // RecoverPhysicalBlocks compute the CRCs again after their own later writes.
                RecalculateHeaderCrc(header);

                IxsaTra.loggers.CLogger.GetObject().WriteLog("ADVANCED ROOT RECOVERY SUCCESS | NBT BID=" + bestNbt.Bid.ToString("X16") + " | NBT IB=" + bestNbt.Offset.ToString("X") + " | BBT BID=" + bestBbt.Bid.ToString("X16") + " | BBT IB=" + bestBbt.Offset.ToString("X") + " | PairScore=" + bestComboScore, 3519, "TryAdvancedRootRecovery");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("TryAdvancedRootRecovery failed: " + ex, 3543, "TryAdvancedRootRecovery");

                return false;
            }
        }


        /// <summary>
        /// Picks, among candidates passing the strict ValidateCandidateTree check, the one with the
        /// highest level and then the highest Score; the first one wins ties. Returns null when
        /// none passes or on an error.
        /// </summary>
        private PageCandidate SelectBestRootCandidate(FileStream stream, List<PageCandidate> candidates, byte expectedType, Dictionary<ulong, ulong> pages, ulong fileLength, CancellationToken cancellationToken)
        {
            try
            {
                PageCandidate best = null;

                foreach (var c in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (ValidateCandidateTree(stream, c, expectedType, pages, fileLength, cancellationToken))
                    {
                        if (best == null ||
                            c.Level > best.Level ||
                            (c.Level == best.Level && c.Score > best.Score))
                        {
                            best = c;
                        }
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("SelectBestRootCandidate failed: " + ex, 3598, "SelectBestRootCandidate");

                return null;
            }
        }

        /// <summary>
        /// Recomputes both header checksums from the current buffer: the partial one over bytes
        /// 8..478 stored at 4, and the full one over bytes 8..523 stored at 524. Neither stored
        /// value lies in either range, so the two may run in any order, but both must follow every
        /// other header write. Errors are logged and rethrown.
        /// </summary>
        private void RecalculateHeaderCrc(byte[] header)
        {
            try
            {
                if (header == null || header.Length < HeaderSize)
                {
                    return;
                }

                // Partial header CRC, stored at offset 4.
                uint crc32 = PstCrc32.Compute(header, 8, 471);

                WriteUInt32(header, HeaderCrcOffset, crc32);

                // Full header CRC up to BID_NextB, stored at offset 524.
                uint fullCrc = PstCrc32.Compute(header, 8, BidNextBOffset);

                WriteUInt32(header, FullCrcOffset, fullCrc);
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("RecalculateHeaderCrc failed: " + ex, 3644, "RecalculateHeaderCrc");

                throw;
            }
        }

        /// <summary>
        /// Copies from the source's current position to its end in 1 MiB chunks, checking
        /// cancellation before each read; callers position the source first. Errors are logged and
        /// rethrown, so the caller's catch reports failure and a partial copy is never reported as
        /// success.
        /// </summary>
        private void CopyStream(FileStream source, FileStream destination, CancellationToken cancellationToken)
        {
            try
            {
                const int BufferSize = 1024 * 1024;

                byte[] buffer = new byte[BufferSize];

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int bytesRead = source.Read(buffer, 0, buffer.Length);

                    if (bytesRead <= 0)
                    {
                        break;
                    }

                    destination.Write(buffer, 0, bytesRead);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("CopyStream failed: " + ex, 3691, "CopyStream");

                throw;
            }
        }

        /// <summary>
        /// Writes a copy of the PST with a rebuilt header whose roots and
        /// BID counters come from the scanned NBT/BBT pages.
        /// </summary>
        public async Task<string> TryPhysicalBlockRecoveryAsync(
        string sourcePath,
        string recoveryFolder,
        string fileName,
        CancellationToken cancellationToken)
        {
            // Same shape as TryAdvancedRecoveryAsync, but runs RecoverPhysicalBlocks and names the
            // output fileName_PhysicalRecovered.pst. recoveryFolder is not checked first: a null
            // or blank value makes Directory.CreateDirectory throw, and the general catch turns
            // that into null.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath) ||
                    !File.Exists(sourcePath))
                {
                    return null;
                }

                Directory.CreateDirectory(recoveryFolder);

                string outputPath = Path.Combine(
                    recoveryFolder,
                    fileName + "_PhysicalRecovered.pst");

                DeleteFile(outputPath);

                bool recovered = await Task.Run(
                    () => RecoverPhysicalBlocks(
                        sourcePath,
                        outputPath,
                        cancellationToken),
                    cancellationToken);

                if (!recovered || !File.Exists(outputPath))
                {
                    DeleteFile(outputPath);

                    return null;
                }

                FileInfo info = new FileInfo(outputPath);

                if (info.Length < HeaderSize)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                // ValidateRecoveredStructure is intentionally not run here;
                // the caller validates the recovered file.

                return outputPath;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "TryPhysicalBlockRecoveryAsync failed: " + ex,
                    3760,
                    "TryPhysicalBlockRecoveryAsync");

                return null;
            }
        }

        /// <summary>
        /// Rebuilds the header from the source PST and writes it, followed by
        /// the unchanged page data, to the output path.
        /// </summary>
        private bool RecoverPhysicalBlocks(
        string sourcePath,
        string outputPath,
        CancellationToken cancellationToken)
        {
            // Differs from AdvancedRecoverPst in three ways: cached roots are reused even when
            // they did not come from the strict search, an incomplete page scan is tolerated when
            // such roots exist, and without them TryAdvancedRootRecovery runs only after strict
            // candidates of both types have been found. The strict BBT block map is also built and
            // pruned with RemoveInvalidBbtBlocks. The output is the rebuilt header followed by the
            // source bytes from 564 onwards.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (FileStream src = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    ulong fileLen = checked((ulong)src.Length);

                    if (fileLen < (ulong)HeaderSize)
                    {
                        return false;
                    }

                    byte[] header = new byte[HeaderSize];

                    if (ReadExactly(src, header) != HeaderSize)
                    {
                        return false;
                    }

                    // Snapshot roots from an earlier NBT/BBT repair.
                    ulong repairedNbtBid =
                        _repairedNbtBid;

                    ulong repairedNbtIb =
                        _repairedNbtIb;

                    ulong repairedBbtBid =
                        _repairedBbtBid;

                    ulong repairedBbtIb =
                        _repairedBbtIb;

                    // Requires every field to be non-zero and both offsets inside the file, but
                    // not _repairedRootsValidated, so roots chosen by the unvalidated fallback in
                    // RepairNbtAndBbtCorruption are used here too.
                    bool hasRepairedRoots =
                        _hasRepairedRoots &&
                        repairedNbtBid != 0 &&
                        repairedNbtIb != 0 &&
                        repairedBbtBid != 0 &&
                        repairedBbtIb != 0 &&
                        repairedNbtIb < fileLen &&
                        repairedBbtIb < fileLen;

                    // RepairBasicHeaderFields leaves bytes 216..247 alone, so neither the source
                    // header's roots nor the cached roots written just below are disturbed by it.
                    RepairBasicHeaderFields(header, fileLen);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Restore repaired roots into the header buffer.
                    if (hasRepairedRoots)
                    {
                        WriteUInt64(
                            header,
                            RootNbtBidOffset,
                            repairedNbtBid);

                        WriteUInt64(
                            header,
                            RootNbtIbOffset,
                            repairedNbtIb);

                        WriteUInt64(
                            header,
                            RootBbtBidOffset,
                            repairedBbtBid);

                        WriteUInt64(
                            header,
                            RootBbtIbOffset,
                            repairedBbtIb);

                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY | Using existing repaired NBT/BBT roots | " +
                            "NBT BID=0x" + repairedNbtBid.ToString("X") +
                            " | NBT IB=0x" + repairedNbtIb.ToString("X") +
                            " | BBT BID=0x" + repairedBbtBid.ToString("X") +
                            " | BBT IB=0x" + repairedBbtIb.ToString("X"),
                            3869,
                            "RecoverPhysicalBlocks");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    var nbtPages =
                        ScanPages(
                            src,
                            PtypeNbt,
                            cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    var bbtPages =
                        ScanPages(
                            src,
                            PtypeBbt,
                            cancellationToken);

                    if (nbtPages.Count == 0 || bbtPages.Count == 0)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY | NBT/BBT page scan returned incomplete results.",
                            3904,
                            "RecoverPhysicalBlocks");

                        // With repaired roots, continue although
                        // the page scan is incomplete.
                        if (!hasRepairedRoots)
                        {
                            return false;
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    Dictionary<ulong, ulong> bbtBlocks =
                        BuildBbtBlockMap(
                            src,
                            bbtPages,
                            cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    if (bbtBlocks.Count > 0)
                    {
                        // Removes map entries whose offsets fall inside the header, past the end,
                        // at odd positions, or on a zero-filled block start; the map is changed in
                        // place.
                        RemoveInvalidBbtBlocks(
                            src,
                            bbtBlocks,
                            fileLen,
                            cancellationToken);
                    }
                    else
                    {
                        IxsaTra.loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                "PHYSICAL RECOVERY | BBT physical map is incomplete; continuing with structural root recovery.",
                                3941,
                                "RecoverPhysicalBlocks");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    if (!hasRepairedRoots)
                    {
                        // No prior repaired roots: discover and select new ones.
                        var nbtCandidates =
                            GetRootCandidates(
                                src,
                                nbtPages,
                                PtypeNbt,
                                fileLen,
                                cancellationToken);

                        var bbtCandidates =
                            GetRootCandidates(
                                src,
                                bbtPages,
                                PtypeBbt,
                                fileLen,
                                cancellationToken);

                        // Checked here so a missing candidate type fails directly, where
                        // TryAdvancedRootRecovery would fall through to the tolerant search.
                        if (nbtCandidates.Count == 0 || bbtCandidates.Count == 0)
                        {
                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        if (!TryAdvancedRootRecovery(
                                src,
                                header,
                                fileLen,
                                nbtPages,
                                bbtPages,
                                cancellationToken))
                        {
                            IxsaTra.loggers
                                .CLogger
                                .GetObject()
                                .WriteLog(
                                    "PHYSICAL RECOVERY | Advanced root recovery failed; no previously repaired root pair was available.",
                                    3993,
                                    "RecoverPhysicalBlocks");

                            return false;
                        }
                    }
                    else
                    {
                        // Roots already repaired and written into the header.
                        IxsaTra.loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                "PHYSICAL RECOVERY | Existing repaired roots preserved; advanced root replacement skipped.",
                                4011,
                                "RecoverPhysicalBlocks");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // The BID counters come from the scan in both branches, so reused roots still
                    // go out with fresh counters.
                    ulong bidNextB =
                        RecoverBidNextB(
                            src,
                            bbtPages,
                            cancellationToken);

                    if (bidNextB != 0)
                    {
                        WriteUInt64(
                            header,
                            BidNextBOffset,
                            bidNextB);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    ulong bidNextP =
                        RecoverBidNextP(
                            nbtPages,
                            bbtPages);

                    if (bidNextP != 0)
                    {
                        WriteUInt64(
                            header,
                            BidNextPOffset,
                            bidNextP);
                    }

                    // Re-write the repaired roots before the CRC is recalculated.
                    if (hasRepairedRoots)
                    {
                        WriteUInt64(
                            header,
                            RootNbtBidOffset,
                            repairedNbtBid);

                        WriteUInt64(
                            header,
                            RootNbtIbOffset,
                            repairedNbtIb);

                        WriteUInt64(
                            header,
                            RootBbtBidOffset,
                            repairedBbtBid);

                        WriteUInt64(
                            header,
                            RootBbtIbOffset,
                            repairedBbtIb);
                    }

                    RecalculateHeaderCrc(header);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Defensive directory creation.
                    string outDir =
                        Path.GetDirectoryName(outputPath);

                    if (string.IsNullOrWhiteSpace(outDir))
                    {
                        return false;
                    }

                    Directory.CreateDirectory(outDir);

                    DeleteFile(outputPath);

                    // Same layout as AdvancedRecoverPst's output: rebuilt header, then the source
                    // bytes from offset 564 onward, so the output matches the source length.
                    using (FileStream dst = new FileStream(
                        outputPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        dst.Write(header, 0, header.Length);

                        cancellationToken.ThrowIfCancellationRequested();

                        // Preserve all existing page data after the header.
                        src.Position = HeaderSize;

                        CopyStream(src, dst, cancellationToken);

                        dst.Flush(true);

                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY SUCCESS | Output=" + outputPath,
                            4122,
                            "RecoverPhysicalBlocks");

                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "RecoverPhysicalBlocks failed: " + ex,
                    4138,
                    "RecoverPhysicalBlocks");

                return false;
            }
        }

        /// <summary>
        /// Reads 16 bytes at an offset with a single Read call into a stack buffer and accepts them
        /// only when at least one byte is non-zero. At least 16 bytes must remain before
        /// fileLength. A short read, which a single FileStream.Read may return, counts as
        /// unreadable, and any exception gives false.
        /// </summary>
        private bool IsPhysicalBlockReadable(
            FileStream stream,
            ulong offset,
            ulong fileLength)
        {
            try
            {
                if (offset >= fileLength)
                {
                    return false;
                }

                if ((fileLength - offset) < 16)
                {
                    return false;
                }

                stream.Position = checked((long)offset);

                Span<byte> probe = stackalloc byte[16];

                int read = stream.Read(probe);

                if (read != 16)
                {
                    return false;
                }

                // Reject zeroed placeholders.
                bool allZero = true;

                for (int i = 0; i < probe.Length; i++)
                {
                    if (probe[i] != 0)
                    {
                        allZero = false;

                        break;
                    }
                }

                return !allZero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to repair corrupted NBT / BBT B-Trees using recovered NBT node data.
        /// Rebuilds the roots and allocation maps and updates the repaired file in-place.
        /// </summary>
        private bool RepairNbtAndBbtCorruption(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                // Chooses a root pair from fully parsed pages, writes it into the file's header,
                // then rebuilds the allocation maps through RepairAllocationMaps. Order of choice:
                // SelectBestRootPair with strict tree checks; otherwise separately chosen NBT and
                // BBT roots, kept only when the NBT tree scores higher against the BBT root's
                // reachable entries; otherwise FindFallbackRepairRootPair. On success the pair is
                // cached in the instance fields for the other entry points.
                cancellationToken.ThrowIfCancellationRequested();

                // The cache is cleared before any work, so every failure below leaves it empty:
                // early returns happen before it is filled, and the allocation-map and exception
                // paths clear it again.
                _hasRepairedRoots = false;
                _repairedNbtBid = 0;
                _repairedNbtIb = 0;
                _repairedBbtBid = 0;
                _repairedBbtIb = 0;

                // Declared outside the using block because RepairAllocationMaps needs the parsed
                // pages after this stream has been closed.
                Dictionary<ulong, NbtRepairPage> nbtPages;

                Dictionary<ulong, BbtRepairPage> bbtPages;

                NbtRepairPage bestNbtRoot;

                BbtRepairPage bestBbtRoot;

                // FileShare.None locks the file for the whole selection step. The block must end
                // before RepairAllocationMaps opens the same path, because its own exclusive open
                // would otherwise fail with an IOException.
                using (FileStream stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    ulong fileLen = checked((ulong)stream.Length);

                    byte[] header = new byte[HeaderSize];

                    // The header is read to log the current roots and is then changed in memory;
                    // only the root fields and the CRCs are replaced before it is written back.
                    if (ReadExactly(stream, header) != HeaderSize)
                    {
                        return false;
                    }

                    ulong nbtBid = ReadUInt64(header, RootNbtBidOffset);

                    ulong nbtIb = ReadUInt64(header, RootNbtIbOffset);

                    ulong bbtBid = ReadUInt64(header, RootBbtBidOffset);

                    ulong bbtIb = ReadUInt64(header, RootBbtIbOffset);

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "NBT/BBT REPAIR START | " +
                        "NBT BID=0x" + nbtBid.ToString("X") +
                        " | NBT IB=0x" + nbtIb.ToString("X") +
                        " | BBT BID=0x" + bbtBid.ToString("X") +
                        " | BBT IB=0x" + bbtIb.ToString("X"),
                        4267,
                        "RepairNbtAndBbtCorruption");

                    cancellationToken.ThrowIfCancellationRequested();

                    // Both parsers keep only pages whose every entry parses, so a page with one
                    // bad entry is dropped completely.
                    nbtPages = ParseAllNbtPages(stream, fileLen, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    bbtPages = ParseAllBbtPages(stream, fileLen, cancellationToken);

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "NBT PAGES RECOVERED=" + nbtPages.Count,
                        4294,
                        "RepairNbtAndBbtCorruption");

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "BBT PAGES RECOVERED=" + bbtPages.Count,
                        4298,
                        "RepairNbtAndBbtCorruption");

                    if (nbtPages.Count == 0 || bbtPages.Count == 0)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "NBT/BBT REPAIR FAILED | No recoverable NBT/BBT pages were found.",
                            4305,
                            "RepairNbtAndBbtCorruption");

                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Index over every parsed BBT leaf, used by the separate NBT root choice and
                    // by the fallback pair scoring; the strict pair search builds its own index
                    // for each BBT root.
                    var bbtEntries = BuildBbtEntryIndex(bbtPages, cancellationToken);

                    if (bbtEntries.Count == 0)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "NBT/BBT REPAIR FAILED | No BBT entries could be reconstructed.",
                            4321,
                            "RepairNbtAndBbtCorruption");

                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Roots are pages that no intermediate page lists as a child, sorted deepest
                    // first; an isolated leaf qualifies too.
                    var nbtRoots = FindNbtRootCandidates(nbtPages, cancellationToken);

                    var bbtRoots = FindBbtRootCandidates(bbtPages, cancellationToken);

                    if (nbtRoots.Count == 0 || bbtRoots.Count == 0)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "NBT/BBT REPAIR FAILED | No NBT/BBT root candidates were found.",
                            4343,
                            "RepairNbtAndBbtCorruption");

                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    (NbtRepairPage nbtRoot, BbtRepairPage bbtRoot) = SelectBestRootPair(
                        stream,
                        nbtRoots,
                        bbtRoots,
                        nbtPages,
                        bbtPages,
                        fileLen,
                        cancellationToken);

                    // Strict means SelectBestRootPair found a BBT tree passing ValidateBbtTree and
                    // an NBT tree passing ValidateNbtTree against that BBT tree's own entries.
                    bool strictRootsFound = (nbtRoot != null && bbtRoot != null);

                    NbtRepairPage selectedNbtRoot = null;

                    BbtRepairPage selectedBbtRoot = null;

                    if (!strictRootsFound)
                    {
                        // Without a strictly validated pair, fall back to
                        // the best-scoring individual roots.
                        selectedNbtRoot = SelectBestNbtRoot(
                            stream,
                            nbtRoots,
                            nbtPages,
                            bbtEntries,
                            fileLen,
                            cancellationToken);

                        selectedBbtRoot = SelectBestBbtRoot(
                            stream,
                            bbtRoots,
                            bbtPages,
                            fileLen,
                            cancellationToken);

                        // Stays false when either separate choice returned null or the NBT tree
                        // gains nothing from the chosen BBT root's entries.
                        bool fallbackStrictPairExists = false;

                        // The separately chosen roots count as compatible only when some NBT
                        // leaf entry links to a block the selected BBT root reaches, that is when
                        // the tree scores more against those entries than against none.
                        if (selectedNbtRoot != null &&
                            selectedBbtRoot != null)
                        {
                            var reachableBbt =
                                new Dictionary<ulong, BbtRepairPage>
                                {
                                    [selectedBbtRoot.Bid] = selectedBbtRoot
                                };

                            CollectReachableBbtPages(
                                selectedBbtRoot,
                                bbtPages,
                                reachableBbt);

                            var reachableBbtEntries =
                                BuildBbtEntryIndex(
                                    reachableBbt,
                                    cancellationToken);

                            // Example: an NBT leaf root with three well-formed entries scores 3 +
                            // 15 = 18 against the empty index below; if two of its data BIDs are
                            // among the reachable entries it scores 38 here, and the pair is kept.
                            int nbtScore =
                                ScoreNbtTree(
                                    stream,
                                    selectedNbtRoot,
                                    nbtPages,
                                    reachableBbtEntries,
                                    new HashSet<ulong>(),
                                    cancellationToken);

                            int unlinkedScore =
                                ScoreNbtTree(
                                    stream,
                                    selectedNbtRoot,
                                    nbtPages,
                                    new Dictionary<ulong, BbtRepairEntry>(),
                                    new HashSet<ulong>(),
                                    cancellationToken);

                            if (nbtScore > unlinkedScore)
                            {
                                fallbackStrictPairExists = true;
                            }
                        }

                        if (!fallbackStrictPairExists)
                        {
                            // Last resort: combined pair scoring.
                            var fallbackPair = FindFallbackRepairRootPair(
                                stream,
                                nbtRoots,
                                bbtRoots,
                                nbtPages,
                                bbtPages,
                                bbtEntries,
                                fileLen,
                                cancellationToken);

                            // With non-empty root lists, which the earlier check guarantees, the
                            // fallback always returns a pair, since any score beats int.MinValue;
                            // so this replaces the separate choices whenever they showed no link.
                            if (fallbackPair.Nbt != null &&
                                fallbackPair.Bbt != null)
                            {
                                selectedNbtRoot = fallbackPair.Nbt;
                                selectedBbtRoot = fallbackPair.Bbt;
                            }
                        }
                    }
                    else
                    {
                        selectedNbtRoot = nbtRoot;
                        selectedBbtRoot = bbtRoot;
                    }

                    if (selectedNbtRoot == null || selectedBbtRoot == null)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "NBT/BBT REPAIR FAILED | Root candidate selection failed.",
                            4404,
                            "RepairNbtAndBbtCorruption");

                        return false;
                    }

                    bestNbtRoot = selectedNbtRoot;

                    bestBbtRoot = selectedBbtRoot;

                    // This flag decides whether AdvancedRecoverPst may reuse the pair;
                    // RecoverPhysicalBlocks reuses it either way.
                    if (!strictRootsFound)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "NBT/BBT REPAIR | Strict tree validation reported corruption; continuing with recovered root candidates.",
                            4416,
                            "RepairNbtAndBbtCorruption");

                        _hasRepairedRoots = true;

                        _repairedRootsValidated = false;
                    }
                    else
                    {
                        _hasRepairedRoots = true;

                        _repairedRootsValidated = true;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Only the root fields change here; the CRCs must be recomputed because both
                    // of their ranges include bytes 216..247.
                    WriteUInt64(header, RootNbtBidOffset, bestNbtRoot.Bid);

                    WriteUInt64(header, RootNbtIbOffset, bestNbtRoot.Offset);

                    WriteUInt64(header, RootBbtBidOffset, bestBbtRoot.Bid);

                    WriteUInt64(header, RootBbtIbOffset, bestBbtRoot.Offset);

                    RecalculateHeaderCrc(header);

                    stream.Position = 0;

                    // Written at offset 0 and flushed to disk before the stream closes, so
                    // RepairAllocationMaps reads the new roots back with the header.
                    stream.Write(header, 0, header.Length);

                    stream.Flush(true);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Runs with the file closed and the header just written. It rewrites the map pages
                // and the header's allocation fields and recomputes the CRCs once more.
                if (!RepairAllocationMaps(pstPath, nbtPages, bbtPages, cancellationToken))
                {
                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "NBT/BBT REPAIR | Allocation Map reconstruction failed.",
                        4479,
                        "RepairNbtAndBbtCorruption");

                    _hasRepairedRoots = false;

                    _repairedNbtBid = 0;

                    _repairedNbtIb = 0;

                    _repairedBbtBid = 0;

                    _repairedBbtIb = 0;

                    return false;
                }

                // Cached only now, after the map rebuild succeeded. Until this point
                // _hasRepairedRoots may already be true while these fields are still zero, and the
                // consumers' non-zero checks reject that state.
                _repairedNbtBid = bestNbtRoot.Bid;

                _repairedNbtIb = bestNbtRoot.Offset;

                _repairedBbtBid = bestBbtRoot.Bid;

                _repairedBbtIb = bestBbtRoot.Offset;

                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "NBT/BBT + AMAP REPAIR SUCCESS | " +
                    "NBT BID=0x" + _repairedNbtBid.ToString("X") +
                    " | NBT IB=0x" + _repairedNbtIb.ToString("X") +
                    " | BBT BID=0x" + _repairedBbtBid.ToString("X") +
                    " | BBT IB=0x" + _repairedBbtIb.ToString("X"),
                    4514,
                    "RepairNbtAndBbtCorruption");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "RepairNbtAndBbtCorruption failed: " + ex,
                    4536,
                    "RepairNbtAndBbtCorruption");

                _hasRepairedRoots = false;

                return false;
            }
        }

        /// <summary>
        /// Normalises the header fields that do not depend on page contents: both magics, the
        /// version pair, the platform bytes, the recorded end of file, the sentinel, a valid crypt
        /// method, reserved bytes 514..515, bytes 249..255 and the 256 bytes at 256..511. Root
        /// fields, BID counters and CRCs are left untouched, so callers must recompute the CRCs
        /// afterwards. Errors are logged and the buffer may then be partly updated.
        /// </summary>
        private void RepairBasicHeaderFields(byte[] header, ulong fileLength)
        {
            try
            {
                if (header == null || header.Length < HeaderSize)
                {
                    return;
                }

                WriteUInt32(header, PstMagicOffset, PstMagic); // !BDN

                WriteUInt16(header, ClientMagicOffset, ClientMagic); // SM

                // Preserve the original PST storage format.
                ushort requestedVersion = ReadUInt16(header, UnicodeVersionOffset);

                bool isAnsiHeader = requestedVersion == 14 || requestedVersion == 15;

                // Example: an ANSI version of 14 or 15 is kept with client version 14; 36 is kept
                // with client version 19; any other value, including 24 or a zeroed field, becomes
                // 23 with client version 19.
                ushort preservedVersion =
                    isAnsiHeader
                        ? requestedVersion
                        : (requestedVersion == 36 ? (ushort)36 : (ushort)23);

                WriteUInt16(header, UnicodeVersionOffset, preservedVersion);

                WriteUInt16(header, ClientVersionOffset, isAnsiHeader ? (ushort)14 : (ushort)19);

                header[PlatformCreateOffset] = 1;

                header[PlatformAccessOffset] = 1;

                // ANSI headers use a 32-bit file EOF field.
                if (isAnsiHeader)
                {
                    // Only four bytes are written for ANSI headers, and lengths above
                    // uint.MaxValue are clamped, so a 5 GiB file records 4,294,967,295.
                    WriteUInt32(header, RootFileEofOffset, (uint)Math.Min(fileLength, uint.MaxValue));
                }
                else
                {
                    WriteUInt64(header, RootFileEofOffset, fileLength);
                }

                // Sentinel
                header[SentinelOffset] = 0x80;

                byte crypt = header[CryptMethodOffset];

                // An unknown crypt byte becomes 1 here. After this step the byte is always in the
                // allowed set, so later normalisations in RepairCorruptedHeader and
                // RepairAllocationMaps keep it.
                if (crypt != 0 && crypt != 1 && crypt != 2 && crypt != 0x10)
                {
                    crypt = 1; // Permute
                }

                header[CryptMethodOffset] = crypt;

                // Reserved
                header[514] = 0;

                header[515] = 0;

                // AMap invalidated.
                header[249] = 0;

                WriteUInt16(header, 250, 0);

                WriteUInt32(header, 252, 0);

                // Reset AMap free counters.
                for (int i = 256; i < 384; i++)
                {
                    header[i] = 0xFF;
                }

                // Reset PMap free counters.
                for (int i = 384; i < 512; i++)
                {
                    header[i] = 0xFF;
                }

                // Restore sentinel
                header[SentinelOffset] = 0x80;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "RepairBasicHeaderFields failed: " + ex,
                    4667,
                    "RepairBasicHeaderFields");
            }
        }

        /// <summary>
        /// Computes where the last allocation map before fileLength would start on the same grid as
        /// RepairAllocationMaps: 0x4400 plus a multiple of 253,952. Lengths up to 0x4400 give 0.
        /// Example: length 271,361 gives (271,361 − 17,408 − 1) / 253,952 = 1 interval and so
        /// 271,360; length 271,360 gives 0 intervals and 17,408.
        /// </summary>
        private ulong CalculateLastAmapOffset(ulong fileLength)
        {
            try
            {
                if (fileLength <= FirstAmapOffset)
                {
                    return 0;
                }

                ulong intervals =
                    (fileLength - FirstAmapOffset - 1) /
                    AmapInterval;

                ulong lastAmap =
                    FirstAmapOffset +
                    (intervals * AmapInterval);

                if (lastAmap >= fileLength)
                {
                    return 0;
                }

                return lastAmap;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                .CLogger
                .GetObject()
                .WriteLog(
                    "CalculateLastAmapOffset failed: " + ex,
                    4709,
                    "CalculateLastAmapOffset");

                return 0;
            }
        }


        /// <summary>
        /// First in-place pass of TryRecoverAsync on the copy. It normalises the basic fields,
        /// keeps the header roots when both pass ValidateTreeRoot and otherwise asks
        /// TryRecoverRootReferences for new ones, recomputes both BID counters from a fresh scan,
        /// forces Unicode version 23 and a 64-bit end of file, recomputes both CRCs and writes the
        /// 564 bytes back. Unresolved roots and missing pages are only logged, because
        /// RepairNbtAndBbtCorruption chooses roots again next; false comes only from a short header
        /// read or an exception.
        /// </summary>
        private bool RepairCorruptedHeader(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                byte[] header = new byte[HeaderSize];

                using (FileStream fs = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    // Reads in a loop like ReadExactly, but checks cancellation between reads.
                    int bytesRead = 0;

                    while (bytesRead < header.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int read = fs.Read(
                            header,
                            bytesRead,
                            header.Length - bytesRead);

                        if (read <= 0)
                        {
                            break;
                        }

                        bytesRead += read;
                    }

                    if (bytesRead < HeaderSize)
                    {
                        return false;
                    }

                    ulong fileLength = checked((ulong)fs.Length);

                    RepairBasicHeaderFields(
                        header,
                        fileLength);

                    ulong nbtBid =
                        ReadUInt64(
                            header,
                            RootNbtBidOffset);

                    ulong nbtIb =
                        ReadUInt64(
                            header,
                            RootNbtIbOffset);

                    ulong bbtBid =
                        ReadUInt64(
                            header,
                            RootBbtBidOffset);

                    ulong bbtIb =
                        ReadUInt64(
                            header,
                            RootBbtIbOffset);

                    // Quick checks first; the && chain below runs the scanning ValidateTreeRoot
                    // calls only when both references already look right.
                    bool nbt = IsValidRootReference(
                        fs,
                        nbtIb,
                        nbtBid,
                        PtypeNbt,
                        cancellationToken);

                    bool bbt = IsValidRootReference(
                        fs,
                        bbtIb,
                        bbtBid,
                        PtypeBbt,
                        cancellationToken);

                    // Stage 1:
                    // Strict tree validation.
                    bool rootsRecovered = false;

                    if (nbt &&
                        bbt &&
                        ValidateTreeRoot(
                            fs,
                            nbtIb,
                            nbtBid,
                            PtypeNbt,
                            cancellationToken) &&
                        ValidateTreeRoot(
                            fs,
                            bbtIb,
                            bbtBid,
                            PtypeBbt,
                            cancellationToken))
                    {
                        rootsRecovered = true;
                    }

                    // Stage 2:
                    // Root discovery when roots are missing
                    // or invalid.
                    if (!rootsRecovered)
                    {
                        rootsRecovered = TryRecoverRootReferences(
                            fs,
                            header,
                            fileLength,
                            cancellationToken);

                        // Root recovery here is best-effort; the trees are
                        // rebuilt later by RepairNbtAndBbtCorruption.
                        if (!rootsRecovered)
                        {
                            IxsaTra.loggers.CLogger.GetObject().WriteLog("RepairCorruptedHeader: rootsRecovered=false, continuing anyway to allow RepairNbtAndBbtCorruption to rebuild trees.", 4833, "RepairCorruptedHeader");
                        }

                        // Refresh discovered values.
                        nbtBid = ReadUInt64(header, RootNbtBidOffset);

                        nbtIb = ReadUInt64(header, RootNbtIbOffset);

                        bbtBid = ReadUInt64(header, RootBbtBidOffset);

                        bbtIb = ReadUInt64(header, RootBbtIbOffset);
                    }

                    // If still invalid after recovery, log it but do not fail.
                    if (!IsValidRootReference(fs, nbtIb, nbtBid, PtypeNbt, cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("RepairCorruptedHeader: NBT root invalid, continuing anyway.", 4864, "RepairCorruptedHeader");
                    }

                    if (!IsValidRootReference(fs, bbtIb, bbtBid, PtypeBbt, cancellationToken))
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("RepairCorruptedHeader: BBT root invalid, continuing anyway.", 4874, "RepairCorruptedHeader");
                    }

                    // These scans serve only the counter recovery below, which runs even when the
                    // original roots were kept.
                    var nbtPages = ScanPages(
                        fs,
                        PtypeNbt,
                        cancellationToken);

                    var bbtPages = ScanPages(
                        fs,
                        PtypeBbt,
                        cancellationToken);

                    if (nbtPages.Count == 0 ||
                        bbtPages.Count == 0)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("RepairCorruptedHeader: Missing NBT or BBT pages, continuing anyway.", 4893, "RepairCorruptedHeader");
                    }

                    ulong bidNextB =
                        RecoverBidNextB(
                            fs,
                            bbtPages,
                            cancellationToken);

                    if (bidNextB != 0)
                    {
                        WriteUInt64(
                            header,
                            BidNextBOffset,
                            bidNextB);
                    }

                    ulong bidNextP =
                        RecoverBidNextP(
                            nbtPages,
                            bbtPages);

                    if (bidNextP != 0)
                    {
                        WriteUInt64(
                            header,
                            BidNextPOffset,
                            bidNextP);
                    }

                    // Normalize header.
                    WriteUInt32(header, PstMagicOffset, PstMagic);

                    WriteUInt16(header, ClientMagicOffset, ClientMagic);

                    // Unicode PST (64-bit format)
                    WriteUInt16(header, UnicodeVersionOffset, UnicodeVersion);

                    // This overrides an ANSI version kept by RepairBasicHeaderFields, along with
                    // its client version 14, and the end-of-file write below replaces its 32-bit
                    // value with a 64-bit one, so this pass always leaves a Unicode-style header.
                    WriteUInt16(header, ClientVersionOffset, ClientVersion);

                    header[PlatformCreateOffset] = 1;

                    header[PlatformAccessOffset] = 1;

                    WriteUInt64(header, RootFileEofOffset, fileLength);

                    header[SentinelOffset] = 0x80;

                    byte cryptMethod = header[CryptMethodOffset];

                    if (cryptMethod != 0 &&
                        cryptMethod != 1 &&
                        cryptMethod != 2 &&
                        cryptMethod != 0x10)
                    {
                        cryptMethod = 0;
                    }

                    header[CryptMethodOffset] = cryptMethod;

                    header[514] = 0;

                    header[515] = 0;

                    // Partial header CRC.
                    uint crc32 = PstCrc32.Compute(header, 8, 471);

                    // The same two computations as RecalculateHeaderCrc, done inline after every
                    // field write above.
                    WriteUInt32(header, HeaderCrcOffset, crc32);

                    // Full header CRC up to but not including BID_NextB.
                    uint fullCrc = PstCrc32.Compute(header, 8, BidNextBOffset);

                    WriteUInt32(header, FullCrcOffset, fullCrc);

                    // Only the first 564 bytes are rewritten; the rest of the copy stays as it was
                    // copied.
                    fs.Position = 0;

                    fs.Write(header, 0, header.Length);

                    fs.Flush(true);

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 5029, "RepairCorruptedHeader");

                return false;
            }
        }


        /// <summary>
        /// Strict scan like ScanPages that also parses each page's entries into an NbtRepairPage.
        /// Pages must pass IsValidPage for the NBT type and ParseNbtPageEntries, and the first page
        /// seen for each BID is kept. A short read skips that offset; an exception returns the
        /// pages parsed so far.
        /// </summary>
        private Dictionary<ulong, NbtRepairPage> ParseAllNbtPages(
        FileStream stream,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            Dictionary<ulong, NbtRepairPage> pages =
                new Dictionary<ulong, NbtRepairPage>();

            try
            {
                byte[] page = new byte[PageSize];

                for (ulong offset = PageSize;
                    offset + PageSize <= fileLength;
                    offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position = checked((long)offset);

                    int read = ReadExactly(stream, page);

                    // Unlike ScanPages, a short read skips this offset and the walk continues.
                    if (read != PageSize)
                    {
                        continue;
                    }

                    if (!IsValidPage(page, PtypeNbt))
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte entrySize = page[490];

                    byte level = page[491];

                    ulong pageBid =
                        ReadUInt64(page, 504);

                    if (pageBid == 0)
                    {
                        pageBid =
                            ReadUInt32(page, 500);
                    }

                    if (pageBid == 0)
                    {
                        continue;
                    }

                    NbtRepairPage nbtPage =
                        new NbtRepairPage
                        {
                            Bid = pageBid,
                            Offset = offset,
                            Level = level,
                            EntryCount = entryCount,
                            EntrySize = entrySize
                        };

                    // Skip pages with invalid entries.
                    if (!ParseNbtPageEntries(
                        page,
                        nbtPage,
                        fileLength,
                        cancellationToken))
                    {
                        continue;
                    }

                    if (!pages.ContainsKey(pageBid))
                    {
                        pages.Add(pageBid, nbtPage);
                    }
                }

                return pages;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ParseAllNbtPages failed: " + ex, 5179, "ParseAllNbtPages");

                return pages;
            }
        }

        /// <summary>
        /// Fills Children for intermediate pages or Entries for leaves and returns false at the
        /// first unusable entry, which makes the caller drop the whole page. The entry-end check
        /// caps the count: 32-byte leaves allow 15 entries, since index 15 would end at byte 512,
        /// and 24-byte entries allow 20, since index 20 would end at 504; a larger count rejects
        /// the page.
        /// </summary>
        private bool ParseNbtPageEntries(
        byte[] page,
        NbtRepairPage nbtPage,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                for (int i = 0; i < nbtPage.EntryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int itemOffset = i * nbtPage.EntrySize;

                    if (itemOffset + nbtPage.EntrySize > PageDataSize)
                    {
                        return false;
                    }

                    // Intermediate NBT page:
                    // key(8), bid_child(8), offset(8)
                    if (nbtPage.Level > 0)
                    {
                        ulong key =
                            ReadUInt64(page, itemOffset);

                        ulong childBid =
                            ReadUInt64(page, itemOffset + 8);

                        ulong childOffset =
                            ReadUInt64(page, itemOffset + 16);

                        if (childBid == 0 ||
                            childOffset == 0)
                        {
                            return false;
                        }

                        if (childOffset >= fileLength)
                        {
                            return false;
                        }

                        if (childOffset + PageSize > fileLength)
                        {
                            return false;
                        }

                        if ((childOffset % PageSize) != 0)
                        {
                            return false;
                        }

                        // The child's Level is a placeholder 0; the real level is read from the
                        // child page itself. Score holds the separator key clamped to
                        // int.MaxValue, which ValidateNbtTree checks for ascending order.
                        nbtPage.Children.Add(
                            new PageCandidate
                            {
                                Bid = childBid,
                                Offset = childOffset,
                                Level = 0,
                                Score = (int)Math.Min(key, int.MaxValue)
                            });

                        continue;
                    }

                    // Leaf NBT entry:
                    // nid(8), bid_data(8), bid_sub(8), nid_parent(4), flags(4)
                    ulong nid =
                        ReadUInt64(page, itemOffset);

                    ulong bidData =
                        ReadUInt64(page, itemOffset + 8);

                    ulong bidSub =
                        ReadUInt64(page, itemOffset + 16);

                    uint nidParent =
                        ReadUInt32(page, itemOffset + 24);

                    if (nid == 0)
                    {
                        return false;
                    }

                    // NIDs fit in 32 bits.
                    if (nid >> 32 != 0)
                    {
                        return false;
                    }

                    NbtRepairEntry entry =
                        new NbtRepairEntry
                        {
                            Nid = nid,
                            BidData = bidData,
                            BidSub = bidSub,
                            NidParent = nidParent,
                            PageBid = nbtPage.Bid,
                            PageOffset = nbtPage.Offset,
                            EntryOffset = itemOffset,
                            IsValid = true
                        };

                    nbtPage.Entries.Add(entry);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ParseNbtPageEntries failed: " + ex, 5307, "ParseNbtPageEntries");

                return false;
            }
        }

        /// <summary>
        /// Returns NBT pages that are not referenced by any other page, deepest first.
        /// </summary>
        private List<NbtRepairPage> FindNbtRootCandidates(
        Dictionary<ulong, NbtRepairPage> pages,
        CancellationToken cancellationToken)
        {
            // Collects every child BID listed by intermediate pages, then returns the pages whose
            // own BID is absent from that set. List.Sort is not stable, so pages of equal level
            // may come back in any order, and later choices that keep the first of equal scores
            // follow that order.
            List<NbtRepairPage> roots =
                new List<NbtRepairPage>();

            try
            {
                HashSet<ulong> referenced =
                    new HashSet<ulong>();

                foreach (NbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.Level == 0)
                    {
                        continue;
                    }

                    foreach (PageCandidate child in page.Children)
                    {
                        referenced.Add(child.Bid);
                    }
                }

                foreach (NbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!referenced.Contains(page.Bid))
                    {
                        roots.Add(page);
                    }
                }

                roots.Sort(
                    (left, right) => right.Level.CompareTo(left.Level));

                return roots;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("FindNbtRootCandidates failed: " + ex, 5376, "FindNbtRootCandidates");

                return roots;
            }
        }



        /// <summary>
        /// Selects the best NBT root without requiring BBT validation.
        /// Uses subtree scoring only.
        /// </summary>
        private NbtRepairPage SelectBestNbtRoot(System.IO.FileStream stream, List<NbtRepairPage> candidates, Dictionary<ulong, NbtRepairPage> pages, Dictionary<ulong, BbtRepairEntry> bbtEntries, ulong fileLength, CancellationToken cancellationToken)
        {
            // Scores each candidate with ScoreNbtTree against the given BBT entry index and keeps
            // the first with the highest score. Starting from −1 means some candidate, even one
            // scoring 0, is chosen whenever the list is non-empty. Null means an empty list or an
            // error.
            try
            {
                NbtRepairPage best = null;

                int bestScore = -1;

                foreach (NbtRepairPage candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int score = ScoreNbtTree(stream, candidate, pages, bbtEntries, new HashSet<ulong>(), cancellationToken);

                    if (score > bestScore)
                    {
                        bestScore = score;

                        best = candidate;
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("SelectBestNbtRoot failed: " + ex, 5432, "SelectBestNbtRoot");

                return null;
            }
        }

        /// <summary>
        /// Strict pair search over parsed pages. A BBT root must pass ValidateBbtTree; the pages it
        /// reaches are gathered and indexed, and each NBT root must pass ValidateNbtTree against
        /// that index, so the NBT must reference blocks of this particular BBT tree. The pair with
        /// the highest ScoreBbtTree + ScoreNbtTree wins, the first on ties, and nulls mean no pair
        /// passed.
        /// </summary>
        private (NbtRepairPage Nbt, BbtRepairPage Bbt) SelectBestRootPair(FileStream stream, List<NbtRepairPage> nbtRoots, List<BbtRepairPage> bbtRoots, Dictionary<ulong, NbtRepairPage> nbtPages, Dictionary<ulong, BbtRepairPage> bbtPages, ulong fileLength, CancellationToken cancellationToken)
        {
            NbtRepairPage bestNbt = null;

            BbtRepairPage bestBbt = null;

            int bestPairScore = -1;

            foreach (BbtRepairPage bbtRoot in bbtRoots)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!ValidateBbtTree(stream, bbtRoot, bbtPages, fileLength, new HashSet<ulong>(), cancellationToken))
                {
                    continue;
                }

                int bbtScore = ScoreBbtTree(bbtRoot, bbtPages, fileLength, new HashSet<ulong>(), cancellationToken);

                // The root is added by hand because CollectReachableBbtPages adds only children;
                // for a leaf root the index then holds just the root's own entries.
                Dictionary<ulong, BbtRepairPage> reachableBbtPages =
                    new Dictionary<ulong, BbtRepairPage>
                    {
                        [bbtRoot.Bid] = bbtRoot
                    };

                CollectReachableBbtPages(
                    bbtRoot,
                    bbtPages,
                    reachableBbtPages);

                Dictionary<ulong, BbtRepairEntry> reachableEntries =
                    BuildBbtEntryIndex(reachableBbtPages, cancellationToken);

                foreach (NbtRepairPage nbtRoot in nbtRoots)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!ValidateNbtTree(stream, nbtRoot, nbtPages, reachableEntries, new HashSet<ulong>(), cancellationToken))

                    {
                        continue;
                    }

                    // Scored against the reachable entries only, so NBT links into other BBT trees
                    // earn nothing for this pair.
                    int nbtScore = ScoreNbtTree(stream, nbtRoot, nbtPages, reachableEntries, new HashSet<ulong>(), cancellationToken);

                    int combined = bbtScore + nbtScore;

                    if (combined > bestPairScore)
                    {
                        bestPairScore = combined;

                        bestNbt = nbtRoot;

                        bestBbt = bbtRoot;
                    }
                }
            }

            return (bestNbt, bestBbt);
        }

        /// <summary>
        /// Scores every BBT/NBT root combination without validation: the BBT tree score, plus the
        /// NBT score against the full entry index, plus ten times the NBT score against the entries
        /// reachable from that BBT root, so link evidence weighs most. Example: BBT 50, NBT 38
        /// against all entries and 18 against reachable ones give 50 + 38 + 180 = 268. The first
        /// pair always beats int.MinValue, so nulls come only from empty lists.
        /// </summary>
        private (NbtRepairPage Nbt, BbtRepairPage Bbt) FindFallbackRepairRootPair(System.IO.FileStream stream, List<NbtRepairPage> nbtRoots, List<BbtRepairPage> bbtRoots, Dictionary<ulong, NbtRepairPage> nbtPages, Dictionary<ulong, BbtRepairPage> bbtPages, Dictionary<ulong, BbtRepairEntry> bbtEntries, ulong fileLength, CancellationToken cancellationToken)
        {
            NbtRepairPage fallbackNbt = null;

            BbtRepairPage fallbackBbt = null;

            int fallbackScore = int.MinValue;

            foreach (BbtRepairPage bbtRoot in bbtRoots)
            {
                foreach (NbtRepairPage nbtRoot in nbtRoots)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The BBT score depends only on the outer loop's root, so it has the same
                    // value for every NBT root in this inner loop.
                    int score = ScoreBbtTree(bbtRoot, bbtPages, fileLength, new HashSet<ulong>(), cancellationToken) + ScoreNbtTree(stream, nbtRoot, nbtPages, bbtEntries, new HashSet<ulong>(), cancellationToken);

                    Dictionary<ulong, BbtRepairPage> discoveredBbt =
                        new Dictionary<ulong, BbtRepairPage>
                        {
                            [bbtRoot.Bid] = bbtRoot
                        };

                    CollectReachableBbtPages(
                        bbtRoot,
                        bbtPages,
                        discoveredBbt);

                    Dictionary<ulong, BbtRepairEntry> discoveredEntries =
                        BuildBbtEntryIndex(
                            discoveredBbt,
                            cancellationToken);

                    int nbtCompatibilityScore = ScoreNbtTree(stream,
                        nbtRoot,
                        nbtPages,
                        discoveredEntries,
                        new HashSet<ulong>(),
                        cancellationToken);

                    score += (nbtCompatibilityScore * 10);

                    if (score > fallbackScore)
                    {
                        fallbackScore = score;

                        fallbackNbt = nbtRoot;

                        fallbackBbt = bbtRoot;
                    }
                }
            }

            return (fallbackNbt, fallbackBbt);
        }

        /// <summary>
        /// Recursive depth-first collection of the pages below a BBT page into reachable. TryAdd
        /// both records a page and prevents a second visit, so loops between pages end; children
        /// missing from allPages are skipped. The starting page itself is not added, and a leaf
        /// ends the recursion at once.
        /// </summary>
        private void CollectReachableBbtPages(
        BbtRepairPage page,
        Dictionary<ulong, BbtRepairPage> allPages,
        Dictionary<ulong, BbtRepairPage> reachable)
        {
            if (page.Level == 0)
            {
                return;
            }

            foreach (PageCandidate child in page.Children)
            {
                if (!allPages.TryGetValue(child.Bid, out BbtRepairPage childPage))
                {
                    continue;
                }

                if (reachable.TryAdd(child.Bid, childPage))
                {
                    CollectReachableBbtPages(
                        childPage,
                        allPages,
                        reachable);
                }
            }
        }

        /// <summary>
        /// Size-and-link score of an NBT subtree: each page adds its entry count, each leaf entry
        /// adds 5 for a non-zero 32-bit NID and 10 each for a data or subnode BID found in
        /// bbtEntries, and intermediate pages add their children's scores. Example: a leaf with 3
        /// entries, all with good NIDs and 2 data BIDs found, scores 3 + 15 + 20 = 38. Children
        /// missing from pages are skipped and errors give 0.
        /// </summary>
        private int ScoreNbtTree(FileStream stream, NbtRepairPage page, Dictionary<ulong, NbtRepairPage> pages, Dictionary<ulong, BbtRepairEntry> bbtEntries, HashSet<ulong> visited, CancellationToken cancellationToken)
        {
            try
            {
                // Keyed by BID, so a page reached twice, through a loop or through duplicate child
                // entries, is scored once.
                if (!visited.Add(page.Bid))
                {
                    return 0;
                }

                int score = page.EntryCount;

                if (page.Level == 0)
                {
                    foreach (NbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (entry.Nid != 0 &&
                            (entry.Nid >> 32) == 0)
                        {
                            score += 5;
                        }

                        if (entry.BidData != 0 &&
                            bbtEntries.ContainsKey(entry.BidData))
                        {
                            score += 10;
                        }

                        if (entry.BidSub != 0 &&
                            bbtEntries.ContainsKey(entry.BidSub))
                        {
                            score += 10;
                        }
                    }

                    return score;
                }

                foreach (PageCandidate child in page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!pages.TryGetValue(
                        child.Bid,
                        out NbtRepairPage childPage))
                    {
                        continue;
                    }

                    score += ScoreNbtTree(
                        stream,
                        childPage,
                        pages,
                        bbtEntries,
                        visited,
                        cancellationToken);
                }

                return score;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Lenient NBT tree check over parsed pages. A leaf passes when, among entries with
        /// plausible ascending NIDs, at least one data or subnode BID is in bbtEntries; an
        /// intermediate page passes when at least one lower-level child found at its scanned
        /// offset, with an ascending key, passes. Bad entries and children are skipped rather than
        /// failing the page. The visited set is shared, so a page reached a second time returns
        /// false.
        /// </summary>
        private bool ValidateNbtTree(FileStream stream, NbtRepairPage page, Dictionary<ulong, NbtRepairPage> pages, Dictionary<ulong, BbtRepairEntry> bbtEntries, HashSet<ulong> visited, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (page == null || pages == null || bbtEntries == null || visited == null)
                {
                    return false;
                }

                if (!visited.Add(page.Bid))
                {
                    return false;
                }

                // Leaf NBT page.
                if (page.Level == 0)
                {
                    if (page.EntryCount == 0 ||
                        page.EntrySize != 32)
                    {
                        return false;
                    }

                    int validEntries = 0;

                    ulong lastNid = 0;

                    foreach (NbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (entry.Nid == 0 ||
                            entry.Nid >> 32 != 0)
                        {
                            continue;
                        }

                        // NBT entries are sorted by NID.
                        if (lastNid != 0 &&
                            entry.Nid <= lastNid)
                        {
                            continue;
                        }

                        // Entries out of order are skipped without moving lastNid; for NIDs 4, 9,
                        // 7, 12 the 7 is skipped and 12 is still compared with 9.
                        lastNid = entry.Nid;

                        if (entry.BidData != 0 && bbtEntries.ContainsKey(entry.BidData))
                        {
                            validEntries++;
                        }

                        if (entry.BidSub != 0 && bbtEntries.ContainsKey(entry.BidSub))
                        {
                            validEntries++;
                        }
                    }

                    return validEntries > 0;
                }

                // Intermediate NBT page.
                if (page.EntryCount == 0 ||
                    page.EntrySize != 24)
                {
                    return false;
                }

                int validChildrenCount = 0;

                // Starts at int.MinValue so the first key, even 0, is accepted; a key equal to the
                // previous one also passes.
                int lastChildKey = int.MinValue;

                foreach (PageCandidate child in page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (child.Bid == 0 ||
                        child.Offset == 0)
                    {
                        continue;
                    }

                    if (!pages.TryGetValue(child.Bid, out NbtRepairPage childPage))
                    {
                        continue;
                    }

                    // Child must be lower-level.
                    if (childPage.Level >= page.Level)
                    {
                        continue;
                    }

                    // Child should appear at the same offset
                    // we discovered during sequential scan.
                    if (child.Offset != childPage.Offset)
                    {
                        continue;
                    }

                    // Child keys must be ascending.
                    if (child.Score < lastChildKey)
                    {
                        continue;
                    }

                    lastChildKey = child.Score;

                    if (ValidateNbtTree(stream, childPage, pages, bbtEntries, visited, cancellationToken))
                    {
                        validChildrenCount++;
                    }
                }

                return validChildrenCount > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateNbtTree failed: " + ex, 5761, "ValidateNbtTree");

                return false;
            }
        }

        /// <summary>
        /// Reads the NBT tree from disk starting at a candidate root and decides whether it looks
        /// like an index of real data. It is lenient: an intermediate page needs one passing child,
        /// and a leaf passes on one readable block reference or on enough well-formed entries. The
        /// visited set is keyed by offset and starts empty for each call.
        /// </summary>
        private bool ValidateNbtDataReferences(
        FileStream stream,
        Dictionary<ulong, ulong> nbtPages,
        PageCandidate rootCandidate,
        Dictionary<ulong, ulong> bbtBlocks,
        CancellationToken cancellationToken)
        {
            try
            {
                HashSet<ulong> visited = new HashSet<ulong>();

                return ValidateNbtDataReferencesNode(
                    stream,
                    rootCandidate.Offset,
                    rootCandidate.Bid,
                    nbtPages,
                    bbtBlocks,
                    visited,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message, 5796, "ValidateNbtDataReferences");

                return false;
            }
        }

        /// <summary>
        /// Page type and CRC are not checked here; a page is tied to its parent only through the
        /// trailer BID at 504 and the scan's BID-to-offset map. Counts must be in range,
        /// intermediate entries 24 bytes and leaf entries 32 bytes.
        /// </summary>
        private bool ValidateNbtDataReferencesNode(
        FileStream stream,
        ulong pageOffset,
        ulong expectedBid,
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> bbtBlocks,
        HashSet<ulong> visited,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null || nbtPages == null || bbtBlocks == null || visited == null)
                {
                    return false;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                // A repeated offset counts as success, so a shared or looping child does not fail
                // its parent.
                if (!visited.Add(pageOffset))
                {
                    // Circular reference.
                    return true;
                }

                byte[] page = ReadPage(stream, pageOffset);

                if (page == null || page.Length < PageSize)
                {
                    return false;
                }

                ulong trailerBid = ReadUInt64(page, 504);

                if (trailerBid != expectedBid)
                {
                    return false;
                }

                byte entryCount = page[488];

                byte maxEntryCount = page[489];

                byte entrySize = page[490];

                byte level = page[491];

                if (entryCount == 0 || entryCount > maxEntryCount)
                {
                    return false;
                }

                // Intermediate NBT page.
                if (level > 0)
                {
                    if (entrySize != 24)
                    {
                        return false;
                    }

                    int validChildren = 0;

                    for (int i = 0; i < entryCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int offset = i * entrySize;

                        if (offset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong childBid = ReadUInt64(page, offset + 8);

                        ulong childOffset = ReadUInt64(page, offset + 16);

                        if (childBid == 0 || childOffset == 0)
                        {
                            continue;
                        }

                        if (childOffset % PageSize != 0)
                        {
                            continue;
                        }

                        if (!nbtPages.TryGetValue(childBid, out ulong knownChildOffset))
                        {
                            continue;
                        }

                        if (knownChildOffset != childOffset)
                        {
                            continue;
                        }

                        if (ValidateNbtDataReferencesNode(stream, childOffset, childBid, nbtPages, bbtBlocks, visited, cancellationToken))
                        {
                            validChildren++;
                        }
                    }

                    return validChildren > 0;
                }

                // Leaf NBT page.
                if (entrySize != 32)
                {
                    return false;
                }

                int nodeLevelReferences = 0;

                int validBbtReferences = 0;

                ulong lastNid = 0;

                for (int i = 0; i < entryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int offset = i * entrySize;

                    if (offset + 32 > PageDataSize)
                    {
                        break;
                    }

                    ulong nid = ReadUInt64(page, offset);

                    // NIDs fit in 32 bits.
                    if (nid == 0 || (nid >> 32) != 0)
                    {
                        continue;
                    }

                    // NBT entries are sorted by NID.
                    if (nid <= lastNid)
                    {
                        continue;
                    }

                    lastNid = nid;

                    // Counts entries with plausible NIDs in ascending order; this count decides
                    // acceptance when no block reference resolves.
                    nodeLevelReferences++;

                    ulong bidData = ReadUInt64(page, offset + 8);

                    ulong bidSub = ReadUInt64(page, offset + 16);

                    // A resolved reference must also give 16 readable bytes at its block offset;
                    // BIDs missing from the map are simply not counted.
                    if (bidData != 0 &&
                        bbtBlocks.TryGetValue(
                            bidData,
                            out ulong dataOffset) &&
                        ValidatePhysicalBlockReference(
                            stream,
                            dataOffset,
                            cancellationToken))
                    {
                        validBbtReferences++;
                    }

                    if (bidSub != 0 &&
                        bbtBlocks.TryGetValue(
                            bidSub,
                            out ulong subOffset) &&
                        ValidatePhysicalBlockReference(
                            stream,
                            subOffset,
                            cancellationToken))
                    {
                        validBbtReferences++;
                    }
                }

                if (nodeLevelReferences == 0)
                {
                    return false;
                }

                // Example: a leaf claiming 7 entries with no resolvable BID passes with at least 3
                // well-formed entries, since 7 / 2 is 3 in integer division; a leaf claiming 1
                // entry needs that entry, because Math.Max raises 0 to 1.
                if (validBbtReferences > 0)
                {
                    return true;
                }

                // Without resolved BBT references, accept the node only if
                // at least half of its entries are well-formed.
                if (nodeLevelReferences >=
                    Math.Max(1, entryCount / 2))
                {
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "ValidateNbtDataReferencesNode failed: " + ex,
                        6058,
                        "ValidateNbtDataReferencesNode");

                return false;
            }
        }

        /// <summary>
        /// Chooses among NBT candidates passing both the strict tree check and the data-reference
        /// check, preferring the higher level and then the higher Score, with the first kept on
        /// ties. Null when none passes or on an error.
        /// </summary>
        private PageCandidate SelectBestNbtCandidate(
        FileStream stream,
        List<PageCandidate> candidates,
        Dictionary<ulong, ulong> nbtPages,
        Dictionary<ulong, ulong> bbtBlocks,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                PageCandidate best = null;

                foreach (var c in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (ValidateCandidateTree(
                        stream,
                        c,
                        PtypeNbt,
                        nbtPages,
                        fileLength,
                        cancellationToken))
                    {
                        if (ValidateNbtDataReferences(
                            stream,
                            nbtPages,
                            c,
                            bbtBlocks,
                            cancellationToken))
                        {
                            if (best == null ||
                                c.Level > best.Level ||
                                (c.Level == best.Level && c.Score > best.Score))
                            {
                                best = c;
                            }
                        }
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "SelectBestNbtCandidate failed: " + ex,
                        6125,
                        "SelectBestNbtCandidate");

                return null;
            }
        }

        /// <summary>
        /// BBT counterpart of ParseAllNbtPages: pages must pass IsValidPage for the BBT type and
        /// ParseBbtPageEntries, the trailer BID keys the result, and the first page per BID is
        /// kept. An exception returns the pages collected so far.
        /// </summary>
        private Dictionary<ulong, BbtRepairPage> ParseAllBbtPages(
        FileStream stream,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            Dictionary<ulong, BbtRepairPage> pages =
                new Dictionary<ulong, BbtRepairPage>();

            try
            {
                byte[] page = new byte[PageSize];

                for (ulong offset = PageSize;
                    offset + PageSize <= fileLength;
                    offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position = checked((long)offset);

                    int read = ReadExactly(stream, page);

                    if (read != PageSize)
                    {
                        continue;
                    }

                    if (!IsValidPage(page, PtypeBbt))
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte maxEntryCount = page[489];

                    byte entrySize = page[490];

                    byte level = page[491];

                    if (entryCount == 0 ||
                        entryCount > maxEntryCount)
                    {
                        continue;
                    }

                    // BBT pages use 24-byte entries; 12-byte entries are also accepted.
                    if (!(entrySize == 24 || entrySize == 12))
                    {
                        continue;
                    }

                    ulong pageBid =
                        ReadUInt64(page, 504);

                    if (pageBid == 0)
                    {
                        pageBid =
                            ReadUInt32(page, 500);
                    }

                    if (pageBid == 0)
                    {
                        continue;
                    }

                    BbtRepairPage bbtPage =
                        new BbtRepairPage
                        {
                            Bid = pageBid,
                            Offset = offset,
                            Level = level,
                            EntryCount = entryCount,
                            EntrySize = entrySize
                        };

                    if (!ParseBbtPageEntries(
                        page,
                        bbtPage,
                        fileLength,
                        cancellationToken))
                    {
                        continue;
                    }

                    if (!pages.ContainsKey(pageBid))
                    {
                        pages.Add(
                            pageBid,
                            bbtPage);
                    }
                }

                return pages;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ParseAllBbtPages failed: " + ex, 6358, "ParseAllBbtPages");

                return pages;
            }
        }

        /// <summary>
        /// Parses the children of intermediate pages or the block entries of leaves into bbtPage,
        /// rejecting the page at the first bad entry. The bound check uses 24 bytes per entry, so
        /// counts above 20 reject the page. Leaf entries need non-zero BID, offset and size and
        /// must end inside the file; intermediate children need only a non-zero BID and offset.
        /// </summary>
        private bool ParseBbtPageEntries(
        byte[] page,
        BbtRepairPage bbtPage,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                for (int i = 0; i < bbtPage.EntryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int itemOffset = i * bbtPage.EntrySize;

                    if (itemOffset + 24 > PageDataSize)
                    {
                        return false;
                    }

                    // Intermediate BBT page:
                    // key(8), bid_child(8), offset(8)
                    if (bbtPage.Level > 0)
                    {
                        ulong key =
                            ReadUInt64(page, itemOffset);

                        ulong childBid =
                            ReadUInt64(page, itemOffset + 8);

                        ulong childOffset =
                            ReadUInt64(page, itemOffset + 16);

                        if (childBid == 0 ||
                            childOffset == 0)
                        {
                            return false;
                        }

                        bbtPage.Children.Add(
                            new PageCandidate
                            {
                                Bid = childBid,
                                Offset = childOffset,
                                Level = 0,
                                Score = (int)Math.Min(key, int.MaxValue)
                            });

                        continue;
                    }

                    // Leaf BBT entry:
                    // BID(8), IB(8), cb(2), cRef(2), reserved(4)
                    ulong bid =
                        ReadUInt64(page, itemOffset);

                    ulong ib =
                        ReadUInt64(page, itemOffset + 8);

                    ushort cb =
                        ReadUInt16(page, itemOffset + 16);

                    ushort cRef =
                        ReadUInt16(page, itemOffset + 18);

                    if (bid == 0 || ib == 0 || cb == 0)
                    {
                        return false;
                    }

                    // ib + cb wraps only when ib is near ulong.MaxValue, and blockEnd < ib detects
                    // that. Example: ib 0x1000 with cb 0x200 ends at 0x1200, which must not exceed
                    // the file length.
                    ulong blockEnd = ib + cb;

                    if (blockEnd < ib ||
                        blockEnd > fileLength)
                    {
                        return false;
                    }

                    BbtRepairEntry entry =
                        new BbtRepairEntry
                        {
                            Bid = bid,
                            Ib = ib,
                            Cb = cb,
                            CRef = cRef,
                            PageBid = bbtPage.Bid,
                            PageOffset = bbtPage.Offset,
                            EntryOffset = itemOffset,
                            IsValid = true
                        };

                    bbtPage.Entries.Add(entry);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ParseBbtPageEntries failed: " + ex, 6490, "ParseBbtPageEntries");

                return false;
            }
        }

        /// <summary>
        /// Flattens the leaf entries of the given pages into a BID-keyed index. The first entry per
        /// BID wins, and which one that is follows dictionary enumeration order. Intermediate pages
        /// contribute nothing, and an exception returns the entries gathered so far.
        /// </summary>
        private Dictionary<ulong, BbtRepairEntry> BuildBbtEntryIndex(Dictionary<ulong, BbtRepairPage> pages, CancellationToken cancellationToken)
        {
            Dictionary<ulong, BbtRepairEntry> entries = new Dictionary<ulong, BbtRepairEntry>();

            try
            {
                foreach (BbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.Level != 0)
                    {
                        continue;
                    }

                    foreach (BbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // ParseBbtPageEntries sets IsValid true on every entry it creates, so only
                        // duplicate BIDs are filtered here.
                        if (entry.IsValid && !entries.ContainsKey(entry.Bid))
                        {
                            entries.Add(entry.Bid, entry);
                        }
                    }
                }

                return entries;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("BuildBbtEntryIndex failed: " + ex, 6549, "BuildBbtEntryIndex");

                return entries;
            }
        }

        /// <summary>
        /// Same rule as FindNbtRootCandidates: BBT pages not listed as a child by any intermediate
        /// BBT page, sorted deepest first with no guaranteed order among equal levels.
        /// </summary>
        private List<BbtRepairPage> FindBbtRootCandidates(Dictionary<ulong, BbtRepairPage> pages, CancellationToken cancellationToken)
        {
            List<BbtRepairPage> roots = new List<BbtRepairPage>();

            try
            {
                HashSet<ulong> referenced = new HashSet<ulong>();

                foreach (BbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.Level == 0)
                    {
                        continue;
                    }

                    foreach (PageCandidate child in page.Children)
                    {
                        referenced.Add(child.Bid);
                    }
                }

                foreach (BbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!referenced.Contains(page.Bid))
                    {
                        roots.Add(page);
                    }
                }

                roots.Sort((left, right) => right.Level.CompareTo(left.Level));

                return roots;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("FindBbtRootCandidates failed: " + ex, 6619, "FindBbtRootCandidates");

                return roots;
            }
        }

        /// <summary>
        /// Keeps the candidate with the highest ScoreBbtTree, the first on ties. No validation is
        /// done, so a tree failing ValidateBbtTree can still be chosen. Null for an empty list or
        /// an error.
        /// </summary>
        private BbtRepairPage SelectBestBbtRoot(FileStream stream, List<BbtRepairPage> candidates, Dictionary<ulong, BbtRepairPage> pages, ulong fileLength, CancellationToken cancellationToken)
        {
            try
            {
                BbtRepairPage best = null;

                int bestScore = -1;

                foreach (BbtRepairPage candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int score = ScoreBbtTree(candidate, pages, fileLength, new HashSet<ulong>(), cancellationToken);

                    if (score > bestScore)
                    {
                        bestScore = score;

                        best = candidate;
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("SelectBestBbtRoot failed: " + ex, 6673, "SelectBestBbtRoot");

                return null;
            }
        }

        /// <summary>
        /// Scores a BBT subtree: each page adds its entry count, each leaf entry adds 5 when its
        /// block lies inside the file and 1 when its reference count is positive, and intermediate
        /// pages add their children's scores. Example: a leaf with 4 entries, all in range and 3
        /// referenced, scores 4 + 20 + 3 = 27. Revisited BIDs add 0 and errors give 0.
        /// </summary>
        private int ScoreBbtTree(BbtRepairPage page, Dictionary<ulong, BbtRepairPage> pages, ulong fileLength, HashSet<ulong> visited, CancellationToken cancellationToken)
        {
            try
            {
                if (!visited.Add(page.Bid))
                {
                    return 0;
                }

                int score = page.EntryCount;

                if (page.Level == 0)
                {
                    foreach (BbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        ulong blockEnd = entry.Ib + entry.Cb;

                        if (entry.Ib != 0 &&
                            entry.Cb != 0 &&
                            blockEnd >= entry.Ib &&
                            blockEnd <= fileLength)
                        {
                            score += 5;
                        }

                        if (entry.CRef > 0)
                        {
                            score += 1;
                        }
                    }

                    return score;
                }

                foreach (PageCandidate child in page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!pages.TryGetValue(
                        child.Bid,
                        out BbtRepairPage childPage))
                    {
                        continue;
                    }

                    score += ScoreBbtTree(childPage, pages, fileLength, visited, cancellationToken);
                }

                return score;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Strict BBT tree check over parsed pages. Every leaf entry needs non-zero fields,
        /// strictly ascending BIDs and a block inside the file; every child of an intermediate page
        /// must exist, be of lower level, carry a non-decreasing key and validate recursively. Any
        /// failure rejects the whole tree, and so does meeting a page BID a second time.
        /// </summary>
        private bool ValidateBbtTree(FileStream stream, BbtRepairPage page, Dictionary<ulong, BbtRepairPage> pages, ulong fileLength, HashSet<ulong> visited, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!visited.Add(page.Bid))
                {
                    return false;
                }

                // Leaf BBT page
                if (page.Level == 0)
                {
                    ulong lastBid = 0;

                    foreach (BbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (entry.Bid == 0 ||
                            entry.Ib == 0 ||
                            entry.Cb == 0)
                        {
                            return false;
                        }

                        // BBT entries are sorted by BID.
                        if (lastBid != 0 &&
                            entry.Bid <= lastBid)
                        {
                            return false;
                        }

                        lastBid = entry.Bid;

                        ulong end = entry.Ib + entry.Cb;

                        if (end < entry.Ib ||
                            end > fileLength)
                        {
                            return false;
                        }
                    }

                    return true;
                }

                // Intermediate BBT page
                int lastKey = 0;

                foreach (PageCandidate child in page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!pages.TryGetValue(
                        child.Bid,
                        out BbtRepairPage childPage))
                    {
                        return false;
                    }

                    // Child must be lower-level.
                    if (childPage.Level >= page.Level)
                    {
                        return false;
                    }

                    // Child keys must be ascending.
                    if (lastKey != 0 &&
                        child.Score < lastKey)
                    {
                        return false;
                    }

                    // Keys were clamped into 0..int.MaxValue when parsed. A previous key of 0
                    // disables the next comparison, so the keys 0, 5, 3 fail only at 3.
                    lastKey = Math.Max(child.Score, 0);

                    if (!ValidateBbtTree(stream, childPage, pages, fileLength, visited, cancellationToken))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateBbtTree failed: " + ex, 6872, "ValidateBbtTree");

                return false;
            }
        }


        /// <summary>
        /// Builds a BID-to-offset map of data blocks from BBT leaf pages. Each page is read again
        /// and must pass IsValidPage as a 24-byte leaf; each of its first 20 entries must have
        /// non-zero fields, end inside the file and have its first bytes readable through
        /// ValidatePhysicalBbtBlock. The first offset per BID is kept. Callers pass the full scan,
        /// or in GetReachableBbtBlocks only the pages under one root.
        /// </summary>
        private Dictionary<ulong, ulong> BuildBbtBlockMap(FileStream stream, Dictionary<ulong, ulong> bbtPages, CancellationToken cancellationToken)
        {
            try
            {
                Dictionary<ulong, ulong> map = new Dictionary<ulong, ulong>();

                if (stream == null)
                {
                    return map;
                }

                if (bbtPages == null || bbtPages.Count == 0)
                {
                    return map;
                }

                ulong fileLen = checked((ulong)stream.Length);

                foreach (KeyValuePair<ulong, ulong> kvp in bbtPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page = ReadPage(stream, kvp.Value);

                    if (page == null || !IsValidPage(page, PtypeBbt))
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte entrySize = page[490];

                    byte level = page[491];

                    // BBT leaf page only.
                    if (level != 0 ||
                        entrySize != 24 ||
                        entryCount == 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < entryCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Each 24-byte leaf slot holds the block BID at +0, its file offset at +8
                        // and its 16-bit size at +16.
                        int itemOffset = i * entrySize;

                        if (itemOffset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong bid =
                            ReadUInt64(page, itemOffset);

                        ulong ib =
                            ReadUInt64(page, itemOffset + 8);

                        ushort cb =
                            ReadUInt16(page, itemOffset + 16);

                        if (bid == 0 || ib == 0 || cb == 0)
                        {
                            continue;
                        }

                        ulong blockEnd = ib + cb;

                        if (blockEnd < ib ||
                            blockEnd > fileLen)
                        {
                            continue;
                        }

                        // Reject unreadable BBT references.
                        if (!ValidatePhysicalBbtBlock(stream, ib, cb, cancellationToken))
                        {
                            continue;
                        }

                        // First wins, as in the scans, so which duplicate is kept follows the page
                        // dictionary's enumeration order.
                        if (!map.ContainsKey(bid))
                        {
                            map.Add(bid, ib);
                        }
                    }
                }

                return map;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("BuildBbtBlockMap failed: " + ex, 7015, "BuildBbtBlockMap");

                return new Dictionary<ulong, ulong>();
            }
        }

        /// <summary>
        /// Same as BuildBbtBlockMap but without the readability check, and blocks are bounded by
        /// the fileLength argument; pages must still pass IsValidPage, CRC included. An exception
        /// returns the partial map.
        /// </summary>
        private Dictionary<ulong, ulong> BuildTolerantBbtBlockMap(
        FileStream stream,
        Dictionary<ulong, ulong> bbtPages,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            Dictionary<ulong, ulong> map =
                new Dictionary<ulong, ulong>();

            try
            {
                if (stream == null ||
                    bbtPages == null ||
                    bbtPages.Count == 0)
                {
                    return map;
                }

                foreach (KeyValuePair<ulong, ulong> kvp in bbtPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            kvp.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    if (!IsValidPage(page, PtypeBbt))
                    {
                        continue;
                    }

                    byte entryCount = page[488];

                    byte entrySize = page[490];

                    byte level = page[491];

                    if (level != 0 ||
                        entrySize != 24)
                    {
                        continue;
                    }

                    for (int i = 0; i < entryCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int itemOffset =
                            i * entrySize;

                        if (itemOffset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong bid =
                            ReadUInt64(page, itemOffset);

                        ulong ib =
                            ReadUInt64(page, itemOffset + 8);

                        ushort cb =
                            ReadUInt16(page, itemOffset + 16);

                        if (bid == 0 ||
                            ib == 0 ||
                            cb == 0)
                        {
                            continue;
                        }

                        ulong blockEnd =
                            ib + cb;

                        if (blockEnd < ib ||
                            blockEnd > fileLength)
                        {
                            continue;
                        }

                        if (!map.ContainsKey(bid))
                        {
                            map.Add(bid, ib);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "BuildTolerantBbtBlockMap failed: " + ex,
                    7109,
                    "BuildTolerantBbtBlockMap");
            }

            return map;
        }

        /// <summary>
        /// Validates that a recovered BBT reference points to a block that lies
        /// inside the current PST file and whose first bytes can be read.
        /// </summary>
        private bool ValidatePhysicalBbtBlock(FileStream stream, ulong blockOffset, ushort blockSize, CancellationToken cancellationToken)
        {
            // Reads min(cb, 64) bytes from the block start. Example: cb 200 reads 64 bytes and cb
            // 40 reads all 40. The content is not inspected; only the completed read matters.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null)
                {
                    return false;
                }

                if (blockOffset == 0)
                {
                    return false;
                }

                if (blockSize == 0)
                {
                    return false;
                }

                ulong fileLength =
                    checked((ulong)stream.Length);

                ulong blockEnd =
                    blockOffset + blockSize;

                if (blockEnd < blockOffset)
                {
                    return false;
                }

                if (blockEnd > fileLength)
                {
                    return false;
                }

                stream.Position =
                    checked((long)blockOffset);

                byte[] buffer =
                    new byte[
                        (int)Math.Min(
                            blockSize,
                            (ushort)AmapAllocationUnit)];

                int read = 0;

                while (read < buffer.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int bytesRead =
                        stream.Read(
                            buffer,
                            read,
                            buffer.Length - read);

                    if (bytesRead <= 0)
                    {
                        return false;
                    }

                    read += bytesRead;
                }

                return read == buffer.Length;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidatePhysicalBbtBlock failed: " + ex, 7192, "ValidatePhysicalBbtBlock");

                return false;
            }
        }


        /// <summary>
        /// Removes BBT block references whose offsets are impossible or unreadable.
        /// </summary>
        private void RemoveInvalidBbtBlocks(FileStream stream, Dictionary<ulong, ulong> bbtBlocks, ulong fileLength, CancellationToken cancellationToken)
        {
            // Keys to remove are gathered first and removed after the loop, because a Dictionary
            // cannot be modified while it is enumerated. Errors are logged and rethrown, so
            // RecoverPhysicalBlocks reports failure.
            try
            {
                List<ulong> toRemove = new List<ulong>();

                foreach (KeyValuePair<ulong, ulong> kvp in bbtBlocks)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ulong bid = kvp.Key;

                    ulong ib = kvp.Value;

                    // Reject impossible offsets.
                    if (ib < HeaderSize)
                    {
                        toRemove.Add(bid);

                        continue;
                    }

                    if (ib >= fileLength)
                    {
                        toRemove.Add(bid);

                        continue;
                    }

                    // At least 16 bytes must follow the start because IsPhysicalBlockReadable
                    // probes exactly that many.
                    if (ib + 16 > fileLength)
                    {
                        toRemove.Add(bid);

                        continue;
                    }

                    // Reject odd offsets.
                    if ((ib & 0x01) != 0)
                    {
                        toRemove.Add(bid);

                        continue;
                    }

                    // Block start must be readable and not zero-filled.
                    if (!IsPhysicalBlockReadable(stream, ib, fileLength))
                    {
                        toRemove.Add(bid);

                        continue;
                    }
                }

                foreach (ulong bid in toRemove)
                {
                    bbtBlocks.Remove(bid);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("RemoveInvalidBbtBlocks failed: " + ex, 7258, "RemoveInvalidBbtBlocks");

                throw;
            }
        }


        /// <summary>
        /// Reads an entire block of at most 8,192 bytes and accepts it when it lies inside
        /// fileLength and is not all zero. Larger sizes are refused before any read, which also
        /// bounds the buffer allocated here.
        /// </summary>
        private bool ValidateBbtDataBlock(
        FileStream stream,
        ulong blockOffset,
        ushort blockSize,
        ulong fileLength,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null)
                {
                    return false;
                }

                if (blockOffset == 0)
                {
                    return false;
                }

                if (blockSize == 0)
                {
                    return false;
                }

                if (blockOffset >= fileLength)
                {
                    return false;
                }

                ulong blockEnd = blockOffset + blockSize;

                if (blockEnd < blockOffset)
                {
                    return false;
                }

                if (blockEnd > fileLength)
                {
                    return false;
                }

                // Reject impossible block sizes.
                if (blockSize > 8192)
                {
                    return false;
                }

                byte[] block = new byte[blockSize];

                stream.Position =
                    checked((long)blockOffset);

                int read = 0;

                while (read < block.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int bytesRead = stream.Read(
                        block,
                        read,
                        block.Length - read);

                    if (bytesRead <= 0)
                    {
                        return false;
                    }

                    read += bytesRead;
                }

                if (read != block.Length)
                {
                    return false;
                }

                // Reject placeholder zero blocks.
                bool allZero = true;

                for (int i = 0; i < block.Length; i++)
                {
                    if (block[i] != 0)
                    {
                        allZero = false;

                        break;
                    }
                }

                if (allZero)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "ValidateBbtDataBlock failed: " + ex,
                    7373,
                    "ValidateBbtDataBlock");

                return false;
            }
        }

        // Allocation / AMap rebuild
        private bool RepairAllocationMaps(
        string pstPath,
        Dictionary<ulong, NbtRepairPage> nbtPages,
        Dictionary<ulong, BbtRepairPage> bbtPages,
        CancellationToken cancellationToken)
        {
            try
            {
                // Rewrites every allocation map page and the header's allocation fields in place.
                // Each map starts from its on-disk bitmap when that page has both map type bytes
                // and a matching CRC, or from all-allocated otherwise; bits are then set for every
                // parsed NBT and BBT page and every BBT leaf block, and never cleared. Free space
                // is summed from the final bitmaps and written with AMapLast, the end of file and
                // AMapValid 2, and both header CRCs are recomputed.
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !File.Exists(pstPath))
                {
                    return false;
                }

                using (FileStream stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    ulong fileLength =
                        checked((ulong)stream.Length);

                    // The file must hold at least the first map page: 17,408 + 512 = 17,920 bytes.
                    if (fileLength < (FirstAmapOffset +
                        AmapPageSize))
                    {
                        return false;
                    }

                    var amapBitmaps =
                        new Dictionary<ulong, byte[]>();

                    ulong lastAmapOffset = 0;

                    for (ulong offset =
                        FirstAmapOffset;
                        offset < fileLength;
                        offset +=
                            AmapInterval)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Maps are rebuilt only where a whole page fits. Example: a 600,000-byte
                        // file gets maps at 17,408, 271,360 and 525,312; the next position,
                        // 779,264, is past the end, so lastAmapOffset ends at 525,312.
                        if (offset + AmapPageSize >
                            fileLength)
                        {
                            break;
                        }

                        byte[] bitmap =
                            new byte[AmapBitmapSize];

                        // The map on disk keeps the blocks and pages that no parsed B-tree page
                        // lists, such as those of a damaged BBT page. Where it is unreadable,
                        // nothing in its range is counted free.
                        byte[] oldPage =
                            new byte[AmapPageSize];

                        stream.Position =
                            checked((long)offset);

                        // The stored CRC at 500 is read with BitConverter and compared with the
                        // CRC over the 496 bitmap bytes, the same pair ValidateAllocationMaps
                        // checks.
                        if (ReadExactly(stream, oldPage) == AmapPageSize &&
                            oldPage[PageTrailerOffset] == PtypeAmap &&
                            oldPage[497] == PtypeAmap &&
                            PstCrc32.Compute(oldPage, 0, AmapBitmapSize) == BitConverter.ToUInt32(oldPage, 500))
                        {
                            Buffer.BlockCopy(oldPage, 0, bitmap, 0, AmapBitmapSize);
                        }
                        else
                        {
                            // All-ones marks every unit of this interval allocated, so the
                            // interval contributes no free bytes.
                            Array.Fill(bitmap, (byte)0xFF);
                        }

                        // The first byte is always marked allocated.
                        bitmap[0] = 0xFF;

                        // Byte 0 covers units 0..7, the 512 bytes starting at the map's own
                        // offset, which is where the map page itself is written.
                        amapBitmaps[offset] = bitmap;

                        lastAmapOffset = offset;
                    }

                    if (amapBitmaps.Count == 0)
                    {
                        return false;
                    }

                    // Mark every allocated NBT page.
                    foreach (NbtRepairPage page in nbtPages.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Pages only gain allocation bits; MarkAmapAllocation stops at a range
                        // whose map has no entry in amapBitmaps.
                        MarkAmapAllocation(
                            amapBitmaps,
                            fileLength,
                            page.Offset,
                            PageSize);
                    }

                    // Mark every allocated BBT page.
                    foreach (BbtRepairPage page in bbtPages.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        MarkAmapAllocation(
                            amapBitmaps,
                            fileLength,
                            page.Offset,
                            PageSize);
                    }

                    // Mark every allocated physical block.
                    foreach (BbtRepairPage page in bbtPages.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (page.Level != 0)
                        {
                            continue;
                        }

                        foreach (BbtRepairEntry entry in page.Entries)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if (!entry.IsValid)
                            {
                                continue;
                            }

                            if (entry.Ib == 0 ||
                                entry.Cb == 0)
                            {
                                continue;
                            }

                            ulong blockEnd =
                                entry.Ib + entry.Cb;

                            if (blockEnd < entry.Ib)
                            {
                                continue;
                            }

                            if (blockEnd > fileLength)
                            {
                                continue;
                            }

                            // The block's byte length is passed as is, and MarkAmapAllocation
                            // rounds the end up to the next 64-byte unit, so a 100-byte block
                            // starting on a unit boundary marks two units.
                            MarkAmapAllocation(
                                amapBitmaps,
                                fileLength,
                                entry.Ib,
                                entry.Cb);
                        }
                    }

                    ulong totalFreeBytes = 0;

                    foreach (KeyValuePair<ulong, byte[]> kvp in
                        amapBitmaps)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        ulong amapOffset = kvp.Key;

                        byte[] bitmap = kvp.Value;

                        // Always set the mandatory first byte.
                        bitmap[0] |= 0xFF;

                        // Count free blocks after marking
                        // all known allocations.
                        totalFreeBytes +=
                            CalculateAmapFreeBytes(
                                bitmap,
                                amapOffset,
                                fileLength);

                        // Full 512-byte AMap page.
                        byte[] pageData =
                            new byte[AmapPageSize];

                        // The CRC computed next covers only these 496 bitmap bytes, so the trailer
                        // fields after them can be set in any order.
                        Buffer.BlockCopy(
                            bitmap,
                            0,
                            pageData,
                            0,
                            AmapBitmapSize);

                        // Trailer
                        pageData[PageTrailerOffset] =
                            PtypeAmap;

                        pageData[497] =
                            PtypeAmap;

                        WriteUInt16(
                            pageData,
                            498,
                            0);

                        uint crc32 =
                            PstCrc32.Compute(
                                pageData,
                                0,
                                AmapBitmapSize);

                        WriteUInt32(
                            pageData,
                            500,
                            crc32);

                        // The trailer's BID slot receives the map's own file offset;
                        // ValidateAllocationMaps requires exactly this value.
                        WriteUInt64(
                            pageData,
                            504,
                            amapOffset);

                        // The page overwrites the bytes at this offset; the file length does not
                        // change.
                        stream.Position =
                            checked((long)amapOffset);

                        stream.Write(pageData, 0, pageData.Length);
                    }

                    // Rewrite header allocation fields.
                    byte[] header = new byte[HeaderSize];

                    // The header is read back from disk rather than passed in, so the roots
                    // RepairNbtAndBbtCorruption wrote just before are kept.
                    stream.Position = 0;

                    int headerRead =
                        ReadExactly(stream, header);

                    if (headerRead != HeaderSize)
                    {
                        return false;
                    }

                    // Update actual file length.
                    WriteUInt64(
                        header,
                        RootFileEofOffset,
                        fileLength);

                    // Update AMapLast.
                    WriteUInt64(
                        header,
                        RootAMapLastOffset,
                        lastAmapOffset);

                    // Update total free bytes tracked by AMaps.
                    WriteUInt64(
                        header,
                        RootCBAMapFreeOffset,
                        totalFreeBytes);

                    // Mark allocation maps valid.
                    header[RootAMapValidOffset] = 2;

                    // Reset legacy AMap fields.
                    header[249] = 0;

                    WriteUInt16(header, 250, 0);

                    WriteUInt32(header, 252, 0);

                    // Reset AMap free counters.
                    for (int i = 256; i < 384; i++)
                    {
                        header[i] = 0xFF;
                    }

                    // Reset PMap free counters.
                    for (int i = 384; i < 512; i++)
                    {
                        header[i] = 0xFF;
                    }

                    // Restore sentinel byte.
                    header[SentinelOffset] = 0x80;

                    byte crypt =
                        header[CryptMethodOffset];

                    if (crypt != 0 &&
                        crypt != 1 &&
                        crypt != 2 &&
                        crypt != 0x10)
                    {
                        crypt = 1; // Permute
                    }

                    header[CryptMethodOffset] = crypt;

                    header[514] = 0;

                    header[515] = 0;

                    // Both header CRCs must be refreshed because the end of file, AMapLast and the
                    // free-byte count lie inside their ranges.
                    RecalculateHeaderCrc(header);

                    stream.Position = 0;

                    stream.Write(header, 0, header.Length);

                    stream.Flush(true);

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "AMAP REPAIR SUCCESS | " +
                        "AMaps=" + amapBitmaps.Count +
                        " | LastAMap=0x" +
                        lastAmapOffset.ToString("X") +
                        " | FreeBytes=" +
                        totalFreeBytes,
                        7660,
                        "RepairAllocationMaps");

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("RepairAllocationMaps failed: " + ex, 7680, "RepairAllocationMaps");

                return false;
            }
        }


        /// <summary>
        /// Sets the bitmap bits for one byte range, clamped to fileLength, one map interval at a
        /// time, from the start unit to the rounded-up end unit, most significant bit first.
        /// Example: a 512-byte page at 272,384 falls in the map at 271,360 and starts 1,024 bytes
        /// into it, so bits 16..23 are set and byte 2 becomes 0xFF. A missing map stops the walk,
        /// and errors are silently ignored.
        /// </summary>
        private static void MarkAmapAllocation(
        Dictionary<ulong, byte[]> amapBitmaps,
        ulong fileLength,
        ulong offset,
        ulong length)
        {
            try
            {
                if (amapBitmaps == null || amapBitmaps.Count == 0)
                {
                    return;
                }

                if (length == 0)
                {
                    return;
                }

                ulong end = offset + length;

                if (end < offset)
                {
                    return;
                }

                if (offset >= fileLength)
                {
                    return;
                }

                if (end > fileLength)
                {
                    end = fileLength;
                }

                ulong current = offset;

                while (current < end)
                {
                    if (current < FirstAmapOffset)
                    {
                        current = FirstAmapOffset;
                    }

                    ulong distanceFromFirstAmap =
                        current - FirstAmapOffset;

                    ulong amapIndex =
                        distanceFromFirstAmap / AmapInterval;

                    ulong amapOffset =
                        FirstAmapOffset +
                        (amapIndex * AmapInterval);

                    if (amapOffset < FirstAmapOffset)
                    {
                        current = FirstAmapOffset;

                        continue;
                    }

                    if (!amapBitmaps.TryGetValue(amapOffset,
                        out byte[] bitmap))
                    {
                        // No AMap exists for this offset.
                        return;
                    }

                    ulong bitmapStart =
                        current - amapOffset;

                    ulong bitmapEnd =
                        Math.Min(
                            end - amapOffset,
                            AmapInterval);

                    if (bitmapStart >= bitmapEnd)
                    {
                        current =
                            amapOffset + AmapInterval;

                        continue;
                    }

                    ulong startBit =
                        bitmapStart / AmapAllocationUnit;

                    ulong endBit =
                        (bitmapEnd +
                            AmapAllocationUnit - 1) /
                        AmapAllocationUnit;

                    // 3968 bits are tracked per AMap page.
                    if (startBit >= 3968)
                    {
                        current =
                            amapOffset + AmapInterval;

                        continue;
                    }

                    if (endBit > 3968)
                    {
                        endBit = 3968;
                    }

                    for (ulong bit = startBit; bit < endBit; bit++)
                    {
                        // bit / 8 picks the byte and bit % 8 the position within it, so bit 19
                        // sets 0x10 in byte 2.
                        int byteIndex =
                            checked((int)(bit / AmapBitsPerByte));

                        int bitIndex =
                            checked((int)(bit % AmapBitsPerByte));

                        // The first 64-byte unit of each byte is its most significant bit.
                        bitmap[byteIndex] |=
                            (byte)(0x80 >> bitIndex);
                    }

                    // The next pass begins at the following map's offset when the range runs past
                    // this interval; otherwise current reaches end and the loop stops.
                    current =
                        amapOffset +
                        Math.Min(bitmapEnd, AmapInterval);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts 64 bytes for every clear bit whose whole unit lies inside the file, testing bits
        /// most significant first within each byte, and stops at the first unit starting at or past
        /// fileLength. Example: a bitmap byte 0x0F has its four high bits clear, so those four
        /// units add 256 free bytes. A bitmap not exactly 496 bytes long gives 0.
        /// </summary>
        private static ulong CalculateAmapFreeBytes(
        byte[] bitmap,
        ulong amapOffset,
        ulong fileLength)
        {
            try
            {
                if (bitmap == null || bitmap.Length != AmapBitmapSize)
                {
                    return 0;
                }

                ulong freeBytes = 0;

                // 3968 bits per AMap page.
                for (ulong bit = 0; bit < 3968; bit++)
                {
                    ulong blockOffset =
                        amapOffset + (bit * AmapAllocationUnit);

                    // Do not count space beyond the current file.
                    if (blockOffset >= fileLength)
                    {
                        break;
                    }

                    int byteIndex =
                        checked((int)(bit / AmapBitsPerByte));

                    int bitIndex =
                        checked((int)(bit % AmapBitsPerByte));

                    bool allocated =
                        (bitmap[byteIndex] &
                            (byte)(0x80 >> bitIndex)) != 0;

                    if (!allocated)
                    {
                        // A free unit cut off by the end of the file is left out, so only whole
                        // free units inside the file are counted.
                        if (blockOffset + AmapAllocationUnit <= fileLength)
                        {
                            freeBytes += AmapAllocationUnit;
                        }
                    }
                }

                return freeBytes;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Public read-only check that the maps match what RepairAllocationMaps writes: the
        /// header's end of file equals the file length, AMapValid is 2, AMapLast lies between the
        /// first map and the end, each map page on the grid has both map type bytes, its own offset
        /// in the trailer and a matching CRC, the last map equals AMapLast, and the summed free
        /// bytes equal the header's count. Only a free-count mismatch is logged in detail.
        /// </summary>
        public bool ValidateAllocationMaps(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return false;
                }

                using (FileStream stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ulong fileLength = checked((ulong)stream.Length);

                    byte[] header = new byte[HeaderSize];

                    if (ReadExactly(stream, header) != HeaderSize)
                    {
                        return false;
                    }

                    ulong headerEof = ReadUInt64(header, RootFileEofOffset);

                    ulong amapLast = ReadUInt64(header, RootAMapLastOffset);

                    ulong amapFree = ReadUInt64(header, RootCBAMapFreeOffset);

                    byte amapValid = header[RootAMapValidOffset];

                    // Validate recorded file length.
                    if (headerEof != fileLength)
                    {
                        return false;
                    }

                    // AMapValid must be 2.
                    if (amapValid != 2)
                    {
                        return false;
                    }

                    // AMapLast must lie inside the AMap range.
                    if (amapLast < FirstAmapOffset ||
                        amapLast >= fileLength)
                    {
                        return false;
                    }

                    ulong calculatedFree = 0;

                    ulong lastValidAmap = 0;

                    for (ulong amapOffset = FirstAmapOffset;
                        amapOffset < fileLength;
                        amapOffset += AmapInterval)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Uses the same grid and the same whole-page condition as
                        // RepairAllocationMaps, so both agree on which maps exist.
                        if (amapOffset + AmapPageSize > fileLength)
                        {
                            break;
                        }

                        // ReadPage refuses only offset 0 among aligned offsets, so maps from
                        // 17,408 upward are read normally; a failed read rejects the whole check.
                        byte[] page = ReadPage(stream, amapOffset);

                        if (page == null)
                        {
                            return false;
                        }

                        if (page[PageTrailerOffset] !=
                            PtypeAmap)
                        {
                            return false;
                        }

                        if (page[497] !=
                            PtypeAmap)
                        {
                            return false;
                        }

                        ulong trailerOffset = ReadUInt64(page, 504);

                        if (trailerOffset != amapOffset)
                        {
                            return false;
                        }

                        uint recordedCrc =
                            ReadUInt32(
                                page,
                                500);

                        uint computedCrc =
                            PstCrc32.Compute(
                                page,
                                0,
                                AmapBitmapSize);

                        if (recordedCrc != computedCrc)
                        {
                            return false;
                        }

                        byte[] bitmap = new byte[AmapBitmapSize];

                        Buffer.BlockCopy(
                            page,
                            0,
                            bitmap,
                            0,
                            AmapBitmapSize);

                        calculatedFree +=
                            CalculateAmapFreeBytes(
                                bitmap,
                                amapOffset,
                                fileLength);

                        lastValidAmap = amapOffset;
                    }

                    // Last discovered AMap must match
                    // the header's recorded AMapLast.
                    if (lastValidAmap != amapLast)
                    {
                        return false;
                    }

                    // Free counters must match exactly.
                    if (calculatedFree != amapFree)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog(
                            "AMAP VALIDATION FAILED | " +
                            "CalculatedFree=" + calculatedFree +
                            " | HeaderFree=" + amapFree,
                            8046,
                            "ValidateAllocationMaps");

                        return false;
                    }

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ValidateAllocationMaps failed: " + ex, 8067, "ValidateAllocationMaps");

                return false;
            }
        }


        /// <summary>
        /// Plausibility test for the first 16 bytes at a file position taken as a block header: a
        /// non-zero little-endian BID at 0 and a size at 8 of at least 16. A BID with bit 0 set
        /// passes only when bit 1 is also set. Example: BID 0x105 is rejected, while 0x107 and
        /// 0x104 pass.
        /// </summary>
        private bool LooksLikePstBlockHeader(byte[] header)
        {
            try
            {
                if (header == null || header.Length < 16)
                {
                    return false;
                }

                ulong bid = ReadUInt64(header, 0);

                ushort cb = ReadUInt16(header, 8);

                // A block header needs a BID and a size.
                if (bid == 0 || cb == 0)
                {
                    return false;
                }

                // Odd BIDs are accepted only with both low bits set.
                if ((bid & 0x01) != 0 && (bid & 0x03) != 0x03)
                {
                    return false;
                }

                // Block size must be plausible.
                if (cb < 16 ||
                    cb > 65536)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("LooksLikePstBlockHeader failed: " + ex, 8108, "LooksLikePstBlockHeader");

                return false;
            }
        }

        /// <summary>
        /// Searches the file for a block header carrying the requested BID and stores a new
        /// BbtEntry for it with offset, size and reference count 1. A first pass probes every
        /// 64-byte boundary and a second every 2 bytes, and the first match in either wins. The
        /// second pass issues one 32-byte read per two bytes of file, so a 1 GiB file needs about
        /// 537 million reads when the BID is absent.
        /// </summary>
        private bool TryRecoverMissingBbtEntry(FileStream stream, ulong bid, Dictionary<ulong, BbtEntry> bbtEntries, CancellationToken cancellationToken)
        {
            try
            {
                if (stream == null || bbtEntries == null || bid == 0)
                {
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                long fileLen = stream.Length;

                if (fileLen < 512)
                {
                    return false;
                }

                // Scan for a block header whose little-endian BID at offset 0
                // matches the requested BID. Aligned 64-byte offsets are scanned
                // first, then a broader sweep if nothing is found.
                long limit = (fileLen / 64) * 64;

                // limit rounds the length down to a multiple of 64, so a 1,000-byte file is probed
                // at 0, 64, ..., 896.
                for (long off = 0; off < limit; off += 64)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (off + 32 > fileLen)
                    {
                        break;
                    }

                    stream.Position = off;

                    byte[] hdr = new byte[32];

                    // A single Read call is used, so a short read skips the offset instead of
                    // retrying.
                    int read = stream.Read(hdr, 0, hdr.Length);

                    if (read != hdr.Length)
                    {
                        continue;
                    }

                    if (!LooksLikePstBlockHeader(hdr))
                    {
                        continue;
                    }

                    ulong candidateBid = ReadUInt64(hdr, 0);

                    if (candidateBid != bid)
                    {
                        continue;
                    }

                    ulong cb = ReadUInt16(hdr, 8);

                    if (cb == 0 || cb > 67108864 || (ulong)(off + (long)cb) > (ulong)fileLen)
                    {
                        continue;
                    }

                    // Assigning by key overwrites any entry already held for this BID.
                    bbtEntries[bid] = new BbtEntry
                    {
                        BID = bid,
                        IB = (ulong)off,
                        cb = (uint)cb,
                        cRef = 1
                    };

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "MISSING BBT ENTRY RECOVERED | BID=0x" +
                        bid.ToString("X") +
                        " | IB=0x" + off.ToString("X") +
                        " | cb=" + cb,
                        8210,
                        "TryRecoverMissingBbtEntry");

                    return true;
                }

                // Fallback: scan at 2-byte steps to catch blocks that do not
                // start at 64-byte boundaries.
                for (long off = 0; off + 16 <= fileLen; off += 2)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position = off;

                    byte[] hdr = new byte[32];

                    int read = stream.Read(hdr, 0, hdr.Length);

                    // The loop admits offsets with only 16 bytes left, but the read asks for 32,
                    // so those last offsets come back short and are skipped.
                    if (read != hdr.Length)
                    {
                        continue;
                    }

                    if (!LooksLikePstBlockHeader(hdr))
                    {
                        continue;
                    }

                    ulong candidateBid = ReadUInt64(hdr, 0);

                    if (candidateBid != bid)
                    {
                        continue;
                    }

                    ulong cb = ReadUInt16(hdr, 8);

                    if (cb == 0 || (ulong)(off + (long)cb) > (ulong)fileLen)
                    {
                        continue;
                    }

                    bbtEntries[bid] = new BbtEntry
                    {
                        BID = bid,
                        IB = (ulong)off,
                        cb = (uint)cb,
                        cRef = 1
                    };

                    IxsaTra.loggers.CLogger.GetObject().WriteLog(
                        "MISSING BBT ENTRY RECOVERED | Fallback BID=0x" +
                        bid.ToString("X") +
                        " | IB=0x" + off.ToString("X") +
                        " | cb=" + cb,
                        8257,
                        "TryRecoverMissingBbtEntry");

                    return true;
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(
                    "MISSING BBT ENTRY RECOVERY FAILED | BID=0x" +
                    bid.ToString("X") + " | " + ex,
                    8277,
                    "TryRecoverMissingBbtEntry");

                return false;
            }
        }

        // ============================================================
        // Supporting types
        // ============================================================

        private sealed class PageCandidate
        {
            /// <summary>
            /// PageCandidate has two roles: a page or root candidate found by a scan, and a child
            /// reference parsed from an intermediate page, where Score holds the separator key and
            /// Level stays 0. Offset and Ib carry the same value when both are set.
            /// </summary>
            public ulong Offset { get; set; }
            public byte PageType { get; set; }
            /// <summary>
            /// Read from byte 491 for scan candidates; root pair scoring adds 100 per level.
            /// </summary>
            public int Level { get; set; }
            public ulong Bid { get; set; }
            public ulong Ib { get; set; }
            public bool IsValid { get; set; }
            /// <summary>
            /// 0 for candidates from GetRootCandidates, entry count + 100 × level from
            /// GetRootCandidatesTolerant, and the clamped separator key for parsed child
            /// references.
            /// </summary>
            public int Score { get; set; }
        }

        /// <summary>
        /// Holder for one NBT leaf entry's fields and the page and byte offset it came from.
        /// </summary>
        private sealed class NbtEntry
        {
            public ulong Nid { get; set; }
            public ulong BidData { get; set; }
            public ulong BidSub { get; set; }
            public ulong PageBid { get; set; }
            public int EntryOffset { get; set; }
            public bool IsValid { get; set; }
        }

        /// <summary>
        /// Holder for one NBT page's metadata and its entries, identified by trailer BID and file
        /// offset.
        /// </summary>
        private sealed class NbtPageInfo
        {
            public List<NbtEntry> Entries { get; } = new List<NbtEntry>();
            public ulong Bid { get; set; }
            public ulong Offset { get; set; }
            public byte Level { get; set; }
            public byte EntryCount { get; set; }
            public byte EntrySize { get; set; }
            public bool IsValid { get; set; }
        }

        /// <summary>
        /// One parsed NBT leaf entry produced by ParseNbtPageEntries: NID, data and subnode block
        /// BIDs, parent NID, and the page BID, page offset and byte offset it came from. IsValid is
        /// set true when the entry is created.
        /// </summary>
        private sealed class NbtRepairEntry
        {
            public ulong Nid { get; set; }
            public ulong BidData { get; set; }
            public ulong BidSub { get; set; }
            public uint NidParent { get; set; }
            public ulong PageBid { get; set; }
            public ulong PageOffset { get; set; }
            public int EntryOffset { get; set; }
            public bool IsValid { get; set; }
        }

        /// <summary>
        /// Parsed NBT page. Leaves fill Entries and intermediate pages fill Children, never both,
        /// because ParseNbtPageEntries branches on Level; EntryCount and EntrySize are copied from
        /// bytes 488 and 490.
        /// </summary>
        private sealed class NbtRepairPage
        {
            public List<NbtRepairEntry> Entries { get; } = new List<NbtRepairEntry>();
            public List<PageCandidate> Children { get; } = new List<PageCandidate>();
            public ulong Bid { get; set; }
            public ulong Offset { get; set; }
            public byte Level { get; set; }
            public byte EntryCount { get; set; }
            public byte EntrySize { get; set; }
        }

        /// <summary>
        /// Block entry record filled by TryRecoverMissingBbtEntry; its size and reference count are
        /// 32-bit, unlike BbtRepairEntry.
        /// </summary>
        private sealed class BbtEntry
        {
            public ulong Bid { get; set; }
            public ulong Ib { get; set; }
            public uint Cb { get; set; }
            public uint CRef { get; set; }
            public ulong PageBid { get; set; }
            public int EntryOffset { get; set; }
            public bool IsValid { get; set; }

            // Aliases.
            public ulong BID { get => Bid; set => Bid = value; }
            public ulong IB { get => Ib; set => Ib = value; }
            public uint cb { get => Cb; set => Cb = value; }
            public uint cRef { get => CRef; set => CRef = value; }
            /// <summary>
            /// Ref and cRef both read and write the same CRef value.
            /// </summary>
            public uint Ref { get => CRef; set => CRef = value; }
        }

        /// <summary>
        /// Holder for one BBT page's metadata and its BbtEntry list.
        /// </summary>
        private sealed class BbtPageInfo
        {
            public List<BbtEntry> Entries { get; } = new List<BbtEntry>();
            public ulong Bid { get; set; }
            public ulong Offset { get; set; }
            public byte Level { get; set; }
            public byte EntryCount { get; set; }
            public byte EntrySize { get; set; }
            public bool IsValid { get; set; }
        }

        /// <summary>
        /// One parsed BBT leaf entry from ParseBbtPageEntries: block BID, file offset Ib, 16-bit
        /// size Cb and reference count CRef, plus where it was found. Ib + Cb was checked to end
        /// inside the file when the entry was created.
        /// </summary>
        private sealed class BbtRepairEntry
        {
            public ulong Bid { get; set; }
            public ulong Ib { get; set; }
            public ushort Cb { get; set; }
            public ushort CRef { get; set; }
            public ulong PageBid { get; set; }
            public ulong PageOffset { get; set; }
            public int EntryOffset { get; set; }
            public bool IsValid { get; set; }
        }

        /// <summary>
        /// Parsed BBT page in the same shape as NbtRepairPage: Entries for leaves, Children for
        /// intermediate pages, with each child's separator key in its Score.
        /// </summary>
        private sealed class BbtRepairPage
        {
            public List<BbtRepairEntry> Entries { get; } = new List<BbtRepairEntry>();
            public List<PageCandidate> Children { get; } = new List<PageCandidate>();
            public ulong Bid { get; set; }
            public ulong Offset { get; set; }
            public byte Level { get; set; }
            public byte EntryCount { get; set; }
            public byte EntrySize { get; set; }
        }
    }
}
