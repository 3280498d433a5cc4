/*
 * Repairs a damaged PST file by making candidate copies in a per-call working folder and keeping
 * the one that passes the most checks. RepairAsync first runs a header repair. While no candidate
 * has been accepted, it then runs the deep, advanced and physical passes of the staged-recovery
 * service, and EvaluateRecoveryCandidateAsync rewrites each candidate's header and scores it
 * through byte-level header checks, an Aspose open and a walk of the folder tree. An accepted
 * candidate is moved to the output folder, re-synchronized and re-opened with Aspose; if that
 * fails, RebuildIntoFreshPstAsync copies folders and messages from several files into a new
 * Unicode PST, and a forensic recovery service is the last resort. The working folder and
 * everything left in it is deleted in a finally block, so each returned output has already been
 * moved out of it. The little-endian read and write helpers, the CRC routine and the AMap page
 * search are shared by the header checker and both header writers.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using IxsaTra.loggers;
using IxsaTra.Models;
using IxsaTra.Models.Recovery;
using IxsaTra.Services.RawPst;
using PstHeader = IxsaTra.Models.PstHeader;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaTra.Services
{
    /// <summary>
    /// One instance keeps one header analyzer, one header repairer, one staged-recovery service and
    /// one forensic service for its lifetime. The root fields and the staged-recovery service's
    /// repaired roots are per-call state that RepairAsync resets on entry, so two overlapping calls
    /// on one instance would reset each other's state.
    /// </summary>
    public sealed class RepairPst
    {
        private readonly PstHeaderAnalyzer _headerAnalyzer;
        private readonly PstHeaderRepairer _headerRepairer;
        private readonly PstDeepRecovery _deepRecovery;
        private readonly ForensicRecoveryService _forensicRecovery;
        /// <summary>
        /// These root values and their flag are set back to zero and false at the start of every
        /// RepairAsync call.
        /// </summary>
        private ulong _repairedNbtBid;
        private ulong _repairedNbtIb;
        private ulong _repairedBbtBid;
        private ulong _repairedBbtIb;
        private bool _hasRepairedNbtBbtRoots;

        /// <summary>
        /// If any collaborator constructor throws, the exception reaches the caller unchanged, so a
        /// RepairPst either has all four services or is not created at all.
        /// </summary>
        public RepairPst()
        {
            try
            {
                _headerAnalyzer = new PstHeaderAnalyzer();
                _headerRepairer = new PstHeaderRepairer();
                _deepRecovery = new PstDeepRecovery();
                _forensicRecovery = new ForensicRecoveryService();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the whole pipeline for one file. A blank or missing source, or a blank output
        /// folder, returns a failed result before any working folder exists.
        /// OperationCanceledException from any stage reaches the caller, while any other exception
        /// that escapes a stage becomes a failed result carrying its message. Every success writes
        /// outputFolder/&lt;name&gt;_Repaired.pst, replacing any file of that name; for example,
        /// box.pst gives box_Repaired.pst. temporaryRootPath chooses where the per-call working
        /// folder is made, and a blank value means the system temp path.
        /// </summary>
        public async Task<PstRepairResult> RepairAsync(
            string sourcePath,
            string outputFolder,
            CancellationToken cancellationToken = default,
            string temporaryRootPath = null)
        {
            string finalOutputPath;
            string tempFolder = string.Empty;
            string normalFailureReason = string.Empty;
            string deepFailureReason = string.Empty;
            string advancedFailureReason = string.Empty;
            string physicalFailureReason = string.Empty;
            // bestCandidatePath and bestCandidateScore track the single adopted candidate, and -1
            // means none yet. EvaluateRecoveryCandidateAsync only returns -1, 200 or 300, so any
            // accepted file beats the starting value.
            string bestCandidatePath = string.Empty;
            int bestCandidateScore = -1;

            try
            {
                // Per-call state is cleared before anything else, including the early returns
                // below, so an earlier call's root values never reach this run.
                _repairedNbtBid = 0;
                _repairedNbtIb = 0;
                _repairedBbtBid = 0;
                _repairedBbtIb = 0;
                _hasRepairedNbtBbtRoots = false;
                _deepRecovery.ClearRepairedRoots();
                cancellationToken.ThrowIfCancellationRequested();

                // Only the source is checked for existence here; the output folder is created by
                // whichever step writes into it.
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    return PstRepairResult.CreateFailed("Source PST path is empty.");
                }

                if (!File.Exists(sourcePath))
                {
                    return PstRepairResult.CreateFailed("Source PST file does not exist.");
                }

                if (string.IsNullOrWhiteSpace(outputFolder))
                {
                    return PstRepairResult.CreateFailed("Output folder is empty.");
                }

                string name;
                try
                {
                    // name is the source file name without its extension and names every working
                    // and output file. For example, box.pst gives box_NormalRepaired.pst in the
                    // working folder and box_Repaired.pst in outputFolder.
                    name = Path.GetFileNameWithoutExtension(sourcePath);
                    // The working folder is a new, uniquely named directory. An empty return means
                    // it could not be made, and the call fails without trying any stage.
                    tempFolder = CreateTemporaryRepairFolder(temporaryRootPath);
                    if (string.IsNullOrWhiteSpace(tempFolder))
                    {
                        return PstRepairResult.CreateFailed("Unable to create temporary repair folder.");
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                PstHeader originalHeader;
                try
                {
                    // A header that cannot be analyzed does not stop the repair. A new empty
                    // PstHeader is used instead, and its HasRequiredLength is read only when the
                    // final failure message is chosen.
                    originalHeader = _headerAnalyzer.Analyze(sourcePath);
                }
                catch (Exception exception)
                {
                    originalHeader = new PstHeader();
                    CLogger.GetObject().WriteLog(
                        "ORIGINAL HEADER ANALYSIS FAILED | " + sourcePath + " | " + exception,
                        110,
                        "RepairAsync");
                }

                cancellationToken.ThrowIfCancellationRequested();

                string deepRecoveredPath = null;
                string advancedRecoveredPath = null;
                string physicalRecoveredPath = null;

                string normalPath;
                try
                {
                    // The normal-repair output path is cleared first, so the File.Exists test
                    // after the repair only sees a file this repair wrote.
                    normalPath = Path.Combine(tempFolder, name + "_NormalRepaired.pst");
                    DeleteWorkingFile(normalPath);
                }
                catch (Exception)
                {
                    throw;
                }

                try
                {
                    // Stage one. TryNormalRepairAsync throws only on cancellation, so a failure
                    // arrives as Success false with an ErrorMessage.
                    var normalRepairResult = await TryNormalRepairAsync(sourcePath, normalPath, cancellationToken);

                    if (normalRepairResult.Success && File.Exists(normalPath))
                    {
                        // Evaluation rewrites the candidate's header in place before scoring it,
                        // so the file that is later moved out is the synchronized one.
                        var normalCandidateScore = await EvaluateRecoveryCandidateAsync(normalPath, "NORMAL", cancellationToken);
                        // Only a score of zero or more that beats the current best is adopted. The
                        // best is still -1 here, so the first accepted normal candidate always
                        // becomes the best.
                        if (normalCandidateScore >= 0 && normalCandidateScore > bestCandidateScore)
                        {
                            if (!string.IsNullOrWhiteSpace(bestCandidatePath) && bestCandidatePath != normalPath)
                            {
                                DeleteWorkingFile(bestCandidatePath);
                            }

                            bestCandidatePath = normalPath;
                            bestCandidateScore = normalCandidateScore;
                        }
                    }
                    else
                    {
                        // An empty ErrorMessage is replaced by a generic text, so this stage's
                        // entry in the failure summary is never blank.
                        normalFailureReason = string.IsNullOrWhiteSpace(normalRepairResult.ErrorMessage)
                            ? "Normal repair failed."
                            : normalRepairResult.ErrorMessage;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it reaches the outer handler and the caller
                    // instead of being recorded as a stage failure; the same pattern guards every
                    // stage below.
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other exception only records a reason and is logged. The later stages
                    // still run because the best score stays below 200.
                    normalFailureReason = "Normal repair exception: " + exception.Message;
                    CLogger.GetObject().WriteLog(
                        "NORMAL REPAIR EXCEPTION | " + exception,
                        180,
                        "RepairAsync");
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Later stages run only while nothing scoring 200 or more has been adopted.
                // Evaluation yields -1, 200 or 300, so the first accepted candidate stops all
                // later stages; for example, a normal candidate scoring 200 skips deep, advanced
                // and physical recovery.
                if (bestCandidateScore < 200)
                {
                    string deepFolder;
                    try
                    {
                        // Each stage writes into its own subfolder of the working folder, so the
                        // recursive delete in the finally block removes every stage's leftovers.
                        deepFolder = Path.Combine(tempFolder, ".PstDeepRecovery");
                        Directory.CreateDirectory(deepFolder);
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    try
                    {
                        // The deep pass returns the path of the file it produced, or null or blank
                        // when it produced nothing.
                        deepRecoveredPath = await _deepRecovery.TryRecoverAsync(
                            sourcePath,
                            deepFolder,
                            name,
                            cancellationToken);

                        if (!string.IsNullOrWhiteSpace(deepRecoveredPath) && File.Exists(deepRecoveredPath))
                        {
                            var deepCandidateScore = await EvaluateRecoveryCandidateAsync(deepRecoveredPath, "DEEP", cancellationToken);
                            // A deep candidate that outscores the current best replaces it. The
                            // replaced file is deleted, so only one adopted candidate file remains
                            // in the working folder.
                            if (deepCandidateScore > bestCandidateScore || (deepCandidateScore > 0 && deepCandidateScore < 200 && deepCandidateScore >= bestCandidateScore))
                            {
                                if (!string.IsNullOrWhiteSpace(bestCandidatePath) && bestCandidatePath != deepRecoveredPath)
                                {
                                    DeleteWorkingFile(bestCandidatePath);
                                }

                                bestCandidatePath = deepRecoveredPath;
                                bestCandidateScore = deepCandidateScore;
                            }
                            else if (deepCandidateScore < 0)
                            {
                                CLogger.GetObject().WriteLog(
                                    "DEEP CANDIDATE REJECTED BY ASPOSE | Preserving repaired roots for Advanced Recovery.",
                                    229,
                                    "RepairAsync");
                            }
                        }
                        else
                        {
                            // When the deep pass yields no file, its roots are cleared so the
                            // advanced pass starts without them, and a reason is kept for the
                            // summary.
                            _deepRecovery.ClearRepairedRoots();
                            deepFailureReason = "Deep recovery did not produce a PST file.";
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        deepFailureReason = "Deep recovery exception: " + exception.Message;
                        CLogger.GetObject().WriteLog(
                            "DEEP RECOVERY EXCEPTION | " + exception,
                            253,
                            "RepairAsync");
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The advanced pass runs under the same score gate, with the same replacement of
                // the previous best and deletion of its file.
                if (bestCandidateScore < 200)
                {
                    string advancedFolder;
                    try
                    {
                        advancedFolder = Path.Combine(
                            tempFolder,
                            ".PstAdvancedRecovery");

                        Directory.CreateDirectory(advancedFolder);
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    try
                    {
                        // The advanced pass gets the same source and base name as the deep pass,
                        // but its own subfolder.
                        advancedRecoveredPath = await _deepRecovery.TryAdvancedRecoveryAsync(
                            sourcePath,
                            advancedFolder,
                            name,
                            cancellationToken);

                        if (!string.IsNullOrWhiteSpace(advancedRecoveredPath) &&
                            File.Exists(advancedRecoveredPath))
                        {
                            var advancedCandidateScore = await EvaluateRecoveryCandidateAsync(advancedRecoveredPath, "ADVANCED", cancellationToken);
                            if (advancedCandidateScore > bestCandidateScore || (advancedCandidateScore > 0 && advancedCandidateScore < 200 && advancedCandidateScore >= bestCandidateScore))
                            {
                                if (!string.IsNullOrWhiteSpace(bestCandidatePath) && bestCandidatePath != advancedRecoveredPath)
                                {
                                    DeleteWorkingFile(bestCandidatePath);
                                }
                                bestCandidatePath = advancedRecoveredPath;
                                bestCandidateScore = advancedCandidateScore;
                            }
                            else if (advancedCandidateScore < 0)
                            {
                                // An advanced candidate that fails evaluation does clear the
                                // repaired roots, so the physical pass starts without them.
                                _deepRecovery.ClearRepairedRoots();
                            }
                        }
                        else
                        {
                            _deepRecovery.ClearRepairedRoots();
                            advancedFailureReason = "Advanced recovery did not produce a PST file.";
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        advancedFailureReason = "Advanced recovery exception: " + exception.Message;
                        CLogger.GetObject().WriteLog(
                            "ADVANCED RECOVERY EXCEPTION | " + exception,
                            327,
                            "RepairAsync");
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The physical block pass is the last staged attempt. Unlike the two passes before
                // it, it never clears the repaired roots.
                if (bestCandidateScore < 200)
                {
                    string physicalFolder;
                    try
                    {
                        physicalFolder = Path.Combine(
                            tempFolder,
                            ".PstPhysicalRecovery");

                        Directory.CreateDirectory(physicalFolder);
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    try
                    {
                        physicalRecoveredPath = await _deepRecovery.TryPhysicalBlockRecoveryAsync(
                            sourcePath,
                            physicalFolder,
                            name,
                            cancellationToken);

                        if (!string.IsNullOrWhiteSpace(physicalRecoveredPath) &&
                            File.Exists(physicalRecoveredPath))
                        {
                            var physicalCandidateScore = await EvaluateRecoveryCandidateAsync(physicalRecoveredPath, "PHYSICAL", cancellationToken);
                            if (physicalCandidateScore > bestCandidateScore || (physicalCandidateScore > 0 && physicalCandidateScore < 200 && physicalCandidateScore >= bestCandidateScore))
                            {
                                if (!string.IsNullOrWhiteSpace(bestCandidatePath) && bestCandidatePath != physicalRecoveredPath)
                                {
                                    DeleteWorkingFile(bestCandidatePath);
                                }
                                bestCandidatePath = physicalRecoveredPath;
                                bestCandidateScore = physicalCandidateScore;
                            }
                        }
                        else
                        {
                            physicalFailureReason = "Physical recovery did not produce a PST file.";
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        physicalFailureReason = "Physical recovery exception: " + exception.Message;
                        CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY EXCEPTION | " + exception,
                            396,
                            "RepairAsync");
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // A candidate is finalized only if its file still exists and it was accepted.
                // Every accepted score (200 or 300) meets the threshold of 100, while the starting
                // -1 does not, so a run in which all four stages were rejected goes straight to
                // the rebuild.
                if (!string.IsNullOrWhiteSpace(bestCandidatePath) && File.Exists(bestCandidatePath) && bestCandidateScore >= 100)
                {
                    try
                    {
                        finalOutputPath = Path.Combine(outputFolder, name + "_Repaired.pst");
                        Directory.CreateDirectory(outputFolder);
                        // DeleteWorkingFile only logs a failed delete. If the old output survives,
                        // the File.Move below throws and the overwriting copy in its catch
                        // replaces the old file.
                        DeleteWorkingFile(finalOutputPath);

                        try
                        {
                            // Move is tried first because it avoids copying the data; it throws
                            // across volumes or onto an existing file.
                            File.Move(bestCandidatePath, finalOutputPath);
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "File.Move failed (cross-volume?), falling back to Copy: " + exception.Message,
                                430,
                                "RepairAsync");
                            // The copy overwrites any old output, and the working copy is then
                            // deleted so the candidate exists in one place only.
                            File.Copy(bestCandidatePath, finalOutputPath, overwrite: true);
                            DeleteWorkingFile(bestCandidatePath);
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // If header synchronization or the Aspose check fails, the file is moved
                        // back to the candidate's path and control falls through to the rebuild
                        // step, which tries that candidate first.
                        if (!await Task.Run(
                            () => SynchronizeFinalPstHeader(finalOutputPath, cancellationToken),
                            cancellationToken))
                        {
                            // The rejected file goes back to bestCandidatePath, overwriting
                            // anything there, because the rebuild list below starts with that path
                            // and skips paths that do not exist.
                            File.Move(finalOutputPath, bestCandidatePath, overwrite: true);
                            CLogger.GetObject().WriteLog(
                                "FINAL CANDIDATE REJECTED | Header synchronization failed | " + bestCandidatePath,
                                453,
                                "RepairAsync");
                        }
                        else if (!await ValidateWithAsposeAsync(finalOutputPath, cancellationToken))
                        {
                            // This is the same move-back as above, for a file whose header was
                            // synchronized but which Aspose will not open with a readable root.
                            File.Move(finalOutputPath, bestCandidatePath, overwrite: true);
                            CLogger.GetObject().WriteLog(
                                "FINAL CANDIDATE ASPOSE VALIDATION FAILED | Kept for the rebuild | " + bestCandidatePath,
                                466,
                                "RepairAsync");
                        }
                        else
                        {
                            // The returned header is read from the output after synchronization,
                            // so it reports the rewritten values rather than the source's.
                            var repairedHeader = _headerAnalyzer.Analyze(finalOutputPath);
                            SetExportedPstDisplayName(finalOutputPath, Path.GetFileNameWithoutExtension(finalOutputPath));
                            CLogger.GetObject().WriteLog(
                                "PST REPAIR SUCCESS | Candidate=" + Path.GetFileName(bestCandidatePath) + " | Score=" + bestCandidateScore,
                                485,
                                "RepairAsync");
                            return PstRepairResult.CreateSuccess(finalOutputPath, repairedHeader);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Any other failure while finalizing is only logged, and control continues
                        // to the rebuild.
                        CLogger.GetObject().WriteLog(
                            "FINAL CANDIDATE PROCESSING FAILED | " + exception,
                            507,
                            "RepairAsync");
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The rebuild writes to the same output name as the candidate step, so a
                // successful rebuild replaces whatever an earlier step left there.
                string finalRebuiltPath = Path.Combine(outputFolder, name + "_Repaired.pst");
                try
                {
                    // Sources are tried in this order: the best candidate, then each stage's
                    // output from last to first, then the untouched source. Null stage paths
                    // become empty strings, which the rebuild skips, and the first source that
                    // yields content wins.
                    var sourcesToTry = new List<string> {
                        bestCandidatePath,
                        physicalRecoveredPath ?? string.Empty,
                        advancedRecoveredPath ?? string.Empty,
                        deepRecoveredPath ?? string.Empty,
                        normalPath,
                        sourcePath
                    };

                    // Success needs both a true result and the target file on disk.
                    if (await RebuildIntoFreshPstAsync(sourcesToTry, finalRebuiltPath, name, cancellationToken) && File.Exists(finalRebuiltPath))
                    {
                        // The new file's header is synchronized before it is analyzed, so the
                        // returned header reflects the final file length.
                        SynchronizeFinalPstHeader(finalRebuiltPath, cancellationToken);
                        SetExportedPstDisplayName(finalRebuiltPath, Path.GetFileNameWithoutExtension(finalRebuiltPath));
                        var repairedHeader = _headerAnalyzer.Analyze(finalRebuiltPath);
                        CLogger.GetObject().WriteLog(
                            "PST REPAIR SUCCESS VIA REBUILD | Output=" + finalRebuiltPath,
                            559,
                            "RepairAsync");
                        return PstRepairResult.CreateSuccess(finalRebuiltPath, repairedHeader);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "Rebuild into fresh PST fallback failed: " + exception,
                        577,
                        "RepairAsync");
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The forensic service works inside the working folder. Its output must be moved
                // into outputFolder before returning, because the finally block deletes the
                // working folder and anything still in it.
                PstRecoveryReport forensicRecoveryReport = await _forensicRecovery.RecoverAsync(
                    sourcePath,
                    tempFolder,
                    cancellationToken);

                // Only a Success status with an existing output file counts; any other status
                // falls through to the failure summary.
                if (forensicRecoveryReport.Status == PstRecoveryStatus.Success &&
                    !string.IsNullOrWhiteSpace(forensicRecoveryReport.OutputPath) &&
                    File.Exists(forensicRecoveryReport.OutputPath))
                {
                    string finalForensicOutputPath = Path.Combine(
                        outputFolder,
                        name + "_Repaired.pst");

                    Directory.CreateDirectory(outputFolder);
                    // This is the same delete, move and overwriting-copy sequence used for a
                    // staged candidate.
                    DeleteWorkingFile(finalForensicOutputPath);

                    try
                    {
                        File.Move(forensicRecoveryReport.OutputPath, finalForensicOutputPath);
                    }
                    catch (Exception exception)
                    {
                        CLogger.GetObject().WriteLog(
                            "Forensic File.Move failed, falling back to Copy: " + exception.Message,
                            611,
                            "RepairAsync");
                        File.Copy(forensicRecoveryReport.OutputPath, finalForensicOutputPath, overwrite: true);
                        DeleteWorkingFile(forensicRecoveryReport.OutputPath);
                    }

                    // The forensic output gets the same header synchronization and analysis as the
                    // other outputs, but no Aspose check before it is returned.
                    SynchronizeFinalPstHeader(finalForensicOutputPath, cancellationToken);
                    SetExportedPstDisplayName(finalForensicOutputPath, Path.GetFileNameWithoutExtension(finalForensicOutputPath));
                    PstHeader forensicRepairedHeader = _headerAnalyzer.Analyze(finalForensicOutputPath);

                    return PstRepairResult.CreateSuccess(
                        finalForensicOutputPath,
                        forensicRepairedHeader);
                }

                // The reason from the latest stage that failed wins, in the order physical,
                // advanced, deep, normal. Stages skipped by the score gate leave their reason
                // empty. For example, a run whose normal repair threw and whose later stages
                // produced no file reports the physical reason.
                string failureReason;
                if (!string.IsNullOrWhiteSpace(physicalFailureReason))
                {
                    failureReason = "Physical recovery failed: " + physicalFailureReason;
                }
                else if (!string.IsNullOrWhiteSpace(advancedFailureReason))
                {
                    failureReason = "Advanced recovery failed: " + advancedFailureReason;
                }
                else if (!string.IsNullOrWhiteSpace(deepFailureReason))
                {
                    failureReason = "Deep recovery failed: " + deepFailureReason;
                }
                else if (!string.IsNullOrWhiteSpace(normalFailureReason))
                {
                    failureReason = "Normal repair failed: " + normalFailureReason;
                }
                else if (!originalHeader.HasRequiredLength)
                {
                    failureReason = "PST header is incomplete and no valid recovery candidate was found.";
                }
                else
                {
                    failureReason = "PST repair failed. No valid repaired PST was produced.";
                }

                CLogger.GetObject().WriteLog(
                    "PST REPAIR FAILED | File=" + sourcePath + " | " + failureReason + " | BestScore=" + bestCandidateScore,
                    675,
                    "RepairAsync");
                return PstRepairResult.CreateFailed(failureReason);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Exceptions outside the per-stage handlers, such as from the forensic service or
                // the final moves, end as a failed result with their message.
                CLogger.GetObject().WriteLog("RepairAsync exception: " + exception, 696, "RepairAsync");
                return PstRepairResult.CreateFailed("PST repair failed: " + exception.Message);
            }
            finally
            {
                // Cleanup runs on every exit, including cancellation and the early returns; a
                // blank tempFolder means the folder was never created. A failed delete is logged
                // and never replaces the method's result or exception.
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempFolder))
                    {
                        CleanupRecoveryFolder(tempFolder);
                    }
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog("Repair cleanup exception: " + exception, 718, "RepairAsync");
                }
            }
        }

        /// <summary>
        /// Scores one candidate file and changes it along the way. The header is first rewritten by
        /// SynchronizeFinalPstHeader, or by RepairHeaderAfterFileModification if that fails. The
        /// header bytes must then pass ValidateOutlookHeaderMetadata (100 points), Aspose must open
        /// the file (another 100), and a clean folder-tree walk adds a final 100. A missing file, a
        /// failure of either of the first two checks, or any non-cancellation exception returns -1,
        /// so the only results are -1, 200 and 300; for example, a file that opens but has a
        /// corrupted message in the walk scores 200.
        /// </summary>
        private async Task<int> EvaluateRecoveryCandidateAsync(string candidatePath, string recoveryName, CancellationToken cancellationToken)
        {
            int score = 0;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(candidatePath) || !File.Exists(candidatePath))
                {
                    return -1;
                }

                // Header writes run on the thread pool because they do synchronous file I/O. The
                // token is passed both to Task.Run and into the method.
                bool syncSuccess = await Task.Run(() => SynchronizeFinalPstHeader(candidatePath, cancellationToken), cancellationToken);
                if (!syncSuccess)
                {
                    // The second rewrite does not search for an AMap page, so it can succeed on a
                    // file where the synchronization found none.
                    syncSuccess = await Task.Run(() => RepairHeaderAfterFileModification(candidatePath, cancellationToken), cancellationToken);
                }

                if (!syncSuccess)
                {
                    CLogger.GetObject().WriteLog(recoveryName + " CANDIDATE HEADER REPAIR FAILED | " + candidatePath, 767, "EvaluateRecoveryCandidateAsync");
                    return -1;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The metadata check runs after the rewrite, so it tests the header as written.
                if (await Task.Run(() => ValidateOutlookHeaderMetadata(candidatePath, cancellationToken), cancellationToken))
                {
                    score += 100;
                }
                else
                {
                    CLogger.GetObject().WriteLog(recoveryName + " CANDIDATE HEADER METADATA INVALID | " + candidatePath, 794, "EvaluateRecoveryCandidateAsync");
                    return -1;
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (!await ValidateWithAsposeAsync(candidatePath, cancellationToken))
                {
                    CLogger.GetObject().WriteLog(recoveryName + " CANDIDATE REJECTED BY ASPOSE | " + candidatePath, 814, "EvaluateRecoveryCandidateAsync");
                    return -1;
                }

                score += 100;

                cancellationToken.ThrowIfCancellationRequested();
                // A failed tree walk is logged, but the candidate keeps the 200 points already
                // earned.
                if (await ValidateOutlookCompatibilityAsync(candidatePath, cancellationToken))
                {
                    score += 100;
                }
                else
                {
                    CLogger.GetObject().WriteLog(recoveryName + " CANDIDATE HAS RECOVERABLE FOLDER/MESSAGE CORRUPTION | " + candidatePath + " | Candidate retained because Aspose and header validation succeeded.", 840, "EvaluateRecoveryCandidateAsync");
                }

                CLogger.GetObject().WriteLog(recoveryName + " CANDIDATE ACCEPTED | Score=" + score + " | " + candidatePath, 850, "EvaluateRecoveryCandidateAsync");
                return score;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(recoveryName + " CANDIDATE EVALUATION FAILED | " + candidatePath + " | " + ex, 869, "EvaluateRecoveryCandidateAsync");
                return -1;
            }
        }

        /// <summary>
        /// Runs the header repairer from sourcePath into repairedPath on the thread pool. The
        /// target is deleted first, so no earlier file at that path can be taken as this repair's
        /// output. Every non-cancellation exception, inside or outside the worker, is returned as a
        /// failed HeaderValidationResult with an empty WorkingPath and an empty PstHeader, so
        /// callers only need to check Success.
        /// </summary>
        private async Task<HeaderValidationResult> TryNormalRepairAsync(string sourcePath, string repairedPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                DeleteWorkingFile(repairedPath);

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return _headerRepairer.Repair(
                            sourcePath,
                            repairedPath);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        return new HeaderValidationResult
                        {
                            Success = false,
                            WasRepaired = false,
                            WorkingPath = string.Empty,
                            Header = new PstHeader(),
                            ErrorMessage =
                                "Normal header repair failed: " +
                                exception.Message
                        };
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                return new HeaderValidationResult
                {
                    Success = false,
                    WasRepaired = false,
                    WorkingPath = string.Empty,
                    Header = new PstHeader(),
                    ErrorMessage =
                        "Normal header repair failed: " +
                        exception.Message
                };
            }
        }

        /// <summary>
        /// Returns true only when Aspose opens the file, exposes a non-null root folder and can
        /// list the root's subfolders. Each outcome is logged with the path, and cancellation is
        /// the only exception that leaves the method. Opening and enumeration run on the thread
        /// pool.
        /// </summary>
        private async Task<bool> ValidateWithAsposeAsync(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    LogAsposeValidation(pstPath, "PST path is empty.");
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    LogAsposeValidation(pstPath, "PST file does not exist.");
                    return false;
                }

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The using declaration disposes the store when the lambda returns. This
                        // releases the file before callers move it, as RepairAsync does right
                        // after a failed check.
                        using var pstStorage = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath);

                        cancellationToken.ThrowIfCancellationRequested();

                        if (pstStorage.RootFolder is null)
                        {
                            LogAsposeValidation(pstPath, "Aspose opened PST but RootFolder is null.");
                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        var rootFolder = pstStorage.RootFolder;

                        string rootDisplayName = rootFolder.DisplayName ?? string.Empty;

                        cancellationToken.ThrowIfCancellationRequested();

                        int subFolderCount = 0;
                        try
                        {
                            // Listing the root's children makes Aspose read past the root record.
                            // A null list counts as zero folders, but an enumeration that throws
                            // rejects the file.
                            subFolderCount = rootFolder.GetSubFolders()?.Count ?? 0;
                        }
                        catch (Exception exception)
                        {
                            LogAsposeValidation(pstPath, "Root subfolder enumeration failed: " + exception.Message + " | Aspose rejected PST because root folder structure is corrupted.");
                            return false;
                        }

                        LogAsposeValidation(
                            pstPath,
                            "Aspose message store and root folder validation succeeded. Root=\"" +
                            rootDisplayName +
                            "\" | ChildFolders=" +
                            subFolderCount);

                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // The exception type, message and inner message are logged together, so
                        // different kinds of rejection can be told apart in the log.
                        LogAsposeValidation(
                            pstPath,
                            "Aspose rejected PST. Type=" +
                            exception.GetType().FullName +
                            " | Message=" +
                            exception.Message +
                            " | Inner=" +
                            (exception.InnerException?.Message ??
                            "None"));

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogAsposeValidation(
                    pstPath,
                    "Outer validation exception. Type=" +
                    exception.GetType().FullName +
                    " | Message=" +
                    exception.Message);

                return false;
            }
        }

        /// <summary>
        /// Logging failures are swallowed, so a broken logger cannot turn a validation result into
        /// an exception.
        /// </summary>
        private void LogAsposeValidation(string pstPath, string message)
        {
            try
            {
                CLogger logger = CLogger.GetObject();
                logger.WriteLog(
                    "ASPOSE VALIDATION | PST=" +
                    (pstPath ?? string.Empty) +
                    " | " +
                    message,
                    1082,
                    "LogAsposeValidation");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a uniquely named working directory under temporaryRootPath, or under a named
        /// subfolder of the system temp path when that is blank. Returns the new path, or an empty
        /// string after logging if any step throws; RepairAsync turns the empty string into a
        /// failed result.
        /// </summary>
        private string CreateTemporaryRepairFolder(string temporaryRootPath = null)
        {
            try
            {
                string rootFolderPath;

                if (string.IsNullOrWhiteSpace(temporaryRootPath))
                {
                    rootFolderPath = Path.Combine(
                        Path.GetTempPath(),
                        "IxsaTra");
                }
                else
                {
                    // GetFullPath resolves a relative root against the current directory, so the
                    // returned folder path is absolute.
                    rootFolderPath = Path.GetFullPath(temporaryRootPath);
                }

                Directory.CreateDirectory(rootFolderPath);

                // The N format gives 32 hexadecimal digits without hyphens, so concurrent calls
                // sharing a root each get their own folder.
                var repairFolderPath = Path.Combine(
                    rootFolderPath,
                    Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(repairFolderPath);

                return repairFolderPath;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    exception.Message,
                    1131,
                    "CreateTemporaryRepairFolder");

                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes the folder and everything under it. A blank or missing folder is a no-op, and
        /// errors are logged, never thrown.
        /// </summary>
        private void CleanupRecoveryFolder(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return;
                }

                if (!Directory.Exists(folder))
                {
                    return;
                }

                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        exception.Message,
                        1160,
                        "CleanupRecoveryFolder");
                }
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    exception.Message,
                    1168,
                    "CleanupRecoveryFolder");
            }
        }

        /// <summary>
        /// Deletes one file if it exists. Blank paths are ignored and errors are only logged, so
        /// callers cannot tell a failed delete from a successful one and must cope with the file
        /// still being there.
        /// </summary>
        public void DeleteWorkingFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    exception.Message,
                    1194,
                    "DeleteWorkingFile");
            }
        }

        /// <summary>
        /// Opens the file with Aspose on the thread pool and returns the result of the folder-tree
        /// walk that also extracts messages. Blank or missing paths give false without opening
        /// anything, and exceptions other than cancellation are logged and give false.
        /// </summary>
        private async Task<bool> ValidateOutlookCompatibilityAsync(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        using PersonalStorage pstStorage =
                            PersonalStorage.FromFile(pstPath);

                        if (pstStorage == null)
                        {
                            return false;
                        }

                        if (pstStorage.RootFolder == null)
                        {
                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        bool validationSuccess =
                            ValidatePstFolderTree(
                                pstStorage,
                                pstStorage.RootFolder,
                                cancellationToken);

                        return validationSuccess;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        CLogger.GetObject().WriteLog(
                            "OUTLOOK COMPATIBILITY VALIDATION FAILED | " +
                            pstPath +
                            " | " +
                            exception.Message,
                            1246,
                            "ValidateOutlookCompatibilityAsync");

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "OUTLOOK COMPATIBILITY VALIDATION ERROR | " +
                    pstPath +
                    " | " +
                    exception.Message,
                    1266,
                    "ValidateOutlookCompatibilityAsync");

                return false;
            }
        }

        /// <summary>
        /// Walks a folder and its subtree, reading message metadata only, without extracting
        /// message data. A folder fails when its display name cannot be read or when any of its
        /// messages counts as corrupted. A failing child folder is logged but does not change the
        /// parent's result.
        /// </summary>
        private bool ValidatePstFolderTree(FolderInfo folder, CancellationToken cancellationToken)
        {
            try
            {
                if (folder is null)
                {
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Reading the display name probes the folder record; if it throws, neither the
                    // folder nor its subtree is walked.
                    _ = folder.DisplayName;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER HEADER VALIDATION FAILED | " +
                        exception,
                        1301,
                        "ValidatePstFolderTree");

                    return false;
                }

                bool isValid = true;
                int validMessageCount = 0;
                int corruptedMessageCount = 0;

                IEnumerable<MessageInfo> messages;
                try
                {
                    messages = Array.Empty<MessageInfo>();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST MESSAGE ENUMERATION FAILED | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        exception,
                        1334,
                        "ValidatePstFolderTree");

                    isValid = false;
                    messages = Array.Empty<MessageInfo>();
                }

                using IEnumerator<MessageInfo> messageEnumerator =
                    messages.GetEnumerator();

                bool hasMessage = true;

                // The enumerator is advanced by hand so that an exception from MoveNext can be
                // caught and counted instead of ending the walk. A MoveNext that throws adds one
                // corrupted message, and the loop tries to advance again.
                while (hasMessage)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        hasMessage = messageEnumerator.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        corruptedMessageCount++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE ENUMERATOR CRASHED | Folder=" +
                            SafeFolderName(folder) +
                            " | " +
                            exception.Message,
                            1361,
                            "ValidatePstFolderTree");

                        continue;
                    }

                    if (!hasMessage)
                    {
                        break;
                    }

                    MessageInfo messageInfo = messageEnumerator.Current;

                    if (messageInfo is null)
                    {
                        corruptedMessageCount++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE VALIDATION SKIPPED | Folder=" +
                            SafeFolderName(folder) +
                            " | MessageInfo is null.",
                            1376,
                            "ValidatePstFolderTree");

                        continue;
                    }

                    try
                    {
                        // A message without a readable, non-empty entry ID counts as corrupted,
                        // and its remaining checks are skipped.
                        byte[] entryId = null;

                        try
                        {
                            entryId = messageInfo.EntryId;
                        }
                        catch (Exception exception)
                        {
                            corruptedMessageCount++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE ENTRY ID READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1402,
                                "ValidatePstFolderTree");

                            continue;
                        }

                        if (entryId == null || entryId.Length == 0)
                        {
                            corruptedMessageCount++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE INVALID ENTRY ID | Folder=" +
                                SafeFolderName(folder),
                                1420,
                                "ValidatePstFolderTree");

                            continue;
                        }

                        // The property reads that follow are only logged when they fail and do not
                        // add to the corrupted count, so a message with an unreadable subject
                        // still counts as valid.
                        try
                        {
                            _ = messageInfo.EntryIdString;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE ENTRY ID STRING READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1437,
                                "ValidatePstFolderTree");
                        }

                        try
                        {
                            _ = messageInfo.MessageClass;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE CLASS READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1454,
                                "ValidatePstFolderTree");
                        }

                        try
                        {
                            _ = messageInfo.Subject;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SUBJECT READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1471,
                                "ValidatePstFolderTree");
                        }

                        try
                        {
                            _ = messageInfo.SenderRepresentativeName;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SENDER READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1488,
                                "ValidatePstFolderTree");
                        }

                        try
                        {
                            _ = messageInfo.DisplayTo;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE TO READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1505,
                                "ValidatePstFolderTree");
                        }

                        try
                        {
                            _ = messageInfo.DisplayCC;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE CC READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                1522,
                                "ValidatePstFolderTree");
                        }

                        // This count is reached for every message whose entry ID was usable.
                        validMessageCount++;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        corruptedMessageCount++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE VALIDATION FAILED | Folder=" +
                            SafeFolderName(folder) +
                            " | " +
                            exception,
                            1543,
                            "ValidatePstFolderTree");
                    }
                }

                // Child folders come from PstFolderHelper.GetSafeSubFolders and are walked even
                // when this folder's messages had problems.
                IReadOnlyList<FolderInfo> childFolders =
                    PstFolderHelper.GetSafeSubFolders(folder);

                foreach (FolderInfo childFolder in childFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        if (!ValidatePstFolderTree(childFolder, cancellationToken))
                        {
                            CLogger.GetObject().WriteLog(
                                "PST CHILD FOLDER STRUCTURE INVALID | ParentFolder=" +
                                SafeFolderName(folder) +
                                " | ChildFolder=" +
                                SafeFolderName(childFolder),
                                1571,
                                "ValidatePstFolderTree");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        CLogger.GetObject().WriteLog(
                            "PST CHILD FOLDER VALIDATION EXCEPTION | ParentFolder=" +
                            SafeFolderName(folder) +
                            " | " +
                            exception,
                            1588,
                            "ValidatePstFolderTree");
                    }
                }

                // One corrupted message is enough to fail the folder; for example, 40 valid
                // messages and 1 corrupted one return false.
                if (corruptedMessageCount > 0)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER VALIDATION FAILED WITH UNRECOVERABLE CORRUPTION | Folder=" +
                        SafeFolderName(folder) +
                        " | ValidMessages=" +
                        validMessageCount +
                        " | CorruptedMessages=" +
                        corruptedMessageCount +
                        " | Folder rejected.",
                        1602,
                        "ValidatePstFolderTree");

                    isValid = false;
                }

                return isValid;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "PST FOLDER VALIDATION FAILED | " +
                    exception,
                    1626,
                    "ValidatePstFolderTree");

                return false;
            }
        }

        /// <summary>
        /// Same walk as the overload above, but each message is also extracted through the store by
        /// its entry ID, and its body and attachments are read. Corrupted messages and corrupted
        /// attachments are counted separately, and either count above zero fails the folder. Child
        /// folders that fail are logged without affecting this folder's result.
        /// </summary>
        private bool ValidatePstFolderTree(PersonalStorage pst, FolderInfo folder, CancellationToken cancellationToken)
        {
            try
            {
                if (pst == null || folder == null)
                {
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    _ = folder.DisplayName;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER HEADER VALIDATION FAILED | " +
                        exception,
                        1663,
                        "ValidatePstFolderTree");

                    return false;
                }

                bool isValid = true;
                int validMessageCount = 0;
                int corruptedMessageCount = 0;
                int corruptedAttachmentCount = 0;

                IEnumerable<MessageInfo> messages;
                try
                {
                    messages = Array.Empty<MessageInfo>();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST MESSAGE ENUMERATION FAILED | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        exception,
                        1699,
                        "ValidatePstFolderTree");

                    isValid = false;
                    return false;
                }

                // The whole message loop sits inside one try, so an exception outside the
                // per-message handlers is logged and the walk still goes on to the child folders.
                try
                {
                    using IEnumerator<MessageInfo> messageEnumerator = messages.GetEnumerator();
                    bool hasMessage = true;

                    while (hasMessage)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            hasMessage = messageEnumerator.MoveNext();
                        }
                        catch (Exception exception)
                        {
                            corruptedMessageCount++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE ENUMERATOR CRASHED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception.Message,
                                1725,
                                "ValidatePstFolderTree");

                            continue;
                        }

                        if (!hasMessage)
                        {
                            break;
                        }

                        MessageInfo messageInfo = messageEnumerator.Current;

                        // A null entry from the enumerator counts as a corrupted message.
                        if (messageInfo == null)
                        {
                            corruptedMessageCount++;
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SKIPPED | Folder=" +
                                SafeFolderName(folder) +
                                " | MessageInfo is null.",
                                1740,
                                "ValidatePstFolderTree");
                            continue;
                        }

                        try
                        {
                            byte[] entryId = null;

                            try
                            {
                                entryId = messageInfo.EntryId;
                            }
                            catch (Exception exception)
                            {
                                corruptedMessageCount++;

                                CLogger.GetObject().WriteLog(
                                    "PST MESSAGE ENTRY ID READ FAILED | Folder=" +
                                    SafeFolderName(folder) +
                                    " | " +
                                    exception,
                                    1766,
                                    "ValidatePstFolderTree");
                                continue;
                            }

                            if (entryId == null || entryId.Length == 0)
                            {
                                corruptedMessageCount++;
                                CLogger.GetObject().WriteLog(
                                    "PST MESSAGE INVALID ENTRY ID | Folder=" +
                                    SafeFolderName(folder),
                                    1784,
                                    "ValidatePstFolderTree");
                                continue;
                            }

                            try
                            {
                                _ = messageInfo.EntryIdString;
                            }
                            catch (Exception exception)
                            {
                                CLogger.GetObject().WriteLog(
                                    "PST ENTRY ID STRING READ FAILED | Folder=" +
                                    SafeFolderName(folder) +
                                    " | " +
                                    exception,
                                    1801,
                                    "ValidatePstFolderTree");
                            }

                            try
                            {
                                _ = messageInfo.MessageClass;
                            }
                            catch (Exception exception)
                            {
                                CLogger.GetObject().WriteLog(
                                    "PST MESSAGE CLASS READ FAILED | Folder=" +
                                    SafeFolderName(folder) +
                                    " | " +
                                    exception,
                                    1818,
                                    "ValidatePstFolderTree");
                            }

                            try
                            {
                                _ = messageInfo.Subject;
                            }
                            catch (Exception exception)
                            {
                                CLogger.GetObject().WriteLog(
                                    "PST MESSAGE SUBJECT READ FAILED | Folder=" +
                                    SafeFolderName(folder) +
                                    " | " +
                                    exception,
                                    1835,
                                    "ValidatePstFolderTree");
                            }

                            MapiMessage mapiMessage = null;

                            try
                            {
                                // Extraction by entry ID reads the message's stored data, so a
                                // throw here marks the message corrupted even when its metadata
                                // read fine.
                                mapiMessage = pst.ExtractMessage(entryId);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                corruptedMessageCount++;

                                CLogger.GetObject().WriteLog(
                                    "PST MESSAGE DATA BLOCK CORRUPTED | Folder=" +
                                    SafeFolderName(folder) +
                                    " | " +
                                    exception,
                                    1862,
                                    "ValidatePstFolderTree");
                                continue;
                            }
                            
                            // The finally below disposes mapiMessage on every path out of this
                            // block, including the continue statements, so no extracted message
                            // stays open while the walk moves on.
                            MapiMessage safeMapiMessage = mapiMessage;
                            try
                            {
                                if (safeMapiMessage == null)
                                {
                                    corruptedMessageCount++;
                                    CLogger.GetObject().WriteLog(
                                        "PST MESSAGE EXTRACTION RETURNED NULL | Folder=" +
                                        SafeFolderName(folder),
                                        1881,
                                        "ValidatePstFolderTree");
                                    continue;
                                }
                                
                                // Subject and body reads of the extracted message are only logged
                                // and do not count as corruption.
                                try { _ = safeMapiMessage.Subject; } catch (Exception exception) { CLogger.GetObject().WriteLog("PST MESSAGE SUBJECT DATA CORRUPTED | Folder=" + SafeFolderName(folder) + " | " + exception, 1898, "ValidatePstFolderTree"); }
                                try { _ = safeMapiMessage.Body; } catch (Exception exception) { CLogger.GetObject().WriteLog("PST MESSAGE BODY CORRUPTED | Folder=" + SafeFolderName(folder) + " | " + exception, 1915, "ValidatePstFolderTree"); }
                                try { _ = safeMapiMessage.BodyHtml; } catch (Exception exception) { CLogger.GetObject().WriteLog("PST MESSAGE HTML BODY CORRUPTED | Folder=" + SafeFolderName(folder) + " | " + exception, 1932, "ValidatePstFolderTree"); }

                                try
                                {
                                    // Attachments are indexed up to a count read once. A null
                                    // attachment or a failing access counts as attachment
                                    // corruption.
                                    if (safeMapiMessage.Attachments != null)
                                    {
                                        int attachmentCount = safeMapiMessage.Attachments.Count;

                                        for (int index = 0; index < attachmentCount; index++)
                                        {
                                            cancellationToken.ThrowIfCancellationRequested();

                                            try
                                            {
                                                MapiAttachment attachment = safeMapiMessage.Attachments[index];

                                                if (attachment == null)
                                                {
                                                    corruptedAttachmentCount++;
                                                    continue;
                                                }

                                                // Each failing name read adds one, so a single
                                                // attachment whose three names all throw adds three.
                                                try { _ = attachment.DisplayName; } catch (Exception exception) { corruptedAttachmentCount++; CLogger.GetObject().WriteLog("PST ATTACHMENT DISPLAY NAME CORRUPTED | Folder=" + SafeFolderName(folder) + " | " + exception, 1978, "ValidatePstFolderTree"); }
                                                try { _ = attachment.LongFileName; } catch (Exception exception) { corruptedAttachmentCount++; CLogger.GetObject().WriteLog("PST ATTACHMENT LONG FILE NAME CORRUPTED | Folder=" + SafeFolderName(folder) + " | " + exception, 1997, "ValidatePstFolderTree"); }
                                                try { _ = attachment.FileName; } catch (Exception exception) { corruptedAttachmentCount++; CLogger.GetObject().WriteLog("PST ATTACHMENT FILE NAME CORRUPTED | Folder=" + SafeFolderName(folder) + " | " + exception, 2016, "ValidatePstFolderTree"); }
                                            }
                                            catch (OperationCanceledException)
                                            {
                                                throw;
                                            }
                                            catch (Exception exception)
                                            {
                                                corruptedAttachmentCount++;

                                                CLogger.GetObject().WriteLog(
                                                    "PST ATTACHMENT VALIDATION FAILED | Folder=" +
                                                    SafeFolderName(folder) +
                                                    " | " +
                                                    exception,
                                                    2035,
                                                    "ValidatePstFolderTree");
                                            }
                                        }
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception exception)
                                {
                                    // A failure reading the attachment collection itself counts
                                    // once, and the message is still counted as valid afterwards.
                                    corruptedAttachmentCount++;
                                    CLogger.GetObject().WriteLog(
                                        "PST ATTACHMENT COLLECTION CORRUPTED | Folder=" +
                                        SafeFolderName(folder) +
                                        " | " +
                                        exception,
                                        2056,
                                        "ValidatePstFolderTree");
                                }

                                validMessageCount++;
                            }
                            finally
                            {
                                if (mapiMessage != null)
                                {
                                    mapiMessage.Dispose();
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            corruptedMessageCount++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE VALIDATION FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                2077,
                                "ValidatePstFolderTree");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST MESSAGE ENUMERATION FAILED DURING MOVENEXT | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        exception,
                        2096,
                        "ValidatePstFolderTree");
                }

                IReadOnlyList<FolderInfo> childFolders =
                    PstFolderHelper.GetSafeSubFolders(folder);

                try
                {
                    foreach (FolderInfo childFolder in childFolders)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            if (!ValidatePstFolderTree(
                                    pst,
                                    childFolder,
                                    cancellationToken))
                            {
                                CLogger.GetObject().WriteLog(
                                    "PST CHILD FOLDER VALIDATION FAILED | ParentFolder=" +
                                    SafeFolderName(folder) +
                                    " | ChildFolder=" +
                                    SafeFolderName(childFolder),
                                    2125,
                                    "ValidatePstFolderTree");
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST CHILD FOLDER VALIDATION EXCEPTION | ParentFolder=" +
                                SafeFolderName(folder) +
                                " | " +
                                exception,
                                2142,
                                "ValidatePstFolderTree");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST SUBFOLDER ENUMERATION FAILED DURING MOVENEXT | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        exception,
                        2160,
                        "ValidatePstFolderTree");
                }

                // Either kind of corruption fails the folder; for example, no corrupted messages
                // but two bad attachment names still return false.
                if (corruptedMessageCount > 0 ||
                    corruptedAttachmentCount > 0)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER VALIDATION FAILED WITH UNRECOVERABLE CORRUPTION | Folder=" +
                        SafeFolderName(folder) +
                        " | ValidMessages=" +
                        validMessageCount +
                        " | CorruptedMessages=" +
                        corruptedMessageCount +
                        " | CorruptedAttachments=" +
                        corruptedAttachmentCount,
                        2174,
                        "ValidatePstFolderTree");

                    isValid = false;
                }

                return isValid;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "PST FOLDER VALIDATION FAILED | " +
                    exception,
                    2199,
                    "ValidatePstFolderTree");

                return false;
            }
        }

        /// <summary>
        /// Produces a folder label for log lines and never throws: &lt;NULL&gt; for a null folder,
        /// &lt;UNKNOWN&gt; for a blank name and &lt;CORRUPTED&gt; when reading the name fails.
        /// </summary>
        private string SafeFolderName(FolderInfo folder)
        {
            try
            {
                if (folder == null)
                {
                    return "<NULL>";
                }

                return string.IsNullOrWhiteSpace(folder.DisplayName)
                    ? "<UNKNOWN>"
                    : folder.DisplayName;
            }
            catch
            {
                return "<CORRUPTED>";
            }
        }

        /// <summary>
        /// Copies folders that exist in sourcePath but are missing from repairedPath into the
        /// repaired file, matching by name under the same parent. Returns true only when at least
        /// one folder was created somewhere in the tree. Blank or missing paths, a null root or any
        /// non-cancellation exception give false.
        /// </summary>
        private async Task<bool> RepairMissingFolderHierarchyAsync(
            string sourcePath,
            string repairedPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath) ||
                    string.IsNullOrWhiteSpace(repairedPath))
                {
                    return false;
                }

                if (!File.Exists(sourcePath) ||
                    !File.Exists(repairedPath))
                {
                    return false;
                }

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        using var sourcePst = PersonalStorage.FromFile(sourcePath);

                        cancellationToken.ThrowIfCancellationRequested();

                        // The repaired file is opened with the extra true argument because folders
                        // and messages are added to it.
                        using var repairedPst = PersonalStorage.FromFile(
                            repairedPath,
                            true);

                        cancellationToken.ThrowIfCancellationRequested();

                        FolderInfo sourceRoot = sourcePst.RootFolder;

                        FolderInfo repairedRoot = repairedPst.RootFolder;

                        if (sourceRoot is null || repairedRoot is null)
                        {
                            return false;
                        }

                        // Both stores stay open until this lambda returns, because the recursive
                        // copy reads from one and writes to the other.
                        bool changesApplied = RepairMissingFolderChildren(
                            sourcePst,
                            sourceRoot,
                            repairedRoot,
                            cancellationToken);

                        cancellationToken.ThrowIfCancellationRequested();

                        return changesApplied;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        CLogger.GetObject().WriteLog(
                            "Missing folder hierarchy recovery failed: " + exception,
                            2301,
                            "RepairMissingFolderHierarchyAsync");

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "RepairMissingFolderHierarchyAsync failed: " + exception,
                    2319,
                    "RepairMissingFolderHierarchyAsync");

                return false;
            }
        }

        /// <summary>
        /// Recursive worker for RepairMissingFolderHierarchyAsync. For each named child of
        /// sourceParent, it finds a direct child of repairedParent with the same name, ignoring
        /// case, or creates one and fills it with the source child's messages; it then descends
        /// into that pair. Folders that already existed keep their contents untouched. Returns true
        /// when anything was created at this level or below.
        /// </summary>
        private bool RepairMissingFolderChildren(
            PersonalStorage sourcePst,
            FolderInfo sourceParent,
            FolderInfo repairedParent,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                bool changesApplied = false;

                IReadOnlyList<FolderInfo> sourceChildren =
                    PstFolderHelper.GetSafeSubFolders(sourceParent);

                foreach (FolderInfo sourceChild in sourceChildren)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (sourceChild is null)
                    {
                        continue;
                    }

                    // Children with no name are skipped together with their whole subtree, since
                    // they cannot be matched by name.
                    string folderName = sourceChild.DisplayName ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(folderName))
                    {
                        continue;
                    }

                    FolderInfo repairedChild =
                        FindDirectChildFolder(repairedParent, folderName);

                    if (repairedChild is null)
                    {
                        repairedChild = repairedParent.AddSubFolder(folderName);

                        if (repairedChild is null)
                        {
                            continue;
                        }

                        changesApplied = true;

                        // Messages are copied only into a folder created here, so existing folders
                        // do not get duplicates.
                        CopyMessagesToNewFolder(
                            sourcePst,
                            sourceChild,
                            repairedChild,
                            cancellationToken);
                    }

                    // The recursion runs for existing and new folders alike, so a missing
                    // grandchild under an existing child is still restored.
                    if (RepairMissingFolderChildren(
                            sourcePst,
                            sourceChild,
                            repairedChild,
                            cancellationToken))
                    {
                        changesApplied = true;
                    }
                }

                return changesApplied;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "RepairMissingFolderChildren failed: " +
                    exception,
                    2407,
                    "RepairMissingFolderChildren");

                return false;
            }
        }

        /// <summary>
        /// Searches depth-first from root, checking each folder before its children, for the first
        /// folder whose name equals name, ignoring case. A folder whose name cannot be read is not
        /// matched, but its children are still searched. The raw-NBT pass uses it to decide whether
        /// a name already exists anywhere in the target; for example, a source folder named Archive
        /// is not created if a target folder of that name exists at any depth.
        /// </summary>
        private FolderInfo FindFolderInTree(FolderInfo root, string name)
        {
            if (root is null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                if (string.Equals(root.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return root;
                }
            }
            catch
            {
            }

            foreach (var child in PstFolderHelper.GetSafeSubFolders(root))
            {
                if (child is null)
                {
                    continue;
                }

                var result = FindFolderInTree(child, name);

                if (result is not null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at the direct children of parentFolder and returns the first whose name
        /// matches, ignoring case, or null. A child that throws while being checked is logged and
        /// skipped.
        /// </summary>
        private FolderInfo FindDirectChildFolder(FolderInfo parentFolder, string folderName)
        {
            try
            {
                if (parentFolder is null || string.IsNullOrWhiteSpace(folderName))
                {
                    return null;
                }

                foreach (FolderInfo childFolder in PstFolderHelper.GetSafeSubFolders(parentFolder))
                {
                    try
                    {
                        if (childFolder is null)
                        {
                            continue;
                        }

                        if (string.Equals(
                                childFolder.DisplayName,
                                folderName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return childFolder;
                        }
                    }
                    catch (Exception exception)
                    {
                        CLogger.GetObject().WriteLog(
                            exception.Message,
                            2471,
                            "FindDirectChildFolder");
                    }
                }

                return null;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "FindDirectChildFolder failed: " +
                    exception,
                    2483,
                    "FindDirectChildFolder");

                return null;
            }
        }

        /// <summary>
        /// Extracts each message of sourceFolder and adds it to repairedFolder. A message that
        /// fails is logged and skipped. If advancing the enumeration throws, the remaining messages
        /// are abandoned, but those already added stay.
        /// </summary>
        private void CopyMessagesToNewFolder(
            PersonalStorage sourcePst,
            FolderInfo sourceFolder,
            FolderInfo repairedFolder,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (sourcePst == null || sourceFolder == null || repairedFolder == null)
                {
                    return;
                }

                IEnumerable<MessageInfo> sourceMessages = sourceFolder.EnumerateMessages();

                try
                {
                    foreach (MessageInfo messageInfo in sourceMessages)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (messageInfo is null)
                        {
                            continue;
                        }

                        try
                        {
                            // The extracted message is disposed after it is added.
                            using var message = sourcePst.ExtractMessage(messageInfo);

                            if (message is null)
                            {
                                continue;
                            }

                            repairedFolder.AddMessage(message);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "Unable to recover message into recreated folder: " +
                                exception.Message,
                                2544,
                                "CopyMessagesToNewFolder");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog(
                        "PST MISSING MESSAGES ENUMERATION FAILED DURING MOVENEXT | " +
                        exception,
                        2557,
                        "CopyMessagesToNewFolder");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "CopyMessagesToNewFolder failed: " +
                    exception,
                    2569,
                    "CopyMessagesToNewFolder");
            }
        }

        /// <summary>
        /// Returns true only when the path and name are not blank, the file exists and Aspose opens
        /// it with a non-null root folder. The store is disposed before returning, and any
        /// exception gives false.
        /// </summary>
        private bool SetExportedPstDisplayName(string pstPath, string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    return false;
                }

                using (PersonalStorage pstStorage =
                       PersonalStorage.FromFile(pstPath))
                {
                    if (pstStorage.RootFolder is null)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "SetExportedPstDisplayName failed: " +
                    exception,
                    2611,
                    "SetExportedPstDisplayName");

                return false;
            }
        }

        /// <summary>
        /// Checks the first 564 header bytes of a PST file against constant rules and returns false
        /// at the first rule that fails. The file is opened read-only and shared for reading, so
        /// the check does not block other readers. Some failures are written to the log, and any
        /// exception except cancellation gives false.
        /// </summary>
        private bool ValidateOutlookHeaderMetadata(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                using var stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                // A file shorter than the header cannot pass. The 564 bytes cover every offset
                // checked, up to the full CRC stored at offsets 524 to 527.
                if (stream.Length < 564)
                {
                    return false;
                }

                byte[] header = new byte[564];

                int totalRead = 0;

                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full; a zero-byte read means the file ended early.
                while (totalRead < header.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read = stream.Read(
                        header,
                        totalRead,
                        header.Length - totalRead);

                    if (read <= 0)
                    {
                        return false;
                    }

                    totalRead += read;
                }

                ulong actualFileLength = (ulong)stream.Length;

                // Offset 0 must hold the constant four-byte value. Like every field here, it is
                // read little-endian.
                uint dwMagic = ReadUInt32(header, 0);
                if (dwMagic != 0x4E444221)
                {
                    return false;
                }

                // The two-byte value at offset 8 must match the constant client value, and the
                // version at offset 10 must be at least 23.
                ushort wMagicClient = ReadUInt16(header, 8);
                if (wMagicClient != 0x4D53)
                {
                    return false;
                }

                ushort wVer = ReadUInt16(header, 10);
                if (wVer < 23)
                {
                    return false;
                }

                byte bidNextAmapPageIndex = header[14];
                byte bidNextAmapPageIndexExtended = header[15];

                if (bidNextAmapPageIndex != 1)
                {
                    return false;
                }

                if (bidNextAmapPageIndexExtended != 1)
                {
                    return false;
                }

                // The stored end-of-file value at offset 184 must equal the real file length
                // exactly, so a file extended or truncated after its header was written fails
                // here. Both header writers store this value.
                ulong ibFileEof = ReadUInt64(header, 184);

                if (ibFileEof != actualFileLength)
                {
                    LogOutlookHeaderFailure(
                        pstPath,
                        "ibFileEof does not match physical file length.");

                    return false;
                }

                ulong ibAMapLast = ReadUInt64(header, 192);

                ulong expectedLastAmapOffset =
                    CalculateLastAmapOffset(actualFileLength);

                ulong cNumFreePages = ReadUInt64(header, 208);

                byte amapStatus = header[248];

                if (amapStatus != 0 &&
                    amapStatus != 1)
                {
                }

                byte nextPageAllocationFlags = header[249];

                byte anchorAllocationCount = header[250];

                if (anchorAllocationCount == 0)
                {
                    byte anchorLastPageIndex = header[251];
                }

                int pageAllocationCount =
                    header[252] |
                    header[253] |
                    header[254];

                if (pageAllocationCount == 0)
                {
                    byte lastPageIndex = header[255];
                }

                for (int i = 256; i < 384; i++)
                {
                    if (header[i] != 0xFF)
                    {
                        break;
                    }
                }

                for (int i = 384; i < 512; i++)
                {
                    if (header[i] != 0xFF)
                    {
                        break;
                    }
                }

                byte bSentinel = header[512];

                // Byte 512 must be 0x80; both header writers set it.
                if (bSentinel != 0x80)
                {
                    LogOutlookHeaderFailure(
                        pstPath,
                        "bSentinel is invalid.");

                    return false;
                }

                byte bCryptMethod = header[513];

                // Byte 513 must be one of four accepted values; each header writer replaces any
                // other value.
                if (bCryptMethod != 0x00 &&
                    bCryptMethod != 0x01 &&
                    bCryptMethod != 0x02 &&
                    bCryptMethod != 0x10)
                {
                    LogOutlookHeaderFailure(
                        pstPath,
                        "bCryptMethod is invalid.");

                    return false;
                }

                ushort reserveBytes =
                    (ushort)(header[514] | (header[515] << 8));

                // Bytes 514 and 515 must both be zero.
                if (reserveBytes != 0x0000)
                {
                    LogOutlookHeaderFailure(
                        pstPath,
                        "Header reserved bytes are invalid.");

                    return false;
                }

                uint storedPartialCrc =
                    ReadUInt32(header, 4);

                // The partial CRC covers 471 bytes starting at offset 8, that is offsets 8 to 478,
                // and is stored at offset 4, outside its own range.
                uint actualPartialCrc =
                    PstCrc32.Compute(
                        header,
                        8,
                        471);

                if (storedPartialCrc != actualPartialCrc)
                {
                    LogOutlookHeaderFailure(
                        pstPath,
                        "Partial header CRC is invalid.");

                    return false;
                }

                uint storedFullCrc =
                    ReadUInt32(header, 524);

                // The full CRC covers 516 bytes from offset 8, that is offsets 8 to 523, ending
                // just before where it is stored at 524. Both ranges include the values at 184 and
                // 192, but only the full range includes 512 to 515, so a writer must set all of
                // these before computing either CRC.
                uint actualFullCrc =
                    PstCrc32.Compute(
                        header,
                        8,
                        516);

                if (storedFullCrc != actualFullCrc)
                {
                    LogOutlookHeaderFailure(
                        pstPath,
                        "Full header CRC is invalid.");

                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateOutlookHeaderMetadata failed: " + exception,
                    2896,
                    "ValidateOutlookHeaderMetadata");

                return false;
            }
        }

        /// <summary>
        /// Reads two bytes little-endian; for example, bytes 0x34, 0x12 give 0x1234. A null buffer
        /// or an offset out of range returns 0 instead of throwing, so a short buffer reads as
        /// zero.
        /// </summary>
        private ushort ReadUInt16(byte[] buffer, int offset)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 2 > buffer.Length)
                {
                    return 0;
                }

                return (ushort)(
                    buffer[offset] |
                    (buffer[offset + 1] << 8));
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "ReadUInt16 failed: " + exception,
                    2925,
                    "ReadUInt16");

                return 0;
            }
        }

        /// <summary>
        /// Reads four bytes little-endian under the same out-of-range rule; for example, 0x78,
        /// 0x56, 0x34, 0x12 give 0x12345678.
        /// </summary>
        private uint ReadUInt32(byte[] buffer, int offset)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 4 > buffer.Length)
                {
                    return 0;
                }

                return
                    ((uint)buffer[offset]) |
                    ((uint)buffer[offset + 1] << 8) |
                    ((uint)buffer[offset + 2] << 16) |
                    ((uint)buffer[offset + 3] << 24);
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "ReadUInt32 failed: " + exception,
                    2956,
                    "ReadUInt32");

                return 0;
            }
        }

        /// <summary>
        /// Reads eight bytes little-endian under the same rule. Each byte is widened to ulong
        /// before shifting, so bytes 4 to 7 land in the upper 32 bits instead of being lost.
        /// </summary>
        private ulong ReadUInt64(byte[] buffer, int offset)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 8 > buffer.Length)
                {
                    return 0;
                }

                return
                    ((ulong)buffer[offset]) |
                    ((ulong)buffer[offset + 1] << 8) |
                    ((ulong)buffer[offset + 2] << 16) |
                    ((ulong)buffer[offset + 3] << 24) |
                    ((ulong)buffer[offset + 4] << 32) |
                    ((ulong)buffer[offset + 5] << 40) |
                    ((ulong)buffer[offset + 6] << 48) |
                    ((ulong)buffer[offset + 7] << 56);
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "ReadUInt64 failed: " + exception,
                    2991,
                    "ReadUInt64");

                return 0;
            }
        }

        /// <summary>
        /// A failure to log is itself logged once more and then dropped, so header checks never
        /// throw because of logging.
        /// </summary>
        private void LogOutlookHeaderFailure(string pstPath, string message)
        {
            try
            {
                CLogger.GetObject().WriteLog(
                    "OUTLOOK HEADER VALIDATION FAILED | PST=" +
                    pstPath +
                    " | " +
                    message,
                    3007,
                    "LogOutlookHeaderFailure");
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "LogOutlookHeaderFailure failed: " + exception.Message,
                    3019,
                    "LogOutlookHeaderFailure");
            }
        }

        /// <summary>
        /// Rewrites a candidate's header in place when SynchronizeFinalPstHeader has failed. It
        /// sets the end-of-file value to the real length, forces the sentinel, a valid crypt method
        /// and zero reserved bytes, zeroes bytes 249 to 255, fills bytes 256 to 511 with 0xFF and
        /// recomputes both CRCs. It does not touch the value at offset 192. Returns false for
        /// blank, missing or too-short files and for exceptions other than cancellation.
        /// </summary>
        private bool RepairHeaderAfterFileModification(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                // The file is opened read-write and unshared, so nothing else can read a
                // half-written header.
                using var stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);

                if (stream.Length < 564)
                {
                    return false;
                }

                byte[] header = new byte[564];

                stream.Position = 0;

                int totalRead = 0;

                while (totalRead < header.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read = stream.Read(
                        header,
                        totalRead,
                        header.Length - totalRead);

                    if (read <= 0)
                    {
                        return false;
                    }

                    totalRead += read;
                }

                // The checked conversion throws if the length does not fit, and the handler turns
                // that into false.
                ulong actualFileLength = checked((ulong)stream.Length);

                WriteUInt64(header, 184, actualFileLength);

                header[512] = 0x80;

                byte cryptMethod = header[513];

                // An unknown crypt method becomes 0x00 here, while SynchronizeFinalPstHeader uses
                // 0x01 for the same case.
                if (cryptMethod != 0x00 &&
                    cryptMethod != 0x01 &&
                    cryptMethod != 0x02 &&
                    cryptMethod != 0x10)
                {
                    header[513] = 0x00;
                }

                header[249] = 0x00;

                header[250] = 0x00;

                header[251] = 0x00;

                header[252] = 0x00;
                header[253] = 0x00;
                header[254] = 0x00;
                header[255] = 0x00;
                WriteUInt32(header, 252, 0x00000000);

                header[514] = 0x00;
                header[515] = 0x00;

                // Offsets 256 to 511 are all set to 0xFF.
                for (int index = 256; index < 512; index++)
                {
                    header[index] = 0xFF;
                }

                header[512] = 0x80;

                // The CRCs are computed last, after every header byte they cover has its final
                // value; the ranges are described in ValidateOutlookHeaderMetadata.
                uint partialCrc = PstCrc32.Compute(header, 8, 471);
                WriteUInt32(header, 4, partialCrc);

                uint fullCrc = PstCrc32.Compute(header, 8, 516);
                WriteUInt32(header, 524, fullCrc);

                // The whole 564-byte block is written back at offset 0. Flush(true) also asks the
                // operating system to write its buffers to disk before the file is closed.
                stream.Position = 0;
                stream.Write(header, 0, header.Length);
                stream.Flush(true);

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "RepairHeaderAfterFileModification failed: " + exception,
                    3187,
                    "RepairHeaderAfterFileModification");

                return false;
            }
        }

        /// <summary>
        /// Writes eight bytes little-endian; for example, 0x1234 stores 0x34, 0x12 and six zero
        /// bytes. A null buffer or an offset out of range writes nothing and raises no error.
        /// </summary>
        private static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 8 > buffer.Length)
                {
                    return;
                }

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
                buffer[offset + 4] = (byte)((value >> 32) & 0xFF);
                buffer[offset + 5] = (byte)((value >> 40) & 0xFF);
                buffer[offset + 6] = (byte)((value >> 48) & 0xFF);
                buffer[offset + 7] = (byte)((value >> 56) & 0xFF);
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "WriteUInt64 failed: " + exception,
                    3239,
                    "WriteUInt64");
            }
        }

        /// <summary>
        /// Writes four bytes little-endian under the same rule; for example, 0x12345678 stores
        /// 0x78, 0x56, 0x34, 0x12.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            try
            {
                if (buffer == null || offset < 0 || offset + 4 > buffer.Length)
                {
                    return;
                }

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "WriteUInt32 failed: " + exception,
                    3277,
                    "WriteUInt32");
            }
        }

        /// <summary>
        /// Builds a message naming the stage for three cases: no path, a path whose file is gone,
        /// or an existing file.
        /// </summary>
        private string BuildAsposeFailureReason(string recoveryName, string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return recoveryName + " produced no output PST.";
                }

                if (!File.Exists(path))
                {
                    return recoveryName + " output PST was deleted because validation failed.";
                }

                return recoveryName + " produced a PST that Aspose could not open.";
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "BuildAsposeFailureReason failed: " + exception,
                    3309,
                    "BuildAsposeFailureReason");

                return recoveryName + " validation failed.";
            }
        }

        /// <summary>
        /// Makes a file's header agree with its contents. It writes the real length at offset 184
        /// and, at offset 192, the offset of the last AMap page found by FindLastValidAmapOffset.
        /// It forces the sentinel and reserved bytes, keeps an accepted crypt method or uses 0x01,
        /// and recomputes both CRCs. It then reopens the file and returns whether the value at 184
        /// equals the length. It returns false when no AMap page is found, so a file under 17408
        /// bytes always fails here.
        /// </summary>
        private bool SynchronizeFinalPstHeader(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return false;
                }

                FileInfo fileInfo = new FileInfo(pstPath);
                // Files shorter than the header fail without being opened for writing.
                if (fileInfo.Length < 564)
                {
                    return false;
                }

                byte[] header = new byte[564];

                {
                    // The inner block closes the unshared write stream before the verification
                    // stream below opens; opening the second stream while this one held the file
                    // would throw.
                    using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    stream.Position = 0;
                    int totalRead = 0;
                    while (totalRead < header.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int read = stream.Read(header, totalRead, header.Length - totalRead);
                        if (read <= 0)
                        {
                            return false;
                        }
                        totalRead += read;
                    }

                    ulong actualFileLength = checked((ulong)stream.Length);

                    WriteUInt64(header, 184, actualFileLength);

                    // The AMap search moves the stream position, which is why the position is
                    // reset to 0 before the write.
                    ulong fixedLastAmapOffset = FindLastValidAmapOffset(stream);
                    if (fixedLastAmapOffset == 0)
                    {
                        CLogger.GetObject().WriteLog(
                            "SynchronizeFinalPstHeader | Could not locate a valid final AMap page.",
                            3392,
                            "SynchronizeFinalPstHeader");
                        return false;
                    }

                    WriteUInt64(header, 192, fixedLastAmapOffset);

                    header[512] = 0x80;
                    byte cryptMethod = header[513];
                    if (cryptMethod != 0x00 && cryptMethod != 0x01 && cryptMethod != 0x02 && cryptMethod != 0x10)
                    {
                        cryptMethod = 0x01;
                    }

                    header[513] = cryptMethod;
                    header[514] = 0x00;
                    header[515] = 0x00;

                    // Both CRCs cover offsets 184 and 192, and the full one also covers 512 to
                    // 515, so they are computed after those writes.
                    uint partialHeaderCrc = PstCrc32.Compute(header, 8, 471);

                    WriteUInt32(header, 4, partialHeaderCrc);

                    uint fullHeaderCrc = PstCrc32.Compute(header, 8, 516);

                    WriteUInt32(header, 524, fullHeaderCrc);

                    stream.Position = 0;
                    stream.Write(header, 0, header.Length);
                    stream.Flush(true);
                }

                // A new FileInfo is used because FileInfo caches the length from its first read.
                fileInfo = new FileInfo(pstPath);
                byte[] verifyHeader = new byte[564];
                using (var verifyStream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int verifyRead = verifyStream.Read(verifyHeader, 0, 564);
                    if (verifyRead < 564)
                    {
                        // A short read shrinks the buffer, so ReadUInt64 at offset 184 is out of
                        // range and returns 0, which cannot equal a length of at least 564.
                        Array.Resize(ref verifyHeader, verifyRead);
                    }
                }

                ulong verifiedFileLength = ReadUInt64(verifyHeader, 184);

                return verifiedFileLength == checked((ulong)fileInfo.Length);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "SynchronizeFinalPstHeader failed: " + exception,
                    3496,
                    "SynchronizeFinalPstHeader");

                return false;
            }
        }

        /// <summary>
        /// Opens the file with Aspose and runs the extracting tree walk for its log output. The
        /// return value is true whenever the file opens with a non-null root, whatever the walk
        /// finds.
        /// </summary>
        private bool ValidatePstFolderHierarchy(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return false;
                }

                using (var pstStorage = PersonalStorage.FromFile(pstPath))
                {
                    if (pstStorage.RootFolder is null)
                    {
                        return false;
                    }

                    ValidatePstFolderTree(pstStorage, pstStorage.RootFolder, cancellationToken);
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "ValidatePstFolderHierarchy failed: " + exception,
                    3542,
                    "ValidatePstFolderHierarchy");

                return false;
            }
        }

        /// <summary>
        /// Returns the offset of the last 253952-byte step, counted from 17408, that starts
        /// strictly inside a file of the given length, or 0 when none does. For example, 300000
        /// gives (300000 - 17408) / 253952 = 1 step, so 271360. A length of exactly 271360 first
        /// gives 271360, which is not inside the file, and steps back to 17408; a length of 17408
        /// gives 0.
        /// </summary>
        private static ulong CalculateLastAmapOffset(ulong fileLength)
        {
            try
            {
                if (fileLength < 17408)
                {
                    return 0;
                }

                ulong groupCount = (fileLength - 17408) / 253952;

                ulong offset = 17408 + (groupCount * 253952);

                if (offset >= fileLength)
                {
                    if (offset >= 253952)
                    {
                        offset -= 253952;
                    }
                    else
                    {
                        offset = 0;
                    }
                }

                return offset;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "CalculateLastAmapOffset failed: " + exception,
                    3600,
                    "CalculateLastAmapOffset");

                return 0;
            }
        }

        /// <summary>
        /// Starts at the offset from CalculateLastAmapOffset and steps back by 253952 bytes,
        /// reading a 512-byte page at each candidate offset. It returns the first offset whose
        /// bytes 496 and 497 are both 0x84. Only offsets of 17408 and above are tried, and the
        /// search stops when a further step back is impossible; for example, a 300000-byte file
        /// tries 271360 and then 17408, returning 0 if neither matches. The stream position is left
        /// wherever the last read ended.
        /// </summary>
        private static ulong FindLastValidAmapOffset(FileStream stream)
        {
            try
            {
                if (stream == null || stream.Length < 17408)
                {
                    return 0;
                }

                ulong fileLength = checked((ulong)stream.Length);

                ulong offset = CalculateLastAmapOffset(fileLength);

                while (offset >= 17408)
                {
                    // A page that does not fit fully inside the file is skipped. An offset below
                    // 253952 cannot step back, so it ends the search.
                    if (offset + 512 > fileLength)
                    {
                        if (offset < 253952)
                        {
                            break;
                        }

                        offset -= 253952;
                        continue;
                    }

                    stream.Position = checked((long)offset);

                    byte[] page = new byte[512];

                    int totalRead = 0;

                    while (totalRead < page.Length)
                    {
                        int read = stream.Read(
                            page,
                            totalRead,
                            page.Length - totalRead);

                        if (read <= 0)
                        {
                            break;
                        }

                        totalRead += read;
                    }

                    // A short read, or a page without both marker bytes, is not accepted.
                    if (totalRead == page.Length &&
                        page[496] == 0x84 &&
                        page[497] == 0x84)
                    {
                        return offset;
                    }

                    if (offset < 253952)
                    {
                        break;
                    }

                    offset -= 253952;
                }

                return 0;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog(
                    "FindLastValidAmapOffset failed: " + exception,
                    3708,
                    "FindLastValidAmapOffset");

                return 0;
            }
        }

        /// <summary>
        /// Tries each candidate source in turn, writing a new Unicode PST at targetPath from it.
        /// The first source that yields content returns true; otherwise the result is false once
        /// the list is exhausted. Each attempt deletes the target and builds it from scratch in
        /// three parts: a recursive copy from the source root, the ten standard folders looked up
        /// by name or by predefined kind, and folders found by a raw scan of the node tree. The
        /// whole loop runs on the thread pool.
        /// </summary>
        private async Task<bool> RebuildIntoFreshPstAsync(
            IEnumerable<string> candidateSources,
            string targetPath,
            string baseName,
            CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                foreach (string source in candidateSources)
                {
                    // Blank and missing paths are skipped, which is how null stage outputs and a
                    // candidate that was moved away drop out of the list.
                    if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                    {
                        continue;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    PersonalStorage sourcePst = null;

                    // A source that Aspose cannot open is skipped without logging.
                    try
                    {
                        sourcePst = PersonalStorage.FromFile(source);
                    }
                    catch
                    {
                        sourcePst = null;
                    }

                    if (sourcePst == null)
                    {
                        continue;
                    }

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The previous attempt's store was disposed at the end of its iteration,
                        // so its file can be deleted here and each source starts from an empty
                        // target.
                        DeleteWorkingFile(targetPath);

                        string targetDirectory = Path.GetDirectoryName(targetPath);
                        if (!string.IsNullOrWhiteSpace(targetDirectory))
                        {
                            Directory.CreateDirectory(targetDirectory);
                        }

                        // The target is always created in Unicode format, whatever the source's
                        // format.
                        using var targetPst = PersonalStorage.Create(
                            targetPath,
                            FileFormatVersion.Unicode);

                        if (targetPst.RootFolder == null)
                        {
                            continue;
                        }

                        try
                        {
                            // The store display name is set to baseName; a failed rename does not
                            // stop the rebuild.
                            targetPst.Store.ChangeDisplayName(baseName);
                        }
                        catch
                        {
                        }

                        FolderInfo sourceRootInfo = null;
                        try
                        {
                            sourceRootInfo = sourcePst.RootFolder;
                        }
                        catch
                        {
                        }

                        int recoveredCount = 0;

                        if (sourceRootInfo != null)
                        {
                            // The recursive copy reads through Aspose's view of the folder tree,
                            // and its item count feeds the success test at the end.
                            recoveredCount += RebuildFolderRecursive(source, sourcePst, sourceRootInfo, targetPst.RootFolder, cancellationToken);
                        }

                        // Explicitly try standard Outlook folders, by name first and then by their predefined IPM constants
                        string[] standardFolderNames = new[] {
                            "Inbox",
                            "Sent Items",
                            "Deleted Items",
                            "Drafts",
                            "Outbox",
                            "Contacts",
                            "Calendar",
                            "Tasks",
                            "Notes",
                            "Junk E-mail"
                        };

                        // Once a predefined-folder lookup throws, this flag stays set for the rest
                        // of the list. Later names then try only the by-name lookup, and their
                        // by-name failures and missing folders are no longer logged. For example,
                        // if the lookup for Inbox throws, the other nine names never call
                        // GetPredefinedFolder.
                        bool hasLoggedDeepCorruption = false;

                        foreach (string stdName in standardFolderNames)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            try
                            {
                                FolderInfo sourceFolderInfo = null;
                                try
                                {
                                    // A null source root leaves this null without throwing.
                                    sourceFolderInfo = sourceRootInfo?.GetSubFolder(stdName, true);
                                }
                                catch (Exception exception)
                                {
                                    if (!hasLoggedDeepCorruption)
                                    {
                                        CLogger.GetObject().WriteLog("Warning: PST corruption detected while looking for folder '" + stdName + "'. Error: " + exception.Message, 3815, "RebuildIntoFreshPstAsync");
                                    }
                                }
                                
                                // The predefined lookup maps each display name to its folder kind,
                                // with Calendar mapped to Appointments.
                                if (sourceFolderInfo == null && !hasLoggedDeepCorruption)
                                {
                                    try
                                    {
                                        if (stdName == "Inbox")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Inbox);
                                        else if (stdName == "Sent Items")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.SentItems);
                                        else if (stdName == "Deleted Items")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.DeletedItems);
                                        else if (stdName == "Drafts")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Drafts);
                                        else if (stdName == "Outbox")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Outbox);
                                        else if (stdName == "Contacts")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Contacts);
                                        else if (stdName == "Calendar")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Appointments);
                                        else if (stdName == "Tasks")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Tasks);
                                        else if (stdName == "Notes")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.Notes);
                                        else if (stdName == "Junk E-mail")
                                            sourceFolderInfo = sourcePst.GetPredefinedFolder(StandardIpmFolder.JunkEmail);
                                    }
                                    catch (Exception exception)
                                    {
                                        hasLoggedDeepCorruption = true;
                                        CLogger.GetObject().WriteLog("Warning: Fallback lookup for predefined folders failed. Error: " + exception.Message, 3837, "RebuildIntoFreshPstAsync");
                                    }
                                }

                                if (sourceFolderInfo != null)
                                {
                                    // A standard folder that the recursive copy already made
                                    // holds its messages; only a folder created here is filled,
                                    // so each item is added once.
                                    FolderInfo existing = FindDirectChildFolder(targetPst.RootFolder, stdName);
                                    if (existing == null)
                                    {
                                        // The new folder is created under the target root with the
                                        // source folder's container class, then filled with its
                                        // messages.
                                        existing = targetPst.RootFolder.AddSubFolder(stdName, sourceFolderInfo.ContainerClass);

                                        if (existing != null)
                                        {
                                            recoveredCount += CopyFolderMessagesSafely(sourcePst, sourceFolderInfo, existing, cancellationToken);
                                        }
                                    }
                                }
                                else if (!hasLoggedDeepCorruption)
                                {
                                    CLogger.GetObject().WriteLog("Warning: The folder '" + stdName + "' could not be recovered due to severe PST corruption.", 3855, "RebuildIntoFreshPstAsync");
                                }
                            }
                            catch (Exception exception)
                            {
                                CLogger.GetObject().WriteLog("Error processing standard folder '" + stdName + "': " + exception.Message, 3860, "RebuildIntoFreshPstAsync");
                            }
                        }

                        // Fallback: Scan raw NBT to find any custom folders that were skipped due to GetSubFolders enumeration exceptions
                        try
                        {
                            // The raw scan reads the source file directly rather than through the
                            // Aspose store, and the scanner is disposed when this block ends. Any
                            // failure here is logged, and the success test still runs.
                            using (var searcher = new BTreeSearcher(source))
                            {
                                var folderNodes = searcher.GetAllFolderNidsWithParents();
                                
                                if (folderNodes.Count > 0)
                                {
                                    CLogger.GetObject().WriteLog($"Raw NBT B-Tree contains {folderNodes.Count} folder NIDs. Scanning for missing folders...", 3872, "RebuildIntoFreshPstAsync");
                                    
                                    byte[] msgStoreGuid = new byte[16];
                                    // The folder entry IDs built below embed a 16-byte store GUID,
                                    // taken from bytes 4 to 19 of the root's entry ID when that ID
                                    // has at least 20 bytes.
                                    if (sourcePst.RootFolder != null && sourcePst.RootFolder.EntryId != null && sourcePst.RootFolder.EntryId.Length >= 20)
                                    {
                                        Buffer.BlockCopy(sourcePst.RootFolder.EntryId, 4, msgStoreGuid, 0, 16);
                                    }
                                    else
                                    {
                                        // Fallback to a fixed store GUID
                                        msgStoreGuid = new byte[] { 0x38, 0xA1, 0xBB, 0x10, 0x05, 0xE5, 0x10, 0x1A, 0xA1, 0xBB, 0x08, 0x00, 0x2B, 0x2A, 0x56, 0xC2 };
                                    }
                                    
                                    // Build a dictionary of the salvaged NIDs for fast parent lookup
                                    var parentMap = new Dictionary<ulong, ulong>();
                                    // A NID listed twice keeps its last parent.
                                    foreach (var (nid, parentNid) in folderNodes)
                                    {
                                        parentMap[nid] = parentNid;
                                    }
                                    
                                    // Function to get depth in the tree
                                    int GetDepth(ulong nid)
                                    {
                                        // Counts the links from nid upward until it reaches a
                                        // parent of 0 or 290, a parent not in the map, or a NID
                                        // already seen. For example, with A under B and B under
                                        // 290, A has depth 2; with A under B and B under A, the
                                        // repeat stops the walk and A also gets depth 2.
                                        int depth = 0;
                                        ulong current = nid;
                                        var visited = new HashSet<ulong>();
                                        while (current != 0 && current != 290 && visited.Add(current))
                                        {
                                            depth++;
                                            if (!parentMap.TryGetValue(current, out ulong parent)) break;
                                            current = parent;
                                        }
                                        return depth;
                                    }
                                    
                                    // Sort by depth so parents are created before children
                                    var sortedFolders = folderNodes.OrderBy(t => GetDepth(t.Item1)).ToList();
                                    
                                    // OrderBy is a stable sort, so folders of equal depth keep the
                                    // order the scan returned them in.
                                    foreach (var (nid, parentNid) in sortedFolders)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        try
                                        {
                                            // Look up the folder in the source by its entry ID
                                            byte[] eid = new byte[24];
                                            // The 24-byte ID holds four zero bytes, the 16-byte
                                            // GUID, then the NID cut to 32 bits in little-endian
                                            // order; for example, NID 0x12345 gives 0x45, 0x23,
                                            // 0x01, 0x00 in bytes 20 to 23.
                                            Buffer.BlockCopy(msgStoreGuid, 0, eid, 4, 16);
                                            uint nidVal = (uint)nid;
                                            eid[20] = (byte)(nidVal & 0xFF);
                                            eid[21] = (byte)((nidVal >> 8) & 0xFF);
                                            eid[22] = (byte)((nidVal >> 16) & 0xFF);
                                            eid[23] = (byte)((nidVal >> 24) & 0xFF);
                                            
                                            FolderInfo existingInfo = null;
                                            try {
                                                existingInfo = sourcePst.GetFolderById(eid);
                                            } catch { }
                                            
                                            // The name comes from Aspose when it can resolve the
                                            // ID, and otherwise from the raw scanner's own name
                                            // lookup.
                                            string folderName = existingInfo?.DisplayName;
                                            if (string.IsNullOrWhiteSpace(folderName))
                                            {
                                                folderName = searcher.GetFolderName(nid);
                                            }
                                            
                                            // A folder is created only when its name exists
                                            // nowhere in the target tree. Folders the earlier
                                            // passes made are therefore not duplicated, and two
                                            // raw folders sharing a name yield one.
                                            if (!string.IsNullOrWhiteSpace(folderName) && FindFolderInTree(targetPst.RootFolder, folderName) == null)
                                            {
                                                // Determine parent
                                                FolderInfo parentFolderInfo = targetPst.RootFolder;
                                                
                                                // A parent NID of 0 or 290 keeps the target root as
                                                // parent. Otherwise the parent's name is resolved
                                                // the same two ways and looked up anywhere in the
                                                // target, and a parent that cannot be found also
                                                // leaves the root.
                                                if (parentNid != 0 && parentNid != 290)
                                                {
                                                    try
                                                    {
                                                        byte[] parentEid = new byte[24];
                                                        Buffer.BlockCopy(msgStoreGuid, 0, parentEid, 4, 16);
                                                        uint parentNidVal = (uint)parentNid;
                                                        parentEid[20] = (byte)(parentNidVal & 0xFF);
                                                        parentEid[21] = (byte)((parentNidVal >> 8) & 0xFF);
                                                        parentEid[22] = (byte)((parentNidVal >> 16) & 0xFF);
                                                        parentEid[23] = (byte)((parentNidVal >> 24) & 0xFF);
                                                        
                                                        FolderInfo pInfo = null;
                                                        try {
                                                            pInfo = sourcePst.GetFolderById(parentEid);
                                                        } catch { }
                                                        
                                                        string parentName = pInfo?.DisplayName;
                                                        if (string.IsNullOrWhiteSpace(parentName))
                                                        {
                                                            parentName = searcher.GetFolderName(parentNid);
                                                        }
                                                        
                                                        if (!string.IsNullOrWhiteSpace(parentName))
                                                        {
                                                            FolderInfo foundParent = FindFolderInTree(targetPst.RootFolder, parentName);
                                                            if (foundParent != null)
                                                            {
                                                                parentFolderInfo = foundParent;
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                                
                                                // Create folder in target
                                                FolderInfo newTargetFolder = null;
                                                try
                                                {
                                                    // The container class is used only when Aspose
                                                    // resolved the folder. If creating with it throws,
                                                    // creation is retried without it.
                                                    if (existingInfo != null)
                                                        newTargetFolder = parentFolderInfo.AddSubFolder(folderName, existingInfo.ContainerClass);
                                                    else
                                                        newTargetFolder = parentFolderInfo.AddSubFolder(folderName);
                                                }
                                                catch 
                                                {
                                                    try { newTargetFolder = parentFolderInfo.AddSubFolder(folderName); } catch { }
                                                }
                                                
                                                if (newTargetFolder != null)
                                                {
                                                    int count = 0;
                                                    // Contents are copied only for folders Aspose can
                                                    // open by ID. A folder known only from the raw scan
                                                    // is created empty and adds 0 to the count.
                                                    if (existingInfo != null)
                                                    {
                                                        count = RebuildFolderRecursive(source, sourcePst, existingInfo, newTargetFolder, cancellationToken);
                                                    }
                                                    
                                                    recoveredCount += count;
                                                    CLogger.GetObject().WriteLog($"Recovered skipped folder via raw NBT: '{folderName}' under parent '{parentFolderInfo.DisplayName}' | Items={count}", 3994, "RebuildIntoFreshPstAsync");
                                                }
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            CLogger.GetObject().WriteLog($"Error recovering folder NID {nid}: {exception.Message}", 4001, "RebuildIntoFreshPstAsync");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog("Raw NBT folder recovery fallback failed: " + exception.Message, 4008, "RebuildIntoFreshPstAsync");
                        }
                        
                        // Success needs at least one copied item or, failing that, a folder under
                        // the target root whose name is not one of the ten standard names. For
                        // example, a source with only empty standard folders fails, and the next
                        // source is tried.
                        bool headerCreated = recoveredCount > 0;

                        if (!headerCreated && targetPst.RootFolder != null)
                        {
                            // EnumerateFolders on the target root is used only for this name test.
                            IEnumerable<FolderInfo> folders = targetPst.RootFolder.EnumerateFolders();
                            if (folders != null)
                            {
                                foreach (var f in folders)
                                {
                                    if (!standardFolderNames.Contains(f.DisplayName, StringComparer.OrdinalIgnoreCase))
                                    {
                                        headerCreated = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (headerCreated)
                        {
                            CLogger.GetObject().WriteLog(
                                "RebuildIntoFreshPstAsync SUCCESS from " +
                                Path.GetFileName(source) +
                                " | RecoveredItems=" +
                                recoveredCount,
                                4033,
                                "RebuildIntoFreshPstAsync");
                            return true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        CLogger.GetObject().WriteLog(
                            "Rebuild candidate " + source + " failed: " + exception.Message,
                            4048,
                            "RebuildIntoFreshPstAsync");
                    }
                    finally
                    {
                        // The source store is disposed on every exit from the attempt, including
                        // continue, return and exceptions; a failure to dispose is ignored.
                        try
                        {
                            sourcePst?.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }

                // No source met the success test.
                return false;
            }, cancellationToken);
        }

        /// <summary>
        /// Copies one source folder's messages into targetParent, then recreates each child under
        /// it and recurses. It returns the number of messages added in this subtree, including any
        /// added by the orphan scan. Exceptions other than cancellation are logged and end the work
        /// for this folder, returning what was counted so far.
        /// </summary>
        private int RebuildFolderRecursive(string sourcePstFilePath, PersonalStorage sourcePst, FolderInfo sourceParent, FolderInfo targetParent, CancellationToken cancellationToken)
        {
            int recoveredCount = 0;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Copy messages of the current parent folder
                recoveredCount += CopyFolderMessagesSafely(sourcePst, sourceParent, targetParent, cancellationToken);

                // Enumerate subfolders of the current parent folder
                List<FolderInfo> childFolders = PstFolderHelper.GetSafeSubFolders(sourceParent);
                
                // A missing child list, or an empty one from a folder that has subfolders, triggers
                // a raw scan of every message node in the file. The matches are added to a
                // "Recovered Orphans" folder under that target folder. A leaf folder scans nothing.
                if (childFolders == null || (childFolders.Count == 0 && sourceParent.HasSubFolders))
                {
                    CLogger.GetObject().WriteLog("Subfolder enumeration warning in " + SafeFolderName(sourceParent) + " -> Falling back to raw NBT/BBT parsing.", 4089, "RebuildFolderRecursive");
                    try
                    {
                        using (var searcher = new IxsaTra.Services.RawPst.BTreeSearcher(sourcePstFilePath))
                        {
                            CLogger.GetObject().WriteLog("Initiating Orphan Message Recovery: Scanning raw NBT for all messages...", 4099, "RebuildFolderRecursive");
                            
                            var allMessageNids = searcher.GetAllMessageNids();
                            if (allMessageNids.Count > 0)
                            {
                                CLogger.GetObject().WriteLog($"Found {allMessageNids.Count} orphaned messages in raw B-Tree. Attempting recovery.", 4104, "RebuildFolderRecursive");
                                // An existing Recovered Orphans child of the target folder is
                                // reused, otherwise one is created; if creation gives null,
                                // nothing is added.
                                FolderInfo orphansFolder = FindDirectChildFolder(targetParent, "Recovered Orphans");
                                if (orphansFolder == null)
                                {
                                    orphansFolder = targetParent.AddSubFolder("Recovered Orphans");
                                }
                                
                                if (orphansFolder != null)
                                {
                                    int orphansCount = 0;
                                    foreach (var nid in allMessageNids)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        try
                                        {
                                            // Entry IDs use the same 24-byte layout as the raw
                                            // folder scan, but always with the constant GUID
                                            // rather than the store's own. A message that cannot
                                            // be extracted is skipped without logging.
                                            byte[] msgEntryId = new byte[24];
                                            byte[] msgGuid = new byte[] { 0x38, 0xA1, 0xBB, 0x10, 0x05, 0xE5, 0x10, 0x1A, 0xA1, 0xBB, 0x08, 0x00, 0x2B, 0x2A, 0x56, 0xC2 };
                                            Buffer.BlockCopy(msgGuid, 0, msgEntryId, 4, 16);
                                            uint msgNidVal = (uint)nid;
                                            msgEntryId[20] = (byte)(msgNidVal & 0xFF);
                                            msgEntryId[21] = (byte)((msgNidVal >> 8) & 0xFF);
                                            msgEntryId[22] = (byte)((msgNidVal >> 16) & 0xFF);
                                            msgEntryId[23] = (byte)((msgNidVal >> 24) & 0xFF);

                                            try
                                            {
                                                using (MapiMessage extracted = sourcePst.ExtractMessage(msgEntryId))
                                                {
                                                    if (extracted != null)
                                                    {
                                                        orphansFolder.AddMessage(extracted);
                                                        orphansCount++;
                                                        recoveredCount++;
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // Soft-ignore
                                            }
                                        }
                                        catch { }
                                    }
                                    CLogger.GetObject().WriteLog($"Recovered {orphansCount} orphaned messages.", 4150, "RebuildFolderRecursive");
                                }
                            }
                        }
                    }
                    catch (Exception rawParserException)
                    {
                        CLogger.GetObject().WriteLog("Raw parser fallback also failed: " + rawParserException.Message, 4156, "RebuildFolderRecursive");
                    }
                }

                // An empty child list ends the recursion here, whether or not the orphan scan ran.
                if (childFolders != null && childFolders.Count > 0)
                {
                    foreach (FolderInfo childFolder in childFolders)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (childFolder == null) continue;
                        
                        // An unnamed child is created as Recovered_Folder. Because existing
                        // children are matched by name, several unnamed siblings all go into that
                        // one folder.
                        string childName = childFolder.DisplayName;
                        if (string.IsNullOrWhiteSpace(childName))
                        {
                            childName = "Recovered_Folder";
                        }

                        // Create in target
                        FolderInfo existingTargetChild = FindDirectChildFolder(targetParent, childName);
                        if (existingTargetChild == null)
                        {
                            try
                            {
                                // The source's container class is tried first. If it is rejected,
                                // a plain folder is created instead, and if both attempts fail,
                                // the child's subtree is skipped.
                                existingTargetChild = targetParent.AddSubFolder(childName, childFolder.ContainerClass);
                            }
                            catch
                            {
                                // Fallback if container class is rejected
                                try
                                {
                                    existingTargetChild = targetParent.AddSubFolder(childName);
                                }
                                catch { }
                            }
                        }

                        if (existingTargetChild != null)
                        {
                            // The child's count, including everything below it, is added to this
                            // folder's total.
                            recoveredCount += RebuildFolderRecursive(sourcePstFilePath, sourcePst, childFolder, existingTargetChild, cancellationToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog("RebuildFolderRecursive exception: " + exception.Message, 4223, "RebuildFolderRecursive");
            }

            return recoveredCount;
        }

        /// <summary>
        /// Extracts every message of sourceFolder and adds it to targetFolder, returning how many
        /// were added. An enumeration that cannot start is logged and copies nothing, and a single
        /// message that fails is logged and skipped. An exception while advancing the enumeration
        /// is caught by the outer handler, which keeps the count of messages already added.
        /// </summary>
        private int CopyFolderMessagesSafely(PersonalStorage sourcePst, FolderInfo sourceFolder, FolderInfo targetFolder, CancellationToken cancellationToken)
        {
            int copiedCount = 0;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                IEnumerable<MessageInfo> messages = null;
                try
                {
                    messages = sourceFolder.EnumerateMessages();
                }
                catch (Exception exception)
                {
                    CLogger.GetObject().WriteLog("Message enumeration warning in " + SafeFolderName(sourceFolder) + ": " + exception.Message, 4249, "CopyFolderMessagesSafely");
                }

                if (messages != null)
                {
                    foreach (var messageInfo in messages)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (messageInfo == null) continue;

                        try
                        {
                            // Each extracted message is disposed right after it is added, so only
                            // one is held open at a time.
                            using (MapiMessage extracted = sourcePst.ExtractMessage(messageInfo))
                            {
                                if (extracted != null)
                                {
                                    targetFolder.AddMessage(extracted);
                                    copiedCount++;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            CLogger.GetObject().WriteLog(
                                "Message extraction warning: " + exception.Message,
                                4287,
                                "CopyFolderMessagesSafely");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                CLogger.GetObject().WriteLog("CopyFolderMessagesSafely error: " + exception.Message, 4300, "CopyFolderMessagesSafely");
            }

            return copiedCount;
        }
    }
}
