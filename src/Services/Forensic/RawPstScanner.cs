/*
 * Walks a file in 512-byte pages from the first page boundary after the header and keeps every
 * page that holds at least one non-zero byte. Each kept page becomes a PhysicalBlock carrying its
 * offset, the page bytes, an Unknown health and a label taken from the type byte at 496.
 * Cancellation is checked once per page and rethrown to the caller. Any other failure returns an
 * empty list, dropping the pages already found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxsaTra.Models.Physical;

namespace IxsaTra.Services.Forensic
{
    public sealed class RawPstScanner
    {
        /// <summary>
        /// Pages lie on 512-byte boundaries, so they are counted from the first one after the
        /// 564-byte header: the page at index n sits at 1024 + 512·n. For example, the third page
        /// starts at 2048.
        /// </summary>
        private const int HeaderSize = 564;
        private const int PageSize = 512;
        /// <summary>
        /// Rounds the header size up to a page multiple: (564 + 511) / 512 is 2 in integer
        /// division, and 2 × 512 gives 1024.
        /// </summary>
        private const int FirstPageOffset = (HeaderSize + PageSize - 1) / PageSize * PageSize;

        public List<PhysicalBlock> Scan(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                var blocks = new List<PhysicalBlock>();
                // A blank path or a missing file returns an empty list without opening anything.
                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                    return blocks;

                using var fs = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long fileSize = fs.Length;

                // The loop condition drops a trailing partial page. A 2000-byte file yields the page
                // at 1024 only, because 1536 + 512 exceeds 2000.
                for (long offset = FirstPageOffset; offset + PageSize <= fileSize; offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each page gets its own buffer because it is stored as the block's RawBytes;
                    // a shared buffer would leave every block holding the last page read.
                    var page = new byte[PageSize];
                    fs.Position = offset;
                    int read = fs.Read(page, 0, page.Length);
                    // A short read ends the scan rather than skipping ahead.
                    if (read != page.Length)
                        break;

                    // Simple heuristic: mark non-zero pages as potential blocks
                    bool hasData = false;
                    for (int i = 0; i < page.Length; i++)
                    {
                        if (page[i] != 0)
                        {
                            hasData = true;
                            break;
                        }
                    }

                    if (hasData)
                    {
                        blocks.Add(new PhysicalBlock
                        {
                            Offset = (ulong)offset,
                            Size = PageSize,
                            RawBytes = page,
                            Health = BlockHealth.Unknown,
                            Classification = Classify(page)
                        });
                    }
                }

                return blocks;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<PhysicalBlock>();
            }
        }

        private static string Classify(byte[] page)
        {
            try
            {
                // Requires a full 512-byte page, where BlockClassifier needs only 497 bytes; the
                // labels are the same.
                if (page == null || page.Length < PageSize)
                    return "Unknown";

                const int ptypeOffset = 496;
                byte ptype = page[ptypeOffset];

                return ptype switch
                {
                    128 => "BBT Page",
                    129 => "NBT Page",
                    132 => "AMap Page",
                    _ => "Data Block"
                };
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
