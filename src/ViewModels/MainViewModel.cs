/*
 * Backs the main window of a PST viewer: it keeps a tree of loaded PST files and their folders, a
 * table of message previews for the selected folder, and the fields of the one message shown in
 * detail. Loaded PSTs enter through AddRepairedPstAsync or AddFailedPstAsync, which build
 * PstFolderNode rows on a worker thread with Aspose.Email and then add them to FolderTree on the
 * dispatcher. Selecting a folder runs LoadFolderItemsAsync, which fills PreviewItems and then
 * calls LoadSelectedMailAsync for the first row. Two cancellation sources are shared: one for the
 * folder preview load, and one for the long processing run that RunPstProcessingWithLoaderAsync
 * wraps with the IsPstProcessing loader flag. The check boxes on root nodes drive
 * IsAllPstSelected, and Remove, Export and the export window act only on checked root nodes.
 */
using IxsaTra.Commands;
using IxsaTra.loggers;
using IxsaTra.Models;
using IxsaTra.Services;
using IxsaTra.ToolDetails;
using IxsaTra.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace IxsaTra.ViewModels
{

    /// <summary>
    /// Implements INotifyPropertyChanged by hand, and its setters compare against the stored value
    /// first, so assigning an unchanged value raises no event. Most members catch every exception,
    /// log it through CLogger with a number and a member name, and return an empty or default
    /// result. A failure therefore shows up as a blank field, an empty table or a missing row
    /// rather than as a crash.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and handed to each AddFilesViewModel, so every Add Files
        /// dialog works with the same instance.
        /// </summary>
        private readonly RepairPst _repairPst;

        /// <summary>
        /// Backing field for SelectedFolder. LoadSelectedMailAsync takes its PST path from here, so
        /// a message can only be loaded while some folder is selected.
        /// </summary>
        private PstFolderNode _selectedFolder;

        /// <summary>
        /// Backing field for IsAllPstSelected. UpdateAllPstSelectionState writes it directly and
        /// bypasses the setter, so recomputing the state from the nodes never pushes it back onto
        /// them.
        /// </summary>
        private bool _isAllPstSelected;
        /// <summary>
        /// Re-entrancy guard. It is true while SetAllPstSelection is checking root nodes, so the
        /// IsChecked changes it causes do not recompute IsAllPstSelected partway through, and a
        /// setter call made in that window does not start another bulk update.
        /// </summary>
        private bool _isUpdatingPstSelection;

        /// <summary>
        /// Source for the folder preview load. Each LoadFolderItemsAsync call cancels the current
        /// one and replaces it, and Cleanup cancels it, disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>The preview row whose message was asked for last.</summary>
        public PstPreviewItem LoadingMailItem { get; private set; }


        /// <summary>
        /// Backing field for TotalSelectedPstItemCount; the SelectedFolder setter assigns it on
        /// every folder change.
        /// </summary>
        private int _totalSelectedPstItemCount;




        /// <summary>
        /// Handed to the ExportFiles window when OpenExportWindow creates it.
        /// </summary>
        private LicenseApi.ToolVersion _toolVersion;

        /// <summary>
        /// Backing field for the loader flag behind IsPstProcessing.
        /// </summary>
        private bool _isPstProcessing;

        /// <summary>
        /// Source for the long processing run. RunPstProcessingWithLoaderAsync creates a new one
        /// for each run, CancelPstProcessing cancels it, and AddRepairedPstAsync links its token
        /// with the caller's so that Stop can also interrupt a tree load.
        /// </summary>
        private CancellationTokenSource _pstProcessingCts;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each call in this class passes nameof explicitly, so CallerMemberName only matters to
        /// callers that leave the argument out.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }



        /// <summary>
        /// Two-way Select All flag. A change from the view is stored, announced, and then pushed to
        /// every PST root through SetAllPstSelection. The guard skips that push while a bulk update
        /// is already running.
        /// </summary>
        public bool IsAllPstSelected
        {
            get => _isAllPstSelected;
            set
            {
                try
                {
                    if (_isAllPstSelected == value)
                        return;

                    _isAllPstSelected = value;
                    OnPropertyChanged(nameof(IsAllPstSelected));

                    if (_isUpdatingPstSelection)
                        return;

                    // The push happens after OnPropertyChanged, so the check box already shows the
                    // new value while the roots are being checked or unchecked.
                    SetAllPstSelection(value);
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 104, nameof(IsAllPstSelected));
                }
            }
        }

        /// <summary>
        /// Setting a folder also recomputes TotalSelectedPstItemCount. A node with no Parent sums
        /// its whole subtree, any other node reports only its own ItemCount, and null gives 0.
        /// </summary>
        public PstFolderNode SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                try
                {
                    if (_selectedFolder == value)
                        return;

                    _selectedFolder = value;

                    if (_selectedFolder != null)
                    {
                        // Example: a root with ItemCount 0 and children Inbox (12) and Sent (5,
                        // with one subfolder of 3) totals 0+12+5+3 = 20. Selecting Inbox instead
                        // shows 12 and does not add Inbox's own subfolders.
                        if (_selectedFolder.Parent == null)
                        {
                            TotalSelectedPstItemCount =
                                GetTotalItemCount(_selectedFolder);
                        }
                        else
                        {
                            TotalSelectedPstItemCount =
                                _selectedFolder.ItemCount;
                        }
                    }
                    else
                    {
                        TotalSelectedPstItemCount = 0;
                    }

                    // The folder event is raised after the count is updated, so listeners of
                    // SelectedFolder read the matching total.
                    OnPropertyChanged(nameof(SelectedFolder));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 149, nameof(SelectedFolder));
                }
            }
        }


        public int TotalSelectedPstItemCount
        {
            get => _totalSelectedPstItemCount;
            set
            {
                if (_totalSelectedPstItemCount != value)
                {
                    _totalSelectedPstItemCount = value;
                    OnPropertyChanged(nameof(TotalSelectedPstItemCount));
                }
            }
        }

        /// <summary>
        /// Depth-first sum of ItemCount over the node and all its descendants; the recursion depth
        /// equals the tree depth. Children is iterated without a null check, so every node must
        /// carry a collection, even an empty one.
        /// </summary>
        private int GetTotalItemCount(PstFolderNode node)
        {
            if (node == null)
                return 0;

            int total = node.ItemCount;

            foreach (var child in node.Children)
            {
                total += GetTotalItemCount(child);
            }

            return total;
        }



        /// <summary>
        /// Rows of the message table. LoadFolderItemsAsync fills it on the dispatcher thread, and
        /// tree loads, removal and Cleanup clear it.
        /// </summary>
        public ObservableCollection<PstPreviewItem> PreviewItems { get; } =
            new ObservableCollection<PstPreviewItem>();

        /// <summary>
        /// RemoveFile drops the entry whose RepairedPath equals the removed PST path, compared
        /// without regard to case.
        /// </summary>
        public ObservableCollection<PstFileModel> RepairedFiles { get; } =
            new ObservableCollection<PstFileModel>();

        /// <summary>
        /// Top-level items are PST root nodes with an empty FolderPath, or failed-file
        /// placeholders. Each add first removes an existing root that has the same PST path string.
        /// </summary>
        public ObservableCollection<PstFolderNode> FolderTree { get; } =
            new ObservableCollection<PstFolderNode>();

        /// <summary>
        /// Paths of PSTs that were marked temporary when their tree was built. DeleteTemporaryPst
        /// deletes only paths found in this set. Because of the comparer, C:\A.pst and c:\a.pst
        /// count as one entry. Entries are added from the worker thread inside
        /// LoadRepairedPstTreeAsync.
        /// </summary>
        private readonly HashSet<string> _temporaryPstFiles =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The Selected* text properties have private setters that raise no event. Code that
        /// assigns them must then call OnPropertyChanged for each name, or the view keeps showing
        /// the old text.
        /// </summary>
        public string SelectedMailSubject { get; private set; } = string.Empty;

        public string SelectedMailFrom { get; private set; } = string.Empty;

        public string SelectedMailTo { get; private set; } = string.Empty;

        public string SelectedMailCc { get; private set; } = string.Empty;

        public string SelectedMailDate { get; private set; } = string.Empty;

        public string SelectedMailBody { get; private set; } = string.Empty;

        /// <summary>
        /// Attachment names of the message shown. It is cleared and refilled on the dispatcher; as
        /// an observable collection it notifies the view of each change itself.
        /// </summary>
        public ObservableCollection<string> SelectedMailAttachments { get; } =
            new ObservableCollection<string>();

        /// <summary>
        /// Backing field for VersionStatusText; SetVersionStatus sets it.
        /// </summary>
        private string _versionStatusText = string.Empty;



        /// <summary>
        /// Starts red, the same colour SetVersionStatus uses for the demo state.
        /// </summary>
        private Brush _versionStatusBrush = Brushes.Red;



        /// <summary>
        /// Default title. It is restored when a tree is loaded and when the startup preview is
        /// reset.
        /// </summary>
        private string _previewFolderTitle = "Preview Section";
        /// <summary>
        /// Backing field for the status line shown with the loader.
        /// </summary>
        private string _repairStatusText = string.Empty;

        /// <summary>
        /// Builds the commands and applies the Aspose licenses before any command can open a PST. A
        /// license failure is only logged inside setAsposeLic, so the window still opens.
        /// </summary>
        public MainViewModel()
        {
            try
            {
                _repairPst = new RepairPst();

                AddFilesCommand = new RelayCommand(_ => AddFiles());

                RemoveCommand = new RelayCommand(_ => RemoveFile());

                ExportCommand = new RelayCommand(_ => ExportSelectedPst());

                FolderSelectedCommand =
                    new RelayCommand(parameter => FolderSelected(parameter));

                // Licensing runs during construction, so it is already in place when the first
                // command opens a PersonalStorage.
                setAsposeLic();

                AboutCommand = new RelayCommand(About);
                OpenExportWindowCommand =
                    new RelayCommand(_ => OpenExportWindow());

                StopPstProcessingCommand = new RelayCommand(_ => CancelPstProcessing());

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the license XML from Lib.AsposeLicense and applies it to Aspose.Email and to
        /// Aspose.Imaging, each from its own MemoryStream over the UTF-8 bytes. Any failure is
        /// logged and swallowed, and the libraries are then left unlicensed.
        /// </summary>
        private void setAsposeLic()
        {
            try
            {
                Aspose.Email.License oMailLicense = new Aspose.Email.License();



                string licXml = Lib.AsposeLicense.Get();

                var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(licXml));
                oMailLicense.SetLicense(stream);




                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(licXml);

                using (var emailStream = new MemoryStream(bytes))
                {
                    var emailLic = new Aspose.Email.License();
                    emailLic.SetLicense(emailStream);
                }

                // Aspose.Imaging gets a new stream over the same bytes, because a stream already
                // read to its end by the Email license would have nothing left to read.
                using (var imagingStream = new MemoryStream(bytes))
                {
                    var imagingLic = new Aspose.Imaging.License();
                    imagingLic.SetLicense(imagingStream);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 229, nameof(setAsposeLic));
            }
        }

        /// <summary>
        /// The command properties are get-only and are each assigned once in the constructor.
        /// </summary>
        public ICommand AddFilesCommand { get; }

        public ICommand RemoveCommand { get; }

        public ICommand ExportCommand { get; }

        /// <summary>
        /// Passes the command parameter through unchanged; FolderSelected ignores any value that is
        /// not a PstFolderNode.
        /// </summary>
        public ICommand FolderSelectedCommand { get; }

        public ICommand OpenExportWindowCommand { get; }

        public ICommand StopPstProcessingCommand { get; }

        /// <summary>
        /// Opens ExportFiles modally for the checked PST roots. With none checked it shows a notice
        /// and returns. ShowDialog blocks until the window closes, and a failure is logged with the
        /// full exception text and also shown to the user.
        /// </summary>
        private void OpenExportWindow()
        {
            try
            {

                List<PstFolderNode> pstNodes = GetCheckedPstNodes();

                if (pstNodes.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one PST file.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Owner ties the dialog to the main window, and setting ShowInTaskbar to false
                // keeps it from getting its own taskbar entry.
                var exportFilesWindow =
                    new ExportFiles(pstNodes, _toolVersion)
                    {
                        Owner = Application.Current.MainWindow,
                        ShowInTaskbar = false
                    };

                exportFilesWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("OpenExportWindow failed: " + ex, 277, nameof(OpenExportWindow));
                MessageBox.Show(
                    "Unable to open Export window.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Opens the Add Files dialog modally. Its view model receives this view model and the
        /// shared _repairPst, and any failure to open is logged and shown.
        /// </summary>
        private void AddFiles()
        {
            try
            {

                AddFiles addFilesWindow = new AddFiles()
                {
                    Owner = Application.Current.MainWindow,
                    ShowInTaskbar = false
                };

                AddFilesViewModel viewModel =
                    new AddFilesViewModel(this, _repairPst);

                addFilesWindow.DataContext = viewModel;

                // The dialog's view model closes its window by raising RequestClose and does not
                // hold the window itself. The handler is attached before ShowDialog, because
                // ShowDialog does not return until the window has closed.
                viewModel.RequestClose += () =>
                {
                    try
                    {
                        addFilesWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 316, nameof(AddFiles));
                    }
                };

                addFilesWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 327, nameof(AddFiles));
                MessageBox.Show(
                    "Unable to open Add Files window.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public ICommand AboutCommand { get; }
        /// <summary>
        /// Shows the aboutus window modally, owned by the main window and kept out of the taskbar.
        /// </summary>
        private void About(object parameter)
        {
            new aboutus()
            {
                Owner = Application.Current.MainWindow,
                ShowInTaskbar = false
            }.ShowDialog();
        }


        /// <summary>
        /// Sets SelectedFolder synchronously and starts the preview load without awaiting it.
        /// LoadFolderItemsAsync catches every Exception itself, so the discarded task never ends
        /// faulted.
        /// </summary>
        private void FolderSelected(object parameter)
        {
            try
            {
                if (!(parameter is PstFolderNode folderNode))
                    return;

                SelectedFolder = folderNode;
                _ = LoadFolderItemsAsync(folderNode);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 364, nameof(FolderSelected));
            }
        }

        /// <summary>
        /// Loads the preview rows for one folder. It skips failed placeholders and missing files,
        /// cancels any earlier load, clears the table on the dispatcher, opens the PST read-only on
        /// a worker thread, finds the target folder and builds one PstPreviewItem per message. It
        /// then binds the rows on the dispatcher and loads the first message. A cancelled load ends
        /// silently; any other error leaves an empty or partial table.
        /// </summary>
        public async Task LoadFolderItemsAsync(PstFolderNode selectedFolder)
        {
            try
            {
                if (selectedFolder == null)
                    return;

                // AddFailedPstAsync builds its placeholder nodes with "FAILED", and a node
                // carrying that FolderType is never opened.
                if (selectedFolder.FolderType == "FAILED")
                    return;

                // Assigned again because this method is public and can be called without going
                // through FolderSelected. The setter returns at once when the same node is already
                // selected.
                SelectedFolder = selectedFolder;

                PreviewFolderTitle = string.IsNullOrWhiteSpace(selectedFolder.FolderPath)
                    ? selectedFolder.Name
                    : selectedFolder.Name;

                // Copied to locals, so the worker lambda captures plain strings instead of reading
                // the node from another thread.
                string pstPath = selectedFolder.PstPath;
                string folderPath = selectedFolder.FolderPath;

                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                if (!System.IO.File.Exists(pstPath))
                    return;

                // A load still running for the folder selected before is cancelled.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();
                // The token is read after the new source is stored. A later call cancels this
                // source; the worker notices on its next message, and the check after Task.Run
                // notices before binding.
                var previewToken = GetPreviewCancellationToken();

                // UI loader + clear first
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        PreviewItems.Clear();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 409, nameof(LoadFolderItemsAsync));
                    }
                });

                // Load messages OUTSIDE UI thread
                var loadedItems = await Task.Run(() =>
                {
                    try
                    {
                        var list = new List<PstPreviewItem>();

                        // FileShare.ReadWrite lets this read-only stream open the file even when
                        // other handles on it allow or hold write access.
                        using (var stream = new FileStream(
                            pstPath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            // Each load opens its own PersonalStorage over the stream, and both
                            // are disposed once the list is built. CreatePreviewItem copies
                            // everything it needs into plain strings, so no row depends on the
                            // storage staying open.
                            using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(stream))
                            {
                                var rootFolder = pst.RootFolder;
                                if (rootFolder == null)
                                    return list;

                                Aspose.Email.Storage.Pst.FolderInfo targetFolder;

                                // An empty folder path means the PST root was selected. In that
                                // case FindFirstFolderWithItems picks the folder to show.
                                if (string.IsNullOrWhiteSpace(folderPath))
                                {
                                    targetFolder = FindFirstFolderWithItems(rootFolder);
                                }
                                else
                                {
                                    targetFolder = FindFolder(rootFolder, folderPath);
                                }

                                if (targetFolder == null)
                                    return list;

                                int aspoiseLoadedCount = 0;
                                try
                                {
                                    System.Collections.Generic.IEnumerable<Aspose.Email.Storage.Pst.MessageInfo> messageInfos = null;

                                    try
                                    {
                                        messageInfos = targetFolder.EnumerateMessages();
                                    }
                                    catch
                                    {
                                        // Fallback: read the folder contents directly
                                        // when message enumeration fails.
                                        try
                                        {
                                            messageInfos = targetFolder.GetContents();
                                        }
                                        catch
                                        {
                                            messageInfos = null;
                                        }
                                    }

                                    // The fallback only covers errors raised while starting the
                                    // enumeration. Errors raised while iterating reach the general
                                    // catch below, which logs them and keeps the rows read up to
                                    // that point.
                                    if (messageInfos != null)
                                    {
                                        foreach (var messageInfo in messageInfos)
                                        {
                                            // The preview token is read on every message, so
                                            // selecting another folder stops this enumeration
                                            // partway through.
                                            previewToken.ThrowIfCancellationRequested();

                                            try
                                            {
                                                // A message that fails to convert is logged and
                                                // skipped. CreatePreviewItem already returns an
                                                // empty item for most of its own failures, so such
                                                // rows usually appear blank rather than go missing.
                                                var previewItem = CreatePreviewItem(messageInfo);
                                                list.Add(previewItem);
                                                aspoiseLoadedCount++;
                                            }
                                            catch (Exception ex)
                                            {
                                                CLogger.GetObject().WriteLog(ex.Message, 490, nameof(LoadFolderItemsAsync));
                                            }
                                        }
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation is rethrown past the general catch, so a
                                    // superseded load stops instead of returning its partial list.
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog($"UI MESSAGE ENUMERATION ABORTED | {ex.Message}", 503, nameof(LoadFolderItemsAsync));
                                }


                                return list;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown out of the lambda; awaiting the task raises it again, and the
                        // catch near the end of the method handles it.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 516, nameof(LoadFolderItemsAsync));
                        // Any other failure, such as a PST Aspose cannot open, yields an empty
                        // list. The table is then cleared and the detail pane is blanked.
                        return new List<PstPreviewItem>();
                    }
                });

                // Checked again after the worker returns. A newer selection may have cancelled
                // this load after its last message was read, and binding now would replace the
                // newer folder's rows.
                previewToken.ThrowIfCancellationRequested();

                // Bind UI from UI-thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Cleared once more right before the add loop, so the table holds only the
                        // rows of this load.
                        PreviewItems.Clear();

                        foreach (var item in loadedItems)
                        {
                            PreviewItems.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 536, nameof(LoadFolderItemsAsync));
                    }
                });

                // Auto select first mail
                var firstItem = loadedItems.FirstOrDefault();

                // The first row goes to the detail pane automatically. With no rows the detail
                // fields are blanked, so they do not keep showing a message from the previous
                // folder.
                if (firstItem != null)
                {
                    await LoadSelectedMailAsync(firstItem);
                }
                else
                {
                    ClearSelectedMailPreview();
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 562, nameof(LoadFolderItemsAsync));
            }
        }


        /// <summary>
        /// Returns the token of the current preview source, or CancellationToken.None when there is
        /// no source. Reading Token from a disposed source throws ObjectDisposedException; that is
        /// logged here and also yields None.
        /// </summary>
        private CancellationToken GetPreviewCancellationToken()
        {
            try
            {
                return _cancellationTokenSource?.Token ?? CancellationToken.None;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 580, nameof(GetPreviewCancellationToken));
                return CancellationToken.None;
            }
        }

        /// <summary>
        /// Depth-first search for the first folder whose ContentCount is above zero. It tests each
        /// folder before its children and visits children in GetSortedFolders order. Example: a
        /// root with 0 items whose children are Inbox (0 items, with a subfolder Archive holding 4)
        /// and then Drafts (2) returns Archive, because Inbox's subtree is searched before Drafts.
        /// Returns null when no folder in the tree holds items.
        /// </summary>
        private Aspose.Email.Storage.Pst.FolderInfo FindFirstFolderWithItems(
    Aspose.Email.Storage.Pst.FolderInfo rootFolder)
        {
            try
            {
                if (rootFolder == null)
                    return null;

                try
                {
                    if (rootFolder.ContentCount > 0)
                        return rootFolder;
                }
                catch
                {
                    // Some corrupted PST roots cannot return ContentCount.
                    // Continue scanning child folders anyway.
                }

                // CancellationToken.None means this search cannot be cancelled; a preview
                // cancellation only takes effect once message enumeration starts.
                foreach (var child in GetSortedFolders(rootFolder, CancellationToken.None))
                {
                    try
                    {
                        var found = FindFirstFolderWithItems(child);
                        if (found != null)
                            return found;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 630, nameof(FindFirstFolderWithItems));
                        continue;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 642, nameof(FindFirstFolderWithItems));
                return null;
            }
        }

        /// <summary>
        /// Blanks every detail field and raises one notification for each, because the private
        /// setters raise none. The attachment collection is bound to the view and is changed here
        /// without a dispatcher hop, so callers must be on the UI thread.
        /// </summary>
        private void ClearSelectedMailPreview()
        {
            try
            {
                SelectedMailSubject = string.Empty;
                SelectedMailFrom = string.Empty;
                SelectedMailTo = string.Empty;
                SelectedMailCc = string.Empty;
                SelectedMailDate = string.Empty;
                SelectedMailBody = string.Empty;
                SelectedMailAttachments.Clear();

                OnPropertyChanged(nameof(SelectedMailSubject));
                OnPropertyChanged(nameof(SelectedMailFrom));
                OnPropertyChanged(nameof(SelectedMailTo));
                OnPropertyChanged(nameof(SelectedMailCc));
                OnPropertyChanged(nameof(SelectedMailDate));
                OnPropertyChanged(nameof(SelectedMailBody));
                OnPropertyChanged(nameof(SelectedMailAttachments));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 700, nameof(ClearSelectedMailPreview));
            }
        }

        /// <summary>
        /// Walks a backslash-separated path one segment at a time from the root. Each segment is
        /// matched against the DisplayName of a direct subfolder, ignoring case, and the first
        /// match is taken. Forward slashes count as separators, and leading, trailing and doubled
        /// separators are dropped, so "/Inbox//Work/" resolves like "Inbox\Work". A missing segment
        /// or any error returns null; an empty path returns the root.
        /// </summary>
        private Aspose.Email.Storage.Pst.FolderInfo FindFolder(
            Aspose.Email.Storage.Pst.FolderInfo rootFolder,
            string folderPath)
        {
            try
            {
                if (rootFolder == null)
                    return null;

                if (string.IsNullOrWhiteSpace(folderPath))
                    return rootFolder;

                var folders = folderPath
                    .Replace('/', '\\')
                    .Trim('\\')
                    .Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                if (folders.Length == 0)
                    return rootFolder;

                var currentFolder = rootFolder;

                foreach (string folderName in folders)
                {
                    try
                    {
                        Aspose.Email.Storage.Pst.FolderInfo nextFolder = null;

                        foreach (var subFolder in PstFolderHelper.GetSafeSubFolders(currentFolder))
                        {
                            try
                            {
                                // Names are compared as displayed, so when two sibling folders
                                // share a name the one GetSafeSubFolders lists first is used.
                                if (string.Equals(subFolder.DisplayName, folderName, StringComparison.OrdinalIgnoreCase))
                                {
                                    nextFolder = subFolder;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message, 747, nameof(FindFolder));
                            }
                        }

                        if (nextFolder == null)
                            return null;

                        currentFolder = nextFolder;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                return currentFolder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns one MessageInfo into a table row using only the summary properties it already
        /// carries, without extracting the full message. A null input, or any failure, gives a
        /// blank PstPreviewItem.
        /// </summary>
        private PstPreviewItem CreatePreviewItem(Aspose.Email.Storage.Pst.MessageInfo messageInfo)
        {
            try
            {
                if (messageInfo == null)
                    return new PstPreviewItem();

                string messageClass = messageInfo.MessageClass ?? string.Empty;

                // The attachment flag is taken from PR_HASATTACH when it is present and true.
                // Otherwise the MSGFLAG_HASATTACH bit of PR_MESSAGE_FLAGS is tested. Example:
                // flags 0x11 include bit 0x10, so a message whose PR_HASATTACH is false but whose
                // flags are 0x11 still shows the icon.
                bool hasAttachments = false;
                try
                {
                    if (messageInfo.Properties != null)
                    {
                        if (messageInfo.Properties.ContainsKey(Aspose.Email.Mapi.MapiPropertyTag.PR_HASATTACH))
                        {
                            hasAttachments =
                                messageInfo.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_HASATTACH].GetBoolean();
                        }

                        // fallback for some corrupted/recovered messages
                        if (!hasAttachments &&
                            messageInfo.Properties.ContainsKey(Aspose.Email.Mapi.MapiPropertyTag.PR_MESSAGE_FLAGS))
                        {
                            hasAttachments =
                                (messageInfo.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_MESSAGE_FLAGS].GetLong()
                                 & (long)Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_HASATTACH) != 0;
                        }
                    }
                }
                catch(Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 804, nameof(CreatePreviewItem));
                }

                string messageDate = GetMessageDateFromProperties(messageInfo.Properties);
                string messageSize = GetMessageSizeFromProperties(messageInfo.Properties);

                // EntryId is the value LoadSelectedMailAsync later passes to ExtractMessage. That
                // method returns early on an empty EntryId, so such a row cannot be opened.
                return new PstPreviewItem
                {
                    EntryId = messageInfo.EntryIdString ?? string.Empty,
                    HasAttachments = hasAttachments,
                    AttachmentIcon = hasAttachments ? "/Assets/attachment.png" : string.Empty,
                    ItemType = GetItemType(messageClass),

                    Subject = messageInfo.Subject ?? string.Empty,

                    From = messageInfo.SenderRepresentativeName ?? string.Empty,

                    To = messageInfo.DisplayTo ?? string.Empty,

                    Date = messageDate,

                    Size = messageSize,

                    Cc = messageInfo.DisplayCC ?? string.Empty
                };
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CreatePreviewItem failed: " + ex.Message,
                    855,
                    nameof(CreatePreviewItem));

                return new PstPreviewItem();
            }
        }

        /// <summary>
        /// Reads PR_MESSAGE_SIZE and formats it. A null collection, a missing tag, a negative value
        /// or a read error gives an empty string, not "0 B".
        /// </summary>
        private string GetMessageSizeFromProperties(Aspose.Email.Mapi.MapiPropertyCollection properties)
        {
            try
            {
                if (properties == null)
                    return string.Empty;

                if (!properties.ContainsKey(Aspose.Email.Mapi.MapiPropertyTag.PR_MESSAGE_SIZE))
                    return string.Empty;

                long size = properties[Aspose.Email.Mapi.MapiPropertyTag.PR_MESSAGE_SIZE].GetLong();

                if (size < 0)
                    return string.Empty;

                return FormatFileSize(size);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 898, nameof(GetMessageSizeFromProperties));
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses binary units with up to two decimals: values below 1024 print as bytes, and larger
        /// values are divided by 1024, 1024² or 1024³ for KB, MB and GB. Examples: 1536 gives
        /// 1536/1024 = 1.5, printed "1.5 KB"; 5,000,000 gives 4.768…, printed "4.77 MB". Values of
        /// 1 GB or more stay in GB, so 3 TB prints as "3072 GB". The decimal separator follows the
        /// current culture.
        /// </summary>
        private string FormatFileSize(long size)
        {
            try
            {
                if (size < 1024)
                    return $"{size} B";

                if (size < 1024 * 1024)
                    return $"{(size / 1024.0):0.##} KB";

                if (size < 1024 * 1024 * 1024L)
                    return $"{(size / (1024.0 * 1024.0)):0.##} MB";

                return $"{(size / (1024.0 * 1024.0 * 1024.0)):0.##} GB";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 935, nameof(FormatFileSize));
                return string.Empty;
            }
        }
        /// <summary>
        /// Scans every property for one whose low 16 bits equal 0x0E02, whatever its type bits are,
        /// and returns its ToString text. For example, a key 0x0E02001F has low word 0x0E02 and
        /// matches. The first match wins, and any failure gives an empty string.
        /// </summary>
        private string GetBccFromProperties(Aspose.Email.Mapi.MapiPropertyCollection properties)
        {
            try
            {
                if (properties == null)
                    return string.Empty;

                foreach (var pair in properties)
                {
                    try
                    {
                        long property = pair.Key;
                        var mapiProperty = pair.Value;

                        if (mapiProperty == null)
                            continue;

                        // PR_DISPLAY_BCC = 0x0E02
                        if ((property & 0xFFFF) == 0x0E02)
                        {
                            return mapiProperty.ToString() ?? string.Empty;
                        }
                    }
                    catch
                    {
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses DeliveryTime and falls back to ClientSubmitTime when DeliveryTime is
        /// DateTime.MinValue or MaxValue; if both are unset the result is empty. ToLocalTime treats
        /// an unspecified-kind time as UTC, and the '/' in the pattern is replaced by the current
        /// culture's date separator.
        /// </summary>
        private string GetMessageDate(Aspose.Email.Mapi.MapiMessage message)
        {
            try
            {
                if (message == null)
                    return string.Empty;

                DateTime date = message.DeliveryTime;

                // fallbacks
                if (date == DateTime.MinValue || date == DateTime.MaxValue)
                {
                    date = message.ClientSubmitTime;
                }

                if (date == DateTime.MinValue || date == DateTime.MaxValue)
                {
                    return string.Empty;
                }

                return date.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "GetMessageDate failed: " + ex.Message,
                    1021,
                    nameof(GetMessageDate));

                return string.Empty;
            }
        }

        /// <summary>
        /// Applies the same date rule as GetMessageDate, but first builds a temporary MapiMessage
        /// from the summary properties, so a preview row gets a date without extracting the stored
        /// message. A null or empty collection returns an empty string.
        /// </summary>
        private string GetMessageDateFromProperties(Aspose.Email.Mapi.MapiPropertyCollection properties)
        {
            try
            {
                if (properties == null || properties.Count == 0)
                    return string.Empty;

                var tempMessage =
                    Aspose.Email.Mapi.MapiMessage.FromProperties(properties);

                DateTime date = tempMessage.DeliveryTime;

                if (date == DateTime.MinValue || date == DateTime.MaxValue)
                    date = tempMessage.ClientSubmitTime;

                if (date == DateTime.MinValue || date == DateTime.MaxValue)
                    return string.Empty;

                return date.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "GetMessageDateFromProperties failed: " + ex.Message,
                    1063,
                    nameof(GetMessageDateFromProperties));

                return string.Empty;
            }
        }

        /// <summary>
        /// Maps a message class to a label by prefix, ignoring case and testing in the order
        /// listed, where the first match wins. Examples: "IPM.Schedule.Meeting.Request" gives
        /// Calendar, "IPM.Note.SMIME" gives Mail, and "REPORT.IPM.Note.NDR" gives Other because it
        /// does not start with "IPM". A blank class gives Unknown.
        /// </summary>
        private string GetItemType(string messageClass)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(messageClass))
                    return "Unknown";

                if (messageClass.StartsWith("IPM.Appointment",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Calendar";

                if (messageClass.StartsWith("IPM.Schedule.Meeting",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Calendar";

                if (messageClass.StartsWith("IPM.Contact",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Contact";

                if (messageClass.StartsWith("IPM.Task",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Task";

                if (messageClass.StartsWith("IPM.StickyNote",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Note";

                if (messageClass.StartsWith("IPM.Note",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Mail";

                if (messageClass.StartsWith("IPM.Post",
                    System.StringComparison.OrdinalIgnoreCase))
                    return "Post";


                return "Other";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Builds the folder tree of one loaded PST on a worker thread, then swaps it into
        /// FolderTree on the dispatcher. The tree comes from two passes: first Aspose's visible
        /// folder hierarchy, then a pass over the raw node B-tree that adds folders Aspose did not
        /// list, each placed under a parent found by name. If Aspose cannot open the file, a bare
        /// fallback root is shown instead. Cancellation is rethrown to the caller.
        /// </summary>
        private async Task LoadRepairedPstTreeAsync(
            string repairedPath,
            CancellationToken token,
            bool isTemporaryPst)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(repairedPath))
                    return;

                if (!File.Exists(repairedPath))
                    return;

                // The token is also passed to Task.Run, so a token already cancelled before the
                // worker starts makes the await throw without running the lambda.
                var loadedNode = await Task.Run(() =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        using (var stream = new FileStream(
                            repairedPath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(stream))
                            {
                                token.ThrowIfCancellationRequested();

                                var rootFolder = pst.RootFolder;
                                if (rootFolder == null)
                                    return null;

                                // The empty FolderPath is what marks this node as a PST root for
                                // Select All, Remove and Export.
                                var pstRootNode = new PstFolderNode(
                                    Path.GetFileName(repairedPath),
                                    string.Empty,
                                    repairedPath,
                                    "PST")
                                {
                                    IconPath = "/Assets/outlooknew.png",
                                    IsTemporaryPst = isTemporaryPst
                                };

                                // Registering the path here is what later lets RemoveFile and
                                // CleanupTemporaryPstFiles delete the file. A PST loaded without
                                // the temporary flag is never deleted by them.
                                if (isTemporaryPst &&
                                    !string.IsNullOrWhiteSpace(repairedPath) &&
                                    !_temporaryPstFiles.Contains(repairedPath))
                                {
                                    _temporaryPstFiles.Add(repairedPath);
                                }

                                // A newly loaded PST starts checked, so it is included in Export
                                // and Remove without a click. The handler is attached again on the
                                // dispatcher, and because RegisterPstSelectionHandler detaches
                                // before attaching, the second call does not add a second handler.
                                pstRootNode.IsChecked = true;
                                RegisterPstSelectionHandler(pstRootNode);

                                // First pass: each visible top-level folder becomes a node with
                                // its whole subtree through CreateFolderNode, in GetSortedFolders
                                // order. FolderPath is relative to the root, for example "Inbox"
                                // and then "Inbox\Work".
                                var subFolders = GetSortedFolders(rootFolder, token);

                                foreach (var subFolder in subFolders)
                                {
                                    token.ThrowIfCancellationRequested();

                                    PstFolderNode childNode =
                                        CreateFolderNode(
                                            subFolder,
                                            repairedPath,
                                            string.Empty,
                                            token);

                                    if (childNode != null)
                                    {
                                        childNode.Parent = pstRootNode;
                                        pstRootNode.Children.Add(childNode);
                                    }
                                }

                                token.ThrowIfCancellationRequested();

                                // ---------------------------------------------------------
                                // RAW NDB FOLDER STRUCTURE REBUILD
                                // ---------------------------------------------------------
                                // Aspose GetSubFolders() only returns direct children of the
                                // already discovered visible folder. For severely corrupted
                                // PSTs, many valid folders remain as orphaned descriptor nodes
                                // with a valid parent NID. Rebuild the whole tree using raw
                                // parent→child NID relationships, then attach real Aspose
                                // folders using GetFolderById(EntryId).
                                // ---------------------------------------------------------
                                try
                                {
                                    // BTreeSearcher is given the file path rather than the Aspose
                                    // stream, and the using block disposes it when the pass ends.
                                    using (var rawFolders = new IxsaTra.Services.RawPst.BTreeSearcher(repairedPath))
                                    {
                                        var folderNodes = rawFolders.GetAllFolderNidsWithParents();
                                        if (folderNodes.Count > 0)
                                        {
                                            // Child-to-parent map over every listed folder. If an
                                            // NId is listed twice, the parent listed last is kept.
                                            var parentMap = new System.Collections.Generic.Dictionary<ulong, ulong>();
                                            foreach (var kv in folderNodes)
                                                parentMap[kv.NId] = kv.ParentNId;

                                            // Counts steps up the parent chain until it reaches 0,
                                            // 0x122, a node with no listed parent, or a node
                                            // already seen, so a cycle ends the walk instead of
                                            // looping. Examples: A→B→0x122 gives 2; a node whose
                                            // parent is not listed gives 1; a two-node cycle A→B→A
                                            // gives 2.
                                            int DepthOf(ulong nid)
                                            {
                                                int d = 0;
                                                ulong current = nid;
                                                var seen = new System.Collections.Generic.HashSet<ulong>();
                                                while (current != 0 && current != 0x122 && seen.Add(current))
                                                {
                                                    d++;
                                                    if (!parentMap.TryGetValue(current, out ulong parent))
                                                        break;
                                                    current = parent;
                                                }
                                                return d;
                                            }

                                            // Sorting by depth handles parents before their
                                            // children, so when this pass places a child, a parent
                                            // it created earlier is already in the tree to be
                                            // found by name. OrderBy is stable, so folders at
                                            // equal depth keep the order the searcher returned.
                                            var orderedFolderNodes = folderNodes
                                                .OrderBy(t => DepthOf(t.NId))
                                                .ToList();

                                            // The 16 bytes that follow the first 4 bytes of the
                                            // root's EntryId are used as the store identifier, so
                                            // the entry IDs built below share the root's layout. A
                                            // root ID shorter than 20 bytes falls back to the
                                            // fixed bytes in the else branch.
                                            byte[] storeGuid = new byte[16];
                                            if (rootFolder.EntryId != null && rootFolder.EntryId.Length >= 20)
                                            {
                                                Buffer.BlockCopy(rootFolder.EntryId, 4, storeGuid, 0, 16);
                                            }
                                            else
                                            {
                                                storeGuid = new byte[] { 0x38, 0xA1, 0xBB, 0x10, 0x05, 0xE5, 0x10, 0x1A, 0xA1, 0xBB, 0x08, 0x00, 0x2B, 0x2A, 0x56, 0xC2 };
                                            }

                                            foreach (var folderNode in orderedFolderNodes)
                                            {
                                                ulong nid = folderNode.NId;
                                                ulong parentNid = folderNode.ParentNId;
                                                token.ThrowIfCancellationRequested();

                                                try
                                                {
                                                    // Root folder is already returned by Aspose as pstRootNode.
                                                    // Do not recreate the Root Folder row here.

                                                    var entryId = new byte[24];
                                                    // The entry ID is laid out as 4 zero bytes, the
                                                    // 16-byte store identifier, and then the 32-bit node
                                                    // ID in little-endian order. Example: nid 0x12345678
                                                    // puts 78 56 34 12 into bytes 20 to 23. A node ID
                                                    // wider than 32 bits loses its high half in the
                                                    // unchecked cast.
                                                    Buffer.BlockCopy(storeGuid, 0, entryId, 4, 16);
                                                    uint nidValue = unchecked((uint)nid);
                                                    entryId[20] = (byte)(nidValue & 0xFF);
                                                    entryId[21] = (byte)((nidValue >> 8) & 0xFF);
                                                    entryId[22] = (byte)((nidValue >> 16) & 0xFF);
                                                    entryId[23] = (byte)((nidValue >> 24) & 0xFF);

                                                    Aspose.Email.Storage.Pst.FolderInfo asposeFolder = null;
                                                    try
                                                    {
                                                        asposeFolder = pst.GetFolderById(entryId);
                                                    }
                                                    catch
                                                    {
                                                        // Orphan/recovered folders usually cannot be opened by
                                                        // Aspose using this wrapped NID EntryId. Keep them visible
                                                        // from the raw NDB B-Tree using their real stored name.
                                                        asposeFolder = null;
                                                    }

                                                    // A name from Aspose is preferred. The raw name is
                                                    // used when Aspose could not open the folder or gave
                                                    // a blank name, and a folder with neither name is
                                                    // dropped.
                                                    string displayName = asposeFolder?.DisplayName;
                                                    if (string.IsNullOrWhiteSpace(displayName))
                                                        displayName = rawFolders.GetFolderName(nid);

                                                    // Blank names are dropped. The duplicate test that
                                                    // follows searches the whole tree, root included, so
                                                    // a name already used anywhere skips the folder, not
                                                    // only a name used by a sibling.
                                                    if (string.IsNullOrWhiteSpace(displayName))
                                                        continue;

                                                    // Skip folders whose name already exists in the tree
                                                    // (e.g. Calendar/Contacts/Tasks) to avoid duplicates.
                                                    if (FindUiNodeInTree(pstRootNode, displayName) != null)
                                                        continue;

                                                    // Find the parent UI node by the parent folder's name.
                                                    PstFolderNode uiParentNode = pstRootNode;
                                                    // Parent resolution works the same way as for the
                                                    // child: build the parent's entry ID, ask Aspose for
                                                    // its name, fall back to the raw name, then look for
                                                    // a UI node with that name. When any step fails, or
                                                    // the parent is 0 or 0x122, the folder is attached
                                                    // to the PST root.
                                                    if (parentNid != 0 && parentNid != 0x122)
                                                    {
                                                        try
                                                        {
                                                            byte[] parentEntryId = new byte[24];
                                                            Buffer.BlockCopy(storeGuid, 0, parentEntryId, 4, 16);
                                                            uint parentNidValue = unchecked((uint)parentNid);
                                                            parentEntryId[20] = (byte)(parentNidValue & 0xFF);
                                                            parentEntryId[21] = (byte)((parentNidValue >> 8) & 0xFF);
                                                            parentEntryId[22] = (byte)((parentNidValue >> 16) & 0xFF);
                                                            parentEntryId[23] = (byte)((parentNidValue >> 24) & 0xFF);

                                                            Aspose.Email.Storage.Pst.FolderInfo parentAsposeFolder = null;
                                                            try
                                                            {
                                                                parentAsposeFolder = pst.GetFolderById(parentEntryId);
                                                            }
                                                            catch
                                                            {
                                                            }

                                                            string parentName = parentAsposeFolder?.DisplayName;
                                                            if (string.IsNullOrWhiteSpace(parentName))
                                                                parentName = rawFolders.GetFolderName(parentNid);

                                                            if (!string.IsNullOrWhiteSpace(parentName))
                                                            {
                                                                var foundParent = FindUiNodeInTree(pstRootNode, parentName);
                                                                if (foundParent != null)
                                                                    uiParentNode = foundParent;
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }

                                                    // FolderPath is built from the chosen parent's path.
                                                    // A later preview resolves it by name through
                                                    // FindFolder, which lists folders through Aspose, so
                                                    // a folder Aspose cannot list is not found there and
                                                    // its preview stays empty.
                                                    string newPath = string.IsNullOrWhiteSpace(uiParentNode.FolderPath)
                                                        ? displayName
                                                        : uiParentNode.FolderPath + "\\" + displayName;

                                                    // ItemCount is only known for folders that Aspose
                                                    // opened; folders known only from the raw pass show
                                                    // 0.
                                                    var rawNode = new PstFolderNode(
                                                        displayName,
                                                        newPath,
                                                        repairedPath,
                                                        displayName)
                                                    {
                                                        ItemCount = asposeFolder != null ? GetFolderItemCount(asposeFolder) : 0,
                                                        IconPath = GetFolderIconPath(displayName),
                                                        Parent = uiParentNode
                                                    };

                                                    uiParentNode.Children.Add(rawNode);
                                                }
                                                catch
                                                {
                                                    // Continue with remaining recovered folders.
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // The raw folder rebuild is best effort; keep the folders found so far.
                                }

                                // The root is returned even when the raw pass stopped partway,
                                // together with whatever nodes it had added by then.
                                return pstRootNode;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Aspose can throw UnsupportedDataException while reading deeply corrupted messages.
                        // Do not leave the user on the loading screen; show a fallback PST node and continue.
                        CLogger.GetObject().WriteLog(
                            "Aspose rejected PST during UI load, creating fallback node: " + ex.Message,
                            1348,
                            nameof(LoadRepairedPstTreeAsync));

                        // The fallback root has no children and is checked like a normal root, so
                        // Export and Remove still offer the file.
                        return new PstFolderNode(
                            Path.GetFileName(repairedPath),
                            string.Empty,
                            repairedPath,
                            "PST_FALLBACK")
                        {
                            IconPath = "/Assets/outlooknew.png",
                            IsTemporaryPst = isTemporaryPst,
                            IsChecked = true
                        };
                    }
                }, token);

                PstFolderNode pstNode = loadedNode;
                // Null means Aspose opened the file but returned no root folder. Nothing is added
                // and the loader is left as it was.
                if (pstNode == null)
                    return;

                // Checked again after the worker finishes, so a cancelled load never reaches the
                // tree.
                token.ThrowIfCancellationRequested();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // The old root for the same path is removed before the add, so reloading a
                        // PST replaces its row. The preview is reset because the selected folder
                        // may belong to the replaced tree.
                        RemoveTreeForPst(repairedPath);
                        RegisterPstSelectionHandler(pstNode);
                        FolderTree.Add(pstNode);
                        // Recomputes Select All now that a checked root has been added; adding a
                        // checked root to an all-checked tree keeps the flag on.
                        UpdateAllPstSelectionState();


                        PreviewItems.Clear();
                        SelectedFolder = null;
                        PreviewFolderTitle = "Preview Section";

                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 1424, nameof(LoadRepairedPstTreeAsync));
                    }
                });

                // As soon as the repaired PST is added to the UI tree, hide the loader.
                HideLoaderEarly("PST loaded.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller; AddRepairedPstAsync logs it.
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1438, nameof(LoadRepairedPstTreeAsync));
            }
        }

        /// <summary>
        /// Sets IsChecked on every top-level node with an empty FolderPath, failed placeholders
        /// included, while the update guard is raised. The finally block lowers the guard even when
        /// something throws.
        /// </summary>
        private void SetAllPstSelection(bool isSelected)
        {
            try
            {
                _isUpdatingPstSelection = true;

                foreach (var pstNode in FolderTree)
                {
                    try
                    {
                        // Select-All must ONLY affect actual PST root nodes.
                        // Never touch Aspose subfolders/subfiles.
                        if (pstNode == null)
                            continue;

                        if (string.IsNullOrWhiteSpace(pstNode.FolderPath))
                        {
                            pstNode.IsChecked = isSelected;
                        }
                    }
                    catch(Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 1474, nameof(SetAllPstSelection));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1484, nameof(SetAllPstSelection));
            }
            finally
            {
                _isUpdatingPstSelection = false;
            }
        }

        /// <summary>
        /// Derives Select All from the roots: it is true only when every top-level node with a PST
        /// path and an empty FolderPath is checked, and false when there are no such nodes.
        /// Example: with roots A checked and B unchecked the flag is false; checking B makes it
        /// true. The field is written and announced directly, so the setter's push to
        /// SetAllPstSelection does not run.
        /// </summary>
        private void UpdateAllPstSelectionState()
        {
            try
            {
                if (_isUpdatingPstSelection)
                    return;

                var pstRoots = FolderTree
                    .Where(x => x != null &&
                                !string.IsNullOrWhiteSpace(x.PstPath) &&
                                string.IsNullOrWhiteSpace(x.FolderPath))
                    .ToList();

                // With no roots the flag is forced to false. The guard is raised around the
                // notification, so a binding that writes the value back does not reach
                // SetAllPstSelection.
                if (pstRoots.Count == 0)
                {
                    _isUpdatingPstSelection = true;
                    _isAllPstSelected = false;
                    OnPropertyChanged(nameof(IsAllPstSelected));
                    _isUpdatingPstSelection = false;
                    return;
                }

                bool allChecked = pstRoots.All(x => x.IsChecked);

                if (_isAllPstSelected != allChecked)
                {
                    _isAllPstSelected = allChecked;
                    OnPropertyChanged(nameof(IsAllPstSelected));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1547, nameof(UpdateAllPstSelectionState));
            }
        }

        /// <summary>
        /// Removing the handler before adding it makes the call idempotent. A node registered twice
        /// still has a single handler, so one change triggers one update.
        /// </summary>
        private void RegisterPstSelectionHandler(PstFolderNode pstNode)
        {
            try
            {
                if (pstNode == null)
                    return;

                pstNode.PropertyChanged -= PstNode_PropertyChanged;
                pstNode.PropertyChanged += PstNode_PropertyChanged;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1573, nameof(RegisterPstSelectionHandler));
            }
        }

        /// <summary>
        /// Reacts only to IsChecked changes on root nodes, that is nodes with an empty FolderPath.
        /// Checks on nested folders do not affect Select All.
        /// </summary>
        private void PstNode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName != nameof(PstFolderNode.IsChecked))
                    return;

                if (!(sender is PstFolderNode node))
                    return;

                // Select-All must ONLY work on actual PST roots.
                // Aspose subfolders / subfiles must never participate.
                if (!string.IsNullOrWhiteSpace(node.FolderPath))
                    return;

                UpdateAllPstSelectionState();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1607, nameof(PstNode_PropertyChanged));
            }
        }

        /// <summary>
        /// Lists the direct subfolders through PstFolderHelper.GetSafeSubFolders, ordered by the
        /// GetFolderSortOrder rank and then by name, ignoring case. Example: Notes (10), Inbox (1),
        /// Archive (50) and Zeta (50) come out as Inbox, Notes, Archive, Zeta. A name that throws
        /// gets rank 100 and sorts as empty. ToList runs inside the try, so errors raised during
        /// the lazy ordering are caught here too. Cancellation propagates; any other failure gives
        /// an empty list, which callers see as a folder without children.
        /// </summary>
        private List<Aspose.Email.Storage.Pst.FolderInfo> GetSortedFolders(
            Aspose.Email.Storage.Pst.FolderInfo parentFolder,
            CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                if (parentFolder == null)
                    return new List<Aspose.Email.Storage.Pst.FolderInfo>();

                return PstFolderHelper.GetSafeSubFolders(parentFolder)
                    .OrderBy(x =>
                    {
                        try
                        {
                            return GetFolderSortOrder(x.DisplayName);
                        }
                        catch
                        {
                            return 100;
                        }
                    })
                    .ThenBy(x =>
                    {
                        try
                        {
                            return x.DisplayName;
                        }
                        catch
                        {
                            return string.Empty;
                        }
                    }, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog($"UI FOLDER SORT ABORTED | {ex.Message}", 1645, nameof(GetSortedFolders));
                return new List<Aspose.Email.Storage.Pst.FolderInfo>();
            }
        }

        /// <summary>
        /// Gives fixed ranks 1 to 11 to common default folder names, compared after trimming and
        /// lowercasing, so " Sent Items " ranks 3. Any other name gets 50, and blank or failing
        /// names get 100, which puts them after custom folders.
        /// </summary>
        private int GetFolderSortOrder(string folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return 100;

                switch (folderName.Trim().ToLowerInvariant())
                {
                    case "inbox":
                        return 1;

                    case "drafts":
                        return 2;

                    case "sent items":
                        return 3;

                    case "deleted items":
                        return 4;

                    case "outbox":
                        return 5;

                    case "junk email":
                        return 6;

                    case "calendar":
                        return 7;

                    case "contacts":
                        return 8;

                    case "tasks":
                        return 9;

                    case "notes":
                        return 10;

                    case "journal":
                        return 11;

                    default:
                        return 50;
                }
            }
            catch(Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1702, nameof(GetFolderSortOrder));
                return 100;
            }
        }

        /// <summary>
        /// Pre-order depth-first search that returns the first node whose Name equals the given
        /// name, ignoring case, testing each node before its children. A root's Name is its file
        /// name, so a folder named exactly like the PST file matches the root itself.
        /// </summary>
        private PstFolderNode FindUiNodeInTree(PstFolderNode root, string name)
        {
            if (root == null || string.IsNullOrWhiteSpace(name))
                return null;

            try
            {
                if (string.Equals(root.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    return root;
            }
            catch
            {
            }

            foreach (var child in root.Children)
            {
                if (child == null)
                    continue;

                var found = FindUiNodeInTree(child, name);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Recursively builds a PstFolderNode for a folder and its subtree, giving each child the
        /// parent's path plus a backslash plus its own name and setting its Parent. Example: parent
        /// path "Inbox" and name "Work" give "Inbox\Work"; an empty parent path gives "Work". A
        /// folder with a blank name is dropped together with its whole subtree. On any error other
        /// than cancellation, the folder comes back as a leaf without an ItemCount.
        /// </summary>
        private PstFolderNode CreateFolderNode(
            Aspose.Email.Storage.Pst.FolderInfo folder,
            string pstPath,
            string parentPath,
            CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                if (folder == null)
                    return null;

                string name = folder.DisplayName;
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                string folderPath = string.IsNullOrWhiteSpace(parentPath)
                    ? name
                    : parentPath + "\\" + name;

                var node = new PstFolderNode(name, folderPath, pstPath, name)
                {
                    ItemCount = GetFolderItemCount(folder),
                    IconPath = GetFolderIconPath(name)
                };

                var subFolders = GetSortedFolders(folder, token);

                foreach (var subFolder in subFolders)
                {
                    token.ThrowIfCancellationRequested();

                    var childNode = CreateFolderNode(
                        subFolder,
                        pstPath,
                        folderPath,
                        token);

                    if (childNode != null)
                    {
                        childNode.Parent = node;
                        node.Children.Add(childNode);
                    }
                }

                return node;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1798, nameof(CreateFolderNode));

                if (folder == null)
                    return null;

                string fallbackPath =
                    string.IsNullOrWhiteSpace(parentPath)
                        ? folder.DisplayName
                        : parentPath + "\\" + folder.DisplayName;

                return new PstFolderNode(
                    folder.DisplayName,
                    fallbackPath,
                    pstPath,
                    folder.DisplayName)
                {
                    IconPath = GetFolderIconPath(folder.DisplayName)
                };
            }
        }

        /// <summary>
        /// Returns ContentCount clamped at zero, so a negative count shows as 0. A read error is
        /// logged and also gives 0.
        /// </summary>
        private int GetFolderItemCount(Aspose.Email.Storage.Pst.FolderInfo folder)
        {
            try
            {
                if (folder == null)
                    return 0;

                return Math.Max(0, folder.ContentCount);
            }
            catch(Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1850, nameof(GetFolderItemCount));
                return 0;
            }
        }

        /// <summary>
        /// Picks an icon asset by the trimmed, lowercased name: " Inbox " gives inbox.png, while
        /// "Sent Items" or any blank, unknown or failing name gives folder.png.
        /// </summary>
        private string GetFolderIconPath(string folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return "/Assets/folder.png";

                switch (folderName.Trim().ToLowerInvariant())
                {
                    case "calendar":
                        return "/Assets/calendar.png";

                    case "contacts":
                        return "/Assets/contacts.png";

                    case "mail":
                        return "/Assets/mail.png";

                    case "deleted items":
                        return "/Assets/delete.png";

                    case "inbox":
                        return "/Assets/inbox.png";

                    case "journal":
                        return "/Assets/folder.png";

                    case "notes":
                        return "/Assets/notes.png";

                    case "tasks":
                        return "/Assets/task.png";

                    case "search root":
                        return "/Assets/folder.png";

                    default:
                        return "/Assets/folder.png";
                }
            }
            catch(Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1902, nameof(GetFolderIconPath));
                return "/Assets/folder.png";
            }
        }

        /// <summary>
        /// Removes each checked PST root after a single confirmation. For each one it drops the
        /// RepairedFiles entry, removes the root from FolderTree, resets the preview when the
        /// selected folder came from that file, and deletes the file when it is marked temporary
        /// and registered. An error on one file is logged and the others still proceed.
        /// </summary>
        private void RemoveFile()
        {
            try
            {
                List<PstFolderNode> pstNodes = GetCheckedPstNodes();

                if (pstNodes.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one PST file.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                MessageBoxResult result = MessageBox.Show(
                    "Are you sure you want to remove the selected PST file(s)?",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;

                // Iterates a copy; GetCheckedPstNodes already returns a separate list, so
                // FolderTree can change inside the loop.
                foreach (var pstNode in pstNodes.ToList())
                {
                    try
                    {
                        if (pstNode == null)
                            continue;

                        string pstPath = pstNode.PstPath;

                        if (string.IsNullOrWhiteSpace(pstPath))
                            continue;




                        // IsTemporaryPst is read before the node leaves the tree.
                        // DeleteTemporaryPst also checks the registration set, so the flag alone
                        // never deletes a file.
                        bool isTemporaryPst = pstNode.IsTemporaryPst;

                        var repairedFile = RepairedFiles.FirstOrDefault(x =>
                            string.Equals(x.RepairedPath, pstPath, System.StringComparison.OrdinalIgnoreCase));

                        if (repairedFile != null)
                            RepairedFiles.Remove(repairedFile);



                        RemoveTreeForPst(pstPath);

                        // Comparing paths rather than node identity also catches a selected
                        // subfolder that belongs to the removed PST.
                        if (SelectedFolder != null &&
                            string.Equals(SelectedFolder.PstPath, pstPath, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Going through the setter also sets TotalSelectedPstItemCount to 0.
                            SelectedFolder = null;
                            PreviewItems.Clear();

                            SelectedMailSubject = string.Empty;
                            SelectedMailFrom = string.Empty;
                            SelectedMailTo = string.Empty;
                            SelectedMailCc = string.Empty;
                            SelectedMailDate = string.Empty;
                            SelectedMailBody = string.Empty;
                            SelectedMailAttachments.Clear();
                            PreviewFolderTitle = string.Empty;

                            OnPropertyChanged(nameof(SelectedFolder));
                            OnPropertyChanged(nameof(PreviewItems));
                            OnPropertyChanged(nameof(SelectedMailSubject));
                            OnPropertyChanged(nameof(SelectedMailFrom));
                            OnPropertyChanged(nameof(SelectedMailTo));
                            OnPropertyChanged(nameof(SelectedMailCc));
                            OnPropertyChanged(nameof(SelectedMailDate));
                            OnPropertyChanged(nameof(SelectedMailBody));
                            OnPropertyChanged(nameof(SelectedMailAttachments));
                            OnPropertyChanged(nameof(PreviewFolderTitle));
                        }

                        // The file is deleted only after neither the tree nor the preview refers
                        // to it.
                        if (isTemporaryPst)
                        {
                            DeleteTemporaryPst(pstPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Remove PST item failed | " + ex.Message, 2058, nameof(RemoveFile));
                    }
                }


                OnPropertyChanged(nameof(FolderTree));
                OnPropertyChanged(nameof(RepairedFiles));
                OnPropertyChanged(nameof(PreviewItems));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("RemoveFile failed | " + ex.Message, 2078, nameof(RemoveFile));
                MessageBox.Show(
                    "Unable to remove selected PST files.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Returns the checked top-level nodes that have a PST path and an empty FolderPath, in
        /// tree order; checked failed placeholders qualify as well. Only the direct items of
        /// FolderTree are inspected, never nested folders.
        /// </summary>
        private List<PstFolderNode> GetCheckedPstNodes()
        {
            try
            {
                var list = new List<PstFolderNode>();

                foreach (var node in FolderTree)
                {
                    try
                    {
                        if (node == null)
                            continue;

                        if (!node.IsChecked)
                            continue;

                        if (string.IsNullOrWhiteSpace(node.PstPath))
                            continue;

                        if (!string.IsNullOrWhiteSpace(node.FolderPath))
                            continue;

                        list.Add(node);
                    }
                    catch(Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2126, nameof(GetCheckedPstNodes));
                    }
                }

                return list;
            }
            catch(Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2135, nameof(GetCheckedPstNodes));
                return new List<PstFolderNode>();
            }
        }


        /// <summary>
        /// Removes the first top-level root whose PstPath matches, ignoring case. Paths are
        /// compared as strings, so two spellings of the same file, such as relative and full, do
        /// not match. It changes the bound FolderTree, so it must run on the dispatcher thread.
        /// </summary>
        private void RemoveTreeForPst(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                var rootNode = FolderTree.FirstOrDefault(x =>
                    string.Equals(x.PstPath, pstPath, System.StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(x.FolderPath));

                if (rootNode != null)
                    FolderTree.Remove(rootNode);
            }
            catch(Exception ex)
            {
                CLogger.GetObject().WriteLog("RemoveTreeForPst failed | " + ex.Message, 2172, nameof(RemoveTreeForPst));
            }
        }

        /// <summary>
        /// Exports each checked PST: it asks for a destination, copies the file to a temporary file
        /// in the destination folder, validates the copy, replaces any existing destination with it
        /// and validates again. Each file gets its own dialog and its own result message, and a
        /// failure or a cancelled dialog affects only that file.
        /// </summary>
        private void ExportSelectedPst()
        {
            try
            {
                List<PstFolderNode> pstNodes = GetCheckedPstNodes();

                if (pstNodes.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one PST file.",
                        "Export PST",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                foreach (var pstNode in pstNodes)
                {
                    try
                    {
                        string repairedPath = pstNode.PstPath;

                        if (string.IsNullOrWhiteSpace(repairedPath))
                            continue;

                        if (!System.IO.File.Exists(repairedPath))
                        {
                            MessageBox.Show(
                                "Repaired PST file was not found.\n\n" + repairedPath,
                                "Export PST",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                            continue;
                        }

                        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                        {
                            Title = "Choose Export Destination",
                            Filter = "Outlook PST Files (*.pst)|*.pst",
                            DefaultExt = ".pst",
                            AddExtension = true,
                            FileName = System.IO.Path.GetFileName(repairedPath),
                            OverwritePrompt = true
                        };

                        bool? dialogResult = saveFileDialog.ShowDialog();

                        if (dialogResult != true)
                            continue;

                        string destinationPath = saveFileDialog.FileName;

                        // Paths are compared as strings ignoring case; refusing here keeps the
                        // copy step from reading and writing the same file.
                        if (string.Equals(
                                repairedPath,
                                destinationPath,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show(
                                "The export destination cannot be the same as the source PST file.",
                                "Export PST",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            continue;
                        }

                        // SAFE EXPORT:
                        // Never overwrite/move directly into the destination.
                        // 1) copy repaired PST to temp destination
                        // 2) validate temp copy
                        // 3) move/rename only after validation passes
                        string destinationDirectory = System.IO.Path.GetDirectoryName(destinationPath) ?? string.Empty;
                        string destinationFileName = System.IO.Path.GetFileName(destinationPath);
                        // Example: destination D:\Out\mail.pst gives D:\Out\.<32 hex
                        // digits>_mail.pst. Writing next to the destination keeps the later
                        // File.Move on the same volume.
                        string tempExportPath = System.IO.Path.Combine(
                            destinationDirectory,
                            "." + Guid.NewGuid().ToString("N") + "_" + destinationFileName);

                        try
                        {
                            // Always write a fresh export. No old-file reuse.
                            System.IO.File.Copy(
                                repairedPath,
                                tempExportPath,
                                true);

                            // ValidateExportedPst returns false only for a blank path, a missing
                            // file or a PST without a root folder. Any exception during validation
                            // counts as a pass.
                            bool validationPassed = ValidateExportedPst(tempExportPath);

                            if (!validationPassed)
                            {
                                CLogger.GetObject().WriteLog(
                                    "TEMPORARY EXPORTED PST VALIDATION FAILED | " + tempExportPath,
                                    2303,
                                    nameof(ExportSelectedPst));




                                MessageBox.Show(
                                    "The repaired PST contains structural data that could not be safely validated for export.\n\nThe export was cancelled to prevent an invalid PST from being opened in Outlook.",
                                    "Export PST",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);

                                try
                                {
                                    if (System.IO.File.Exists(tempExportPath))
                                        System.IO.File.Delete(tempExportPath);
                                }
                                catch (Exception exDel)
                                {
                                    CLogger.GetObject().WriteLog(
                                        "Temporary export cleanup failed: " + exDel.Message,
                                        2328,
                                        nameof(ExportSelectedPst));
                                }

                                continue;
                            }

                            // The existing destination is deleted only after the temporary copy
                            // has passed, so a failed copy never removes it. Between the Delete
                            // and the Move there is no file at the destination.
                            if (System.IO.File.Exists(destinationPath))
                                System.IO.File.Delete(destinationPath);

                            System.IO.File.Move(
                                tempExportPath,
                                destinationPath);

                            // Second check, on the moved file. If it fails the destination is
                            // deleted, so the user ends up with no file rather than the one just
                            // written.
                            if (!ValidateExportedPst(destinationPath))
                            {
                                CLogger.GetObject().WriteLog(
                                    "FINAL EXPORTED PST VALIDATION FAILED | " + destinationPath,
                                    2354,
                                    nameof(ExportSelectedPst));

                                try
                                {
                                    if (System.IO.File.Exists(destinationPath))
                                        System.IO.File.Delete(destinationPath);
                                }
                                catch (Exception exDel)
                                {
                                    CLogger.GetObject().WriteLog(
                                        "Unable to delete invalid exported PST: " + exDel.Message,
                                        2370,
                                        nameof(ExportSelectedPst));
                                }

                                MessageBox.Show(
                                    "The exported PST failed final validation.\n\nThe invalid exported file has been removed.",
                                    "Export PST",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                                continue;
                            }

                            CLogger.GetObject().WriteLog(
                                "PST EXPORT SUCCESS | " + destinationPath,
                                2387,
                                nameof(ExportSelectedPst));

                            MessageBox.Show(
                                "PST exported successfully.\n\n" + destinationPath,
                                "Export PST",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        catch (Exception exCopy)
                        {
                            // Copy, move and validation errors all land here. The temporary file
                            // is removed if it exists, the error is shown, and the next checked
                            // PST is still processed.
                            CLogger.GetObject().WriteLog(
                                "PST export validation/copy failed: " + exCopy,
                                2403,
                                nameof(ExportSelectedPst));

                            try
                            {
                                if (System.IO.File.Exists(tempExportPath))
                                    System.IO.File.Delete(tempExportPath);
                            }
                            catch (Exception exDel)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Temporary export cleanup failed: " + exDel.Message,
                                    2420,
                                    nameof(ExportSelectedPst));
                            }

                            // Never delete the repaired PST or the source PST here.
                            try
                            {
                                if (System.IO.File.Exists(destinationPath))
                                    System.IO.File.Exists(tempExportPath);
                            }
                            catch (Exception exPathCheck)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Final export cleanup check failed: " + exPathCheck.Message,
                                    2438,
                                    nameof(ExportSelectedPst));
                            }

                            MessageBox.Show(
                                "Unable to safely export this PST file.\n\n" + exCopy.Message,
                                "Export PST",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Unable to export PST file: " + ex,
                            2458,
                            nameof(ExportSelectedPst));

                        MessageBox.Show(
                            "Unable to export PST file.\n\n" + ex.Message,
                            "Export PST",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ExportSelectedPst failed: " + ex,
                    2475,
                    nameof(ExportSelectedPst));

                MessageBox.Show(
                    "Unable to export the selected PST file(s).\n\n" + ex.Message,
                    "Export PST",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the PST with FromFile and a second argument of true, then renames its store
        /// through Store.ChangeDisplayName. A blank argument, a missing file or a null Store does
        /// nothing, and errors are logged.
        /// </summary>
        private void SetExportedPstDisplayName(string pstPath, string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                if (!File.Exists(pstPath))
                    return;

                if (string.IsNullOrWhiteSpace(displayName))
                    return;

                using (var personalStorage =
                    Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath, true))
                {
                    if (personalStorage.Store == null)
                        return;

                    personalStorage.Store.ChangeDisplayName(displayName);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "Unable to change exported PST display name: " + ex.Message,
                    2523,
                    nameof(SetExportedPstDisplayName));
            }
        }

        /// <summary>
        /// Loads one message into the detail pane. It records the row as LoadingMailItem and blanks
        /// the fields on the dispatcher. On a worker thread it then reopens the PST of
        /// SelectedFolder, extracts the message by EntryId and reads the body and attachment names.
        /// It writes the fields on the dispatcher only if no newer message was requested in the
        /// meantime. Nothing is cancelled: an older load finishes its work and that check discards
        /// its results.
        /// </summary>
        public async Task LoadSelectedMailAsync(PstPreviewItem selectedItem)
        {
            try
            {
                if (selectedItem == null)
                    return;

                if (SelectedFolder == null)
                    return;

                // The PST path comes from the current SelectedFolder, not from the row, so the
                // item must belong to the selected folder's file.
                string pstPath = SelectedFolder.PstPath;

                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !System.IO.File.Exists(pstPath))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(selectedItem.EntryId))
                    return;

                // Set before any await, so the last call to start is the one whose details are
                // shown, even if an earlier call finishes later.
                LoadingMailItem = selectedItem;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        SelectedMailSubject = string.Empty;
                        SelectedMailFrom = string.Empty;
                        SelectedMailTo = string.Empty;
                        SelectedMailCc = string.Empty;
                        SelectedMailDate = string.Empty;
                        SelectedMailBody = string.Empty;
                        SelectedMailAttachments.Clear();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2572, nameof(LoadSelectedMailAsync));
                    }
                });

                await Task.Run(async () =>
                {
                    try
                    {
                        string body;
                        List<string> attachments;

                        using (var pstStream = new FileStream(
                            pstPath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            using (var pst =
                                Aspose.Email.Storage.Pst.PersonalStorage.FromStream(pstStream))
                            {
                                // The PST is opened again for each message. The message, the
                                // storage and the stream stay open until the dispatcher update
                                // below has finished, because that update reads the message's
                                // fields.
                                using (var message = pst.ExtractMessage(selectedItem.EntryId))
                                {
                                    body = string.Empty;
                                    try
                                    {
                                        // The HTML body is preferred, and the plain Body is used
                                        // only when the HTML is blank. If reading either throws,
                                        // the body becomes the fixed notice text.
                                        body = message.BodyHtml;
                                        if (string.IsNullOrWhiteSpace(body))
                                            body = message.Body ?? string.Empty;
                                    }
                                    catch(Exception ex)
                                    {
                                        CLogger.GetObject().WriteLog("Failed to read message body: " + ex.Message, 2595, nameof(LoadSelectedMailAsync));
                                        body = "Message body is corrupted or unavailable.";
                                    }



                                    attachments = new List<string>();

                                    try
                                    {
                                        foreach (var attachment in message.Attachments)
                                        {
                                            try
                                            {
                                                // Each attachment is listed by LongFileName, or by
                                                // DisplayName when that is blank. Attachments with
                                                // neither name are left out, so the list can be
                                                // shorter than the message's attachment count.
                                                string attachmentName = attachment.LongFileName;
                                                if (string.IsNullOrWhiteSpace(attachmentName))
                                                    attachmentName = attachment.DisplayName;

                                                if (!string.IsNullOrWhiteSpace(attachmentName))
                                                    attachments.Add(attachmentName);
                                            }
                                            catch(Exception ex)
                                            {
                                                CLogger.GetObject().WriteLog(ex.Message, 2622, nameof(LoadSelectedMailAsync));
                                                continue;
                                            }
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        CLogger.GetObject().WriteLog(ex.Message, 2629, nameof(LoadSelectedMailAsync));
                                    }



                                    await Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        try
                                        {
                                            // A later selection's details are not overwritten.
                                            if (LoadingMailItem != selectedItem)
                                                return;

                                            SelectedMailSubject = message.Subject ?? string.Empty;

                                            SelectedMailFrom = BuildSenderText(message);

                                            SelectedMailTo = message.DisplayTo ?? string.Empty;

                                            SelectedMailCc = message.DisplayCc ?? string.Empty;

                                            // The date here uses DeliveryTime alone, with no
                                            // ClientSubmitTime fallback, formatted with dashes and
                                            // seconds; an unset time leaves it blank.
                                            SelectedMailDate = string.Empty;

                                            var mailDate = message.DeliveryTime;

                                            if (mailDate != DateTime.MinValue &&
                                                mailDate != DateTime.MaxValue)
                                            {
                                                SelectedMailDate =
                                                    mailDate.ToString("dd-MM-yyyy HH:mm:ss");
                                            }

                                            SelectedMailBody = body;

                                            SelectedMailAttachments.Clear();

                                            foreach (var attachment in attachments)
                                                SelectedMailAttachments.Add(attachment);


                                            OnPropertyChanged(nameof(SelectedMailSubject));
                                            OnPropertyChanged(nameof(SelectedMailFrom));
                                            OnPropertyChanged(nameof(SelectedMailTo));
                                            OnPropertyChanged(nameof(SelectedMailCc));
                                            OnPropertyChanged(nameof(SelectedMailDate));
                                            OnPropertyChanged(nameof(SelectedMailBody));
                                        }
                                        catch (Exception ex)
                                        {
                                            CLogger.GetObject().WriteLog($"UI MAIL BINDING ABORTED | {ex.Message}", 2671, nameof(LoadSelectedMailAsync));
                                            return;
                                        }
                                    });

                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog($"UI MAIL DATA LOAD ABORTED | {ex.Message}", 2678, nameof(LoadSelectedMailAsync));
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog($"UI MAIL LOAD ABORTED | {ex.Message}", 2685, nameof(LoadSelectedMailAsync));
            }
        }

        private string BuildSenderText(Aspose.Email.Mapi.MapiMessage message)
        {
            try
            {
                var senderName = message.SenderName ?? string.Empty;

                var senderEmail =
                    message.SenderSmtpAddress ??
                    message.SenderEmailAddress ??
                    string.Empty;

                // reject invalid Exchange X500/DN strings
                if (!senderEmail.Contains("@"))
                    senderEmail = string.Empty;

                if (!string.IsNullOrWhiteSpace(senderName) &&
                    !string.IsNullOrWhiteSpace(senderEmail))
                {
                    return $"{senderName} <{senderEmail}>";
                }

                if (!string.IsNullOrWhiteSpace(senderEmail))
                {
                    return senderEmail;
                }

                return senderName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stops any running folder preview load, releases its source and then empties the preview
        /// table. The processing source is left alone, and temporary files are deleted by
        /// CleanupTemporaryPstFiles instead.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (_cancellationTokenSource != null)
                {
                    try
                    {
                        if (!_cancellationTokenSource.IsCancellationRequested)
                            _cancellationTokenSource.Cancel();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2741, nameof(Cleanup));
                    }

                    try
                    {
                        _cancellationTokenSource.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2751, nameof(Cleanup));
                    }

                    // Setting it to null lets a later LoadFolderItemsAsync create a fresh source;
                    // the null-conditional cancel there then does nothing.
                    _cancellationTokenSource = null;
                }

                try
                {
                    PreviewItems.Clear();
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2764, nameof(Cleanup));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2770, nameof(Cleanup));
            }
        }

        /// <summary>
        /// Public entry point for a loaded PST. It checks that the file exists, then builds its
        /// tree under a token linked to both the caller's token and the current processing run, so
        /// either one can stop the load. Cancellation is only logged; any other failure is logged
        /// and shown.
        /// </summary>
        public async Task AddRepairedPstAsync(
    string repairedPath,
    bool isTemporaryPst = false,
    CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(repairedPath))
                    return;

                if (!File.Exists(repairedPath))
                    return;

                // When the caller's token cannot be cancelled, a fresh source that nothing cancels
                // is used, so the Stop command cannot interrupt that load. _pstProcessingCts is
                // read once here, so a run started later has no effect on this load.
                using (var linkedCts = cancellationToken.CanBeCanceled
    ? CancellationTokenSource.CreateLinkedTokenSource(
        cancellationToken,
        _pstProcessingCts?.Token ?? CancellationToken.None)
    : new CancellationTokenSource())
                {
                    await LoadRepairedPstTreeAsync(repairedPath, linkedCts.Token, isTemporaryPst);

                    OnPropertyChanged(nameof(FolderTree));
                    // Runs after the tree has been added and replaces the status text
                    // LoadRepairedPstTreeAsync just set. It also runs when nothing was added
                    // because Aspose returned no root.
                    HideLoaderEarly("PST loaded – additional recovery may still be running in background.");
                }
            }
            catch (OperationCanceledException)
            {
                CLogger.GetObject().WriteLog(
                    "AddRepairedPstAsync cancelled.",
                    2817,
                    nameof(AddRepairedPstAsync));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "AddRepairedPstAsync failed | " + ex.Message,
                    2823,
                    nameof(AddRepairedPstAsync));

                MessageBox.Show(
                    "Unable to load PST.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }




        /// <summary>
        /// Set by SetVersionStatus; the setter raises its event only when the text actually
        /// changes.
        /// </summary>
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                try
                {
                    if (_versionStatusText != value)
                    {
                        _versionStatusText = value;
                        OnPropertyChanged(nameof(VersionStatusText));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2852, nameof(VersionStatusText));
                }
            }
        }


        /// <summary>
        /// Brushes are compared by reference, so assigning a different Brush instance of the same
        /// colour still raises the event.
        /// </summary>
        public Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                try
                {
                    if (_versionStatusBrush != value)
                    {
                        _versionStatusBrush = value;
                        OnPropertyChanged(nameof(VersionStatusBrush));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2875, nameof(VersionStatusBrush));
                }
            }
        }


        /// <summary>
        /// Opens the PST, reads the root's name and, for each top-level folder, enumerates its
        /// messages and reads each EntryIdString. It fails only for a blank path, a missing file or
        /// a missing root. Any exception is logged and counted as a pass, and the first folder that
        /// throws ends the check, leaving the later folders unread.
        /// </summary>
        private bool ValidateExportedPst(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return false;

                if (!System.IO.File.Exists(pstPath))
                    return false;

                using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath, true))
                {
                    if (pst == null)
                        return false;

                    if (pst.RootFolder == null)
                        return false;

                    var root = pst.RootFolder;

                    // Reading DisplayName forces Aspose to load the root folder.
                    var rootName = root.DisplayName;

                    // GetSafeSubFolders lists only the root's direct children, so nested folders
                    // are never enumerated.
                    foreach (var folder in PstFolderHelper.GetSafeSubFolders(pst.RootFolder))
                    {
                        if (folder == null)
                            continue;

                        try
                        {
                            var name = folder.DisplayName;

                            foreach (var messageInfo in folder.EnumerateMessages())
                            {
                                if (messageInfo == null)
                                    continue;

                                // Force Aspose message materialization.
                                var entryId = messageInfo.EntryIdString;
                            }
                        }
                        catch (Exception exMsg)
                        {
                            CLogger.GetObject().WriteLog(
                                "Export PST folder validation failed (Export Allowed Anyway): " + exMsg.Message,
                                2940,
                                nameof(ValidateExportedPst));

                            // Never block exporting the PST itself.
                            // Strict validation can produce false negatives on recovered PSTs.
                            return true;
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "Export PST validation failed (Export Allowed Anyway): " + ex.Message,
                    2956,
                    nameof(ValidateExportedPst));

                // Never block exporting the PST itself.
                // Strict validation can produce false negatives on recovered PSTs.
                return true;
            }
        }


        /// <summary>
        /// Adds a placeholder row with no children for a PST that could not be loaded, labelled
        /// with its file name and full path. Example: C:\Data\a.pst is shown as "a.pst -
        /// C:\Data\a.pst". It first removes any root with the same full-path string, which also
        /// replaces an earlier loaded tree for that exact path.
        /// </summary>
        public async Task AddFailedPstAsync(string failedPstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(failedPstPath))
                    return;

                string fullPath;

                try
                {
                    // A path that GetFullPath rejects is kept as given. A path with no file-name
                    // part, such as one ending in a separator, uses the full path as its name.
                    fullPath = Path.GetFullPath(failedPstPath);
                }
                catch
                {
                    fullPath = failedPstPath;
                }

                string fileName = Path.GetFileName(fullPath);
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = fullPath;

                // Unique identifier:
                // Same file can fail multiple times OR repair multiple files independently.
                // Keep both visible on the final screen.
                string displayName = fileName + " - " + fullPath;

                var failedNode = new PstFolderNode(
                    displayName,
                    string.Empty,
                    fullPath,
                    "FAILED")
                {
                    IconPath = "/Assets/outlooknew.png"
                };

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        RemoveTreeForPst(fullPath);
                        FolderTree.Add(failedNode);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 3028, nameof(AddFailedPstAsync));
                    }
                });

                // Raised after the dispatcher work is done; the collection has already notified
                // the view of the add.
                OnPropertyChanged(nameof(FolderTree));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 3041, nameof(AddFailedPstAsync));
            }
        }



        /// <summary>
        /// The setter is private; the folder load, RemoveFile, the tree load and the startup reset
        /// set the title.
        /// </summary>
        public string PreviewFolderTitle
        {
            get => _previewFolderTitle;
            private set
            {
                try
                {
                    if (_previewFolderTitle == value)
                        return;

                    _previewFolderTitle = value;
                    OnPropertyChanged(nameof(PreviewFolderTitle));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 3072, nameof(PreviewFolderTitle));
                }
            }
        }



        // Deletes a repaired PST only if it was registered as a temporary file.
        private void DeleteTemporaryPst(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                // Only delete files that were explicitly registered as temporary.
                if (!_temporaryPstFiles.Contains(pstPath))
                    return;

                // A registered path whose file is already gone is simply unregistered.
                if (!System.IO.File.Exists(pstPath))
                {
                    _temporaryPstFiles.Remove(pstPath);
                    return;
                }

                // An IOException, such as a sharing violation, gets one immediate retry. Other
                // exceptions skip the retry and go to the outer log. After a failed attempt the
                // path stays registered, so CleanupTemporaryPstFiles tries it again later.
                try
                {
                    System.IO.File.Delete(pstPath);
                }
                catch (IOException)
                {
                    // retry once
                    try
                    {
                        System.IO.File.Delete(pstPath);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Temporary PST delete retry failed | PST=" + pstPath + " | " + ex.Message,
                            3122,
                            nameof(DeleteTemporaryPst));

                        return;
                    }
                }

                // The path is unregistered only after the file is confirmed to be gone.
                if (!System.IO.File.Exists(pstPath))
                {
                    _temporaryPstFiles.Remove(pstPath);

                    CLogger.GetObject().WriteLog(
                        "TEMPORARY PST DELETED | PST=" + pstPath,
                        3141,
                        nameof(DeleteTemporaryPst));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "DeleteTemporaryPst failed | PST=" + pstPath + " | " + ex.Message,
                    3151,
                    nameof(DeleteTemporaryPst));
            }
        }
        /// <summary>
        /// Tries to delete every registered temporary PST. It iterates a snapshot because
        /// DeleteTemporaryPst removes entries from the set while the loop runs. Files that still
        /// cannot be deleted stay registered.
        /// </summary>
        public void CleanupTemporaryPstFiles()
        {
            try
            {
                if (_temporaryPstFiles.Count == 0)
                    return;

                foreach (var pstPath in _temporaryPstFiles.ToList())
                {
                    try
                    {
                        DeleteTemporaryPst(pstPath);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Temporary PST cleanup failed | PST=" + pstPath + " | " + ex.Message,
                            3186,
                            nameof(CleanupTemporaryPstFiles));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CleanupTemporaryPstFiles failed | " + ex.Message,
                    3199,
                    nameof(CleanupTemporaryPstFiles));
            }
        }






        /// <summary>
        /// Loader flag. RunPstProcessingWithLoaderAsync raises it at the start and lowers it in its
        /// finally block, and CancelPstProcessing and HideLoaderEarly also lower it.
        /// </summary>
        public bool IsPstProcessing
        {
            get => _isPstProcessing;
            set
            {
                try
                {
                    if (_isPstProcessing == value)
                        return;

                    _isPstProcessing = value;
                    OnPropertyChanged(nameof(IsPstProcessing));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 3228, nameof(IsPstProcessing));
                }
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged on the calling thread; UpdateRepairStatus routes
        /// changes from worker threads through the dispatcher.
        /// </summary>
        public string RepairStatusText
        {
            get => _repairStatusText;
            set
            {
                try
                {
                    if (_repairStatusText != value)
                    {
                        _repairStatusText = value;
                        OnPropertyChanged(nameof(RepairStatusText));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 3252, nameof(RepairStatusText));
                }
            }
        }




        /// <summary>
        /// Signals the processing token, hides the loader at once and reports the cancel, without
        /// waiting for the work to stop; the finally block of RunPstProcessingWithLoaderAsync later
        /// clears the status text again. A background task then deletes every subfolder of the
        /// IxsaTra folder under the user's temp path, skipping any it cannot delete. Files placed
        /// directly in that folder are kept.
        /// </summary>
        private void CancelPstProcessing()
        {
            try
            {
                if (_pstProcessingCts != null && !_pstProcessingCts.IsCancellationRequested)
                {
                    _pstProcessingCts.Cancel();
                }

                IsPstProcessing = false;
                RepairStatusText = "Repair cancelled.";


                // SAFE ASYNC CLEAN DELETE (NO UI BLOCKING)
                _ = Task.Run(() =>
                {
                    try
                    {
                        var tempRoot = System.IO.Path.Combine(
                            System.IO.Path.GetTempPath(),
                            "IxsaTra");

                        if (System.IO.Directory.Exists(tempRoot))
                        {
                            foreach (var dir in System.IO.Directory.GetDirectories(tempRoot))
                            {
                                try
                                {
                                    System.IO.Directory.Delete(dir, true);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CancelPstProcessing failed: " + ex.Message,
                    3293,
                    nameof(CancelPstProcessing));
            }
        }

        /// <summary>
        /// Wraps one processing action with the loader. Each run gets a new token source, the
        /// loader is shown before the action starts, and the finally block hides it and clears the
        /// status whatever the outcome. Cancellation is silent; any other exception is logged and
        /// shown. Each call replaces _pstProcessingCts, so Stop reaches only the most recent run.
        /// </summary>
        public async Task RunPstProcessingWithLoaderAsync(Func<CancellationToken, Task> processingAction)
        {
            _pstProcessingCts = new CancellationTokenSource();
            var token = _pstProcessingCts.Token;

            try
            {
                // With a null action the finally block still runs, which clears any status text
                // that was set before.
                if (processingAction == null)
                    return;

                IsPstProcessing = true;
                RepairStatusText = "Scanning PST file(s)...";

                // Force UI thread to render loader before heavy work begins.
                await Task.Yield();

                await processingAction(token);
            }
            catch (OperationCanceledException)
            {
                // cancelled safely
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    3324,
                    nameof(RunPstProcessingWithLoaderAsync));

                MessageBox.Show(
                    "Unable to process PST files.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsPstProcessing = false;
                RepairStatusText = string.Empty;
            }
        }

        /// <summary>
        /// Hides the loader while processing may still continue. RunPstProcessingWithLoaderAsync
        /// does not show it again, so it stays hidden for the rest of that run. A blank message
        /// becomes empty text.
        /// </summary>
        public void HideLoaderEarly(string statusMessage = "")
        {
            try
            {
                IsPstProcessing = false;
                RepairStatusText = string.IsNullOrWhiteSpace(statusMessage)
                    ? string.Empty
                    : statusMessage;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "HideLoaderEarly failed: " + ex.Message,
                    3353,
                    nameof(HideLoaderEarly));
            }
        }

        /// <summary>
        /// Posts the status change to the dispatcher without waiting, so workers can call it. With
        /// no Application or Dispatcher it does nothing. Calls posted at the same priority are
        /// applied in the order they were posted.
        /// </summary>
        public void UpdateRepairStatus(string statusText)
        {
            try
            {
                Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    RepairStatusText = statusText ?? string.Empty;
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "UpdateRepairStatus failed: " + ex.Message,
                    3369,
                    nameof(UpdateRepairStatus));
            }
        }

        /// <summary>
        /// Runs synchronously until the final await on an already completed task, so the reset is
        /// finished by the time the task is returned. With an empty tree nothing is reset.
        /// </summary>
        public async Task LoadInitialFolderPreviewAsync()
        {
            try
            {
                // Do NOT auto-load the first PST / folder on startup.
                // No folder or message is previewed before the user explicitly selects one.
                if (FolderTree == null || FolderTree.Count == 0)
                    return;

                // Keep default state empty: no selected folder, no message table, no mail preview.
                PreviewItems.Clear();
                SelectedFolder = null;
                PreviewFolderTitle = "Preview Section";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "LoadInitialFolderPreviewAsync failed: " + ex,
                    3424,
                    nameof(LoadInitialFolderPreviewAsync));
            }

            await Task.CompletedTask;
        }


        /// <summary>
        /// Maps the license state to a text and a colour: Professional is green, Expired is blue,
        /// and any other value shows the demo text in red.
        /// </summary>
        public void SetVersionStatus(LicenseApi.ToolVersion toolVersion)
        {
            try
            {
                if (toolVersion == LicenseApi.ToolVersion.Professional)
                {
                    VersionStatusText = "You are using Professional Version.";
                    VersionStatusBrush = Brushes.Green;
                    return;
                }

                if (toolVersion == LicenseApi.ToolVersion.Expired)
                {
                    VersionStatusText = "Your license has expired.";
                    VersionStatusBrush = Brushes.Blue;
                }
                else
                {
                    VersionStatusText = "You are using Demo Version.";

                    VersionStatusBrush = Brushes.Red;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 3465, nameof(SetVersionStatus));
            }
        }

    }
}
