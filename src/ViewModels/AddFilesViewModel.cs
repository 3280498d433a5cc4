/*
 * Collects PST files into PstFiles from a file dialog, a drive search or Outlook profile folders,
 * lets the user tick some, and then scans and repairs them. Every source goes through a path check
 * that ignores case, so a path is listed at most once, and a change to the list is followed by
 * UpdateCommonPath. A row's tick lives in its IsSelected and in _selectedPstFiles, which
 * SetPstSelection and SetAllPstSelection keep in step; repair reads the set, while remove and
 * preview read IsSelected. RepairSelectedFiles closes the window and passes a scan-then-repair
 * loop to MainViewModel's loader. That loop sends healthy files straight to the preview tree and
 * repairs corrupt ones through RepairSingleFileAsync, which records each output in _repairedFiles.
 * Both drive searches share _searchCts, so StopSearchCommand cancels whichever search started
 * last.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using LicenseApi;
using Microsoft.Win32;
using IxsaTra.Commands;
using IxsaTra.loggers;
using IxsaTra.Models;
using IxsaTra.Services;
using IxsaTra.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
namespace IxsaTra.ViewModels
{
    /// <summary>
    /// Changes to an item's Remark are made on the shared PstFileItem objects and followed by
    /// OnPropertyChanged(nameof(PstFiles)), so bindings on the collection property re-read it while
    /// the loader runs.
    /// </summary>
    public class AddFilesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the deepest folder that contains every listed file, or an empty string when the
        /// list is empty or the files share no folder.
        /// </summary>
        private string _commonPath;
        /// <summary>
        /// Guard flag that is true while SetAllPstSelection or UpdateAllPstSelectionState writes
        /// the select-all state, so the IsAllPstSelected setter does not push that value back onto
        /// every row.
        /// </summary>
        private bool _isUpdatingAllSelection;
        /// <summary>
        /// Those two methods write this field directly and raise the change event themselves, which
        /// bypasses the setter's side effect of reselecting all rows.
        /// </summary>
        private bool _isAllPstSelected;

        /// <summary>
        /// Each entry's FilePath is unique when compared ignoring case; AddPstFile,
        /// AddFoundPstFiles and AddProfilePstFiles all skip a path that is already present.
        /// </summary>
        public ObservableCollection<PstFileItem> PstFiles { get; }

        private readonly MainViewModel _mainViewModel;
        private readonly RepairPst _repairPst;

        private string _repairedPath = string.Empty;
        /// <summary>
        /// Output folder for repaired files. The constructor sets it to a folder under the roaming
        /// application data folder, and when it is blank RepairSingleFileAsync writes to a
        /// "Repaired" folder beside each source file.
        /// </summary>
        private string _storagePath = string.Empty;

        /// <summary>
        /// Maps a source PST path to its repaired output path, with keys compared ignoring case.
        /// RepairSingleFileAsync adds an entry only after a repair succeeds and the output exists,
        /// and a second repair of the same source overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, string> _repairedFiles =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Selection set read by RepairSelectedFiles. Only SetPstSelection and SetAllPstSelection
        /// add to it, and RemoveSelectedFiles prunes removed paths, so setting IsSelected on an
        /// item directly does not change what gets repaired.
        /// </summary>
        private readonly HashSet<string> _selectedPstFiles =
             new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds a drive root path such as "C:\" taken from AvailableDrives.
        /// </summary>
        private string _selectedDrive;

        /// <summary>
        /// Each search start replaces this with a new source, and CancelSearch signals whichever
        /// source is current.
        /// </summary>
        private CancellationTokenSource _searchCts;

        private bool _isSearchSelectedDrive;
        private bool _isSearchAllDrive;
        private bool _isSearching;

        /// <summary>
        /// While false, HandleProfileSelection returns at once, so changing SelectedProfileOption
        /// loads nothing.
        /// </summary>
        private bool _isConfiguredProfile;
        private string _selectedProfileOption;
        /// <summary>
        /// Holds the last licence status read in RepairSingleFileAsync; it starts as
        /// Advance_Version until the first repair runs.
        /// </summary>
        private ToolVersion _toolVersion = ToolVersion.Advance_Version;
        /// <summary>
        /// Filled by LoadAvailableDrives with the root paths of ready fixed and removable drives.
        /// </summary>
        public ObservableCollection<string> AvailableDrives { get; }
        /// <summary>
        /// HandleProfileSelection and the IsConfiguredProfile setter compare against these two
        /// exact strings, so renaming an option here means changing those comparisons too.
        /// </summary>
        public ObservableCollection<string> ProfileOptions { get; }
        /// <summary>
        /// CallerMemberName fills in the calling property's name, though every setter here also
        /// passes nameof explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string CommonPath
        {
            get => _commonPath;
            set
            {
                if (_commonPath != value)
                {
                    _commonPath = value;
                    OnPropertyChanged(nameof(CommonPath));
                }
            }
        }

        /// <summary>
        /// Each command wraps one private method through RelayCommand; only BrowseCommand's method
        /// takes the command parameter, and it does not read it.
        /// </summary>
        public ICommand BrowseCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand RepairCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SearchSelectedDriveCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand StopSearchCommand { get; }
        public ICommand BrowseStoragePathCommand { get; }

        public string RepairedPath
        {
            get => _repairedPath;
            set
            {
                if (_repairedPath != value)
                {
                    _repairedPath = value;
                    OnPropertyChanged(nameof(RepairedPath));
                }
            }
        }

        /// <summary>
        /// The try block catches exceptions thrown by PropertyChanged handlers and logs them, so a
        /// failing binding does not break the assignment.
        /// </summary>
        public string StoragePath
        {
            get => _storagePath;
            set
            {
                try
                {
                    if (_storagePath != value)
                    {
                        _storagePath = value;
                        OnPropertyChanged(nameof(StoragePath));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(StoragePath));
                }
            }
        }

        /// <summary>
        /// Bound to the select-all box; a user change here applies the same tick to every row
        /// unless the guard flag shows the change came from code.
        /// </summary>
        public bool IsAllPstSelected
        {
            get => _isAllPstSelected;
            set
            {
                try
                {
                    // Returning on an unchanged value stops a binding write-back from re-running
                    // SetAllPstSelection.
                    if (_isAllPstSelected == value)
                        return;

                    _isAllPstSelected = value;
                    OnPropertyChanged(nameof(IsAllPstSelected));

                    // When SetAllPstSelection or UpdateAllPstSelectionState is the caller, the
                    // rows already hold the right state, so the bulk update is skipped.
                    if (!_isUpdatingAllSelection)
                    {
                        SetAllPstSelection(value);
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(IsAllPstSelected));
                }
            }
        }
        /// <summary>
        /// Builds the collections before any property is set, because the SelectedProfileOption
        /// setter and LoadAvailableDrives both use them. Any exception is logged and rethrown, so
        /// the caller never receives a half-built view model.
        /// </summary>
        public AddFilesViewModel(MainViewModel mainViewModel, RepairPst repairPst)
        {
            try
            {
                _mainViewModel = mainViewModel;
                _repairPst = repairPst;

                PstFiles = new ObservableCollection<PstFileItem>();
                AvailableDrives = new ObservableCollection<string>();
                ProfileOptions = new ObservableCollection<string>
                {
                    "New Outlook Profile for pstfiles-iter1",
                    "Outlook-Profile"
                };

                // This goes through the setter and so calls HandleProfileSelection, which returns
                // at once because _isConfiguredProfile is still false.
                SelectedProfileOption = "New Outlook Profile for pstfiles-iter1";
                // _isSearching already starts false, so this assignment raises no change event.
                IsSearching = false;

                BrowseCommand = new RelayCommand(ExecuteBrowseCommand);

                RemoveCommand = new RelayCommand(_ => RemoveSelectedFiles());

                RepairCommand = new RelayCommand(_ => RepairSelectedFiles());

                PreviewCommand = new RelayCommand(_ => PreviewRepairedFiles());

                CancelCommand = new RelayCommand(_ => CloseWindow());

                SearchSelectedDriveCommand = new RelayCommand(_ => SearchSelectedDriveAutomatically());

                SearchCommand = new RelayCommand(_ => StartSearch());

                StopSearchCommand = new RelayCommand(_ => CancelSearch());

                BrowseStoragePathCommand = new RelayCommand(_ => BrowseStoragePath());

                // Runs after AvailableDrives exists; it also sets SelectedDrive to the first drive
                // found.
                LoadAvailableDrives();
                // If this fails it only logs, leaving StoragePath empty, so repairs fall back to
                // the folder beside each source.
                InitializeStoragePath();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), ".ctor");

                // Rethrowing after logging lets the code that creates the window see the failure.
                throw;
            }
        }
        /// <summary>
        /// Opens a multi-select dialog that shows only .pst files and requires each chosen file and
        /// path to exist.
        /// </summary>
        private void ExecuteBrowseCommand(object parameter)
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = "Select PST Files",
                    Filter = "Outlook PST Files (*.pst)|*.pst",
                    Multiselect = true,
                    CheckFileExists = true,
                    CheckPathExists = true
                };

                bool? result = dialog.ShowDialog();

                // Covers both Cancel and a closed dialog (false or null), and leaves the list
                // unchanged.
                if (result != true)
                    return;

                // Each path goes through AddPstFile, which silently skips missing files, non-.pst
                // names and paths already listed.
                foreach (string filePath in dialog.FileNames)
                {
                    AddPstFile(filePath);
                }

                // The common folder is recomputed once after the whole batch rather than after
                // each file.
                UpdateCommonPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to select PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Adds one row after checks for blank, missing, wrong-extension and duplicate paths; any
        /// failure is shown in a message box that names the path.
        /// </summary>
        private void AddPstFile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                if (!File.Exists(filePath))
                    return;

                // The comparison ignores case, so "Mail.PST" is accepted the same as "mail.pst".
                if (!string.Equals(Path.GetExtension(filePath), ".pst", StringComparison.OrdinalIgnoreCase))
                    return;

                // Linear scan over the list, so adding n files costs on the order of n squared
                // comparisons.
                bool alreadyExists = PstFiles.Any(x =>
                    string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

                if (alreadyExists)
                    return;

                // The size is read once here and shown as text, so it does not follow later
                // changes to the file on disk.
                FileInfo fileInfo = new FileInfo(filePath);

                // New rows start unticked and are not in _selectedPstFiles, so a row only becomes
                // repairable once it is ticked.
                PstFiles.Add(new PstFileItem
                {
                    IsSelected = false,
                    FileName = fileInfo.Name,
                    FilePath = fileInfo.FullName,
                    Size = FormatFileSize(fileInfo.Length),
                    Remark = string.Empty
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to add PST file.\n\n" + filePath + "\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Reads the selection from IsSelected rather than from _selectedPstFiles, and shows a
        /// message instead of doing nothing when no row is ticked.
        /// </summary>
        private void RemoveSelectedFiles()
        {
            try
            {
                // ToList takes a snapshot first, because removing from PstFiles while the Where
                // query is still enumerating it would throw.
                List<PstFileItem> selectedItems = PstFiles
                    .Where(x => x.IsSelected)
                    .ToList();

                if (selectedItems.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one PST file to remove.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // The path is also dropped from the selection set so a later repair cannot pick it
                // up; its entry in _repairedFiles, if any, stays.
                foreach (PstFileItem item in selectedItems)
                {
                    PstFiles.Remove(item);
                    _selectedPstFiles.Remove(item.FilePath);
                }

                UpdateCommonPath();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), "RemoveSelectedFiles");

                MessageBox.Show(
                    "Unable to remove selected files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Uses binary steps of 1024 with two decimals in the current culture, for example 1023
        /// gives "1023 B", 1536 gives "1.50 KB" and 5368709120 gives "5.00 GB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            try
            {
                if (bytes < 1024)
                    return $"{bytes} B";

                // 1024 * 1024 is computed as int (1048576) and widened for the comparison with the
                // long value.
                if (bytes < 1024 * 1024)
                    return $"{bytes / 1024d:F2} KB";

                // 1024 * 1024 * 1024 is 1073741824, which still fits in an int, so the constant
                // does not overflow.
                if (bytes < 1024 * 1024 * 1024)
                    return $"{bytes / (1024d * 1024d):F2} MB";

                return $"{bytes / (1024d * 1024d * 1024d):F2} GB";
            }
            catch
            {
                return "0 B";
            }
        }
        /// <summary>
        /// Sets CommonPath from the folders of all listed files, for example C:\mail\a.pst and
        /// C:\mail\old\b.pst give C:\mail. Any error clears it and shows a message.
        /// </summary>
        private void UpdateCommonPath()
        {
            try
            {
                if (PstFiles.Count == 0)
                {
                    CommonPath = string.Empty;
                    return;
                }

                // Path.GetDirectoryName can return null for a root path, so blanks are filtered
                // out before duplicates are removed ignoring case.
                string[] directories = PstFiles
                    .Select(x => Path.GetDirectoryName(x.FilePath))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // When every file sits in one folder, that folder is the answer and the walk-up
                // search is skipped.
                if (directories.Length == 1)
                {
                    CommonPath = directories[0];
                    return;
                }

                // May return an empty string when the folders share no ancestor, for example files
                // on C: and D:.
                CommonPath = GetCommonDirectory(directories);
            }
            catch (Exception ex)
            {
                CommonPath = string.Empty;

                MessageBox.Show(
                    "Unable to determine common path.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Walks up from the first directory until it is every other one or a parent of it, e.g.
        /// C:\a\b and C:\a\c give C:\a. Paths on different drives reach the root and give an
        /// empty string.
        /// </summary>
        private string GetCommonDirectory(string[] directories)
        {
            try
            {
                if (directories == null || directories.Length == 0)
                    return string.Empty;

                // The first folder is the starting guess and only climbs upward, so the result is
                // always that folder or one of its parents.
                string common = directories[0];

                foreach (string directory in directories.Skip(1))
                {
                    // The separator is appended so C:\ab does not count as inside C:\a, and
                    // TrimEnd keeps a root such as C:\ from becoming C:\\. For C:\a against C:\ab
                    // the test fails once, common climbs to C:\, and the loop stops.
                    while (!directory.Equals(common, StringComparison.OrdinalIgnoreCase) &&
                           !directory.StartsWith(common.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        string parent = Path.GetDirectoryName(common);

                        // Path.GetDirectoryName returns null for a root such as C:\, so failing to
                        // match even the root ends the search here.
                        if (string.IsNullOrEmpty(parent) ||
                            parent.Equals(common, StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Empty;
                        }

                        common = parent;
                    }
                }

                return common;
            }
            catch
            {
                return string.Empty;
            }
        }
        public string SelectedDrive
        {
            get => _selectedDrive;
            set
            {
                if (_selectedDrive != value)
                {
                    _selectedDrive = value;
                    OnPropertyChanged(nameof(SelectedDrive));
                }
            }
        }

        /// <summary>
        /// Only signals the token; FindPstFiles and SearchAllDrivesAsync stop at their next check,
        /// and files found up to then are still added to the list. Does nothing when no search has
        /// started or the current one is already cancelled.
        /// </summary>
        private void CancelSearch()
        {
            if (_searchCts != null && !_searchCts.IsCancellationRequested)
            {
                _searchCts.Cancel();
            }
        }

        /// <summary>
        /// The selected-drive option is checked first, so if both flags are true only the selected
        /// drive is searched. As an async void command handler it reports its own errors, because
        /// nothing awaits it.
        /// </summary>
        private async void StartSearch()
        {
            try
            {
                if (IsSearchSelectedDrive)
                {
                    // Only this path warns about a missing drive; the automatic variant below
                    // returns silently.
                    if (string.IsNullOrWhiteSpace(SelectedDrive))
                    {
                        MessageBox.Show(
                            "Please select a drive.",
                            ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        return;
                    }

                    await SearchSelectedDriveAsync();
                    return;
                }

                if (IsSearchAllDrive)
                {
                    await SearchAllDrivesAsync();
                    return;
                }

                // Reached when neither search option is chosen.
                MessageBox.Show(
                    "Please select Search Selected Drive or Search All Drive.",
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(StartSearch));

                MessageBox.Show(
                     "Unable to search PST files.\n\n" + ex.Message,
                     ToolDetails.CToolDetails.ToolTitle,
                     MessageBoxButton.OK,
                     MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts a search of SelectedDrive without any prompt, and returns silently if no drive is
        /// chosen or its root does not exist.
        /// </summary>
        private async void SearchSelectedDriveAutomatically()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(SelectedDrive))
                    return;

                if (!Directory.Exists(SelectedDrive))
                    return;

                await SearchSelectedDriveAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                      "Unable to search the selected drive.\n\n" + ex.Message,
                      ToolDetails.CToolDetails.ToolTitle,
                      MessageBoxButton.OK,
                      MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creates a new cancellation source for this search, runs the directory walk on the thread
        /// pool, and adds the results once the await resumes. IsSearching is true for the whole
        /// call.
        /// </summary>
        private async Task SearchSelectedDriveAsync()
        {
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;
            try
            {
                IsSearching = true;

                // Copying SelectedDrive into a local before Task.Run keeps the root fixed even if
                // the user picks another drive during the search.
                string drive = SelectedDrive;

                var pstFiles = await Task.Run(() =>
                    FindPstFiles(drive, token));

                // FindPstFiles returns partial results on cancellation, so a stopped search still
                // adds whatever it found.
                AddFoundPstFiles(pstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The finally resets the busy flag on success, error and cancellation alike.
                IsSearching = false;
            }
        }
        /// <summary>
        /// Opens a single-folder picker that starts at the current storage path when that folder
        /// exists; Cancel or an empty choice leaves StoragePath unchanged.
        /// </summary>
        private void BrowseStoragePath()
        {
            try
            {
                OpenFolderDialog dialog = new OpenFolderDialog
                {
                    Title = "Select Storage Path",
                    Multiselect = false
                };

                if (!string.IsNullOrWhiteSpace(StoragePath) &&
                    Directory.Exists(StoragePath))
                {
                    dialog.InitialDirectory = StoragePath;
                }

                bool? result = dialog.ShowDialog();

                if (result == true &&
                    !string.IsNullOrWhiteSpace(dialog.FolderName))
                {
                    StoragePath = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(BrowseStoragePath));

                MessageBox.Show(
                    "Unable to select storage path.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Walks the tree breadth-first with an explicit queue instead of recursion, so deep folder
        /// trees do not grow the call stack. Returns every .pst path found, and on cancellation or
        /// error returns the list gathered so far.
        /// </summary>
        private List<string> FindPstFiles(string rootDirectory, CancellationToken token)
        {
            var results = new List<string>();

            try
            {
                // Recursion is off because the queue does it. Skipping reparse points keeps
                // junctions and symbolic links from leading the walk into loops, and because this
                // replaces the default attribute filter, hidden files and folders are searched
                // while system ones are not.
                EnumerationOptions options = new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    IgnoreInaccessible = true,
                    ReturnSpecialDirectories = false,
                    AttributesToSkip =
                        FileAttributes.System |
                        FileAttributes.ReparsePoint
                };

                Queue<string> directories =
                    new Queue<string>();

                // The root itself is the first directory processed; a root that cannot be listed
                // yields an empty result.
                directories.Enqueue(rootDirectory);

                while (directories.Count > 0)
                {
                    // Checked before each directory so a cancel takes effect between folders
                    // without waiting for the whole tree.
                    if (token.IsCancellationRequested)
                        break;

                    string currentDirectory =
                        directories.Dequeue();

                    // A directory that throws while being listed is skipped together with its
                    // unlisted subtree, and the walk continues with the rest of the queue.
                    try
                    {
                        foreach (string file in
                                 Directory.EnumerateFiles(
                                     currentDirectory,
                                     "*.pst",
                                     options))
                        {
                            if (token.IsCancellationRequested)
                                break;

                            // Keeps only names whose extension is exactly .pst, ignoring case,
                            // whatever the search pattern matched.
                            if (!string.Equals(
                                    Path.GetExtension(file),
                                    ".pst",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            results.Add(file);
                        }

                        // Stops before queueing subfolders, so after a cancel no new directories
                        // are added.
                        if (token.IsCancellationRequested)
                            break;

                        // Subfolders go to the back of the queue, so the tree is searched level by
                        // level.
                        foreach (string directory in
                                 Directory.EnumerateDirectories(
                                     currentDirectory,
                                     "*",
                                     options))
                        {
                            if (token.IsCancellationRequested)
                                break;

                            directories.Enqueue(directory);
                        }
                    }
                    catch
                    {
                    }
                }

                // On cancellation the loop breaks and this returns the partial list rather than
                // throwing.
                return results;
            }
            catch
            {
                return results;
            }
        }
        /// <summary>
        /// Turns found paths into rows. Each path is checked again for existence because files can
        /// disappear between the search and this call, per-file errors are ignored, and an empty or
        /// null list returns without any message.
        /// </summary>
        private void AddFoundPstFiles(List<string> pstPaths)
        {
            try
            {
                if (pstPaths == null || pstPaths.Count == 0)
                    return;

                foreach (string filePath in pstPaths)
                {
                    try
                    {
                        if (!File.Exists(filePath))
                            continue;

                        // Skips paths that are already listed, whether they were added by
                        // browsing, an earlier search or a profile load.
                        bool alreadyExists =
                            PstFiles.Any(x =>
                                string.Equals(
                                    x.FilePath,
                                    filePath,
                                    StringComparison.OrdinalIgnoreCase));

                        if (alreadyExists)
                            continue;

                        // FileInfo.FullName is stored as FilePath, which is what later duplicate
                        // checks and _repairedFiles keys compare against.
                        FileInfo fileInfo =
                            new FileInfo(filePath);

                        PstFiles.Add(new PstFileItem
                        {
                            IsSelected = false,
                            FileName = fileInfo.Name,
                            FilePath = fileInfo.FullName,
                            Size = FormatFileSize(fileInfo.Length),
                        });
                    }
                    catch
                    {
                    }
                }

                // Recomputes CommonPath once after the batch.
                UpdateCommonPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to add PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Refills the drive list from scratch with ready fixed and removable drives only, so
        /// network, optical and RAM drives never appear. A drive whose properties throw is skipped.
        /// </summary>
        private void LoadAvailableDrives()
        {
            try
            {
                AvailableDrives.Clear();

                DriveInfo[] drives = DriveInfo.GetDrives();

                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (!drive.IsReady)
                            continue;

                        if (drive.DriveType != DriveType.Fixed &&
                            drive.DriveType != DriveType.Removable)
                        {
                            continue;
                        }

                        AvailableDrives.Add(drive.RootDirectory.FullName);
                    }
                    catch
                    {
                    }
                }

                if (AvailableDrives.Count > 0)
                {
                    // Picks the first drive in the order returned by DriveInfo.GetDrives, so a
                    // search can start without a manual choice.
                    SelectedDrive = AvailableDrives[0];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load available drives.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        public bool IsSearchSelectedDrive
        {
            get => _isSearchSelectedDrive;
            set
            {
                try
                {
                    if (_isSearchSelectedDrive != value)
                    {
                        _isSearchSelectedDrive = value;
                        OnPropertyChanged(nameof(IsSearchSelectedDrive));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(IsSearchSelectedDrive));
                }
            }
        }
        public bool IsSearchAllDrive
        {
            get => _isSearchAllDrive;
            set
            {
                try
                {
                    if (_isSearchAllDrive != value)
                    {
                        _isSearchAllDrive = value;
                        OnPropertyChanged(nameof(IsSearchAllDrive));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(IsSearchAllDrive));
                }
            }
        }
        /// <summary>
        /// Wraps SearchAllDrivesAsync for callers that cannot await, and shows any error that
        /// escapes it.
        /// </summary>
        private async void SearchAllDrivesAutomatically()
        {
            try
            {
                await SearchAllDrivesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search all drives.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Reads the drive list on the thread pool, then searches the drives one after another,
        /// each walk on the thread pool. Results build up in one list and are added in a single
        /// batch at the end, so nothing new appears until every drive is done or the search is
        /// cancelled.
        /// </summary>
        private async Task SearchAllDrivesAsync()
        {
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;

            try
            {
                IsSearching = true;

                List<string> drives = await Task.Run(() => GetAvailableDrivePaths());

                // The finally block still clears IsSearching after this early return.
                if (drives.Count == 0)
                {
                    MessageBox.Show(
                        "No available drives were found.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                List<string> allPstFiles = new List<string>();

                foreach (string drive in drives)
                {
                    // After a cancel the remaining drives are skipped, and the partial results
                    // gathered so far are still added below.
                    if (token.IsCancellationRequested)
                        break;

                    // A failure on one drive is ignored so the other drives are still searched.
                    try
                    {
                        List<string> pstFiles = await Task.Run(() =>
                            FindPstFiles(drive, token));

                        if (pstFiles.Count > 0)
                        {
                            allPstFiles.AddRange(pstFiles);
                        }
                    }
                    catch
                    {
                    }
                }

                AddFoundPstFiles(allPstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search all drives.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsSearching = false;
            }
        }
        /// <summary>
        /// Applies the same filter as LoadAvailableDrives but returns a new list and leaves
        /// AvailableDrives untouched, which lets it run on a worker thread without modifying a
        /// bound collection.
        /// </summary>
        private List<string> GetAvailableDrivePaths()
        {
            try
            {
                List<string> drivePaths = new List<string>();

                DriveInfo[] drives = DriveInfo.GetDrives();

                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (!drive.IsReady)
                            continue;

                        if (drive.DriveType != DriveType.Fixed &&
                            drive.DriveType != DriveType.Removable)
                        {
                            continue;
                        }

                        drivePaths.Add(drive.RootDirectory.FullName);
                    }
                    catch
                    {
                    }
                }

                return drivePaths;
            }
            catch
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// True while a drive search runs; set on the calling thread before and after the awaited
        /// work.
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                if (_isSearching != value)
                {
                    _isSearching = value;
                    OnPropertyChanged(nameof(IsSearching));
                }
            }
        }

        /// <summary>
        /// Turning the flag off only stops further loads; rows already added from a profile stay in
        /// the list.
        /// </summary>
        public bool IsConfiguredProfile
        {
            get => _isConfiguredProfile;
            set
            {
                if (_isConfiguredProfile != value)
                {
                    _isConfiguredProfile = value;
                    OnPropertyChanged(nameof(IsConfiguredProfile));

                    // Turning the profile on resets the option. If the option already has that
                    // value, the setter changes nothing, so the load is started here.
                    if (value)
                    {
                        // This comparison is exact and case-sensitive, while
                        // HandleProfileSelection compares ignoring case.
                        if (_selectedProfileOption == "New Outlook Profile for pstfiles-iter1")
                            HandleProfileSelection();
                        else
                            SelectedProfileOption = "New Outlook Profile for pstfiles-iter1";
                    }
                }
            }
        }

        /// <summary>
        /// A blank value is stored and announced but starts no load.
        /// </summary>
        public string SelectedProfileOption
        {
            get => _selectedProfileOption;
            set
            {
                if (_selectedProfileOption != value)
                {
                    _selectedProfileOption = value;
                    OnPropertyChanged(nameof(SelectedProfileOption));

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        HandleProfileSelection();
                    }
                }
            }
        }
        /// <summary>
        /// Dispatches to a loader based on the current option text, and does nothing while no
        /// profile is configured or the text matches neither option. As an async void method called
        /// from setters, it shows its own errors.
        /// </summary>
        private async void HandleProfileSelection()
        {
            try
            {
                if (!_isConfiguredProfile)
                    return;

                if (string.IsNullOrWhiteSpace(SelectedProfileOption))
                    return;

                if (SelectedProfileOption.Equals(
                        "New Outlook Profile for pstfiles-iter1",
                        StringComparison.OrdinalIgnoreCase))
                {
                    await LoadNewOutlookPstFilesAsync();
                    return;
                }

                if (SelectedProfileOption.Equals(
                        "Outlook-Profile",
                        StringComparison.OrdinalIgnoreCase))
                {
                    await LoadOutlookProfileAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load configured profile.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creates the COM class registered under the given ProgID through late binding, and
        /// returns every non-blank profile name from its Profiles collection. Every failure,
        /// including a missing registration, comes out as an InvalidOperationException with the
        /// original error as the inner exception.
        /// </summary>
        private List<string> GetRedemptionProfiles(
     OutlookProfileService profileService)
        {
            try
            {
                List<string> profiles = new List<string>();

                Type redemptionType = Type.GetTypeFromProgID("Redemption.RDOSession");

                // Type.GetTypeFromProgID returns null instead of throwing when the ProgID is not
                // registered, so this check turns that into an error.
                if (redemptionType == null)
                    throw new InvalidOperationException("Redemption.RDOSession is not installed or registered.");

                dynamic session = Activator.CreateInstance(redemptionType);

                try
                {
                    dynamic profilesCollection = session.Profiles;

                    foreach (dynamic profile in profilesCollection)
                    {
                        // Each collection item is turned into text with Convert.ToString, and
                        // blank names are dropped.
                        string profileName = Convert.ToString(profile);

                        if (!string.IsNullOrWhiteSpace(profileName))
                        {
                            profiles.Add(profileName);
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // FinalReleaseComObject drops every runtime reference to the COM session
                        // whether or not enumeration failed; a release error is ignored so it
                        // cannot hide the list or the original error.
                        Marshal.FinalReleaseComObject(session);
                    }
                    catch
                    {
                    }
                }

                return profiles;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Unable to retrieve Outlook profiles.",
                    ex);
            }
        }
        /// <summary>
        /// Adds rows from profile data, taking name, path and size from the service result rather
        /// than reading the file from disk. An empty or null result shows an information message
        /// instead of silently doing nothing.
        /// </summary>
        private void AddProfilePstFiles(List<OutlookPstInfo> pstFiles)
        {
            try
            {
                if (pstFiles == null || pstFiles.Count == 0)
                {
                    MessageBox.Show(
                        "No PST files were found in the configured Outlook profile.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                foreach (OutlookPstInfo pstFile in pstFiles)
                {
                    // Null entries from the service are skipped.
                    if (pstFile == null)
                        continue;

                    bool alreadyExists = PstFiles.Any(x =>
                        string.Equals(
                            x.FilePath,
                            pstFile.FilePath,
                            StringComparison.OrdinalIgnoreCase));

                    if (alreadyExists)
                        continue;

                    PstFiles.Add(new PstFileItem
                    {
                        IsSelected = false,
                        FileName = pstFile.FileName,
                        FilePath = pstFile.FilePath,
                        Size = FormatFileSize(pstFile.FileSize),
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to add profile PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Runs the folder scan on the thread pool and adds the results once the await resumes.
        /// </summary>
        private async Task LoadNewOutlookPstFilesAsync()
        {
            try
            {
                List<string> pstFiles = await Task.Run(() => FindNewOutlookPstFiles());

                AddFoundPstFiles(pstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to find New Outlook PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Walks a fixed list of folders under the user profile with FindPstFiles and returns each
        /// .pst path at most once. The walk cannot be cancelled because it passes
        /// CancellationToken.None, and a missing user profile path gives an empty list.
        /// </summary>
        private List<string> FindNewOutlookPstFiles()
        {
            try
            {
                List<string> pstFiles = new List<string>();

                string userProfile =
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile);

                if (string.IsNullOrWhiteSpace(userProfile))
                    return pstFiles;

                // Several candidates are nested inside others, for example the package folder and
                // its LocalState subfolder, so a file can be found more than once; the sets below
                // remove those repeats.
                List<string> possibleLocations = new List<string>
                {
                    // Default Outlook PST location
                    Path.Combine(
                        userProfile,
                        "Documents"),

                    Path.Combine(
                        userProfile,
                        "OneDrive",
                        "Documents"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Microsoft",
                        "Outlook"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Roaming",
                        "Microsoft",
                        "Outlook"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "LocalCache"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "LocalState"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "LocalState",
                        "AppData"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "AC"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                       "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "AC",
                        "MicrosoftEdge"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "LocalState",
                        "Indexed"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Packages",
                        "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                        "LocalState",
                        "RoamingState"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Microsoft",
                        "Office"),

                    Path.Combine(
                        userProfile,
                        "AppData",
                        "Local",
                        "Microsoft",
                        "Office",
                        "Outlook")
                };

                // Catches only a folder that appears twice after GetFullPath; a folder nested in
                // another candidate still gets walked again.
                HashSet<string> processedDirectories =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Because nested candidates return the same files again, the first time a path is
                // seen wins. For example, a file under LocalState is kept from the package-folder
                // walk and skipped when LocalState itself is walked.
                HashSet<string> processedPstFiles =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string location in possibleLocations)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(location))
                            continue;

                        if (!Directory.Exists(location))
                            continue;

                        // GetFullPath normalises the path so the duplicate-folder check compares
                        // like with like.
                        string fullDirectoryPath =
                            Path.GetFullPath(location);

                        // Skip duplicate directories
                        if (!processedDirectories.Add(fullDirectoryPath))
                            continue;

                        // Each candidate folder is searched together with all its subfolders.
                        List<string> foundPstFiles =
                            FindPstFiles(
                                fullDirectoryPath,
                                CancellationToken.None);

                        foreach (string pstFile in foundPstFiles)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(pstFile))
                                    continue;

                                // Existence is checked again because a file can be removed between
                                // the walk and this loop.
                                if (!File.Exists(pstFile))
                                    continue;

                                if (!string.Equals(
                                        Path.GetExtension(pstFile),
                                        ".pst",
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                if (!processedPstFiles.Add(pstFile))
                                    continue;

                                pstFiles.Add(pstFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return pstFiles;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to find PST files for New Outlook Profile.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return new List<string>();
            }
        }
        /// <summary>
        /// Uses a new OutlookProfileService for each load and reads the current profile's PST list
        /// on the thread pool.
        /// </summary>
        private async Task LoadOutlookProfileAsync()
        {
            try
            {
                OutlookProfileService profileService =
                    new OutlookProfileService();

                List<OutlookPstInfo> pstFiles =
                    await Task.Run(() =>
                        profileService.GetPstFilesFromCurrentProfile());

                AddProfilePstFiles(pstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load Outlook profile.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Takes the ticked rows from _selectedPstFiles, closes this window and runs two passes
        /// inside MainViewModel's loader. The first pass scans every file, and the second repairs
        /// only those marked corrupt. Cancellation from the loader ends both passes and is
        /// swallowed at the end without a message.
        /// </summary>
        private async void RepairSelectedFiles()
        {
            try
            {
                // The list is captured before the window closes; its items are the same objects
                // held in PstFiles, so the Remark updates below still reach any binding on them.
                List<PstFileItem> selectedFiles = PstFiles
                    .Where(x =>
                        !string.IsNullOrWhiteSpace(x.FilePath) &&
                        _selectedPstFiles.Contains(x.FilePath))
                    .ToList();

                // No repair starts when nothing is in the selection set, even if rows show as
                // ticked through IsSelected alone.
                if (selectedFiles.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one PST file.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Close Add Files window immediately.
                CloseWindow();

                // The loader supplies the cancellation token; an OperationCanceledException thrown
                // inside the callback passes out of this await and is caught without a message.
                await _mainViewModel.RunPstProcessingWithLoaderAsync(
                    async (cancellationToken) =>
                    {
                        try
                        {
                            // Collects the files that fail the health scan, in selection order,
                            // for the repair pass.
                            List<PstFileItem> corruptFiles =
                                new List<PstFileItem>();

                            // First scan all selected PST files.
                            foreach (PstFileItem file in selectedFiles)
                            {
                                try
                                {
                                    // Checked per file, so a cancel stops the scan before the next
                                    // file is opened.
                                    cancellationToken.ThrowIfCancellationRequested();

                                    // A file that has vanished since it was listed is skipped with
                                    // no remark and no repair.
                                    if (file == null ||
                                        string.IsNullOrWhiteSpace(file.FilePath) ||
                                        !File.Exists(file.FilePath))
                                    {
                                        continue;
                                    }

                                    _mainViewModel.UpdateRepairStatus(
                            $"Scanning: {Path.GetFileName(file.FilePath)}");

                                    // Returns true only when the PST opens and its whole folder
                                    // tree reads without an exception.
                                    bool isHealthy = await ScanPstHealthAsync(
                                        file.FilePath,
                                        cancellationToken);

                                    if (isHealthy)
                                    {
                                        // A healthy file is not repaired; the original path goes
                                        // to the preview tree with isTemporaryPst false.
                                        file.Remark = "Healthy";

                                        OnPropertyChanged(nameof(PstFiles));

                                        // Healthy file no repair needed.
                                        // Add original PST into preview tree.
                                        await _mainViewModel.AddRepairedPstAsync(
                                            file.FilePath,
                                            isTemporaryPst: false,
                                            cancellationToken: cancellationToken);

                                        continue;
                                    }

                                    // A file that opens but fails the scan is marked and queued
                                    // for repair.
                                    file.Remark = "Corrupt";
                                    corruptFiles.Add(file);
                                    OnPropertyChanged(nameof(PstFiles));
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation is rethrown so it ends the whole operation
                                    // instead of marking this file corrupt.
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // A scan that throws anything other than cancellation is
                                    // logged and the file is treated as corrupt, so it still gets
                                    // a repair attempt.
                                    CLogger.GetObject().WriteLog(
                                        "PST scan failed: " + file?.FilePath + " | " + ex.Message,
                                        CLogger.GetLineNumber(),
                                        nameof(RepairSelectedFiles));

                                    if (file != null)
                                    {
                                        file.Remark = "Corrupt";
                                        corruptFiles.Add(file);
                                        OnPropertyChanged(nameof(PstFiles));
                                    }
                                }
                            }

                            // Counts files that end in a failed state in the repair pass; the
                            // support message below is shown only when the count is exactly one.
                            // For example, two failures show no message.
                            int failedFileCount = 0;
                            string singleFailedFile = string.Empty;

                            // Then repair only corrupt PST files.
                            foreach (PstFileItem file in corruptFiles)
                            {
                                try
                                {
                                    // Checked before each repair so a cancel stops at the next
                                    // file.
                                    cancellationToken.ThrowIfCancellationRequested();

                                    // This remark stays on the row if RepairSingleFileAsync
                                    // returns on a licence check, because that path sets no
                                    // remark.
                                    file.Remark = "Repairing...";
                                    OnPropertyChanged(nameof(PstFiles));

                                    _mainViewModel.UpdateRepairStatus(
                                        $"Repairing: {Path.GetFileName(file.FilePath)}");

                                    // Repair only this PST file.
                                    await RepairSingleFileAsync(file, cancellationToken);

                                    // If repair is successful, add repaired PST into preview tree.
                                    if (file.Remark.StartsWith(
                                            "Success",
                                            StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Only a mapped output that still exists is added, marked
                                        // as temporary, so the preview can tell it from an
                                        // untouched original.
                                        if (_repairedFiles.TryGetValue(file.FilePath, out string repairedPstPath) &&
                                            !string.IsNullOrWhiteSpace(repairedPstPath) &&
                                            File.Exists(repairedPstPath))
                                        {
                                            await _mainViewModel.AddRepairedPstAsync(
                                                repairedPstPath,
                                                isTemporaryPst: true,
                                                cancellationToken: cancellationToken);
                                        }
                                    }
                                    else if (file.Remark.StartsWith(
                                             "Failed",
                                             StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Records the path of the latest failed file for the count
                                        // check after the loop.
                                        failedFileCount++;
                                        singleFailedFile = file.FilePath;

                                        // Failed PST should also appear in preview tree.
                                        await _mainViewModel.AddFailedPstAsync(file.FilePath);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // RepairSingleFileAsync turns its own errors into remarks, so
                                    // exceptions here come mostly from the preview calls. The row
                                    // is marked failed and a second attempt to list it as failed
                                    // is made, with that attempt's error only logged.
                                    if (file != null)
                                    {
                                        failedFileCount++;
                                        singleFailedFile = file.FilePath;

                                        file.Remark =
                                            "Failed: Please share this file to our customer support: Support@vendor.example";

                                        OnPropertyChanged(nameof(PstFiles));

                                        try
                                        {
                                            await _mainViewModel.AddFailedPstAsync(file.FilePath);
                                        }
                                        catch (Exception addFailedException)
                                        {
                                            CLogger.GetObject().WriteLog(
                                                addFailedException.Message,
                                                CLogger.GetLineNumber(),
                                                nameof(RepairSelectedFiles));
                                        }
                                    }

                                    CLogger.GetObject().WriteLog(
                                        "PST repair failed: " + ex.Message,
                                        CLogger.GetLineNumber(),
                                        nameof(RepairSelectedFiles));
                                }
                            }

                            // The path check guards the case where the count is one but no path
                            // was recorded.
                            if (failedFileCount == 1 && !string.IsNullOrWhiteSpace(singleFailedFile))
                            {
                                MessageBox.Show(
                                    "Please share this file to our customer support: Support@vendor.example",
                                    ToolDetails.CToolDetails.ToolTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so the loader sees the cancel instead of it being logged as
                            // a processing error.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST scan/repair operation failed: " + ex.Message,
                                CLogger.GetLineNumber(),
                                nameof(RepairSelectedFiles));

                            // Errors that escape both passes are logged and shown inside the
                            // loader rather than passed back to it.
                            MessageBox.Show(
                                "Unable to process PST files.\n\n" + ex.Message,
                                ToolDetails.CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    });
            }
            catch (OperationCanceledException)
            {
                // User cancelled the loader/repair process.
            }
            catch (Exception ex)
            {
                // Reached for errors from the loader call itself; errors from the callback were
                // already handled inside it.
                CLogger.GetObject().WriteLog(
                    "RepairSelectedFiles failed: " + ex.Message,
                    CLogger.GetLineNumber(),
                    nameof(RepairSelectedFiles));

                MessageBox.Show(
                    "Unable to process PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Checks the licence, picks an output folder, calls RepairPst.RepairAsync and sets the
        /// row's Remark to "Success" or a "Failed" text. A successful output path is stored in
        /// _repairedFiles under the source path.
        /// </summary>
        private async Task RepairSingleFileAsync(PstFileItem file,
        CancellationToken cancellationToken = default)
        {
            try
            {
                if (file == null)
                    return;
                // A new licence controller is built for every file, so the licence status is read
                // again for each repair in a batch.
                LicenseController licenseController =
                 new LicenseController(
                     ToolDetails.CToolDetails.ToolId,
                     ToolDetails.CToolDetails.ToolName);

                // The result is kept in _toolVersion, and only the basic version goes on to the
                // module check below.
                ToolVersion v = licenseController.GetLicenceStatus(150000);
                _toolVersion = v;
                if (v == ToolVersion.Basic_Version)
                {
                    ModuleStatus status = licenseController.GetModuleStatus(
                           ToolDetails.CToolDetails.ModuleId,
                           ToolDetails.CToolDetails.ModuleName);
                    // An expired module shows a message and returns without touching Remark, so in
                    // a batch this message appears once for each corrupt file.
                    if (status == ModuleStatus.Expired)
                    {
                        MessageBox.Show(
                        $"Your Solrevo PST Repair license is no longer valid. Please renew your license to continue using the Software.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                        return;
                    }
                    else if (status == ModuleStatus.Grace)
                    {
                        MessageBox.Show(
                          "Renew now to restore full access and continue repair PST file(s) without interruption.",
                          ToolDetails.CToolDetails.ToolTitle,
                          MessageBoxButton.OK,
                          MessageBoxImage.Information);

                        return;
                    }
                }

                // Blank or missing source paths end as failed rows without calling the repair
                // library.
                if (string.IsNullOrWhiteSpace(file.FilePath))
                {
                    file.Remark = "Failed: Please share this file to our customer support: Support@vendor.example";
                    OnPropertyChanged(nameof(PstFiles));
                    return;
                }

                if (!File.Exists(file.FilePath))
                {
                    file.Remark = "Failed: Please share this file to our customer support: Support@vendor.example";
                    OnPropertyChanged(nameof(PstFiles));
                    return;
                }

                string repairedDirectory;

                // A non-blank storage path is trimmed and used for every file; otherwise each file
                // gets its own folder, for example D:\mail\a.pst goes to D:\mail\Repaired.
                if (!string.IsNullOrWhiteSpace(StoragePath))
                {
                    repairedDirectory = StoragePath.Trim();
                }
                else
                {
                    repairedDirectory = Path.Combine(
                        Path.GetDirectoryName(file.FilePath) ?? string.Empty,
                        "Repaired");
                }

                // Does nothing when the folder exists, and an invalid path throws here and ends as
                // a failed remark through the catch below.
                Directory.CreateDirectory(repairedDirectory);

                // The last argument is null when no storage path is set, and StoragePath as typed,
                // untrimmed, otherwise.
                PstRepairResult repairResult =
                    await _repairPst.RepairAsync(
                        file.FilePath,
                        repairedDirectory,
                        cancellationToken,
                        string.IsNullOrWhiteSpace(StoragePath)
                            ? null
                            : StoragePath);

                // A result that is not successful, or that has a blank or missing output path,
                // leaves the row failed and adds nothing to _repairedFiles.
                if (!repairResult.IsSuccess)
                {
                    file.Remark = "Failed: Please share this file to our customer support: Support@vendor.example";
                    OnPropertyChanged(nameof(PstFiles));
                    return;
                }

                string repairedPath = repairResult.RepairedPstPath;

                if (string.IsNullOrWhiteSpace(repairedPath))
                {
                    file.Remark = "Failed: Please share this file to our customer support:Support@vendor.example";
                    OnPropertyChanged(nameof(PstFiles));
                    return;
                }

                if (!File.Exists(repairedPath))
                {
                    file.Remark = "Failed: Please share this file to our customer support: Support@vendor.example";
                    OnPropertyChanged(nameof(PstFiles));
                    return;
                }

                // Remark and map entry are both set before the change is announced, so a listener
                // that reacts to the notification finds the output path already stored.
                file.Remark = "Success";
                _repairedFiles[file.FilePath] = repairedPath;

                OnPropertyChanged(nameof(PstFiles));
            }
            catch (OperationCanceledException)
            {
                // Stop ends the repair loop; it is not a failed repair.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception in the repair becomes a Failed remark and is logged, so
                // callers do not see it as an exception.
                file.Remark = "Failed: Please share this file to our customer support: Support@vendor.example";
                OnPropertyChanged(nameof(PstFiles));

                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(RepairSingleFileAsync));
            }
        }
        /// <summary>
        /// Async void wrapper for PreviewCommand that only logs what escapes the core method.
        /// </summary>
        private async void PreviewRepairedFiles()
        {
            try
            {
                await PreviewRepairedFilesCoreAsync();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                    .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(PreviewRepairedFiles));
            }
        }
        /// <summary>
        /// Sends ticked rows to the main view, using IsSelected rather than the selection set. Rows
        /// whose remark is exactly "Success" go as repaired outputs and rows whose remark starts
        /// with "Failed" go as failed sources; afterwards the window closes.
        /// </summary>
        private async Task PreviewRepairedFilesCoreAsync()
        {
            try
            {
                List<PstFileItem> selectedSuccessFiles = PstFiles
                    .Where(x => x.IsSelected &&
                                string.Equals(x.Remark, "Success", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // This list is built before the loop below, so a row that the loop turns into
                // "Failed" is not added to the failed list in this pass.
                List<PstFileItem> failedFiles = PstFiles
                    .Where(x => x.IsSelected &&
                                !string.IsNullOrWhiteSpace(x.Remark) &&
                                x.Remark.StartsWith("Failed", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (PstFileItem file in selectedSuccessFiles)
                {
                    try
                    {
                        // A success row without a map entry, or with an output that is gone, is
                        // marked failed instead of being previewed.
                        if (!_repairedFiles.TryGetValue(file.FilePath, out string repairedPath))
                        {
                            file.Remark = "Failed: Repaired file path not available.";
                            continue;
                        }

                        if (!File.Exists(repairedPath))
                        {
                            file.Remark = "Failed: Repaired PST file not found.";
                            continue;
                        }

                        // Called with only the path, so any other arguments take their defaults.
                        await _mainViewModel.AddRepairedPstAsync(repairedPath);
                    }
                    catch (Exception ex)
                    {
                        // An error while adding one file marks only that row, and the loop goes on
                        // with the rest.
                        file.Remark = "Failed: " + ex.Message;

                        CLogger.GetObject()
                               .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(PreviewRepairedFilesCoreAsync));
                    }
                }

                foreach (PstFileItem file in failedFiles)
                {
                    try
                    {
                        await _mainViewModel.AddFailedPstAsync(file.FilePath);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject()
                               .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(PreviewRepairedFilesCoreAsync));
                    }
                }

                // Announced once after all remark changes so bindings refresh together.
                OnPropertyChanged(nameof(PstFiles));

                // Closes the window even when some rows failed; it is skipped only when an error
                // escapes to the outer catch.
                CloseWindow();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(PreviewRepairedFilesCoreAsync));

                MessageBox.Show(
                    "Unable to load repaired PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Asks the view to close by raising RequestClose; with no subscriber nothing happens, and
        /// a handler's exception is logged.
        /// </summary>
        private void CloseWindow()
        {
            try
            {
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(CloseWindow));
            }
        }

        /// <summary>
        /// The view subscribes to this to close its window; the view model holds no window
        /// reference.
        /// </summary>
        public event Action RequestClose;
        /// <summary>
        /// Entry point for a row's tick box, keeping IsSelected and _selectedPstFiles in step, then
        /// recomputing the select-all state. A null row or blank path is ignored.
        /// </summary>
        public void SetPstSelection(PstFileItem file, bool selected)
        {
            try
            {
                if (file == null || string.IsNullOrWhiteSpace(file.FilePath))
                    return;

                file.IsSelected = selected;

                if (selected)
                    _selectedPstFiles.Add(file.FilePath);
                else
                    _selectedPstFiles.Remove(file.FilePath);

                UpdateAllPstSelectionState();
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(SetPstSelection));
            }
        }

        /// <summary>
        /// Sets every row with a path to the given state in both IsSelected and the selection set.
        /// The guard flag is raised for the duration and cleared in finally, even if an item
        /// throws.
        /// </summary>
        public void SetAllPstSelection(bool selected)
        {
            try
            {
                _isUpdatingAllSelection = true;

                foreach (PstFileItem item in PstFiles)
                {
                    // Rows without a path are left as they are and never enter the selection set.
                    if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
                        continue;

                    item.IsSelected = selected;

                    if (selected)
                        _selectedPstFiles.Add(item.FilePath);
                    else
                        _selectedPstFiles.Remove(item.FilePath);
                }

                // Use backing field only.
                // Do not set IsAllPstSelected property here.
                _isAllPstSelected = selected;
                OnPropertyChanged(nameof(IsAllPstSelected));

                // Signals the collection property so bindings re-read the row states.
                OnPropertyChanged(nameof(PstFiles));
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(SetAllPstSelection));
            }
            finally
            {
                _isUpdatingAllSelection = false;
            }
        }
        /// <summary>
        /// Sets the select-all box to true only when the list has at least one row with a path and
        /// all such rows are ticked; for example, three rows with two ticked give false, and an
        /// empty list gives false.
        /// </summary>
        private void UpdateAllPstSelectionState()
        {
            try
            {
                // Skipped during a bulk update, since SetAllPstSelection sets the final state
                // itself.
                if (_isUpdatingAllSelection)
                    return;

                List<PstFileItem> validItems = PstFiles
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.FilePath))
                    .ToList();

                bool allSelected = validItems.Count > 0 &&
                                   validItems.All(x => x.IsSelected);

                // Raising the guard while the event fires stops a handler that writes
                // IsAllPstSelected from reapplying that value to every row.
                _isUpdatingAllSelection = true;

                // Use backing field only.
                _isAllPstSelected = allSelected;
                OnPropertyChanged(nameof(IsAllPstSelected));
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(UpdateAllPstSelectionState));
            }
            finally
            {
                _isUpdatingAllSelection = false;
            }
        }
        /// <summary>
        /// Rebuilds repairedPath as a copy holding at most the given number of messages in each
        /// folder, checks that the copy opens, and swaps it in place of the full file. Returns true
        /// only after the swap; any failure returns false and is logged.
        /// </summary>
        private async Task<bool> ApplyDemoMessageLimitAsync(string repairedPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(repairedPath) || !File.Exists(repairedPath))
                    return false;

                // Both temporary names are built from the output path, for example a.pst gives
                // a.pst.demo.tmp.pst for the cut-down copy and a.pst.demo.full.tmp.pst for the
                // full file kept during the swap.
                string limitedPath = repairedPath + ".demo.tmp.pst";
                string backupPath = repairedPath + ".demo.full.tmp.pst";

                // Leftovers from an earlier run are deleted first so the new file is created
                // fresh.
                if (File.Exists(limitedPath))
                    File.Delete(limitedPath);

                if (File.Exists(backupPath))
                    File.Delete(backupPath);

                await Task.Run(() =>
                {
                    try
                    {
                        using (PersonalStorage sourcePst = PersonalStorage.FromFile(repairedPath, false))
                        using (PersonalStorage targetPst = PersonalStorage.Create(limitedPath, FileFormatVersion.Unicode))
                        {
                            // The root folder's display name is copied so the cut-down file shows
                            // the same top-level name.
                            targetPst.RootFolder.ChangeDisplayName(sourcePst.RootFolder.DisplayName);

                            // The limit applies to each folder separately, so a root with 40
                            // messages and a subfolder with 10 copies 25 plus 10.
                            CopyDemoFolder(
                                sourcePst.RootFolder,
                                targetPst.RootFolder,
                                25);
                        }
                    }
                    catch
                    {
                        // A partly written copy is deleted before the error is rethrown to the
                        // outer catch, which returns false.
                        if (File.Exists(limitedPath))
                            File.Delete(limitedPath);

                        throw;
                    }
                });

                // Reopening the finished copy checks that it is readable before the full file is
                // replaced.
                bool isLimitedPstValid = false;

                try
                {
                    using (PersonalStorage validationPst = PersonalStorage.FromFile(limitedPath, false))
                    {
                        isLimitedPstValid = validationPst.RootFolder != null;
                    }
                }
                catch
                {
                    isLimitedPstValid = false;
                }

                // When the copy cannot be opened, it is deleted and the full repaired file stays
                // in place.
                if (!isLimitedPstValid)
                {
                    if (File.Exists(limitedPath))
                        File.Delete(limitedPath);

                    return false;
                }

                // The full file moves aside first, so repairedPath is free for the copy and the
                // full data can be restored.
                File.Move(repairedPath, backupPath, true);

                try
                {
                    File.Move(limitedPath, repairedPath, true);

                    // The backup is deleted only after the copy has taken the output name.
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);

                    return true;
                }
                catch
                {
                    // If the second move fails, whatever sits at the output name is removed and
                    // the full file is moved back before rethrowing, which leads to a false
                    // result.
                    if (File.Exists(repairedPath))
                        File.Delete(repairedPath);

                    if (File.Exists(backupPath))
                        File.Move(backupPath, repairedPath, true);

                    throw;
                }
            }
            catch (Exception ex)
            {
                // Removes a copy left behind by any failure path; a delete error here is ignored
                // so the logging still runs.
                if (File.Exists(repairedPath + ".demo.tmp.pst"))
                {
                    try
                    {
                        File.Delete(repairedPath + ".demo.tmp.pst");
                    }
                    catch
                    {
                    }
                }

                CLogger.GetObject()
                       .WriteLog("Demo PST limit failed: " + ex.ToString(), CLogger.GetLineNumber(), nameof(ApplyDemoMessageLimitAsync));

                return false;
            }
        }

        /// <summary>
        /// Copies up to messageLimit messages from sourceFolder into targetFolder, then does the
        /// same for each subfolder, reusing a target subfolder with the same display name or
        /// creating one. Each message and subfolder error is logged and skipped, so one bad item
        /// does not end the copy.
        /// </summary>
        private void CopyDemoFolder(
            Aspose.Email.Storage.Pst.FolderInfo sourceFolder,
            Aspose.Email.Storage.Pst.FolderInfo targetFolder,
            int messageLimit)
        {
            try
            {
                if (sourceFolder == null || targetFolder == null)
                    return;

                int copiedMessageCount = 0;

                foreach (MapiMessage message in sourceFolder.EnumerateMapiMessages())
                {
                    try
                    {
                        // The limit is tested before each message, so with a limit of 25 the loop
                        // stops on the twenty-sixth, and a limit of zero copies none.
                        if (copiedMessageCount >= messageLimit)
                            break;

                        if (message == null)
                            continue;

                        // The count rises only after AddMessage succeeds, so messages that fail to
                        // copy do not use up the limit.
                        targetFolder.AddMessage(message);
                        copiedMessageCount++;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject()
                               .WriteLog("Demo message copy failed: " + ex.Message, CLogger.GetLineNumber(), nameof(CopyDemoFolder));
                    }
                }

                foreach (Aspose.Email.Storage.Pst.FolderInfo subFolder in PstFolderHelper.GetSafeSubFolders(sourceFolder))
                {
                    try
                    {
                        if (subFolder == null)
                            continue;

                        Aspose.Email.Storage.Pst.FolderInfo targetSubFolder;

                        try
                        {
                            // A lookup that throws is treated as not found, so the subfolder is
                            // created below.
                            targetSubFolder = targetFolder.GetSubFolder(subFolder.DisplayName);
                        }
                        catch
                        {
                            targetSubFolder = null;
                        }

                        if (targetSubFolder == null)
                        {
                            string containerClass = subFolder.ContainerClass;

                            // The source's container class is kept when it has one, so the new
                            // folder holds the same kind of items.
                            if (string.IsNullOrWhiteSpace(containerClass))
                                targetSubFolder = targetFolder.AddSubFolder(subFolder.DisplayName);
                            else
                                targetSubFolder = targetFolder.AddSubFolder(subFolder.DisplayName, containerClass);
                        }

                        CopyDemoFolder(subFolder, targetSubFolder, messageLimit);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject()
                               .WriteLog("Demo folder copy failed: " + ex.Message, CLogger.GetLineNumber(), nameof(CopyDemoFolder));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog("Demo folder processing failed: " + ex.Message, CLogger.GetLineNumber(), nameof(CopyDemoFolder));
            }
        }
        /// <summary>
        /// Creates a fixed folder under the roaming application data folder and makes it the
        /// default output folder. On failure it only logs, and StoragePath stays empty.
        /// </summary>
        private void InitializeStoragePath()
        {
            try
            {
                string applicationDataPath =
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData);

                string storagePath = Path.Combine(
                    applicationDataPath,
                    "BRASATRO",
                    "Solrevo PST repair");

                Directory.CreateDirectory(storagePath);

                StoragePath = storagePath;
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                       .WriteLog(
                           ex.Message,
                           CLogger.GetLineNumber(),
                           nameof(InitializeStoragePath));
            }
        }
        /// <summary>
        /// Opens the PST with Aspose.Email on the thread pool and walks every folder and message
        /// entry. Returns true only when that completes without an exception; blank, missing or
        /// unreadable files return false, and cancellation is rethrown.
        /// </summary>
        private async Task<bool> ScanPstHealthAsync(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath))
                    return false;

                if (!File.Exists(pstPath))
                    return false;

                // Passing the token to Task.Run means a cancel before the work starts makes this
                // await throw OperationCanceledException.
                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        using (PersonalStorage pst = PersonalStorage.FromFile(pstPath, false))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // A file that opens without a root folder counts as not healthy.
                            if (pst == null || pst.RootFolder == null)
                                return false;

                            // Any exception from the walk lands in the catch below and makes the
                            // result false.
                            ScanPstFolderHealth(pst.RootFolder, cancellationToken);

                            return true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(ScanPstHealthAsync));
                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, CLogger.GetLineNumber(), nameof(ScanPstHealthAsync));
                return false;
            }
        }
        /// <summary>
        /// Reads each folder's name, each message's entry ID and each subfolder in turn, so damaged
        /// data surfaces as an exception during the walk. Every exception passes up to
        /// ScanPstHealthAsync.
        /// </summary>
        private void ScanPstFolderHealth(Aspose.Email.Storage.Pst.FolderInfo folder, CancellationToken cancellationToken)
        {
            try
            {
                if (folder == null)
                    return;

                cancellationToken.ThrowIfCancellationRequested();

                // The value is thrown away; reading the property is what matters, since a damaged
                // folder throws here.
                _ = folder.DisplayName;

                foreach (MessageInfo message in folder.EnumerateMessages())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (message != null)
                    {
                        // Only the read of EntryId matters; it makes each message entry go through
                        // the library.
                        _ = message.EntryId;
                    }
                }

                foreach (Aspose.Email.Storage.Pst.FolderInfo subFolder in
                         PstFolderHelper.GetSafeSubFolders(folder))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (subFolder != null)
                    {
                        // Recursion follows the folder tree, so its depth equals the PST's folder
                        // nesting.
                        ScanPstFolderHealth(subFolder, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }
        }
    }
}
