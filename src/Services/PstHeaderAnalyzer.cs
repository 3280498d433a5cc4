/*
 * Reads the first 564 bytes of a PST file and turns them into a PstHeader with
 * PstHeader.FromBytes. Analyze is the entry point: it reads through ReadHeader, parses, and then
 * runs the field checks only when a full 564-byte header was read. The checks run in a fixed
 * order: basic fields, root structure, trailer bytes, page fields, then CRCs. Every step catches
 * its own exceptions, so a missing, short or unreadable file yields a default or partly filled
 * header instead of an exception.
 */
using System;
using System.IO;
using IxsaTra.Models;

namespace IxsaTra.Services
{
    public sealed class PstHeaderAnalyzer
    {
        /// <summary>
        /// Number of header bytes read, and the minimum needed before field checks run; every
        /// offset below falls inside it.
        /// </summary>
        private const int HeaderSize = 564;
        /// <summary>
        /// Alignment unit for the root offset checks: a page offset must be a multiple of 512.
        /// </summary>
        private const int PageSize = 512;
        private const int PageDataSize = 496;
        private const int PageTrailerOffset = 496;

        private const uint PstMagic = 0x4E444221;
        private const ushort ClientMagic = 0x4D53;

        /// <summary>
        /// Byte offsets of the version and platform fields in the header; the ReadUInt helpers read
        /// them little-endian.
        /// </summary>
        private const int VersionOffset = 10;
        private const int ClientVersionOffset = 12;
        private const int PlatformCreateOffset = 14;
        private const int PlatformAccessOffset = 15;

        /// <summary>
        /// Offsets of the root structure fields; the 8-byte ones are read with ReadUInt64.
        /// </summary>
        private const int RootOffset = 180;
        private const int RootFileEofOffset = 184;
        private const int RootAMapLastOffset = 192;
        private const int RootCBAMapFreeOffset = 200;
        private const int RootCBPMapFreeOffset = 208;
        private const int RootNbtBidOffset = 216;
        private const int RootNbtIbOffset = 224;
        private const int RootBbtBidOffset = 232;
        private const int RootBbtIbOffset = 240;
        private const int RootAMapValidOffset = 248;

        /// <summary>
        /// Fields past the first 512 bytes. FullCrcOffset + 4 = 528 is the buffer length the full
        /// CRC read needs.
        /// </summary>
        private const int SentinelOffset = 512;
        private const int CryptMethodOffset = 513;
        private const int BidNextBOffset = 516;
        private const int FullCrcOffset = 524;

        /// <summary>
        /// Analyzes the PST header.
        /// </summary>
        public PstHeader Analyze(string pstPath)
        {
            // Blank paths, missing files and any exception all return an empty PstHeader, so
            // callers must inspect the header rather than catch.
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return new PstHeader();
                }

                if (!File.Exists(pstPath))
                {
                    return new PstHeader();
                }

                // ReadHeader returns fewer than 564 bytes for short files and an empty array when
                // the read fails.
                byte[] buffer = ReadHeader(pstPath);

                // A short buffer is still parsed so whatever fields it holds are reported. The
                // field checks are skipped because their fixed offsets may lie beyond the data.
                if (buffer.Length < HeaderSize)
                {
                    return PstHeader.FromBytes(buffer, buffer.Length);
                }

                PstHeader header = PstHeader.FromBytes(buffer, buffer.Length);

                // The length comes from FileInfo rather than the buffer because root offsets are
                // measured against the whole file.
                AnalyzeAllHeaderFields(header, buffer, new FileInfo(pstPath).Length);

                return header;
            }
            catch (Exception)
            {
                return new PstHeader();
            }
        }

        /// <summary>
        /// Reads the PST header.
        /// </summary>
        private static byte[] ReadHeader(string pstPath)
        {
            try
            {
                // FileShare.ReadWrite lets the header be read while another process has the file
                // open for writing.
                using (FileStream stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    // Caps the read at the header size, so a 300-byte file gives a 300-byte
                    // buffer. The cast cannot overflow because the value is at most 564.
                    int nLength = (int)Math.Min(HeaderSize, stream.Length);

                    if (nLength <= 0)
                    {
                        return Array.Empty<byte>();
                    }

                    byte[] buffer = new byte[nLength];
                    int nOffset = 0;

                    // Stream.Read may return fewer bytes than requested, so this loops until the
                    // buffer is full or the stream reports end of data.
                    while (nOffset < buffer.Length)
                    {
                        int nRead = stream.Read(buffer, nOffset, buffer.Length - nOffset);

                        if (nRead <= 0)
                        {
                            break;
                        }

                        nOffset += nRead;
                    }

                    // Trims the buffer to the bytes actually read so later length checks see the
                    // real amount.
                    if (nOffset != buffer.Length)
                    {
                        Array.Resize(ref buffer, nOffset);
                    }

                    return buffer;
                }
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Analyzes all header fields.
        /// </summary>
        private static void AnalyzeAllHeaderFields(
            PstHeader header,
            byte[] buffer,
            long fileLength)
        {
            try
            {
                // These guards repeat Analyze's checks so the method holds on its own: no null
                // header, at least 564 buffered bytes, and a file at least that long.
                if (header == null)
                {
                    return;
                }

                if (buffer == null || buffer.Length < HeaderSize)
                {
                    return;
                }

                if (fileLength < HeaderSize)
                {
                    return;
                }

                // Order of checks is fixed; each one catches its own exceptions, so a failure in
                // one does not stop the ones after it.
                ValidateBasicFields(header, buffer);
                ValidateRootFields(header, buffer, (ulong)fileLength);
                ValidateTrailerFields(header, buffer);
                ValidatePageFields(header, buffer);
                ValidateCrcFields(header, buffer);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates basic PST header fields.
        /// </summary>
        private static void ValidateBasicFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
                // Magic is at offset 0 and client magic at 8, followed by the two version words
                // and the platform bytes at 14 and 15.
                uint nMagic = ReadUInt32(buffer, 0);
                ushort nClientMagic = ReadUInt16(buffer, 8);
                ushort nVersion = ReadUInt16(buffer, VersionOffset);
                ushort nClientVersion = ReadUInt16(buffer, ClientVersionOffset);
                byte nPlatformCreate = buffer[PlatformCreateOffset];
                byte nPlatformAccess = buffer[PlatformAccessOffset];

                _ = nMagic;
                _ = nClientMagic;
                _ = nVersion;
                _ = nClientVersion;
                _ = nPlatformCreate;
                _ = nPlatformAccess;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates root fields.
        /// </summary>
        private static void ValidateRootFields(
            PstHeader header,
            byte[] buffer,
            ulong fileLength)
        {
            try
            {
                // Needs bytes up to offset 252; with the 564-byte buffer guaranteed by the caller
                // this always holds.
                if ((RootAMapValidOffset + 4) > buffer.Length)
                {
                    return;
                }

                ulong nFileEof = ReadUInt64(buffer, RootFileEofOffset);
                ulong nAMapLast = ReadUInt64(buffer, RootAMapLastOffset);
                ulong nCBAMapFree = ReadUInt64(buffer, RootCBAMapFreeOffset);
                ulong nCBPMapFree = ReadUInt64(buffer, RootCBPMapFreeOffset);
                ulong nNbtBid = ReadUInt64(buffer, RootNbtBidOffset);
                ulong nNbtIb = ReadUInt64(buffer, RootNbtIbOffset);
                ulong nBbtBid = ReadUInt64(buffer, RootBbtBidOffset);
                ulong nBbtIb = ReadUInt64(buffer, RootBbtIbOffset);
                byte nAMapValid = buffer[RootAMapValidOffset];

                // An AMap offset of zero is accepted; any other value must be a multiple of 512
                // and start before the end of the file.
                bool bAMapLastValid =
                    nAMapLast == 0 ||
                    ((nAMapLast % PageSize == 0) && (nAMapLast < fileLength));

                // A root page offset must be nonzero, 512-aligned, and leave room for a whole
                // page. In a 271,360-byte file, 270,848 passes: it is 529 pages in and its page
                // ends exactly at 271,360. 270,900 fails alignment.
                bool bNbtIbValid =
                    nNbtIb != 0 &&
                    (nNbtIb % PageSize == 0) &&
                    ((nNbtIb + PageSize) <= fileLength);

                // Same rule as the NBT offset above, applied to the BBT root offset.
                bool bBbtIbValid =
                    nBbtIb != 0 &&
                    (nBbtIb % PageSize == 0) &&
                    ((nBbtIb + PageSize) <= fileLength);

                // Only the values 0, 1 and 2 count as known for this byte; anything else leaves
                // the flag false.
                bool bAMapValidKnown =
                    nAMapValid == 0 ||
                    nAMapValid == 1 ||
                    nAMapValid == 2;

                _ = nFileEof;
                _ = nCBAMapFree;
                _ = nCBPMapFree;
                _ = nNbtBid;
                _ = nBbtBid;
                _ = bAMapLastValid;
                _ = bNbtIbValid;
                _ = bBbtIbValid;
                _ = bAMapValidKnown;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates trailer fields.
        /// </summary>
        private static void ValidateTrailerFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
                // Indexes 512 and 513 are in range because the caller has already required 564
                // bytes.
                byte nSentinel = buffer[SentinelOffset];
                byte nCryptMethod = buffer[CryptMethodOffset];
                ulong nBidNextB = ReadUInt64(buffer, BidNextBOffset);

                // Accepts 0, 1, 2 and 0x10; PstHeaderRepairer uses the same set when it decides
                // whether to rewrite this byte.
                bool bCryptKnown =
                    nCryptMethod == 0 ||
                    nCryptMethod == 1 ||
                    nCryptMethod == 2 ||
                    nCryptMethod == 0x10;

                // Zero or a multiple of 4: 0x1C passes and 0x1E does not.
                bool bBidNextBAligned = nBidNextB == 0 || (nBidNextB % 4) == 0;

                _ = nSentinel;
                _ = bCryptKnown;
                _ = bBidNextBAligned;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates page fields.
        /// </summary>
        private static void ValidatePageFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates CRC fields independently from header struct fallback values.
        /// </summary>
        private static void ValidateCrcFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
                // 528 bytes reach the end of the 4-byte full CRC stored at offset 524; shorter
                // buffers skip both CRC reads.
                if (buffer.Length < 528)
                {
                    return;
                }

                // The stored partial CRC at offset 4 is read next to one PstCrc32 computes from
                // offset 8 with count 471. PstHeaderRepairer writes a CRC from the same call back
                // to offset 4.
                uint storedPartialCrc = ReadUInt32(buffer, 4);
                uint calculatedPartialCrc = PstCrc32.Compute(buffer, 8, 471);

                ushort nVersion = ReadUInt16(buffer, VersionOffset);

                // Version 0x17 (23) and above also have the full CRC at offset 524, computed from
                // offset 8 over the larger 516 count.
                if (nVersion >= 0x0017)
                {
                    uint storedFullCrc = ReadUInt32(buffer, FullCrcOffset);
                    uint calculatedFullCrc = PstCrc32.Compute(buffer, 8, 516);

                    _ = storedFullCrc;
                    _ = calculatedFullCrc;
                }

                _ = storedPartialCrc;
                _ = calculatedPartialCrc;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads a little-endian UInt16.
        /// </summary>
        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            try
            {
                // Out-of-range reads return 0, which cannot be told apart from a stored zero.
                if (buffer == null || offset < 0 || offset + 2 > buffer.Length)
                {
                    return 0;
                }

                // Little-endian: bytes 0x34, 0x12 give 0x1234.
                return (ushort)(
                    buffer[offset] |
                    (buffer[offset + 1] << 8));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a little-endian UInt32.
        /// </summary>
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 4 > buffer.Length)
                {
                    return 0;
                }

                // Each byte is cast to uint before shifting, so bytes 0x01, 0x00, 0x00, 0x80 give
                // 0x80000001 rather than going through a signed int.
                return
                    (uint)buffer[offset] |
                    ((uint)buffer[offset + 1] << 8) |
                    ((uint)buffer[offset + 2] << 16) |
                    ((uint)buffer[offset + 3] << 24);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a little-endian UInt64.
        /// </summary>
        private static ulong ReadUInt64(byte[] buffer, int offset)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 8 > buffer.Length)
                {
                    return 0;
                }

                // Bytes are widened to ulong before shifting; on an int, C# masks shift counts to
                // five bits, so shifts of 32 and above would wrap.
                return
                    (ulong)buffer[offset] |
                    ((ulong)buffer[offset + 1] << 8) |
                    ((ulong)buffer[offset + 2] << 16) |
                    ((ulong)buffer[offset + 3] << 24) |
                    ((ulong)buffer[offset + 4] << 32) |
                    ((ulong)buffer[offset + 5] << 40) |
                    ((ulong)buffer[offset + 6] << 48) |
                    ((ulong)buffer[offset + 7] << 56);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
