/*
 * Labels a raw page by its type byte at offset 496, naming three known values and calling every
 * other value a data block; null input, input under 497 bytes or any exception gives "Unknown".
 */
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Content
{
    public sealed class BlockClassifier
    {
        public string Classify(byte[] page)
        {
            try
            {
                if (page == null || page.Length < 497)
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
