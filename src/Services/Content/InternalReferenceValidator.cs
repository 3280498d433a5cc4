/*
 * Checks whether an offset and size describe a region inside a file, at or past 0x200 and
 * optionally on a 64-byte boundary, and reports overlapping regions in a set. ValidateAligned runs
 * Validate first and only then tests alignment. FindOverlaps sorts a copy of the input and sweeps
 * it once, leaving the caller's sequence untouched.
 */
using System;
using System.Collections.Generic;

namespace IxsaTra.Services.Content
{
    public sealed class InternalReferenceValidator
    {
        private const ulong PstHeaderFloor = 0x200;
        private const ulong AlignmentUnit = 0x40;

        public bool Validate(ulong offset, ulong size, ulong fileLength)
        {
            try
            {
                // If offset exceeds fileLength the unsigned subtraction wraps or throws; either
                // the final offset < fileLength test or the catch then returns false.
                return offset >= PstHeaderFloor
                    && size > 0
                    && size <= (fileLength - offset)
                    && offset < fileLength;
            }
            catch
            {
                return false;
            }
        }

        public bool ValidateAligned(ulong offset, ulong size, ulong fileLength)
        {
            try
            {
                if (!Validate(offset, size, fileLength))
                    return false;

                return (offset % AlignmentUnit) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// In offset order, each region is compared with the earlier region that reaches furthest,
        /// so one large region is reported with every region inside it. Each overlapping region
        /// is reported once. Region (100, 50) overlaps (120, 10) because 150 &gt; 120.
        /// </summary>
        public List<(ulong Offset, ulong Size)> FindOverlaps(IEnumerable<(ulong Offset, ulong Size)> regions)
        {
            var list = new List<(ulong Offset, ulong Size)>(regions ?? Array.Empty<(ulong, ulong)>());
            list.Sort((a, b) => a.Offset.CompareTo(b.Offset));

            var overlaps = new List<(ulong Offset, ulong Size)>();

            // Index of the earlier region whose end reaches furthest; it starts at the first
            // region after sorting.
            int furthest = 0;

            for (int i = 0; i < list.Count - 1; i++)
            {
                var (offset, size) = list[furthest];
                var (nextOffset, nextSize) = list[i + 1];

                // Regions that only touch, such as (100, 50) and (150, 10), do not overlap.
                if (offset + size > nextOffset)
                {
                    if (!overlaps.Contains(list[furthest]))
                        overlaps.Add(list[furthest]);
                    if (!overlaps.Contains(list[i + 1]))
                        overlaps.Add(list[i + 1]);
                }

                if (nextOffset + nextSize > offset + size)
                    furthest = i + 1;
            }

            return overlaps;
        }
    }
}
