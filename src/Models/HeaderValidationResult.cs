namespace IxsaTra.Models
{
    /// <summary>
    /// Represents PST header validation and recovery results.
    /// </summary>
    public sealed class HeaderValidationResult
    {
        public bool Success { get; init; }

        public bool WasRepaired { get; init; }

        /// <summary>
        /// Empty when no working copy path was set.
        /// </summary>
        public string WorkingPath { get; init; } = string.Empty;

        public PstHeader Header { get; init; } = new();

        public string ErrorMessage { get; init; } = string.Empty;
    }
}
