/*
 * Holds a fixed block id, parent block id, offset and size; only IsValid can change after
 * construction.
 */
namespace IxsaTra.Models.Subnode
{
    /// <summary>
    /// Represents PST subnode metadata.
    /// </summary>
    public sealed class SubnodeInfo
    {
        public ulong Bid { get; init; }

        public ulong ParentBid { get; init; }

        public ulong Offset { get; init; }

        public ulong Size { get; init; }

        public bool IsValid { get; set; }
    }
}
