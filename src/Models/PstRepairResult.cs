namespace IxsaTra.Models
{
    /// <summary>
    /// Represents the result of a PST repair operation.
    /// </summary>
    public sealed class PstRepairResult
    {
        /// <summary>
        /// Indicates whether PST repair completed successfully.
        /// </summary>
        public bool IsSuccess { get; init; }

        /// <summary>
        /// Path of the repaired PST file.
        /// </summary>
        public string RepairedPstPath { get; init; } = string.Empty;

        /// <summary>
        /// Parsed PST header extracted from the repaired file.
        /// Null if repair failed before header recovery.
        /// </summary>
        public PstHeader? Header { get; init; }

        /// <summary>
        /// Friendly diagnostic or failure message.
        /// </summary>
        public string ErrorMessage { get; init; } = string.Empty;

        /// <summary>
        /// Creates a successful repair result.
        /// </summary>
        public static PstRepairResult CreateSuccess(
            string repairedPath,
            PstHeader header)
        {
            try
            {
                return new PstRepairResult
                {
                    IsSuccess = true,
                    RepairedPstPath = repairedPath,
                    Header = header,
                    ErrorMessage = string.Empty
                };
            }
            catch
            {
                // This fallback carries no header and no path.
                return new PstRepairResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Unable to create repair result."
                };
            }
        }

        /// <summary>
        /// Creates a failed repair result.
        /// </summary>
        public static PstRepairResult CreateFailed(string message)
        {
            try
            {
                return new PstRepairResult
                {
                    IsSuccess = false,
                    RepairedPstPath = string.Empty,
                    Header = null,
                    ErrorMessage = message ?? "PST repair failed."
                };
            }
            catch
            {
                return new PstRepairResult
                {
                    IsSuccess = false,
                    ErrorMessage = "PST repair failed."
                };
            }
        }
    }
}
