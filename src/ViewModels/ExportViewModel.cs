/*
 * Drives an export dialog that copies the chosen PST files into new PST files in a destination
 * folder. It can keep only some item types, keep only items dated inside a list of date ranges,
 * and split the result into size-limited parts. ExportCommand runs ExportAsync on the UI thread
 * for checks and prompts, then ExportAllPstFiles on a worker thread, which calls ExportSinglePst
 * per source to write a filtered temporary PST and then either rename it or split it. The filter
 * switches, date ranges and destination are read from the properties while the worker copies, and
 * _toolVersion, set by the license check at the start of each export, decides whether item counts
 * per folder are capped. OutputFolderTree shows the folder trees of the sources first and is
 * replaced by the trees of the created files after an export that made files.
 */
using IxsaTra.Commands;
using IxsaTra.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Aspose.Email.Mapi;

namespace IxsaTra.ViewModels
{
    public class ExportViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Never null after the constructor, though entries may be null or have blank paths; each
        /// loop over it skips those.
        /// </summary>
        private readonly List<PstFolderNode> _selectedPstNodes;
        /// <summary>
        /// Owner of the date range dialog, which is centered over it.
        /// </summary>
        private readonly Window _ownerWindow; 

        /// <summary>
        /// With the default unit "MB" this is 100 MB, which ConvertToBytes turns into 104,857,600
        /// bytes.
        /// </summary>
        private double _splitSize = 100;
        private string _splitSizeUnit = "MB";

        private bool _isDateRange;
        private bool _isMail;
        private bool _isCalendar;
        private bool _isContact;
        private bool _isTask;
        private bool _isNote;
        private bool _isJournal;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private string _destinationPath = string.Empty;
        private bool _isExporting;

        /// <summary>
        /// Set by the license check at the start of each ExportAsync; until then it holds the
        /// enum's default value. MaxItemsPerFolder reads it on the worker thread while copying.
        /// </summary>
        private LicenseApi.ToolVersion _toolVersion;

        /// <summary>
        /// Per-folder limit on copied items. CopyFolderRecursive applies it only when the export
        /// runs with isDemo set, which ExportAsync derives from the same _toolVersion.
        /// </summary>
        private int MaxItemsPerFolder
        {
            get
            {
                if (_toolVersion == LicenseApi.ToolVersion.Demo)
                    return 25;

                return int.MaxValue;
            }
        }

        /// <summary>
        /// ExportAsync returns at once while this is true, so a second click during an export
        /// starts nothing; its finally block clears the flag.
        /// </summary>
        public bool IsExporting
        {
            get => _isExporting;
            set
            {
                if (_isExporting != value)
                {
                    _isExporting = value;
                    OnPropertyChanged(nameof(IsExporting));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<DateRangeItem> DateRanges { get; } = new ObservableCollection<DateRangeItem>();

        /// <summary>
        /// File names only, one per selected node with a non-blank path, so two nodes for the same
        /// file put the name in twice.
        /// </summary>
        public ObservableCollection<string> SelectedPstNames { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Holds either the source trees loaded at construction or, after an export that created
        /// files, the trees of those files. Both loaders change it only through
        /// Application.Current.Dispatcher, so the changes happen on the UI thread.
        /// </summary>
        public ObservableCollection<PstFolderNode> OutputFolderTree { get; } = new ObservableCollection<PstFolderNode>();

        private bool _isSplitPst;
        
        /// <summary>
        /// ExportAsync reads this once into a local before the worker starts, and rejects a
        /// non-positive SplitSize only while this is on.
        /// </summary>
        public bool IsSplitPst
        {
            get => _isSplitPst;
            set
            {
                if (_isSplitPst == value)
                    return;

                _isSplitPst = value;

                OnPropertyChanged(nameof(IsSplitPst));
            }
        }        

        /// <summary>
        /// Fills the name list, points the destination at the desktop, wires the commands and
        /// starts the tree load without awaiting it. A null node list is treated as empty. A
        /// failure for one node is only logged, while any other failure is logged and rethrown so
        /// the caller sees construction fail.
        /// </summary>
        public ExportViewModel(List<PstFolderNode> selectedPstNodes, Window ownerWindow)
        {
            try
            {
                _selectedPstNodes = selectedPstNodes ?? new List<PstFolderNode>();
                _ownerWindow = ownerWindow;

                foreach (var node in _selectedPstNodes)
                {
                    try
                    {
                        if (node == null)
                            continue;

                        if (!string.IsNullOrWhiteSpace(node.PstPath))
                            SelectedPstNames.Add(Path.GetFileName(node.PstPath));
                    }
                    catch (Exception ex)
                    {
                        IxsaTra.loggers.CLogger.GetObject().WriteLog("Selected PST initialization failed: " + ex, 270, ".ctor");
                    }
                }

                DestinationPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                AddDateRangeCommand = new RelayCommand(AddDateRange);
                RemoveDateRangeCommand = new RelayCommand(RemoveDateRange);
                BrowseDestinationCommand = new RelayCommand(_ => BrowseDestination());
                // The handler is an async lambda; ExportAsync handles its own exceptions, so none
                // escape it unobserved.
                ExportCommand = new RelayCommand(async _ => await ExportAsync());

                // Not awaited, so the constructor returns before the trees are read;
                // LoadSelectedPstTreeAsync catches all its own exceptions, so the discarded task
                // does not fault.
                _ = LoadSelectedPstTreeAsync();
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("ExportViewModel initialization failed: " + ex, 302, ".ctor");
                throw;
            }
        }

        /// <summary>
        /// Reads the folder trees of the selected files on a worker thread and replaces
        /// OutputFolderTree with them on the UI thread. Paths are reduced to existing files with
        /// duplicates removed ignoring case, so two selected folders of one PST load that file
        /// once. A file that fails to open is logged and left out.
        /// </summary>
        private async Task LoadSelectedPstTreeAsync()
        {
            try
            {
                if (_selectedPstNodes == null || _selectedPstNodes.Count == 0)
                    return;

                var pstFiles = _selectedPstNodes
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.PstPath) && File.Exists(x.PstPath))
                    .Select(x => x.PstPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (pstFiles.Count == 0)
                    return;

                var nodes = await Task.Run(() =>
                {
                    try
                    {
                        var builtNodes = new List<PstFolderNode>();

                        foreach (var pstPath in pstFiles)
                        {
                            try
                            {
                                var pstNode = BuildOutputPstTree(pstPath);

                                if (pstNode != null)
                                    builtNodes.Add(pstNode);
                            }
                            catch (Exception ex)
                            {
                                loggers.CLogger.GetObject().WriteLog("Selected PST Tree load failed: " + pstPath + " | " + ex, 361, nameof(LoadSelectedPstTreeAsync));
                            }
                        }

                        return builtNodes;
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("Selected PST Tree creation failed: " + ex, 373, nameof(LoadSelectedPstTreeAsync));
                        return new List<PstFolderNode>();
                    }
                });

                // The nodes were built off the UI thread, so the collection is replaced through
                // the dispatcher; clearing first drops whatever tree was shown before.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        OutputFolderTree.Clear();

                        foreach (var node in nodes)
                            OutputFolderTree.Add(node);
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("OutputFolderTree update failed: " + ex, 395, nameof(LoadSelectedPstTreeAsync));
                    }
                });
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("LoadSelectedPstTreeAsync failed: " + ex, 403, nameof(LoadSelectedPstTreeAsync));
            }
        }

        /// <summary>
        /// Shows the date range dialog modally and adds its range when the user confirms. Times of
        /// day are dropped and the end must be strictly after the start, so 5 March to 5 March is
        /// refused, while 5 March to 6 March is kept and, through IsDateAllowed, covers both whole
        /// days. Duplicate or overlapping ranges are accepted.
        /// </summary>
        private void AddDateRange(object parameter)
        {
            try
            {
                var dialog = new Views.DateRangeDialog
                {
                    Owner = _ownerWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                bool? result = dialog.ShowDialog();

                // A null result (window closed) and false both count as cancel.
                if (result != true)
                    return;

                DateTime start = dialog.StartDate.Date;
                DateTime end = dialog.EndDate.Date;

                if (end <= start)
                {
                    MessageBox.Show("End date must be greater than start date.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                DateRanges.Add(new DateRangeItem(start, end));
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("AddDateRange failed: " + ex, 447, nameof(AddDateRange));

                MessageBox.Show("Unable to add date range.\n\n" + ex.Message, ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the range passed as the command parameter or, without one, the selected range,
        /// then clears the selection. DateRangeItem does not override Equals, so Remove matches by
        /// reference and does nothing for an item not in the list.
        /// </summary>
        private void RemoveDateRange(object parameter)
        {
            try
            {
                var item = parameter as DateRangeItem;

                if (item == null)
                    item = SelectedDateRange;

                if (item == null)
                {
                    MessageBox.Show("Please select a date range to remove.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                DateRanges.Remove(item);

                SelectedDateRange = null;

                // Raises a change for the DateRanges property as well, besides the collection's
                // own change notice.
                OnPropertyChanged(nameof(DateRanges));
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("RemoveDateRange failed: " + ex, 491, nameof(RemoveDateRange));

                MessageBox.Show("Unable to remove the selected date range.\n\n" + ex.Message, ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The dialog opens at the current destination if that folder exists, otherwise at the
        /// desktop; a cancel leaves DestinationPath as it was.
        /// </summary>
        private void BrowseDestination()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Select Export Destination",
                    InitialDirectory = Directory.Exists(DestinationPath) ? DestinationPath : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (dialog.ShowDialog() == true)
                    DestinationPath = dialog.FolderName;
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog("BrowseDestination failed: " + ex, 528, nameof(BrowseDestination));
            }
        }

        /// <summary>
        /// Runs one export. It checks the license, validates the inputs and asks the demo prompt,
        /// then copies every selected PST on a worker thread and loads the created files into
        /// OutputFolderTree. Each failed check shows a message and returns before IsExporting is
        /// set.
        /// </summary>
        private async Task ExportAsync()
        {
            bool useCategoryFilter = false;
            bool useDemo = false;
            bool useSplitPst = false;
            double splitSize;
            string splitSizeUnit;

            // This check sits outside the try, so a repeated call returns without the finally
            // block clearing the flag that the running export still holds.
            if (IsExporting)
                return;

            try
            {
                LicenseApi.LicenseController _licController = new LicenseApi.LicenseController(ToolDetails.CToolDetails.ToolId, ToolDetails.CToolDetails.ToolName);

                // Stored in the field rather than a local because MaxItemsPerFolder reads it
                // during copying.
                _toolVersion = _licController.GetLicenceStatus(150000);
                // Only this status leads to the module check; the two expired module states stop
                // the export with a message, and any other state continues.
                if (_toolVersion == LicenseApi.ToolVersion.TrialToPaid)
                {
                    LicenseApi.ModuleStatus _modStatus = _licController.GetModuleStatus(ToolDetails.CToolDetails.ModuleId, ToolDetails.CToolDetails.ModuleName);

                    if (_modStatus == LicenseApi.ModuleStatus.ExpiredToRenewal)
                    {
                        MessageBox.Show("Your Solrevo PST Repair license is no longer valid. Please renew your license to continue using the Software.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information); 
                        return; 
                    }
                    else if (_modStatus == LicenseApi.ModuleStatus.ExpiredToGracePeriod)
                    {
                        MessageBox.Show("Renew now to restore full access and continue repair PST file(s) without interruption.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return; 
                    }                                                                  
                }

                // Only the count is checked here; ExportAllPstFiles later skips nodes whose files
                // are missing, and can then return no files at all.
                if (_selectedPstNodes == null || _selectedPstNodes.Count == 0)
                {
                    MessageBox.Show("No PST file is selected.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (string.IsNullOrWhiteSpace(DestinationPath) || !Directory.Exists(DestinationPath))
                {
                    MessageBox.Show("Please select a valid destination folder.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (IsSplitPst && SplitSize <= 0)
                {
                    MessageBox.Show("Please enter a valid split size.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (IsDateRange && DateRanges.Count == 0)
                {
                    MessageBox.Show("Please add at least one date range.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // AddDateRange already refuses such ranges; this repeats the rule for every range
                // in the list just before copying.
                if (IsDateRange && DateRanges.Any(x => x.EndDate <= x.StartDate))
                {
                    MessageBox.Show("Every end date must be greater than its start date.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Category filtering needs the switch on and at least one type ticked. With the
                // switch on and all six types off, this is false and every item type is copied.
                bool categoryFilterEnabled =
                    IsCategoriesEnabled && (IsMail || IsCalendar || IsContact || IsTask || IsNote || IsJournal);

                bool isDemo = _toolVersion == LicenseApi.ToolVersion.Demo;

                if (isDemo)
                {
                    var result = MessageBox.Show(
                        "You are using the Demo version. Only 25 items per folder will be exported for each PST.\n\n" +
                        "Do you want to continue?",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    if (result != MessageBoxResult.OK)
                        return;
                }

                // The flag is raised only after every check and prompt. The split values below are
                // copied into locals for the worker, while the category switches, date ranges and
                // destination are still read from the properties during copying.
                IsExporting = true;
                useCategoryFilter = categoryFilterEnabled;
                useDemo = isDemo;
                useSplitPst = IsSplitPst;
                splitSize = SplitSize;
                splitSizeUnit = SplitSizeUnit;

                loggers.CLogger.GetObject().WriteLog(
                    $"EXPORT SETTINGS: " +
                    $"IsSplitPst={useSplitPst}, " +
                    $"SplitSize={splitSize}, " +
                    $"SplitSizeUnit={splitSizeUnit}",
                    701,
                    nameof(ExportAsync));

                // ExportAllPstFiles catches its own errors and returns an empty list rather than
                // throwing, so a total failure ends in the "No PST file was created" message, not
                // in the catch below.
                List<string> createdFiles = await Task.Run(() =>
                    ExportAllPstFiles(
                        useCategoryFilter,
                        useDemo,
                        useSplitPst,
                        splitSize,
                        splitSizeUnit
                    ));

                if (createdFiles.Count > 0)
                {
                    // Load created PST files into Output panel
                    await LoadOutputFolderTreeAsync(createdFiles);

                    MessageBox.Show(
                        $"PST export completed successfully.\n\n" +
                        $"Created files: {createdFiles.Count}",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {

                    MessageBox.Show("No PST file was created.", ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("ExportAsync failed: " + ex, 740, nameof(ExportAsync));

                MessageBox.Show("Unable to export PST.\n\n" + ex.Message, ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Also runs after the early returns inside the try, not only after errors.
                IsExporting = false;
            }
        }

        /// <summary>
        /// Exports each selected node's PST in list order and gathers every created path. Nodes
        /// with a blank path or a missing file are skipped without a log, and an exception for one
        /// file is logged while the rest continue. Unlike the tree load, paths are not
        /// de-duplicated, so two nodes for the same file export it twice, each time under a new
        /// name.
        /// </summary>
        private List<string> ExportAllPstFiles(

        bool categoryFilterEnabled,
        bool isDemo,
        bool isSplitPst,
        double splitSize,
        string splitSizeUnit)
        {
            try
            {
                var allCreatedFiles = new List<string>();

                foreach (var node in _selectedPstNodes)
                {
                    try
                    {
                        if (node == null || string.IsNullOrWhiteSpace(node.PstPath))
                            continue;

                        if (!File.Exists(node.PstPath))
                            continue;

                        var createdFiles = ExportSinglePst(
                            node.PstPath,
                            categoryFilterEnabled,
                            isDemo,
                            isSplitPst,
                            splitSize,
                            splitSizeUnit);

                        if (createdFiles != null && createdFiles.Count > 0)
                            allCreatedFiles.AddRange(createdFiles);
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("PST export failed: " + node?.PstPath + " | " + ex, 799, nameof(ExportAllPstFiles));
                    }
                }

                return allCreatedFiles;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("ExportAllPstFiles failed: " + ex, 811, nameof(ExportAllPstFiles));
                return new List<string>();
            }
        }

        /// <summary>
        /// Writes one source PST to the destination and returns the paths made, or an empty list on
        /// any failure. A filtered copy goes to a temporary file first. Without splitting it is
        /// renamed to a free name; with splitting it is cut into parts and then deleted.
        /// </summary>
        private List<string> ExportSinglePst(string sourcePstPath,
        bool categoryFilterEnabled, bool isDemo, bool isSplitPst, double splitSize, string splitSizeUnit)
        {
            try
            {
                string nameOnly = Path.GetFileNameWithoutExtension(sourcePstPath);
                string repairedName = GetRepairedPstName(sourcePstPath);
                // The temporary file sits in the destination and is made unique by a GUID in "N"
                // form (32 hex digits, no hyphens), e.g. ".<guid>_inbox_filtered.pst" for
                // inbox.pst.
                string tempFilteredPath = Path.Combine(DestinationPath, "." + Guid.NewGuid().ToString("N") + "_" + nameOnly + "_filtered.pst");

                if (File.Exists(tempFilteredPath))
                    File.Delete(tempFilteredPath);

                // If copying fails this deletes the temporary file and throws; the catch below
                // then returns an empty list.
                CreateFilteredPst(sourcePstPath, tempFilteredPath, categoryFilterEnabled, isDemo);

                if (!isSplitPst)
                {
                    // Example: "inbox.repaired101500.pst" is used if free; otherwise
                    // "inbox.repaired101500_1.pst", then "_2" and so on until a name does not
                    // exist.
                    string outputPath = Path.Combine(DestinationPath, repairedName);
                    int fileIndex = 1;

                    string nameWithoutExtension = Path.GetFileNameWithoutExtension(repairedName);
                    string extension = Path.GetExtension(repairedName);

                    while (File.Exists(outputPath))
                    {
                        outputPath = Path.Combine(DestinationPath, nameWithoutExtension + "_" + fileIndex + extension);
                        fileIndex++;
                    }

                    // The rename keeps the store display name that CreateFilteredPst gave from the
                    // temporary name, so the block below reopens the file and sets the final name.
                    File.Move(tempFilteredPath, outputPath);

                    try
                    {
                        // A failure here is only logged; the file is still complete and is still
                        // returned.
                        using (var stream = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                        using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(stream))
                        {
                            pst.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(outputPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("PST display name update failed: " + outputPath + " | " + ex, 896, nameof(ExportSinglePst));
                    }

                    return new List<string>{ outputPath };
                }

                // The split parts are named after the repaired name without its extension, for
                // example "a.repaired101500_part1.pst". If parts of that name exist, _1, _2 and so
                // on are appended, as for a single file: "a.repaired101500_1_part1.pst".
                string partsName = Path.GetFileNameWithoutExtension(repairedName);
                for (int partsIndex = 1; Directory.GetFiles(DestinationPath, partsName + "_part*.pst").Length > 0; partsIndex++)
                    partsName = Path.GetFileNameWithoutExtension(repairedName) + "_" + partsIndex;

                List<string> createdFiles = SplitPstBySize( tempFilteredPath, partsName, splitSize, splitSizeUnit);

                // After splitting, the parts are separate files, so the temporary one is removed.
                // SplitPstBySize catches its own errors, so this also runs when no parts were
                // made.
                TryDeleteFile(tempFilteredPath);

                return createdFiles;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("ExportSinglePst failed: " + ex, 922, nameof(ExportSinglePst));
                return new List<string>();
            }
        }

        /// <summary>
        /// Creates a new Unicode-format PST at outputPath and copies the source's folder tree into
        /// it under the given filters. The source is opened read-only but shares read and write
        /// access, so opening succeeds while other handles have the file open. On any error the
        /// partial output is deleted and the exception rethrown.
        /// </summary>
        private void CreateFilteredPst(string sourcePath, string outputPath, bool categoryFilterEnabled, bool isDemo)
        {
            try
            {
                using (FileStream fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sourcePst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fs))
                using (var targetPst = Aspose.Email.Storage.Pst.PersonalStorage.Create(outputPath, Aspose.Email.Storage.Pst.FileFormatVersion.Unicode))
                {
                    string pstDisplayName = Path.GetFileNameWithoutExtension(outputPath);
                    targetPst.Store.ChangeDisplayName(pstDisplayName);

                    CopyFolderRecursive(
                        sourcePst,
                        sourcePst.RootFolder,
                        targetPst.RootFolder,
                        categoryFilterEnabled,
                        isDemo);
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("CreateFilteredPst failed: " + ex, 962, nameof(CreateFilteredPst));

                TryDeleteFile(outputPath);
                throw;
            }
        }

        /// <summary>
        /// Copies the subfolders of sourceFolder under targetParent, each with its messages, and
        /// recurses depth first. Messages lying directly in the folder passed in are not copied, so
        /// items in the source root itself are left out, while everything below it is reached by
        /// the recursion. A failed message is skipped, a failed enumeration ends that folder's
        /// messages but still descends, and a failed folder is skipped while its siblings go on.
        /// </summary>
        private void CopyFolderRecursive(Aspose.Email.Storage.Pst.PersonalStorage sourcePst, Aspose.Email.Storage.Pst.FolderInfo sourceFolder, Aspose.Email.Storage.Pst.FolderInfo targetParent, bool categoryFilterEnabled, bool isDemo)
        {
            try
            {
                if (sourceFolder == null || targetParent == null)
                    return;

                var sourceSubFolders = Services.PstFolderHelper.GetSafeSubFolders(sourceFolder);

                foreach (var subFolder in sourceSubFolders)
                {
                    try
                    {
                        if (subFolder == null)
                            continue;

                        Aspose.Email.Storage.Pst.FolderInfo targetChild = null;

                        // A target subfolder with the same display name, ignoring case, is reused
                        // instead of adding another, so source siblings "Inbox" and "inbox" are
                        // merged into one folder.
                        foreach (var existing in Services.PstFolderHelper.GetSafeSubFolders(targetParent))
                        {
                            if (string.Equals(existing.DisplayName, subFolder.DisplayName, StringComparison.OrdinalIgnoreCase))
                            {
                                targetChild = existing;
                                break;
                            }
                        }

                        // A new folder takes the source folder's container class.
                        if (targetChild == null)
                            targetChild = targetParent.AddSubFolder(subFolder.DisplayName, subFolder.ContainerClass);

                        // Counts only items actually added, so filtered-out items don't use up the
                        // demo limit, and it restarts at zero for each folder. Example: in demo
                        // mode with a folder of 100 mails of which 60 pass the filters, the first
                        // 25 passing mails are copied.
                        int exportedCount = 0;
                        
                        try
                        {
                            foreach (var messageInfo in subFolder.EnumerateMessages())
                            {
                                try
                                {
                                    if (isDemo && exportedCount >= MaxItemsPerFolder)
                                        break;

                                    // The extracted message is disposed once it has been added or
                                    // skipped.
                                    using (MapiMessage mapiMessage = sourcePst.ExtractMessage(messageInfo))
                                    {
                                        if (mapiMessage == null)
                                            continue;

                                        if (categoryFilterEnabled)
                                        {
                                            if (!IsCategoryAllowed(mapiMessage))
                                                continue;
                                        }

                                        // The category test runs before the date test, and an item
                                        // must pass every test that is on.
                                        if (IsDateRange)
                                        {
                                            if (!IsDateAllowed(mapiMessage))
                                                continue;
                                        }

                                        var mapiMessageItem = mapiMessage.ToMapiMessageItem();

                                        // A failed conversion skips the item without counting it.
                                        if (mapiMessageItem == null)
                                            continue;

                                        targetChild.AddMapiMessageItem(mapiMessageItem);
                                        exportedCount++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    loggers.CLogger.GetObject().WriteLog("Message export skipped: " + ex.Message, 1066, nameof(CopyFolderRecursive));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            loggers.CLogger.GetObject().WriteLog("EXPORT ENUMERATION ABORTED | " + ex.Message, 1074, nameof(CopyFolderRecursive));
                        }

                        // Runs even when the message loop failed, so an unreadable folder does not
                        // hide its subfolders.
                        CopyFolderRecursive(
                            sourcePst,
                            subFolder,
                            targetChild,
                            categoryFilterEnabled,
                            isDemo);
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("Folder export skipped: " + ex.Message, 1087, nameof(CopyFolderRecursive));
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("CopyFolderRecursive failed: " + ex, 1095, nameof(CopyFolderRecursive));
            }
        }

        /// <summary>
        /// Maps the item's MAPI type to one of the six switches; any other type is refused while
        /// the filter is on. Example: with only IsMail and IsContact on, a calendar item returns
        /// false and a contact returns true.
        /// </summary>
        private bool IsCategoryAllowed(MapiMessage message)
        {
            if (message == null)
                return false;

            switch (message.SupportedType)
            {
                case MapiItemType.Message:
                    return IsMail;

                case MapiItemType.Calendar:
                    return IsCalendar;

                case MapiItemType.Contact:
                    return IsContact;

                case MapiItemType.Task:
                    return IsTask;

                case MapiItemType.Note:
                    return IsNote;

                case MapiItemType.Journal:
                    return IsJournal;

                default:
                    return false;
            }
        }

        /// <summary>
        /// An immutable pair of dates whose time parts AddDateRange has already dropped. Identity
        /// is by reference, which Remove and the SelectedDateRange setter depend on.
        /// </summary>
        public class DateRangeItem
        {
            public DateTime StartDate { get; }
            public DateTime EndDate { get; }

            public DateRangeItem(DateTime startDate, DateTime endDate)
            {
                StartDate = startDate;
                EndDate = endDate;
            }
        }

        /// <summary>
        /// Only "MB" and "GB", in any letter case, give a size in ConvertToBytes. Any other value
        /// makes each split export produce no files, and ExportAsync does not check it.
        /// </summary>
        public string SplitSizeUnit
        {
            get => _splitSizeUnit;
            set
            {
                if (_splitSizeUnit == value)
                    return;

                _splitSizeUnit = value;

                OnPropertyChanged(nameof(SplitSizeUnit));
            }
        }

        /// <summary>
        /// Notifies on every set, even when the value is unchanged.
        /// </summary>
        public double SplitSize
        {
            get => _splitSize;
            set
            {
                _splitSize = value;

                OnPropertyChanged(nameof(SplitSize));
            }
        }

        /// <summary>
        /// True when the item's date falls inside any range, each range widened to the whole end
        /// day. Example: 1 March to 3 March covers 1 March 00:00 through 3 March 23:59:59.9999999,
        /// so an item delivered 3 March 18:00 passes. An undated item never passes, and an error
        /// counts as a fail.
        /// </summary>
        private bool IsDateAllowed(MapiMessage message)
        {
            try
            {
                DateTime itemDate = GetItemDate(message);

                // MinValue is how GetItemDate reports that an item has no date.
                if (itemDate == DateTime.MinValue)
                    return false;

                foreach (var range in DateRanges)
                {
                    DateTime start = range.StartDate.Date;
                    DateTime end = range.EndDate.Date.AddDays(1).AddTicks(-1);

                    if (itemDate >= start && itemDate <= end)
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("IsDateAllowed failed: " + ex.Message, 1156, nameof(IsDateAllowed));
                return false;
            }
        }

        /// <summary>
        /// Returns the delivery time if set, otherwise the client submit time, otherwise
        /// DateTime.MinValue. The value is used as returned, with no time zone conversion before
        /// the range test.
        /// </summary>
        private DateTime GetItemDate(MapiMessage message)
        {
            try
            {
                if (message == null)
                    return DateTime.MinValue;

                DateTime deliveryTime = message.DeliveryTime;
                DateTime submitTime = message.ClientSubmitTime;

                if (deliveryTime != DateTime.MinValue)
                    return deliveryTime;

                if (submitTime != DateTime.MinValue)
                    return submitTime;

                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("GetItemDate failed: " + ex.Message, 1194, nameof(GetItemDate));
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Turns the filtered PST into files named sourceName + "_part" + number + ".pst" in the
        /// destination and returns their paths sorted by name. A file no larger than the limit is
        /// copied as a single part; a larger one is split by Aspose.Email's SplitInto, and the
        /// parts are found again by searching the folder. Failures are logged and the list gathered
        /// so far is returned.
        /// </summary>
        private List<string> SplitPstBySize(string sourcePstPath, string sourceName, double splitSize, string splitSizeUnit)
        {
            var createdFiles = new List<string>();

            try
            {
                if (string.IsNullOrWhiteSpace(sourcePstPath) || !File.Exists(sourcePstPath))
                {
                    loggers.CLogger.GetObject().WriteLog(
                        "SplitPstBySize: source PST not found: " + sourcePstPath,
                        1212,
                        nameof(SplitPstBySize));
                    return createdFiles;
                }

                // Example: 1.5 with "GB" gives 1,610,612,736 bytes.
                long splitBytes = ConvertToBytes(splitSize, splitSizeUnit);

                if (splitBytes <= 0)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        "SplitPstBySize: invalid split size.",
                        1226,
                        nameof(SplitPstBySize));
                    return createdFiles;
                }

                Directory.CreateDirectory(DestinationPath);

                // Old parts with the same prefix are removed first so the folder search below
                // finds only this run's parts; a file that cannot be deleted is logged and left.
                foreach (string oldFile in Directory.GetFiles(DestinationPath, sourceName + "_part*.pst"))
                {
                    try
                    {
                        File.Delete(oldFile);
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("Unable to delete old split file: " + oldFile + " | " + ex.Message, 1245, nameof(SplitPstBySize));
                    }
                }

                var fileInfo = new FileInfo(sourcePstPath);

                // If PST is smaller than split size, copy it directly.
                if (fileInfo.Length <= splitBytes)
                {
                    // Example: an 80 MB filtered file with a 100 MB limit becomes one copy named
                    // sourceName + "_part1.pst", overwriting any file of that name.
                    string singlePartPath = Path.Combine(DestinationPath, sourceName + "_part1.pst");
                    File.Copy(sourcePstPath, singlePartPath, true);

                    // A missing or empty copy is not reported as created.
                    if (File.Exists(singlePartPath) && new FileInfo(singlePartPath).Length > 0)
                        createdFiles.Add(singlePartPath);

                    return createdFiles;
                }

                using (var storage = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(sourcePstPath))
                {
                    storage.SplitInto(
                        splitBytes,
                        sourceName + "_part",
                        DestinationPath);
                }

                // The list is rebuilt from the folder, keeping only files with content, and sorted
                // by plain string order of the paths.
                createdFiles = Directory
                    .GetFiles(DestinationPath, sourceName + "_part*.pst", SearchOption.TopDirectoryOnly)
                    .Where(File.Exists)
                    .Where(path =>
                    {
                        try
                        {
                            return new FileInfo(path).Length > 0;
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .OrderBy(path => path)
                    .ToList();

                // Only logs sizes; an error for one file is swallowed so the loop goes on.
                foreach (string file in createdFiles)
                {
                    try
                    {
                        var splitFile = new FileInfo(file);
                        // Example: 52,428,800 bytes is logged as 50.00 MB.
                        double splitMb = splitFile.Length / 1024.0 / 1024.0;

                        loggers.CLogger.GetObject().WriteLog(
                            $"Split output: {Path.GetFileName(file)} | {splitMb:F2} MB",
                            1323,
                            nameof(SplitPstBySize));
                    }
                    catch
                    {
                    }
                }

                if (createdFiles.Count == 0)
                {
                    loggers.CLogger.GetObject().WriteLog(
                        "SplitPstBySize: Aspose did not create any PST parts.",
                        1335,
                        nameof(SplitPstBySize));
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(
                    "SplitPstBySize failed: " + ex,
                    1341,
                    nameof(SplitPstBySize));
            }

            return createdFiles;
        }

        /// <summary>
        /// Converts a size to bytes with 1024-based units; e.g. 100 "MB" gives 104,857,600. Zero, a
        /// negative value, or an unknown or null unit gives 0, which SplitPstBySize treats as
        /// invalid. A result beyond the long range throws OverflowException from the checked cast,
        /// and SplitPstBySize catches it.
        /// </summary>
        private long ConvertToBytes(double value, string unit)
        {
            if (value <= 0)
                return 0;

            switch (unit?.ToUpperInvariant())
            {
                case "GB":
                    return checked((long)(value * 1024 * 1024 * 1024));

                case "MB":
                    return checked((long)(value * 1024 * 1024));

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Deletes the file if present and only logs a failure, so cleanup never stops the caller.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("Temporary file cleanup failed: " + ex.Message, 1386, nameof(TryDeleteFile));
            }
        }

        /// <summary>
        /// Exceptions thrown by handlers are logged and not passed back to the property setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("Property notification failed: " + ex.Message, 1404, nameof(OnPropertyChanged));
            }
        }

        #region Load Output Folder Tree

        /// <summary>
        /// After an export, reads the folder trees of the created files on a worker thread and
        /// replaces OutputFolderTree with them. Missing paths and case-insensitive duplicates are
        /// dropped first. It works like LoadSelectedPstTreeAsync and, like it, catches all its own
        /// exceptions.
        /// </summary>
        private async Task LoadOutputFolderTreeAsync(List<string> outputFiles)
        {
            try
            {
                if (outputFiles == null || outputFiles.Count == 0)
                    return;

                var validFiles = outputFiles
                    .Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (validFiles.Count == 0)
                    return;

                var outputNodes = await Task.Run(() =>
                {
                    try
                    {
                        var builtNodes = new List<PstFolderNode>();

                        foreach (var pstPath in validFiles)
                        {
                            try
                            {
                                var pstNode = BuildOutputPstTree(pstPath);

                                if (pstNode != null)
                                    builtNodes.Add(pstNode);
                            }
                            catch (Exception ex)
                            {
                                loggers.CLogger.GetObject().WriteLog("Output PST Tree loading failed: " + pstPath + " | " + ex, 1472, nameof(LoadOutputFolderTreeAsync));
                            }
                        }

                        return builtNodes;
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("Output Tree creation failed: " + ex, 1484, nameof(LoadOutputFolderTreeAsync));
                        return new List<PstFolderNode>();
                    }
                });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        OutputFolderTree.Clear();

                        foreach (var node in outputNodes)
                            OutputFolderTree.Add(node);
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("OutputFolderTree update failed: " + ex, 1506, nameof(LoadOutputFolderTreeAsync));
                    }
                });
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("LoadOutputFolderTreeAsync failed: " + ex, 1514, nameof(LoadOutputFolderTreeAsync));
            }
        }

        /// <summary>
        /// Opens one PST for reading and returns a node named by its file name with one child per
        /// top-level folder. Returns null when the path is missing, the file cannot be read or it
        /// has no root; a failing folder is logged and left out.
        /// </summary>
        private PstFolderNode BuildOutputPstTree(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                    return null;

                using (var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var storage = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(stream))
                {
                    var rootFolder = storage.RootFolder;

                    if (rootFolder == null)
                        return null;

                    // The PST node gets an empty folder path, so its children start their paths
                    // from their own display names.
                    var pstNode = new PstFolderNode(Path.GetFileName(pstPath), string.Empty, pstPath, "PST");

                    foreach (var folder in Services.PstFolderHelper.GetSafeSubFolders(rootFolder))
                    {
                        try
                        {
                            var folderNode = BuildOutputFolderNode(folder, pstPath, string.Empty);

                            if (folderNode != null)
                                pstNode.Children.Add(folderNode);
                        }
                        catch (Exception ex)
                        {
                            loggers.CLogger.GetObject().WriteLog("Output folder loading failed: " + ex.Message, 1573, nameof(BuildOutputPstTree));
                        }
                    }

                    return pstNode;
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("BuildOutputPstTree failed: " + ex, 1583, nameof(BuildOutputPstTree));
                return null;
            }
        }

        /// <summary>
        /// Builds a node for a folder and, recursively, for its subfolders, joining display names
        /// with backslashes; e.g. Projects under Inbox gets "Inbox\Projects". A failing child is
        /// left out while its siblings are kept.
        /// </summary>
        private PstFolderNode BuildOutputFolderNode(Aspose.Email.Storage.Pst.FolderInfo folder, string pstPath, string parentPath)
        {
            try
            {
                if (folder == null)
                    return null;

                string currentPath = string.IsNullOrWhiteSpace(parentPath) ? folder.DisplayName : parentPath + "\\" + folder.DisplayName;

                var node = new PstFolderNode(folder.DisplayName, currentPath, pstPath, folder.DisplayName);

                foreach (var child in Services.PstFolderHelper.GetSafeSubFolders(folder))
                {
                    try
                    {
                        var childNode = BuildOutputFolderNode(child, pstPath, currentPath);

                        if (childNode != null)
                            node.Children.Add(childNode);
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog("Output child folder loading failed: " + ex.Message, 1642, nameof(BuildOutputFolderNode));
                    }
                }

                return node;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("BuildOutputFolderNode failed: " + ex, 1652, nameof(BuildOutputFolderNode));
                return null;
            }
        }

        /// <summary>
        /// Builds the output name from the source name and the local time; exceptions are logged
        /// and rethrown to ExportSinglePst, whose catch then returns an empty list.
        /// </summary>
        private string GetRepairedPstName(string sourcePstPath)
        {
            try
            {
                string sourceName = Path.GetFileNameWithoutExtension(sourcePstPath);
                // The name carries the local time of day only, so two exports of the same source
                // within one second get the same base name. The suffix loops in ExportSinglePst
                // cover that case. Example: "inbox.pst" at 10:15:00 becomes
                // "inbox.repaired101500.pst".
                string timeOnly = DateTime.Now.ToString("HHmmss");

                return sourceName + ".repaired" + timeOnly + ".pst";
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("GetRepairedPstName failed: " + ex, 1680, nameof(GetRepairedPstName));
                throw;
            }
        }

        #endregion Load Output Folder Tree

        private DateRangeItem _selectedDateRange;
        /// <summary>
        /// RemoveDateRange falls back to this when no item is passed and sets it to null after
        /// removing.
        /// </summary>
        public DateRangeItem SelectedDateRange
        {
            get => _selectedDateRange;
            set
            {
                if (_selectedDateRange == value)
                    return;

                _selectedDateRange = value;
                OnPropertyChanged(nameof(SelectedDateRange));
            }
        }

        private bool _isCategoriesEnabled;
        /// <summary>
        /// Turning it on ticks all six type switches; turning it off leaves them as they are, and
        /// ExportAsync then ignores them when it builds categoryFilterEnabled.
        /// </summary>
        public bool IsCategoriesEnabled
        {
            get => _isCategoriesEnabled;
            set
            {
                if (_isCategoriesEnabled == value)
                    return;

                _isCategoriesEnabled = value;

                if (value)
                {
                    IsMail = true;
                    IsCalendar = true;
                    IsContact = true;
                    IsTask = true;
                    IsNote = true;
                    IsJournal = true;
                }

                OnPropertyChanged(nameof(IsCategoriesEnabled));
            }
        }

        /// <summary>
        /// When on, CopyFolderRecursive tests every item against DateRanges, and ExportAsync
        /// requires at least one range.
        /// </summary>
        public bool IsDateRange
        {
            get => _isDateRange;
            set
            {
                _isDateRange = value;
                OnPropertyChanged(nameof(IsDateRange));
            }
        }

        public bool IsMail
        {
            get => _isMail;
            set
            {
                _isMail = value;
                OnPropertyChanged(nameof(IsMail));
            }
        }

        public bool IsCalendar
        {
            get => _isCalendar;
            set
            {
                _isCalendar = value;
                OnPropertyChanged(nameof(IsCalendar));
            }
        }

        public bool IsContact
        {
            get => _isContact;
            set
            {
                _isContact = value;
                OnPropertyChanged(nameof(IsContact));
            }
        }

        public bool IsTask
        {
            get => _isTask;
            set
            {
                _isTask = value;
                OnPropertyChanged(nameof(IsTask));
            }
        }

        public bool IsNote
        {
            get => _isNote;
            set
            {
                _isNote = value;
                OnPropertyChanged(nameof(IsNote));
            }
        }

        public bool IsJournal
        {
            get => _isJournal;
            set
            {
                _isJournal = value;
                OnPropertyChanged(nameof(IsJournal));
            }
        }

        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                _startDate = value;
                OnPropertyChanged(nameof(StartDate));
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                _endDate = value;
                OnPropertyChanged(nameof(EndDate));
            }
        }

        /// <summary>
        /// Defaults to the desktop. ExportAsync requires an existing folder, and the temporary
        /// file, outputs and split parts are all written directly into it.
        /// </summary>
        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }

        public ICommand AddDateRangeCommand { get; }
        public ICommand RemoveDateRangeCommand { get; }
        public ICommand BrowseDestinationCommand { get; }
        public ICommand ExportCommand { get; }
    }
}
