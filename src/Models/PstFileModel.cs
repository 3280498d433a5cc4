namespace IxsaTra.Models
{
    /// <summary>
    /// Represents a PST file selected by the user.
    /// </summary>
    public sealed class PstFileModel
    {
        /// <summary>
        /// Original PST path.
        /// </summary>
        public string SourcePath { get; init; } = string.Empty;

        /// <summary>
        /// Recovered PST path.
        /// </summary>
        public string RepairedPath { get; init; } = string.Empty;
    }
}
