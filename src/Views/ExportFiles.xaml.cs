/*
 * Code-behind for the export window. It builds an ExportViewModel over the chosen PST folder
 * nodes, limits numeric fields to digits when typing or pasting, and in the Demo tool version
 * produces a trimmed PST copy. CreateExportAsync asks the user to accept the Demo limit, then
 * CreateDemoExportAsync checks the paths, replaces any existing output file and runs the copy on a
 * worker thread. On that thread CopyDemoFolderRecursive walks the source folder tree and copies at
 * most 25 messages into each rebuilt folder. Errors are logged and end as a false result rather
 * than being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using LicenseApi;
using IxsaTra.loggers;
using IxsaTra.Models;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;
using IxsaTra.Services;

namespace IxsaTra.Views
{
    public partial class ExportFiles : Window
    {
        /// <summary>
        /// Tool edition passed in by the caller; CreateExportAsync reads it to decide whether the
        /// Demo limit applies.
        /// </summary>
        private readonly ToolVersion _toolVersion;

        public ExportFiles(List<PstFolderNode> selectedPstNodes, ToolVersion toolVersion)
        {
            try
            {
                InitializeComponent();
                _toolVersion = toolVersion;
                Title = CToolDetails.ToolTitle;

                // The view model is given this window instance as well as the selected folder
                // nodes.
                DataContext = new ExportViewModel(selectedPstNodes, this);
            }
            catch (Exception ex)
            {
                // Any failure during setup is logged and shown to the user, and the window closes
                // itself, so the constructor does not throw.
                CLogger.GetObject().WriteLog("ExportFiles initialization failed: " + ex.Message);

                MessageBox.Show(
                    "Unable to open Export window.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Close();
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks the typed input unless every character is a digit; empty text passes because
            // All is true for an empty sequence.
            e.Handled = !e.Text.All(char.IsDigit);
        }
        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digit characters, so typing "12a" is blocked while "123" goes
            // through.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        private void NumericOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no text are cancelled outright; text pastes are cancelled only if
            // they contain a non-digit character.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                Regex regex = new Regex("[^0-9]+");
                if (regex.IsMatch(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        private void SplitSizeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                if (!e.DataObject.GetDataPresent(typeof(string)))
                {
                    e.CancelCommand();
                    return;
                }

                // A null payload becomes an empty string, which passes the digit check because All
                // over no characters is true. An exception during the check also cancels the
                // paste.
                var pastedText = e.DataObject.GetData(typeof(string)) as string ?? string.Empty;
                if (!pastedText.All(char.IsDigit))
                {
                    e.CancelCommand();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("Split size paste validation failed: " + ex.Message);
                e.CancelCommand();
            }
        }

        private async Task<bool> CreateDemoExportAsync(string sourcePstPath, string exportPstPath)
        {
            try
            {
                // Returns false without touching the disk when either path is blank, the source
                // file is missing, or the output path has no directory part.
                if (string.IsNullOrWhiteSpace(sourcePstPath) ||
                    string.IsNullOrWhiteSpace(exportPstPath))
                    return false;

                if (!File.Exists(sourcePstPath))
                    return false;

                var exportDir = Path.GetDirectoryName(exportPstPath);
                if (string.IsNullOrWhiteSpace(exportDir))
                    return false;

                // The output directory is created if needed, and any existing file at the output
                // path is deleted before a new Unicode-format PST is created there.
                Directory.CreateDirectory(exportDir);

                if (File.Exists(exportPstPath))
                    File.Delete(exportPstPath);

                // The PST work runs on a thread-pool thread. Success means the copy ended without
                // an escaping exception and the output file exists.
                return await Task.Run(() =>
                {
                    try
                    {
                        using (PersonalStorage sourcePst = PersonalStorage.FromFile(sourcePstPath))
                        using (PersonalStorage targetPst = PersonalStorage.Create(exportPstPath, FileFormatVersion.Unicode))
                        {
                            FolderInfo sourceRoot = sourcePst.RootFolder;
                            FolderInfo targetRoot = targetPst.RootFolder;

                            if (sourceRoot == null || targetRoot == null)
                                return false;

                            // No cancellation token is supplied, so this copy always runs to the
                            // end. Messages held directly in the root folder are not copied, only
                            // those in its subfolders and below.
                            CopyDemoFolderRecursive(
                                sourcePst,
                                sourceRoot,
                                targetRoot,
                                CancellationToken.None);

                            return File.Exists(exportPstPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("CreateDemoExportAsync failed: " + ex);
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("CreateDemoExportAsync outer exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Depth-first copy. For each subfolder of sourceFolder it creates a same-named folder
        /// under targetParent, copies up to 25 messages into it, then recurses with the new folder
        /// as parent. Subfolders that are null or have blank names are skipped together with their
        /// whole subtree. Cancellation is rethrown; other errors are logged and end only the
        /// current level.
        /// </summary>
        private void CopyDemoFolderRecursive(
            PersonalStorage sourcePst,
            FolderInfo sourceFolder,
            FolderInfo targetParent,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (sourceFolder == null || targetParent == null)
                    return;

                foreach (FolderInfo sourceSubFolder in PstFolderHelper.GetSafeSubFolders(sourceFolder))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (sourceSubFolder == null)
                        continue;

                    string folderName = sourceSubFolder.DisplayName ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(folderName))
                        continue;

                    FolderInfo targetSubFolder = targetParent.AddSubFolder(folderName);
                    if (targetSubFolder == null)
                        continue;

                    // The counter is per folder, so three folders with 40 messages each yield 25
                    // copied messages apiece, 75 in all.
                    int copiedCount = 0;

                    try
                    {
                        foreach (MessageInfo messageInfo in sourceSubFolder.EnumerateMessages())
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // The limit is checked before extraction, so the 26th message ends the
                            // loop without being read.
                            if (copiedCount >= 25)
                                break;

                            try
                            {
                                // A message that fails to extract, or extracts as null, is skipped
                                // without counting toward the 25; its error is logged and the loop
                                // continues.
                                using (MapiMessage mapiMessage = sourcePst.ExtractMessage(messageInfo))
                                {
                                    if (mapiMessage == null)
                                        continue;

                                    targetSubFolder.AddMessage(mapiMessage);
                                    copiedCount++;
                                }
                            }
                            catch (Exception msgEx)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Unable to export Demo message from folder '" +
                                    folderName + "': " + msgEx.Message);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception enumEx)
                    {
                        CLogger.GetObject().WriteLog("DEMO EXPORT ENUMERATION ABORTED | " + enumEx.Message);
                    }

                    // Runs even when message enumeration stopped early, so the subfolders of a
                    // failing folder are still copied.
                    CopyDemoFolderRecursive(
                        sourcePst,
                        sourceSubFolder,
                        targetSubFolder,
                        cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("CopyDemoFolderRecursive failed: " + ex.Message);
            }
        }

        private async Task<bool> CreateExportAsync(string repairedPath, string temporaryExportPath)
        {
            try
            {
                // In the Demo version the user must press OK on the limit notice; any other answer
                // returns false and nothing is written.
                if (_toolVersion == ToolVersion.Demo)
                {
                    MessageBoxResult result = MessageBox.Show(
                        "You are using the Demo version. Only 25 items per folder will be exported for each PST.\n\nDo you want to continue?",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    if (result != MessageBoxResult.OK)
                        return false;

                    return await CreateDemoExportAsync(repairedPath, temporaryExportPath);
                }

                return true;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("CreateExportAsync failed: " + ex);
                return false;
            }
        }
    }
}
