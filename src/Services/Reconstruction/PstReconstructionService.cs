using System.IO;

namespace IxsaTra.Services.Reconstruction;

/// <summary>
/// Manages the creation and maintenance of working and final PST files.
/// </summary>
public sealed class PstReconstructionService
{
    private readonly PstHeaderRepairer _headerRepairer = new();

    /// <summary>
    /// Creates a copy of the source PST and attempts to repair its header in the copy.
    /// </summary>
    public async Task<string?> CreateWorkingCandidateAsync(string sourcePath, string outputFolder, string baseName, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Returns null without touching the disk when the source is missing or no output
            // folder is given.
            if (!File.Exists(sourcePath) || string.IsNullOrWhiteSpace(outputFolder)) { return null; }
            Directory.CreateDirectory(outputFolder);
            var output = Path.Combine(outputFolder, baseName + "_ForensicCandidate.pst");
            await Task.Run(() =>
            {
                // Overwrites any earlier candidate with the same base name.
                File.Copy(sourcePath, output, true);
                // A failed header repair still leaves the plain copy as the candidate.
                try { _headerRepairer.Repair(sourcePath, output); } catch { }
            }, cancellationToken);
            return output;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            return null;
        }
    }
}
