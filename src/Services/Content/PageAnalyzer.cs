/*
 * Inspects a single page by its type byte at offset 496 and by the checksum stored at offset 500.
 * The checksum is recomputed with PstCrc32 over the first 496 bytes and compared with the stored
 * value, and ComputeCorrectCrc returns that same computed value. Each method accepts a different
 * least length: exactly 512 for plausibility, 497 for labels, 512 or more for the CRC check and
 * 496 for computing it.
 */
using System;

namespace IxsaTra.Services.Content
{
    public sealed class PageAnalyzer
    {
        private const int PageSize = 512;
        private const int PageTrailerOffset = 496;
        private const int CrcOffset = 500;

        public bool IsStructurallyPlausible(byte[] page)
        {
            try
            {
                if (page == null || page.Length != PageSize)
                    return false;

                byte ptype = page[PageTrailerOffset];
                // Seven structure types and 0x00 count as plausible; any other byte makes the page
                // implausible, even though the label method calls such a page a data block.
                return ptype == 0x80 || ptype == 0x81 || ptype == 0x84 || ptype == 0x85 ||
                       ptype == 0x86 || ptype == 0x87 || ptype == 0x88 || ptype == 0x00;
            }
            catch
            {
                return false;
            }
        }

        public string GetPageTypeLabel(byte[] page)
        {
            try
            {
                if (page == null || page.Length < 497)
                    return "Unknown";

                byte ptype = page[PageTrailerOffset];
                return ptype switch
                {
                    0x80 => "BBT (Block B-Tree)",
                    0x81 => "NBT (Node B-Tree)",
                    0x84 => "AMap (Allocation Map)",
                    0x85 => "PMap (Page Map)",
                    0x86 => "FMap (Free Map)",
                    0x87 => "FPMap (Free-Page Map)",
                    0x88 => "Sentinel",
                    0x00 => "Unallocated",
                    _ => "Data Block"
                };
            }
            catch
            {
                return "Unknown";
            }
        }

        public bool IsCrcValid(byte[] page)
        {
            try
            {
                if (page == null || page.Length < PageSize)
                    return false;

                // BitConverter reads bytes 500 to 503 in the machine's byte order.
                uint storedCrc = BitConverter.ToUInt32(page, CrcOffset);
                uint computedCrc = PstCrc32.Compute(page, 0, PageTrailerOffset);

                return storedCrc == computedCrc;
            }
            catch
            {
                return false;
            }
        }

        public uint ComputeCorrectCrc(byte[] page)
        {
            try
            {
                // Failure and a computed checksum of zero both return 0.
                if (page == null || page.Length < PageTrailerOffset)
                    return 0;

                return PstCrc32.Compute(page, 0, PageTrailerOffset);
            }
            catch
            {
                return 0;
            }
        }
    }
}
