/*
 * Decides whether a 512-byte page is well formed. The full check runs in order an exact-size test,
 * a known type byte at 496, a level bound at 491 for the two B-tree types, and a match between the
 * checksum stored at 500 and PstCrc32 over bytes 0 to 495; the first failing test returns false.
 * The plausibility check stops after the type test, and IsCrcValid runs only the checksum step.
 */
using System;

namespace IxsaTra.Services.Content
{
    public sealed class PageStructureValidator
    {
        private const int PageSize = 512;
        private const int PageTrailerOffset = 496;
        private const int LevelOffset = 491;
        private const int WsigOffset = 498;
        private const int CrcOffset = 500;

        public bool IsStructurallyValid(byte[] page)
        {
            try
            {
                // Arrays longer than 512 fail here, while the plausibility and CRC methods accept
                // them and read only fixed positions inside the first 512 bytes.
                if (page == null || page.Length != PageSize)
                    return false;

                byte ptype = page[PageTrailerOffset];

                if (!IsKnownPageType(ptype))
                    return false;

                // A B-tree page's level byte (cLevel) above 8 is treated as corrupt. Map pages hold
                // bitmap data there.
                byte cLevel = page[LevelOffset];
                // Example: a 0x81 page with level 9 is rejected before any checksum work, while a
                // 0x84 page passes this test whatever byte 491 holds.
                if ((ptype == 0x80 || ptype == 0x81) && cLevel > 8)
                    return false;

                // CRC verification
                uint storedCrc = BitConverter.ToUInt32(page, CrcOffset);
                uint computedCrc = PstCrc32.Compute(page, 0, PageTrailerOffset);

                return storedCrc == computedCrc;
            }
            catch
            {
                return false;
            }
        }

        public bool IsStructurallyPlausible(byte[] page)
        {
            try
            {
                if (page == null || page.Length < PageSize)
                    return false;

                byte ptype = page[PageTrailerOffset];
                return IsKnownPageType(ptype);
            }
            catch
            {
                return false;
            }
        }

        public bool IsCrcValid(byte[] page)
        {
            try
            {
                if (page == null || page.Length < PageSize)
                    return false;

                uint storedCrc = BitConverter.ToUInt32(page, CrcOffset);
                uint computedCrc = PstCrc32.Compute(page, 0, PageTrailerOffset);

                return storedCrc == computedCrc;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsKnownPageType(byte ptype)
        {
            // The same eight values that PageAnalyzer treats as plausible.
            return ptype == 0x80 || ptype == 0x81 || ptype == 0x84 || ptype == 0x85 ||
                   ptype == 0x86 || ptype == 0x87 || ptype == 0x88 || ptype == 0x00;
        }
    }
}
