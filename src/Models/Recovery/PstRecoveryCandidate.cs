namespace IxsaTra.Models.Recovery
{
    /// <summary>
    /// Represents a scored PST recovery candidate discovered during file scanning.
    /// </summary>
    public sealed class PstRecoveryCandidate
    {
        /// <summary>
        /// Physical offset of the candidate inside the source PST.
        /// </summary>
        public ulong Offset { get; init; }

        /// <summary>
        /// Estimated block or node size.
        /// </summary>
        public ulong Size { get; init; }

        /// <summary>
        /// Optional extracted BID value.
        /// </summary>
        public ulong Bid { get; init; }

        /// <summary>
        /// Optional extracted NID value.
        /// </summary>
        public ulong Nid { get; init; }

        /// <summary>
        /// Candidate structural validity score.
        /// </summary>
        public int StructuralScore { get; set; }

        /// <summary>
        /// Semantic recovery confidence score.
        /// </summary>
        public int SemanticScore { get; set; }

        /// <summary>
        /// Physical integrity score.
        /// </summary>
        public int PhysicalScore { get; set; }

        /// <summary>
        /// Cross-reference confidence score.
        /// </summary>
        public int CrossReferenceScore { get; set; }

        /// <summary>
        /// Indicates whether the candidate page could be read successfully.
        /// </summary>
        public bool IsReadable { get; set; }

        /// <summary>
        /// Indicates whether CRC validation passed.
        /// </summary>
        public bool IsCrcValid { get; set; }

        /// <summary>
        /// Candidate classification.
        /// </summary>
        public string Type { get; init; } = string.Empty;

        /// <summary>
        /// Calculates an aggregate confidence score.
        /// </summary>
        public int TotalScore =>
            StructuralScore +
            SemanticScore +
            PhysicalScore +
            CrossReferenceScore;
    }
}
