/*
 * Shows one mail item at a time from a PST file in an embedded WebBrowser, as an HTML page built
 * here: a header, an optional calendar or contact card, the sanitized body and clickable
 * attachment chips. Selecting a tree folder or a grid row leads to OpenPreviewItemAsync, which
 * lets the view model load the item, opens the PST, extracts the message by entry id and passes it
 * to BuildAsposeOutlookPreview. The finished page is written to a temp file and navigated to.
 * Attachments are saved into a per-preview folder held in _previewTempFolder, and their links use
 * a pst-attachment scheme that MailPreviewBrowser_Navigating intercepts: it either pushes an image
 * into the page through a script function or opens the file with the shell.
 * CleanupPreviewAttachments must run before each new page is built, because it deletes that folder
 * and the earlier preview pages; it also runs when the body is cleared and when the window closes.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Ganss.Xss;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using IxsaTra.loggers;
using IxsaTra.Models;
using License = LicenseApi.LicenseController;

namespace IxsaTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private MapiMessage _selectedMapiMessage;
        /// <summary>
        /// Created in the constructor and also set as DataContext. It supplies the folder tree, the
        /// preview rows, the selected folder with its PST path and the loading marker used to drop
        /// stale previews, and it handles temp PST cleanup when the window closes.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private readonly Dictionary<string, MapiAttachment> _previewAttachments = new Dictionary<string, MapiAttachment>();
        /// <summary>
        /// Emptied by every CleanupPreviewAttachments call, together with the deletion of the temp
        /// folder.
        /// </summary>
        private readonly Dictionary<string, string> _previewAttachmentFiles = new Dictionary<string, string>();
        /// <summary>
        /// Null until SavePreviewAttachment first needs it during a page build. It then holds one
        /// GUID-named folder under the temp path for the current preview. CleanupPreviewAttachments
        /// deletes the folder and sets this back to null, and the navigation handler opens an
        /// attachment path only if it lies inside the folder held here at click time.
        /// </summary>
        private string _previewTempFolder;

        // The preview page allows script, so the email's own markup loses script, event handlers
        // and script links. An element that is not allowed gives way to its content, but a script's
        // code and a title go with it; classes, inline images (data:), mail links and style sheets stay.
        private static readonly HtmlSanitizer MailHtmlSanitizer = new HtmlSanitizer
        {
            AllowedSchemes = { "data", "mailto" },
            AllowedTags = { "style" },
            AllowedAttributes = { "class" },
            KeepChildNodes = true
        };

        /// <summary>
        /// Runs once, before the shared sanitizer is first used. RemovingTag fires before a
        /// disallowed element is removed, so clearing its text at that point leaves nothing for
        /// KeepChildNodes to lift into the page. Because the handler sits on a static instance, it
        /// applies to every window that sanitizes through it.
        /// </summary>
        static MainWindow()
        {
            MailHtmlSanitizer.RemovingTag += (sender, e) =>
            {
                // HTML parsing yields lowercase local names for HTML elements, so an upper-case
                // <SCRIPT> or <TITLE> in the mail is caught by this test as well.
                if (e.Tag.LocalName is "script" or "title")
                    e.Tag.TextContent = string.Empty;
            };
        }

        /// <summary>
        /// One fixed folder under the user's temp path, shared by every preview.
        /// NavigateBrowserToHtml writes preview_&lt;guid&gt;.html pages here, and
        /// CleanupPreviewAttachments deletes every file matching that pattern.
        /// </summary>
        private static readonly string PreviewHtmlFolder = Path.Combine(Path.GetTempPath(), "IxsaTra", "HtmlPreview");

        /// <summary>
        /// The order of steps matters. InitializeComponent must come first so the named buttons
        /// exist for InitializeLicenseStatus, and the view model must exist before that call
        /// because it receives the version status. Any failure is logged and rethrown, so the
        /// window is not created half-built.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                _viewModel = new MainViewModel();
                DataContext = _viewModel;

                InitializeLicenseStatus();
                Title = CToolDetails.ToolTitle;

                // DataContext was assigned a MainViewModel just above, so this test passes. The
                // subscription lets changes to FolderTree and SelectedMailBody drive the preview.
                if (DataContext is MainViewModel mainViewModel)
                {
                    mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
                }

                // Hooking Navigating lets every click inside the preview page be inspected.
                // Attachment chips and outside links are then handled by the application instead
                // of being loaded in the control.
                if (FindName("MailPreviewBrowser") is WebBrowser browser)
                {
                    browser.Navigating += MailPreviewBrowser_Navigating;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Handled is set first because Selected is a bubbling routed event. Without it, each
        /// ancestor TreeViewItem would also see the event and could trigger its own load. Sender
        /// and DataContext are checked by type, so other items raise nothing. As an async void
        /// handler, it must catch everything itself; an escaped exception would reach the
        /// dispatcher.
        /// </summary>
        private async void FolderTreeItem_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                if (sender is not TreeViewItem treeViewItem)
                    return;

                if (treeViewItem.DataContext is not PstFolderNode folderNode)
                    return;

                // The view model replaces PreviewItems with the chosen folder's items. The first
                // of them is then shown straight away, so the preview follows the folder without a
                // row click. An empty folder makes no preview call at all.
                await _viewModel.LoadFolderItemsAsync(folderNode);

                var firstItem = _viewModel.PreviewItems.FirstOrDefault();

                if (firstItem != null)
                    await OpenPreviewItemAsync(firstItem);

            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "FolderTreeItem_Selected failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The view model loads its side of the mail first, including the LoadingMailItem marker.
        /// If another selection has started meanwhile, this call stops. Otherwise the selected
        /// folder's PST file is opened, the message is extracted by EntryId and turned into a page,
        /// and the page is navigated to. Each guard returns quietly and leaves the current page in
        /// place. Any exception replaces the page with an error page that carries the exception
        /// message.
        /// </summary>
        private async Task OpenPreviewItemAsync(PstPreviewItem selectedItem)
        {
            try
            {
                if (selectedItem == null)
                    return;

                // ALWAYS LOAD MODEL FIRST
                await _viewModel.LoadSelectedMailAsync(selectedItem);

                // A later selection has taken over the preview.
                if (_viewModel.LoadingMailItem != selectedItem)
                    return;

                if (_viewModel.SelectedFolder == null)
                    return;

                var pstPath =
                    _viewModel.SelectedFolder.PstPath;

                // The PST file must still exist on disk and the item must carry an EntryId, since
                // ExtractMessage looks the message up by that id. A blank id or a missing file
                // ends the call without changing the page.
                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !File.Exists(pstPath))
                    return;

                if (string.IsNullOrWhiteSpace(
                    selectedItem.EntryId))
                    return;

                var mailPreviewBrowser =
                    GetMailPreviewBrowser();

                if (mailPreviewBrowser == null)
                    return;

                // This must run before the page is built. Building saves attachments into a
                // freshly created temp folder, and a cleanup placed afterwards would delete the
                // files the new chips point at, along with the new page's directory.
                CleanupPreviewAttachments();

                // The storage and the message are disposed when the method returns. Everything the
                // page needs must therefore already be on disk or inside the HTML by then:
                // non-inline attachments saved to files and inline images embedded as data URIs.
                using var pst =
                    PersonalStorage.FromFile(pstPath);

                using var message =
                    pst.ExtractMessage(
                        selectedItem.EntryId);

                // ALWAYS use Aspose/Outlook layout
                string previewHtml =
                    BuildAsposeOutlookPreview(message);

                NavigateBrowserToHtml(
                    mailPreviewBrowser,
                    previewHtml);
            }
            catch (Exception ex)
            {
                // Only the message text goes to the log here. The error page is shown inside its
                // own try, so a failing browser only adds a second log line instead of escaping
                // from this method.
                CLogger
                    .GetObject()
                    .WriteLog(
                        "UI PREVIEW ABORTED | " + ex.Message);

                try
                {
                    var browser =
                        GetMailPreviewBrowser();

                    if (browser != null)
                    {
                        NavigateBrowserToHtml(
                            browser,
                            BuildPreviewErrorHtml(ex.Message));
                    }
                }
                catch (Exception browserError)
                {
                    CLogger
                        .GetObject()
                        .WriteLog(
                            "OpenPreviewItemAsync browser error: " +
                            browserError);
                }
            }
        }

        /// <summary>
        /// Shows the first item of the first root node once the view model reports a new
        /// FolderTree. Empty trees or empty item lists end quietly. The grid selection is set on
        /// the dispatcher so the row appears selected, and the item is then opened directly as
        /// well. All failures are logged.
        /// </summary>
        private async Task OpenInitialPstPreviewAsync()
        {
            try
            {
                if (_viewModel.FolderTree == null ||
                    _viewModel.FolderTree.Count == 0)
                    return;

                // First root PST node
                var rootNode =
                    _viewModel.FolderTree.FirstOrDefault();

                if (rootNode == null)
                    return;

                // Load folders/items
                await _viewModel
                    .LoadFolderItemsAsync(
                        rootNode);

                // LoadFolderItemsAsync is expected to fill PreviewItems. A null or empty list
                // means the root holds nothing to show, so no preview is attempted.
                if (_viewModel.PreviewItems == null ||
                    _viewModel.PreviewItems.Count == 0)
                    return;

                var firstItem =
                    _viewModel.PreviewItems
                        .FirstOrDefault();

                if (firstItem == null)
                    return;

                //// Dispatcher ensures UI is fully ready
                await Dispatcher.InvokeAsync(
                    () =>
                    {
                        try
                        {
                            // This runs at Loaded priority, after the grid has had a chance to lay
                            // out rows for the new items. Setting SelectedItem raises
                            // SelectionChanged, whose handler calls OpenPreviewItemAsync for the
                            // same item. A grid that cannot be found by this name is skipped.
                            var previewGrid =
                                FindName("PreviewDataGrid")
                                    as DataGrid;

                            if (previewGrid == null)
                                return;

                            previewGrid.SelectedItem =
                                firstItem;

                            previewGrid.ScrollIntoView(
                                firstItem);
                        }
                        catch (Exception ex)
                        {
                            CLogger
                                .GetObject()
                                .WriteLog(
                                    "Initial PreviewDataGrid selection failed: "
                                    + ex.Message);
                        }
                    },
                    System.Windows.Threading.DispatcherPriority.Loaded);

                //// direct load as a safety fallback
                await OpenPreviewItemAsync(firstItem);
            }
            catch (Exception ex)
            {
                // The whole exception is logged, not only its message, because this method runs
                // from a dispatcher callback with no caller to report to.
                CLogger
                    .GetObject()
                    .WriteLog(
                        "OpenInitialPstPreviewAsync failed: "
                        + ex);
            }
        }

        /// <summary>
        /// Searches the node's whole subtree for a folder named Inbox through FindFolderByName,
        /// then repeats the search from each child in order. It returns the first match found, or
        /// null when no folder in the subtree has that name or when a lookup throws.
        /// </summary>
        private PstFolderNode FindFirstPreviewFolder(
            PstFolderNode node)
        {
            try
            {
                if (node == null)
                    return null;

                // Prefer Inbox
                var inboxNode =
                    FindFolderByName(node, "Inbox");

                if (inboxNode != null)
                    return inboxNode;

                // Search children recursively
                foreach (var child in node.Children)
                {
                    var foundNode =
                        FindFirstPreviewFolder(child);

                    if (foundNode != null)
                        return foundNode;
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "FindFirstPreviewFolder failed: "
                        + ex);

                return null;
            }
        }

        /// <summary>
        /// Depth-first pre-order walk: the node itself is tested before any of its children, and
        /// children are visited in list order. The name test ignores case, so "INBOX" matches
        /// "Inbox". With duplicate names, the earliest in that order wins. A null node, or an
        /// exception such as a null Children list, gives null.
        /// </summary>
        private PstFolderNode FindFolderByName(
            PstFolderNode node,
            string folderName)
        {
            try
            {
                if (node == null)
                    return null;

                if (string.Equals(
                    node.Name,
                    folderName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return node;
                }

                foreach (var child in node.Children)
                {
                    var foundNode =
                        FindFolderByName(
                            child,
                            folderName);

                    if (foundNode != null)
                        return foundNode;
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "FindFolderByName failed: "
                        + ex);

                return null;
            }
        }

        /// <summary>
        /// Fires for every selection change in the grid, including the change
        /// OpenInitialPstPreviewAsync makes. A cleared selection or a row of another type does
        /// nothing. A real item goes through the same OpenPreviewItemAsync path as a tree
        /// selection.
        /// </summary>
        private async void PreviewDataGrid_SelectionChanged(
     object sender,
     SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is not DataGrid dataGrid)
                    return;

                if (dataGrid.SelectedItem is not PstPreviewItem selectedItem)
                    return;

                await OpenPreviewItemAsync(selectedItem);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "PreviewDataGrid_SelectionChanged failed: " + ex);
            }
        }

        /// <summary>
        /// Looks the control up by its XAML name on each call, so callers get null rather than an
        /// exception if the element is missing or is not a WebBrowser.
        /// </summary>
        private WebBrowser GetMailPreviewBrowser()
        {
            try
            {
                return FindName("MailPreviewBrowser") as WebBrowser;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds a complete HTML document as one string. The head carries fixed styles and the
        /// appendAttachmentImage script, and the body holds the header from BuildMessageHeader, a
        /// separator, a sanitized calendar or contact card, the sanitized mail body and an empty
        /// container that the script fills later. A null message gives the blank page, and any
        /// failure gives the error page.
        /// </summary>
        private string BuildAsposeOutlookPreview(MapiMessage message)
        {
            try
            {
                if (message == null)
                    return BuildEmptyMailHtml();

                var html = new StringBuilder();

                html.Append(
                    "<!DOCTYPE html>\r\n");

                // Mark-of-the-Web comment. The IE-based WebBrowser uses it to treat the local file
                // as internet-zone content instead of local-machine content, where script in a
                // local page would be held back.
                html.Append(
                    "<!-- saved from url=(0014)about:internet -->\r\n");

                html.Append(
                    "<html>");

                html.Append("<head>");

                html.Append(
                    "<meta charset=\"utf-8\">");

                // Asks the IE engine behind WebBrowser for its newest document mode. Flexbox, gap,
                // overflow-wrap and the scrollIntoView options used below depend on a modern mode
                // rather than a legacy one.
                html.Append(
                    "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");

                html.Append("<style>");

                html.Append(
                    "*{box-sizing:border-box;}");

                html.Append(
                    "html,body{margin:0;padding:0;width:100%;min-height:100%;background:#ffffff;}");

                html.Append(
                    "body{font-family:'Segoe UI',Arial,sans-serif;font-size:13px;color:#202020;word-wrap:break-word;overflow-wrap:anywhere;}");

                html.Append(
                    ".mail-container{width:100%;background:#ffffff;}");

                html.Append(
                    ".mail-header{padding:18px 20px 12px 20px;background:#ffffff;}");

                html.Append(
                    ".subject{font-size:20px;font-weight:600;color:#202020;margin-bottom:12px;line-height:1.35;word-break:break-word;}");

                html.Append(
                    ".header-row{display:flex;margin:4px 0;line-height:1.45;}");

                html.Append(
                    ".header-label{width:60px;min-width:60px;font-weight:600;color:#666666;}");

                html.Append(
                    ".header-value{flex:1;color:#202020;word-break:break-word;overflow-wrap:anywhere;}");

                html.Append(
                    ".separator{height:1px;background:#dddddd;margin:0;}");

                html.Append(
                    ".attachments{display:flex;flex-wrap:wrap;gap:7px;margin-top:12px;}");

                html.Append(
                    ".attachment{display:inline-block;padding:7px 11px;border:1px solid #d5d5d5;border-radius:8px;background:#fafafa;color:#0078d4;text-decoration:none;font-size:12px;cursor:pointer;}");

                html.Append(
                    ".attachment:hover{background:#eef6fc;}");

                html.Append(
                    ".mail-body{padding:18px 20px 40px 20px;background:#ffffff;font-size:13px;line-height:1.55;word-wrap:break-word;overflow-wrap:anywhere;}");

                // The !important flags let these rules win over width and height set in the mail's
                // own markup, so large images shrink to the preview's width.
                html.Append(
                    ".mail-body img{max-width:100% !important;height:auto !important;}");

                html.Append(
                    ".mail-body table{max-width:100%;border-collapse:collapse;}");

                html.Append(
                    ".mail-body td,.mail-body th{word-break:break-word;overflow-wrap:anywhere;}");

                html.Append(
                    ".mail-body a{color:#0078d4;text-decoration:underline;cursor:pointer;}");

                html.Append(
                    ".mail-body pre{white-space:pre-wrap;word-break:break-word;}");

                html.Append(
                    ".mail-body blockquote{max-width:100%;overflow-wrap:anywhere;}");

                html.Append(
                    ".calendar-card{margin:30px 20px 18px 20px;padding:15px;border:1px solid #dddddd;border-radius:0px;background:#fafafa;}");

                html.Append(
                    ".calendar-row{margin:7px 0;}");

                html.Append(
                    ".calendar-label{font-weight:600;color:#666666;}");

                html.Append(
                    ".contact-card{margin:30px 20px 18px 20px;padding:18px;border:1px solid #dddddd;border-radius:0px;background:#fafafa;}");

                html.Append(
                    ".contact-row{margin:7px 0;}");

                html.Append(
                    ".attachment-preview-container{width:100%;background:#ffffff;}");

                html.Append(
                    ".attachment-preview{margin:0 20px 25px 20px;padding:15px;border-top:1px solid #dddddd;background:#ffffff;}");

                html.Append(
                    ".attachment-preview-title{font-size:14px;font-weight:600;color:#555555;margin-bottom:12px;}");

                html.Append(
                    ".attachment-preview-image{padding:10px;background:#fafafa;border:1px solid #dddddd;text-align:left;overflow:auto;}");

                html.Append(
                    ".attachment-preview-image img{max-width:100%;height:auto;display:block;}");

                html.Append("</style>");

                // ShowImageAttachment calls appendAttachmentImage by name through InvokeScript.
                // The function name and its two arguments (a data URI and a file name) must stay
                // in step with that call.
                html.Append("<script>");

                html.Append("function appendAttachmentImage(dataUri, fileName) {");

                html.Append("var container = document.getElementById('attachment-preview-container');");
                html.Append("if (!container) return;");

                // The container is emptied first, so it holds at most one attachment preview;
                // clicking a second image replaces the first.
                html.Append("container.innerHTML = '';");

                html.Append("var wrapper = document.createElement('div');");
                html.Append("wrapper.className = 'attachment-preview';");

                html.Append("if (fileName && fileName.trim() !== '') {");

                html.Append("var title = document.createElement('div');");
                html.Append("title.className = 'attachment-preview-title';");
                // innerText puts the file name in as plain text, so a name containing markup
                // characters is not parsed as HTML.
                html.Append("title.innerText = 'Attachment Preview: ' + fileName;");

                html.Append("wrapper.appendChild(title);");

                html.Append("}");

                html.Append("var imageContainer = document.createElement('div');");
                html.Append("imageContainer.className = 'attachment-preview-image';");

                html.Append("var image = document.createElement('img');");
                html.Append("image.src = dataUri;");
                html.Append("image.alt = fileName || '';");

                html.Append("imageContainer.appendChild(image);");

                html.Append("wrapper.appendChild(imageContainer);");
                html.Append("container.appendChild(wrapper);");

                // Brings the new preview into view, since it is appended after the mail body and
                // may lie below the visible area.
                html.Append("wrapper.scrollIntoView({behavior:'smooth',block:'nearest'});");

                html.Append("}");

                html.Append("</script>");

                html.Append("</head>");

                html.Append("<body>");

                html.Append(
                    "<div class=\"mail-container\">");

                html.Append(
                    BuildMessageHeader(message));

                html.Append(
                    "<div class=\"separator\"></div>");

                // The calendar or contact card is passed through the same sanitizer as the body. A
                // calendar card contains the appointment's own HTML body, so it needs the same
                // treatment; the header is built from encoded text and is not sanitized.
                html.Append(
                    MailHtmlSanitizer.Sanitize(BuildSpecialItemPreview(message)));

                html.Append(
                    "<div class=\"mail-body\">");

                // A calendar item's body is already shown in its calendar card.
                if (message.SupportedType != MapiItemType.Calendar)
                    html.Append(
                        MailHtmlSanitizer.Sanitize(GetBestMessageBody(message)));

                html.Append(
                    "</div>");

                // The id must match the getElementById call in appendAttachmentImage; renaming
                // either breaks image previews without an error.
                html.Append(
                    "<div id=\"attachment-preview-container\" class=\"attachment-preview-container\">");

                html.Append(
                    "</div>");

                html.Append(
                    "</div>");

                html.Append(
                    "</body>");

                html.Append(
                    "</html>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "BuildAsposeOutlookPreview failed: " + ex);

                // Failures deep in the build end up here; the user sees the error page instead of
                // a blank or partial preview.
                return BuildPreviewErrorHtml(
                    ex.Message);
            }
        }

        /// <summary>
        /// Reads the saved attachment, turns it into a data URI and hands it to
        /// appendAttachmentImage in the current page. It is reached from image chips only. A blank
        /// path, a missing file or a zero-length file does nothing, and any failure, including a
        /// page without the script, is logged.
        /// </summary>
        private void ShowImageAttachment(
    string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                    filePath))
                    return;

                if (!File.Exists(filePath))
                    return;

                var fileBytes =
                    File.ReadAllBytes(
                        filePath);

                if (fileBytes.Length == 0)
                    return;

                var extension =
                    Path.GetExtension(
                        filePath)
                    .ToLowerInvariant();

                string base64;
                string mimeType;

                // WebP requires conversion
                if (extension == ".webp")
                {
                    // WebP bytes are decoded with Aspose.Imaging and re-encoded as PNG in memory,
                    // so the data URI always carries PNG data in this branch. The streams and the
                    // image are disposed when the block ends.
                    using var webpStream =
                        new MemoryStream(
                            fileBytes);

                    using var image =
                        Aspose.Imaging.Image.Load(
                            webpStream);

                    using var pngStream =
                        new MemoryStream();

                    var pngOptions =
                        new Aspose.Imaging.ImageOptions.PngOptions();

                    image.Save(
                        pngStream,
                        pngOptions);

                    base64 =
                        Convert.ToBase64String(
                            pngStream.ToArray());

                    mimeType =
                        "image/png";
                }
                else
                {
                    base64 =
                        Convert.ToBase64String(
                            fileBytes);

                    // A subset of GetMimeType. Extensions outside this table, for example ".svg",
                    // are labelled application/octet-stream.
                    mimeType =
                        extension switch
                        {
                            ".jpg" => "image/jpeg",
                            ".jpeg" => "image/jpeg",
                            ".png" => "image/png",
                            ".gif" => "image/gif",
                            ".bmp" => "image/bmp",
                            ".tif" => "image/tiff",
                            ".tiff" => "image/tiff",

                            _ => "application/octet-stream"
                        };
                }

                // The data URI is the MIME type plus the Base64 form of the bytes. Three bytes
                // 0x41 0x42 0x43 in a .png file, for example, give "data:image/png;base64,QUJD".
                var dataUri =
                    $"data:{mimeType};base64,{base64}";

                var fileName =
                    Path.GetFileName(
                        filePath)
                    ?? string.Empty;

                var browser =
                    GetMailPreviewBrowser();

                if (browser == null)
                    return;

                // InvokeScript needs the page that defines appendAttachmentImage to be loaded. On
                // the blank, empty or error pages the call throws and the catch below logs it.
                browser.InvokeScript(
    "appendAttachmentImage",
    dataUri,
    fileName);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "ShowImageAttachment failed: "
                        + ex);
            }
        }


        /// <summary>
        /// Builds the header block: encoded subject, then From, To, Cc and Bcc rows, an optional
        /// date row, and the attachment chips. Rows with blank values are left out by
        /// BuildHeaderRow. Building the chips also saves each non-inline attachment to disk. Any
        /// failure yields an empty header.
        /// </summary>
        private string BuildMessageHeader(
            MapiMessage message)
        {
            try
            {
                var html = new StringBuilder();

                html.Append(
                    "<div class=\"mail-header\">");

                html.Append(
                    "<div class=\"subject\">");

                html.Append(
                    HtmlEncode(message.Subject));

                html.Append(
                    "</div>");

                html.Append(
                    BuildHeaderRow(
                        "From:",
                        BuildSenderTextForPreview(
                            message)));

                html.Append(
                    BuildHeaderRow(
                        "To:",
                        message.DisplayTo));

                html.Append(
                    BuildHeaderRow(
                        "Cc:",
                        message.DisplayCc));

                html.Append(
                    BuildHeaderRow(
                        "Bcc:",
                        message.DisplayBcc));

                // DeliveryTime is used unless it holds DateTime.MinValue or MaxValue, which mark
                // an unset time. Then ClientSubmitTime is tried, and if both are unset the Date
                // row is omitted. ToLocalTime treats an Unspecified kind as UTC. The custom format
                // puts the day first with a 24-hour clock, and '/' and ':' take the current
                // culture's separators.
                var mailDate =
                    message.DeliveryTime;

                if (mailDate == DateTime.MinValue ||
                    mailDate == DateTime.MaxValue)

                    mailDate =
                        message.ClientSubmitTime;

                if (mailDate != DateTime.MinValue &&
                    mailDate != DateTime.MaxValue)
                {
                    html.Append(
                        BuildHeaderRow(
                            "Date:",
                            mailDate
                                .ToLocalTime()
                                .ToString(
                                    "dd/MM/yyyy HH:mm:ss")));
                }

                // Calling this saves attachments into the preview folder as a side effect. When it
                // returns blank, no attachments wrapper div is written at all.
                var attachmentLinks =
                    BuildAttachmentLinks(
                        message);

                if (!string.IsNullOrWhiteSpace(
                    attachmentLinks))
                {
                    html.Append(
                        "<div class=\""
                        + "attachments\">"
                    );

                    html.Append(
                        attachmentLinks);

                    html.Append(
                        "</div>");
                }

                html.Append(
                    "</div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "BuildMessageHeader failed: " + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// The label is encoded and the value goes through ConvertAddressesToHtml, which encodes it
        /// and links any mail addresses in it. A null or whitespace value yields an empty string,
        /// which is how missing header fields disappear.
        /// </summary>
        private string BuildHeaderRow(
    string label,
    string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return string.Empty;

                return
                    "<div class=\"header-row\">"
                        + "<div class=\"header-label\">"
                        + HtmlEncode(label)
                        + "</div>"
                        + "<div class=\"header-value\">"
                        + ConvertAddressesToHtml(
                            value)
                        + "</div>"
                    + "</div>";
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(ex.ToString());

                return string.Empty;
            }
        }

        /// <summary>
        /// Builds "Name &lt;address&gt;" when both parts are present, otherwise whichever part
        /// exists, or an empty string. The ?? chain only moves on when a value is null, so an empty
        /// SenderSmtpAddress stops it. For example, name "Sales Team" with an address lacking '@'
        /// gives just "Sales Team".
        /// </summary>
        private string BuildSenderTextForPreview(
    MapiMessage message)
        {
            try
            {
                string displayName =
                    message.SenderName ?? string.Empty;

                string emailAddress =
                    message.SenderSmtpAddress
                    ?? message.SenderEmailAddress
                    ?? string.Empty;

                // Reject Exchange DN format:
                // /o=ExchangeLabs/ou=Exchange Administrative Group...
                if (!emailAddress.Contains("@"))
                    emailAddress = string.Empty;

                if (!string.IsNullOrWhiteSpace(displayName) &&
                    !string.IsNullOrWhiteSpace(emailAddress))
                {
                    return
                        displayName +
                        " <" +
                        emailAddress +
                        ">";
                }

                if (!string.IsNullOrWhiteSpace(displayName))
                    return displayName;

                return emailAddress;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(ex.ToString());

                return string.Empty;
            }
        }

        private string ConvertAddressesToHtml(
    string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return string.Empty;

                var encoded =
                    HtmlEncode(value);

                string pattern =
                    "([A-Z0-9._%+\\-]+@" +
                    "[A-Z0-9.\\-]+\\." +
                    "[A-Z]{2,})";

                return Regex.Replace(
                    encoded,
                    pattern,
                    match =>
                    {
                        var emailAddress =
                            match.Value;

                        return
                            "<a href=\"mailto:"
                            + emailAddress
                            + "\">"
                            + emailAddress
                            + "</a>";
                    },
                    RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());

                return HtmlEncode(value);
            }
        }

        private string BuildAttachmentLinks(
    MapiMessage message)
        {
            try
            {
                if (message.Attachments == null ||
                    message.Attachments.Count == 0)
                    return string.Empty;

                var html = new StringBuilder();

                foreach (var attachment in
                    message.Attachments)
                {
                    try
                    {
                        // Skip inline images,
                        // embedded images,
                        // and resource attachments

                        if (attachment.IsInline)
                        {
                            continue;
                        }

                        string attachmentFileName =
                            GetAttachmentFileName(
                                attachment);

                        string attachmentPath =
                            SavePreviewAttachment(
                                attachment,
                                attachmentFileName);

                        if (string.IsNullOrWhiteSpace(
                            attachmentPath))
                            continue;

                        if (!File.Exists(
                            attachmentPath))
                            continue;

                        // EscapeDataString turns ':' and '\' into %3A and %5C, so the whole local
                        // path becomes one segment after the type. MailPreviewBrowser_Navigating
                        // splits at the first '/' and unescapes this segment back into the path.
                        var attachmentUrl =
                            Uri.EscapeDataString(
                                attachmentPath);

                        var extension =
                            Path.GetExtension(
                                attachmentFileName)
                            .ToLowerInvariant();

                        // The type is chosen from the extension of the attachment's name. It
                        // includes .webp and .tif/.tiff, which ShowImageAttachment converts or
                        // maps, so these open inside the page while every other file goes to the
                        // shell.
                        string attachmentType =
                            extension == ".jpg" ||
                            extension == ".jpeg" ||
                            extension == ".png" ||
                            extension == ".gif" ||
                            extension == ".bmp" ||
                            extension == ".webp" ||
                            extension == ".tif" ||
                            extension == ".tiff"
                            ? "image"
                            : "file";

                        html.Append(
                            "<a class=\"attachment\" "
                            + "href=\"pst-attachment://"
                            + attachmentType
                            + "/"
                            + attachmentUrl
                            + "\">"
                        );

                        html.Append("📎 ");

                        html.Append(
                            HtmlEncode(
                                attachmentFileName));

                        html.Append("</a>");
                    }
                    catch (Exception attachmentError)
                    {
                        CLogger
                            .GetObject()
                            .WriteLog(
                                "Attachment preview failed: "
                                + attachmentError);
                    }
                }

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "BuildAttachmentLinks failed: "
                        + ex);

                return string.Empty;
            }
        }
        /// <summary>
        /// Tries LongFileName, then FileName, then DisplayName, taking the first that is not blank,
        /// and falls back to "Attachment". Path.GetFileName then drops any directory part, so
        /// "docs\\a.txt" becomes "a.txt". If anything throws, "Attachment" is returned.
        /// </summary>
        private string GetAttachmentFileName(
    MapiAttachment attachment)
        {
            try
            {
                var fileName =
                    attachment.LongFileName;

                if (string.IsNullOrWhiteSpace(
                    fileName))
                {
                    fileName =
                        attachment.FileName;
                }

                if (string.IsNullOrWhiteSpace(
                    fileName))
                {
                    fileName =
                        attachment.DisplayName;
                }

                if (string.IsNullOrWhiteSpace(
                    fileName))
                {
                    fileName =
                        "Attachment";
                }

                return Path.GetFileName(
                    fileName);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());

                return "Attachment";
            }
        }

        /// <summary>
        /// Creates the preview folder on first use, as &lt;temp&gt;\IxsaTra\Preview\&lt;32 hex
        /// GUID&gt;, and saves the attachment inside it. Each file gets its own GUID prefix, so two
        /// attachments both named "a.pdf" do not overwrite each other. Returns the saved path, or
        /// an empty string when the attachment is null, the save fails or no file appears
        /// afterwards.
        /// </summary>
        private string SavePreviewAttachment(
    MapiAttachment attachment,
    string fileName)
        {
            try
            {
                if (attachment == null)
                    return string.Empty;

                if (string.IsNullOrWhiteSpace(
    _previewTempFolder))
                {
                    _previewTempFolder =
                        Path.Combine(
                            Path.GetTempPath(),
                            "IxsaTra",
                            "Preview",
                            Guid.NewGuid().ToString("N"));

                    Directory.CreateDirectory(
                        _previewTempFolder);
                }

                // The name is reduced to its last path part again, since callers pass names from
                // several sources. A name that ends in a separator reduces to an empty string and
                // is replaced with "Attachment" below.
                string safeFileName =
                    Path.GetFileName(fileName);

                if (string.IsNullOrWhiteSpace(
                    safeFileName))
                {
                    safeFileName =
                        "Attachment";
                }

                string tempPath =
                    Path.Combine(
                        _previewTempFolder,
                        Guid.NewGuid().ToString("N") +
                        "_" +
                        safeFileName);



                attachment.Save(
                    tempPath);

                if (!File.Exists(
                    tempPath))
                    return string.Empty;

                return tempPath;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "SavePreviewAttachment failed: " + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Converts the MAPI message to a MailMessage and saves it as HTML into memory. Text in
        /// angle brackets that starts like an Exchange legacy address (/o=, /ou= or EX:), whether
        /// written raw or as entities, is removed. Only the inner content of the first body element
        /// is returned, or the whole HTML when there is none. Null input or any failure gives an
        /// empty string.
        /// </summary>
        private string GetAsposeRenderedHtmlBody(
    MapiMessage message)
        {
            try
            {
                if (message == null)
                    return string.Empty;

                var conversionOptions =
                    new Aspose.Email.Mapi.MailConversionOptions();

                var mailMessage =
                    message.ToMailMessage(
                        conversionOptions);

                mailMessage.PreferredTextEncoding =
                    Encoding.UTF8;

                var htmlOptions =
                    new Aspose.Email.HtmlSaveOptions();

                htmlOptions.ResourceRenderingMode =
                    Aspose.Email.ResourceRenderingMode.SaveToFile;

                using (var stream =
                    new MemoryStream())
                {
                    mailMessage.Save(
                        stream,
                        htmlOptions);

                    // The stream was left at its end by Save, so it is moved back to the start
                    // before reading; otherwise the reader would return an empty string.
                    stream.Position = 0;

                    using var reader =
                        new StreamReader(
                            stream,
                            Encoding.UTF8);

                    string html =
                        reader.ReadToEnd();

                    // remove gibberish LegacyDN
                    html =
                        Regex.Replace(
                            html,
                            @"(?:<|&lt;)\s*(?:/o=|/ou=|EX:).*?(?:>|&gt;)",
                            "",
                            RegexOptions.IgnoreCase);

                    // The lazy group with Singleline stops at the first closing body tag and lets
                    // the content span lines, so only the part between the body tags is placed
                    // inside the preview's own mail-body div.
                    var bodyMatch =
                        Regex.Match(
                            html,
                            @"<body[^>]*>(.*?)</body>",
                            RegexOptions.IgnoreCase |
                            RegexOptions.Singleline);

                    if (bodyMatch.Success)
                    {
                        return bodyMatch.Groups[1].Value;
                    }

                    return html;
                }
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "GetAsposeRenderedHtmlBody failed: " + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Picks the richest body available. The converted HTML comes first, then the raw HTML
        /// body, then the plain text. Each HTML form gets inline images embedded and bare URLs
        /// linked. Plain text is encoded, its line breaks become &lt;br/&gt; and its URLs are
        /// linked. Null input, an empty message or a failure gives an empty string.
        /// </summary>
        private string GetBestMessageBody(
    MapiMessage message)
        {
            try
            {
                if (message == null)
                    return string.Empty;

                // FIRST: try the HTML body rendered by Aspose.
                var asposeHtml =
                    GetAsposeRenderedHtmlBody(
                        message);

                if (!string.IsNullOrWhiteSpace(
                    asposeHtml))
                {
                    asposeHtml =
                        ReplaceInlineImages(
                            asposeHtml,
                            message);

                    asposeHtml =
                        MakeUrlsClickable(
                            asposeHtml);

                    return asposeHtml;
                }

                // FALLBACK 1: original MAPI HTML body.
                string html =
                    message.BodyHtml;

                if (!string.IsNullOrWhiteSpace(html))
                {
                    html =
                        ReplaceInlineImages(
                            html,
                            message);

                    html =
                        MakeUrlsClickable(
                            html);

                    return html;
                }

                // LAST FALLBACK: plain text
                var text =
                    message.Body ?? string.Empty;

                if (string.IsNullOrWhiteSpace(
                    text))
                    return string.Empty;

                text =
                    HtmlEncode(text);

                // "\r\n" is replaced before "\n" and "\r". Otherwise one Windows line break would
                // turn into two <br/> tags.
                text =
                    text.Replace(
                        "\r\n",
                        "<br/>");

                text =
                    text.Replace(
                        "\n",
                        "<br/>");

                text =
                    text.Replace(
                        "\r",
                        "<br/>");

                return
                    MakeUrlsClickable(
                        text);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "GetBestMessageBody failed: "
                        + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Rewrites every quoted img src that names one of the message's attachments into a data
        /// URI, so images still show after the PST is closed. The groups hold the attributes before
        /// src, the quote, the src value and the rest of the tag. An unquoted src does not match.
        /// Images already given as data:image/ URIs, unmatched sources and any per-image failure
        /// keep their original tag.
        /// </summary>
        private string ReplaceInlineImages(
    string html,
    MapiMessage message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                    html))
                    return html;

                if (message == null)
                    return html;

                if (message.Attachments == null ||
                    message.Attachments.Count == 0)
                    return html;

                string pattern =
                    "<img\\b([^>]*?)\\bsrc\\s*=\\s*" +
                    "(['\"])(.*?)\\2([^>]*)>";

                return Regex.Replace(
                    html,
                    pattern,
                    match =>
                    {
                        try
                        {
                            string beforeSrc =
                                match.Groups[1].Value;

                            string quote =
                                match.Groups[2].Value;

                            string imageSource =
                                match.Groups[3].Value;

                            string afterSrc =
                                match.Groups[4].Value;

                            string src =
                                System.Net.WebUtility
                                    .HtmlDecode(
                                        imageSource)
                                    .Trim();

                            if (src.StartsWith(
                                "data:image/",
                                StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                return match.Value;
                            }

                            // Find matching attachment
                            var attachment =
                                FindInlineAttachment(
                                    message,
                                    src);

                            if (attachment == null)
                                return match.Value;

                            // BinaryData is preferred. Any exception reading it is swallowed so
                            // the saved-file route below can still be tried.
                            byte[] fileBytes = null;

                            try
                            {
                                if (attachment.BinaryData != null &&
                                    attachment.BinaryData.Length > 0)
                                {
                                    fileBytes =
                                        attachment.BinaryData;
                                }
                            }
                            catch
                            {
                            }

                            // Fall back to the attachment saved on disk.
                            if (fileBytes == null ||
                                fileBytes.Length == 0)
                            {
                                // The fallback saves the attachment into the preview folder, so
                                // inline images can leave files there as well. They are deleted
                                // with the folder at the next cleanup.
                                string saveFileName =
                                    GetAttachmentFileName(
                                        attachment);

                                string savedPath =
                                    SavePreviewAttachment(
                                        attachment,
                                        saveFileName);

                                if (!string.IsNullOrWhiteSpace(
                                        savedPath) &&
                                    File.Exists(
                                        savedPath))
                                {
                                    fileBytes =
                                        File.ReadAllBytes(
                                            savedPath);
                                }
                            }

                            if (fileBytes == null ||
                                fileBytes.Length == 0)
                                return match.Value;

                            // Determine MIME type
                            string extension =
                                Path.GetExtension(
                                    GetAttachmentFileName(
                                        attachment))
                                .ToLowerInvariant();

                            // The MIME type comes from the attachment's own name, not from the src
                            // text. A name without a known image extension yields
                            // application/octet-stream.
                            string mimeType =
                                GetMimeType(
                                    extension);

                            byte[] renderBytes =
                                fileBytes;

                            // HTML browsers do NOT support WebP
                            if (extension == ".webp")
                            {
                                // If the conversion fails, ConvertWebPToPng returns the original
                                // bytes.
                                renderBytes =
                                    ConvertWebPToPng(
                                        fileBytes);

                                mimeType =
                                    "image/png";
                            }

                            string base64 =
                                Convert.ToBase64String(
                                    renderBytes);

                            string newImageSource =
                                "data:"
                                + mimeType
                                + ";base64,"
                                + base64;

                            // The tag is rebuilt from its captured parts. Spacing around '=' in
                            // the original src is not kept, and all other attributes stay as
                            // written.
                            return
                                "<img"
                                + beforeSrc
                                + "src="
                                + quote
                                + newImageSource
                                + quote
                                + afterSrc
                                + ">";
                        }
                        catch (Exception ex)
                        {
                            CLogger
                                .GetObject()
                                .WriteLog(
                                    "HTML image replacement failed: " +
                                    ex);

                            return match.Value;
                        }
                    },
                    RegexOptions.IgnoreCase |
                    RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "ReplaceInlineImages failed: "
                        + ex);

                return html;
            }
        }

        /// <summary>
        /// Matches an img src against each attachment in list order, and the first attachment that
        /// passes any test wins. The tests are: content id, then content location (exact, without
        /// the query string, or the same file name), then attachment file name (same name, or a
        /// suffix that starts at a path separator). A blank source, a null message or a null list
        /// gives null. One attachment's failure is logged and the loop goes on.
        /// </summary>
        private MapiAttachment FindInlineAttachment(
    MapiMessage message,
    string imageSource)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                    imageSource))
                    return null;

                if (message == null)
                    return null;

                if (message.Attachments == null)
                    return null;

                string source =
                    System.Net.WebUtility
                        .HtmlDecode(
                            imageSource)
                        .Trim();

                source =
                    source.Trim(
                        new[] { '"', '\'', ' ' });

                string sourceWithoutQuery =
                    source;

                // The query string is cut off for the later tests, so "img/logo.png?v=2" is
                // compared as "img/logo.png".
                int queryIndex =
                    sourceWithoutQuery.IndexOf(
                        '?');

                if (queryIndex >= 0)
                {
                    sourceWithoutQuery =
                        sourceWithoutQuery.Substring(
                            0,
                            queryIndex);
                }

                string sourceFileName =
                    string.Empty;

                try
                {
                    if (Uri.TryCreate(
                        sourceWithoutQuery,
                        UriKind.Absolute,
                        out Uri sourceUri))
                    {
                        sourceFileName =
                            Path.GetFileName(
                                sourceUri.LocalPath);
                    }
                    else
                    {
                        sourceFileName =
                            Path.GetFileName(
                                sourceWithoutQuery);
                    }
                }
                catch
                {
                    sourceFileName =
                        Path.GetFileName(
                            sourceWithoutQuery);
                }

                foreach (var attachment in
                    message.Attachments)
                {
                    try
                    {
                        string contentId =
                            attachment
                                .GetPropertyString(
                                    MapiPropertyTag
                                        .PR_ATTACH_CONTENT_ID)
                            ?? string.Empty;

                        string contentLocation =
                            attachment
                                .GetPropertyString(
                                    MapiPropertyTag
                                        .PR_ATTACH_CONTENT_LOCATION)
                            ?? string.Empty;

                        string fileName =
                            GetAttachmentFileName(
                                attachment);

                        // Both sides lose their angle brackets, and the source also loses a
                        // leading "cid:". For example "cid:<Logo@X>" and a content id "<logo@x>"
                        // both reduce to the same text when case is ignored, so they match.
                        if (!string.IsNullOrWhiteSpace(
                            contentId))
                        {
                            string cleanContentId =
                                contentId.Trim();

                            cleanContentId =
                                cleanContentId.Trim(
                                    new[] { '<', '>' });

                            string cleanSource =
                                source;

                            if (cleanSource
                                .StartsWith(
                                    "cid:",
                                    StringComparison
                                        .OrdinalIgnoreCase))
                            {
                                cleanSource =
                                    cleanSource.Substring(4);
                            }

                            cleanSource =
                                cleanSource.Trim(
                                    new[] { '<', '>' });

                            if (string.Equals(
                                cleanSource,
                                cleanContentId,
                                StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                return attachment;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(
                            contentLocation))
                        {
                            if (string.Equals(
                                source,
                                contentLocation,
                                StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                return attachment;
                            }

                            if (string.Equals(
                                sourceWithoutQuery,
                                contentLocation,
                                StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                return attachment;
                            }

                            string locationFileName =
                                Path.GetFileName(
                                    contentLocation);

                            // Both names must be non-blank here, so two sources that simply lack a
                            // file name are never treated as equal.
                            if (!string.IsNullOrWhiteSpace(
                                    sourceFileName) &&
                                !string.IsNullOrWhiteSpace(
                                    locationFileName) &&
                                string.Equals(
                                    sourceFileName,
                                    locationFileName,
                                    StringComparison
                                        .OrdinalIgnoreCase))
                            {
                                return attachment;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(
                            fileName))
                        {
                            if (string.Equals(
                                    sourceFileName,
                                    fileName,
                                    StringComparison
                                        .OrdinalIgnoreCase))
                            {
                                return attachment;
                            }

                            string normalizedSource =
                                source
                                .TrimStart(
                                    '/',
                                    '\\');

                            string normalizedFileName =
                                fileName
                                .TrimStart(
                                    '/',
                                    '\\');

                            // When the source is shorter than the file name, EndsWith is false and
                            // the && stops before the index is read, so no negative index is
                            // reached. Example: "pics/b3.png" against "3.png" gives 11 - 5 = 6,
                            // and index 5 holds 'b', so the test fails. "pics/3.png" gives 10 - 5
                            // = 5, and index 4 is '/', so it matches.
                            int suffixStart =
                                normalizedSource.Length -
                                normalizedFileName.Length;

                            // The suffix must be the whole name or start at a path
                            // separator, so 12.jpg does not match 2.jpg.
                            if (normalizedSource
                                .EndsWith(
                                    normalizedFileName,
                                    StringComparison
                                        .OrdinalIgnoreCase) &&
                                (suffixStart == 0 ||
                                 normalizedSource[suffixStart - 1] == '/' ||
                                 normalizedSource[suffixStart - 1] == '\\'))
                            {
                                return attachment;
                            }
                        }
                    }
                    catch (Exception attachmentError)
                    {
                        CLogger
                            .GetObject()
                            .WriteLog(
                                "FindInlineAttachment item failed: " +
                                attachmentError);
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "FindInlineAttachment failed: " +
                        ex);

                return null;
            }
        }

        /// <summary>
        /// Replaces the src of every img tag that matches one given attachment with dataUri. The
        /// tests are tried in order: the content id written as "cid:id" or "cid:&lt;id&gt;", then
        /// the exact content location, then the file name of the src. The value group excludes both
        /// quote kinds, so values containing a quote are not matched. Blank html or a blank dataUri
        /// returns the input unchanged.
        /// </summary>
        private string ReplaceImageSource(
    string html,
    string contentId,
    string contentLocation,
    string fileName,
    string dataUri)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                    html) ||
                    string.IsNullOrWhiteSpace(
                        dataUri))
                {
                    return html;
                }

                string pattern =
                    "(<img\\b[^>]*?" +
                    "\\bsrc\\s*=\\s*[\"'])" +
                    "([^\"']+)" +
                    "([\"'])";

                return Regex.Replace(
                    html,
                    pattern,
                    match =>
                    {
                        string src =
                            System.Net.WebUtility
                                .HtmlDecode(
                                    match.Groups[2]
                                        .Value)
                                .Trim();

                        bool isMatch =
                            false;

                        // ---------------------------------------------
                        // CONTENT-ID MATCH
                        // ---------------------------------------------

                        if (!string.IsNullOrWhiteSpace(
                            contentId))
                        {
                            string cidValue =
                                "cid:" + contentId;

                            string cidValue2 =
                                "cid:<" +
                                contentId +
                                ">";

                            if (string.Equals(
                                src,
                                cidValue,
                                StringComparison
                                    .OrdinalIgnoreCase) ||

                                string.Equals(
                                    src,
                                    cidValue2,
                                    StringComparison
                                        .OrdinalIgnoreCase))
                            {
                                isMatch = true;
                            }
                        }

                        // ---------------------------------------------
                        // CONTENT-LOCATION MATCH
                        // ---------------------------------------------

                        if (!isMatch &&
                            !string.IsNullOrWhiteSpace(
                                contentLocation))
                        {
                            if (string.Equals(
                                src,
                                contentLocation,
                                StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                isMatch = true;
                            }
                        }

                        // ---------------------------------------------
                        // FILENAME MATCH
                        // ---------------------------------------------

                        if (!isMatch &&
                            !string.IsNullOrWhiteSpace(
                                fileName))
                        {
                            if (string.Equals(
                                Path.GetFileName(src),
                                fileName,
                                StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                isMatch = true;
                            }
                        }

                        if (!isMatch)
                            return match.Value;

                        // Only the src value is swapped; the captured opening text up to the quote
                        // and the closing quote are kept exactly as they were.
                        return
                            match.Groups[1].Value +
                            dataUri +
                            match.Groups[3].Value;
                    },
                    RegexOptions.IgnoreCase |
                    RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "ReplaceImageSource failed: " +
                        ex);

                return html;
            }
        }

        /// <summary>
        /// Decodes the bytes with Aspose.Imaging and re-encodes them as PNG in memory. On any
        /// failure, including undecodable input, the original array is returned, so callers always
        /// get bytes back.
        /// </summary>
        private byte[] ConvertWebPToPng(
    byte[] webpData)
        {
            try
            {
                using var webpStream =
                    new MemoryStream(
                        webpData);

                using var image =
                    Aspose.Imaging.Image.Load(
                        webpStream);

                using var pngStream =
                    new MemoryStream();

                var pngOptions =
                    new Aspose.Imaging.ImageOptions.PngOptions();

                image.Save(
                    pngStream,
                    pngOptions);

                return pngStream.ToArray();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "ConvertWebPToPng failed: " +
                        ex);

                return webpData;
            }
        }
        /// <summary>
        /// Links bare http and https URLs in body HTML. The first group matches whole style blocks,
        /// whole anchors and any other tag, and returns them untouched; because matching moves left
        /// to right, URLs inside them are never reached. The lookbehind leaves a URL unlinked when
        /// it directly follows a quote, '&gt;' or '='. Blank input or a failure returns the input
        /// unchanged.
        /// </summary>
        private string MakeUrlsClickable(
    string html)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                    html))
                    return html;

                // Matches:
                // http://example.com
                // https://example.com
                //
                // Does NOT match URLs inside a tag, a style sheet or
                // a link's text:
                // href="..."
                // src="..."
                // url(...)

                string pattern =
                    "(<style\\b.*?</style>|<a\\b.*?</a>|<[^>]*>)|(?<![\"'>=])(https?://[^\\s<\"']+)";

                return Regex.Replace(
                    html,
                    pattern,
                    match =>
                    {
                        if (match.Groups[1].Success)
                            return match.Value;

                        var url =
                            match.Value.TrimEnd(
                                '.',
                                ',',
                                ';',
                                ':',
                                ')',
                                ']',
                                '}');

                        if (string.IsNullOrWhiteSpace(
                            url))
                            return match.Value;

                        // The text may already be entity-encoded.
                        string trailing =
                            match.Value.Substring(url.Length);

                        // Decoding before encoding keeps entities from doubling: "a&amp;b" decodes
                        // to "a&b" and is encoded back to "a&amp;b" in both the href and the link
                        // text.
                        url =
                            System.Net.WebUtility.HtmlDecode(url);

                        return
                            "<a href=\""
                            + HtmlEncode(url)
                            + "\">"
                            + HtmlEncode(url)
                            + "</a>"
                            + trailing;
                    },
                    RegexOptions.IgnoreCase |
                    RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());

                return html;
            }
        }

        /// <summary>
        /// Maps an image extension, in any letter case, to its MIME type. Blank or unknown
        /// extensions give application/octet-stream. Unlike ShowImageAttachment, this table also
        /// knows .webp, .svg and .ico.
        /// </summary>
        private string GetMimeType(string extension)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                    extension))
                {
                    return "application/octet-stream";
                }

                return extension
                    .ToLowerInvariant() switch
                {
                    ".jpg" => "image/jpeg",
                    ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    ".webp" => "image/webp",
                    ".svg" => "image/svg+xml",
                    ".tif" => "image/tiff",
                    ".tiff" => "image/tiff",
                    ".ico" => "image/x-icon",

                    _ => "application/octet-stream"
                };
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "GetMimeType failed: "
                        + ex);

                return "application/octet-stream";
            }
        }

        /// <summary>
        /// Calendar items get an appointment card and contact items a contact card; every other
        /// type, or any failure, gives an empty string, so the page has no card.
        /// </summary>
        private string BuildSpecialItemPreview(
    MapiMessage message)
        {
            try
            {
                if (message.SupportedType ==
                    MapiItemType.Calendar)
                {
                    return BuildCalendarPreview(
                        message);
                }

                if (message.SupportedType ==
                    MapiItemType.Contact)
                {
                    return BuildContactPreview(
                        message);
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "BuildSpecialItemPreview failed: "
                        + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Casts the converted item to MapiCalendar; a failed cast or other error gives an empty
        /// string and no card. The card holds Start, End, Location, Organizer and Attendees rows,
        /// each left out when blank, plus the appointment body. An HTML body gets inline images and
        /// links, while a plain body is encoded with its line breaks turned into &lt;br/&gt;.
        /// </summary>
        private string BuildCalendarPreview(
    MapiMessage message)
        {
            try
            {
                var calendar =
                    (MapiCalendar)
                    message.ToMapiMessageItem();

                var html =
                    new StringBuilder();

                html.Append(
                    "<div class=\"calendar-card\">");

                // =====================================================
                // Start Time
                // =====================================================

                html.Append(
                    BuildSpecialRow(
                        "Start",
                        FormatDate(
                            calendar.StartDate)));

                // =====================================================
                // End Time
                // =====================================================

                html.Append(
                    BuildSpecialRow(
                        "End",
                        FormatDate(
                            calendar.EndDate)));

                // =====================================================
                // Location
                // =====================================================

                html.Append(
                    BuildSpecialRow(
                        "Location",
                        calendar.Location ?? string.Empty));

                // =====================================================
                // Organizer
                // =====================================================

                html.Append(
                    BuildSpecialRow(
                        "Organizer",
                        GetElectronicAddressText(
                            calendar.Organizer)));

                // =====================================================
                // Attendees
                // =====================================================

                if (calendar.Attendees != null &&
                    calendar.Attendees.AppointmentRecipients != null)
                {
                    var attendees =
                        new List<string>();

                    foreach (
                        var recipient in
                        calendar.Attendees.AppointmentRecipients)
                    {
                        try
                        {
                            // The display name is preferred and the e-mail address is the
                            // fallback. Recipients with neither are left out, and one recipient's
                            // failure is logged without losing the rest of the list.
                            string name =
                                recipient.DisplayName;

                            if (string.IsNullOrWhiteSpace(name))
                            {
                                name =
                                    recipient.EmailAddress;
                            }

                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                attendees.Add(name);
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger
                                .GetObject()
                                .WriteLog(ex.ToString());
                        }
                    }

                    if (attendees.Count > 0)
                    {
                        html.Append(
                            BuildSpecialRow(
                                "Attendees",
                                string.Join(
                                    "; ",
                                    attendees)));
                    }
                }

                // =====================================================
                // Appointment Body
                // =====================================================

                string body =
                    calendar.BodyHtml;

                if (!string.IsNullOrWhiteSpace(body))
                {
                    body =
                        ReplaceInlineImages(
                            body,
                            message);

                    body =
                        MakeUrlsClickable(body);
                }
                else
                {
                    // HtmlEncode turns a null body into an empty string. Only "\r\n" and "\n" are
                    // replaced here, so a lone "\r" stays in the text.
                    body =
                        HtmlEncode(
                            calendar.Body);

                    body =
                        body.Replace(
                            "\r\n",
                            "<br/>");

                    body =
                        body.Replace(
                            "\n",
                            "<br/>");
                }

                // The separated body block is only written when the resulting body is not blank.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    html.Append(
                        "<div style=\""
                        + "margin-top:15px;"
                        + "padding-top:15px;"
                        + "border-top:1px solid #ddd;"
                        + "\">");

                    html.Append(body);

                    html.Append("</div>");
                }

                html.Append("</div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "BuildCalendarPreview failed: "
                        + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Gives "Name &lt;address&gt;" only when both exist and the address is not an Exchange
        /// legacy form, meaning it contains /o= or /ou= or starts with EX:. Otherwise the name
        /// alone is returned. With no name, a legacy address gives an empty string and any other
        /// address is returned as is; a null address gives an empty string.
        /// </summary>
        private string GetElectronicAddressText(
    MapiElectronicAddress address)
        {
            try
            {
                if (address == null)
                    return string.Empty;

                string displayName =
                    address.DisplayName;

                string emailAddress =
                    address.EmailAddress;

                bool isExchangeDn =
                    !string.IsNullOrWhiteSpace(
                        emailAddress) &&
                    (
                        emailAddress.Contains(
                            "/o=",
                            StringComparison.OrdinalIgnoreCase) ||
                        emailAddress.Contains(
                            "/ou=",
                            StringComparison.OrdinalIgnoreCase) ||
                        emailAddress.StartsWith(
                            "EX:",
                            StringComparison.OrdinalIgnoreCase)
                    );

                // =================================================
                // Best case: real display name + real email
                // =================================================

                if (!string.IsNullOrWhiteSpace(displayName) &&
                    !string.IsNullOrWhiteSpace(emailAddress) &&
                    !isExchangeDn)
                {
                    return
                        displayName +
                        " <" +
                        emailAddress +
                        ">";
                }

                // =================================================
                // Show organizer name only
                // =================================================

                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName;
                }

                // =================================================
                // Ignore raw exchange DN
                // =================================================

                if (isExchangeDn)
                    return string.Empty;

                return
                    emailAddress ??
                    string.Empty;
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(ex.ToString());

                return string.Empty;
            }
        }
        /// <summary>
        /// Casts the converted item to MapiContact and lists up to three e-mail addresses as mailto
        /// links. The card div is written even when no address is present. A failed cast or other
        /// error gives an empty string.
        /// </summary>
        private string BuildContactPreview(
    MapiMessage message)
        {
            try
            {
                var contact =
                    (MapiContact)
                    message.ToMapiMessageItem();

                var html =
                    new StringBuilder();

                html.Append(
                    "<div class=\"contact-card\">");

                if (contact.ElectronicAddresses != null)
                {
                    AddContactEmail(
                        html,
                        "Email",
                        contact.ElectronicAddresses.Email1);

                    AddContactEmail(
                        html,
                        "Email 2",
                        contact.ElectronicAddresses.Email2);

                    AddContactEmail(
                        html,
                        "Email 3",
                        contact.ElectronicAddresses.Email3);
                }

                html.Append(
                    "</div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "BuildContactPreview failed: "
                        + ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Appends one labelled mailto link. A null address or a blank EmailAddress adds nothing.
        /// The address is encoded both in the href and in the visible text, and the label reuses
        /// the calendar-label style.
        /// </summary>
        private void AddContactEmail(
    StringBuilder html,
    string label,
    MapiContactElectronicAddress address)
        {
            try
            {
                if (address == null ||
                    string.IsNullOrWhiteSpace(address.EmailAddress))
                    return;

                string emailAddress =
                    address.EmailAddress;

                html.Append(
                    "<div class=\"contact-row\">");

                html.Append(
                    "<span class=\"calendar-label\">");
                html.Append(HtmlEncode(label));
                html.Append(":</span> ");

                html.Append(
                    "<a href=\"mailto:" +
                    HtmlEncode(emailAddress) +
                    "\">");

                html.Append(
                    HtmlEncode(emailAddress));

                html.Append("</a>");

                html.Append("</div>");
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(ex.ToString());
            }
        }
        /// <summary>
        /// Builds one labelled row for the special-item cards. The value is only encoded, with no
        /// address linking as in BuildHeaderRow, and a blank value drops the row.
        /// </summary>
        private string BuildSpecialRow(
    string label,
    string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return string.Empty;

                return
                    "<div class=\"calendar-row\">"
                        + "<span class=\"calendar-label\">"
                        + HtmlEncode(label)
                        + ":</span> "
                        + HtmlEncode(value)
                    + "</div>";
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(ex.ToString());

                return string.Empty;
            }
        }

        /// <summary>
        /// DateTime.MinValue and MaxValue count as unset and give an empty string, so
        /// BuildSpecialRow omits the row. Other values are shown in local time with a 12-hour clock
        /// and the current culture's AM/PM designator; ToLocalTime treats an Unspecified kind as
        /// UTC.
        /// </summary>
        private string FormatDate(
            DateTime date)
        {
            try
            {
                if (date == DateTime.MinValue ||
                    date == DateTime.MaxValue)
                    return string.Empty;

                return date
                    .ToLocalTime()
                    .ToString(
                        "dd/MM/yyyy hh:mm tt");
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(ex.ToString());

                return string.Empty;
            }
        }

        private void MailPreviewBrowser_Navigating(
    object sender,
    NavigatingCancelEventArgs e)
        {
            try
            {
                if (e.Uri == null)
                    return;

                string url = e.Uri.AbsoluteUri;

                // ---------------------------------------------------------
                // PST Attachment Open
                // URL format:
                // pst-attachment://type/escaped-file-path
                // ---------------------------------------------------------

                if (url.StartsWith(
                    "pst-attachment://",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Cancelling comes first, so a custom-scheme URL is never handed to the
                    // browser engine, even when a later check returns early.
                    e.Cancel = true;

                    try
                    {
                        string remaining = url.Substring("pst-attachment://".Length);

                        int separatorIndex = remaining.IndexOf('/');

                        // An index of 0 or less means there is no type, or no '/' at all, so the
                        // link is ignored; navigation stays cancelled.
                        if (separatorIndex <= 0)
                            return;

                        string attachmentType = remaining.Substring(0, separatorIndex);

                        string encodedGuid = remaining.Substring(separatorIndex + 1);

                        string guid = Uri.UnescapeDataString(encodedGuid);

                        if (string.IsNullOrWhiteSpace(guid))
                            return;

                        // ---------------------------------------------
                        // Attachment path is directly the real file path
                        // ---------------------------------------------

                        string filePath = guid;

                        // A file missing from disk is reported to the user rather than logged,
                        // since a click in the page has no other visible result.
                        if (!File.Exists(filePath))
                        {
                            MessageBox.Show(
                                "The attachment file is no longer available:\n\n"
                                + filePath,
                                CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }

                        // Only show or open files saved into the preview folder
                        string previewFolder =
                            _previewTempFolder;

                        // GetFullPath resolves ".." parts before the comparison, and the added
                        // separator stops a sibling folder that shares the prefix from passing.
                        // For example, "...\Preview\abc" does not admit "...\Preview\abcd\f.pdf".
                        // A null folder, as after a cleanup, rejects every path without a message.
                        if (string.IsNullOrWhiteSpace(previewFolder) ||
                            !Path.GetFullPath(filePath).StartsWith(
                                Path.GetFullPath(previewFolder) + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        if (attachmentType.Equals(
                            "image",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            ShowImageAttachment(
                                filePath);

                            return;
                        }

                        // UseShellExecute opens the file with the application registered for its
                        // extension.
                        Process.Start(
                            new ProcessStartInfo
                            {
                                FileName = filePath,
                                UseShellExecute = true
                            });
                    }
                    catch (Exception ex)
                    {
                        CLogger
                            .GetObject()
                            .WriteLog(
                                "Unable to open attachment: "
                                + ex);

                        MessageBox.Show(
                            "Unable to open the attachment.\n\n"
                            + ex.Message,
                            CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }

                    return;
                }

                // ---------------------------------------------------------
                // External URL click
                // ---------------------------------------------------------

                if (url.StartsWith(
                    "http://",
                    StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith(
                        "https://",
                        StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith(
                        "mailto:",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // http, https and mailto links are cancelled in the control and passed to the
                    // system's default handler instead. Any other scheme, such as the file: URIs
                    // of preview pages, is left to load normally.
                    e.Cancel = true;

                    try
                    {
                        Process.Start(
                            new ProcessStartInfo
                            {
                                FileName = url,
                                UseShellExecute = true
                            });
                    }
                    catch (Exception ex)
                    {
                        CLogger
                            .GetObject()
                            .WriteLog(
                                "Unable to open link: "
                                + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "MailPreviewBrowser_Navigating failed: "
                        + ex);
            }
        }

        /// <summary>
        /// Empties the attachment map, deletes the preview folder with everything in it and sets
        /// the field to null, so the next save creates a new folder. Then every preview_*.html page
        /// is deleted, including the one on screen, so this must run before a new page is written.
        /// A failure deleting the folder is logged and the steps after it still run.
        /// </summary>
        private void CleanupPreviewAttachments()
        {
            try
            {
                _previewAttachmentFiles.Clear();

                if (!string.IsNullOrWhiteSpace(
                    _previewTempFolder))
                {
                    try
                    {
                        if (Directory.Exists(
                            _previewTempFolder))
                        {
                            Directory.Delete(
                                _previewTempFolder,
                                true);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger
                            .GetObject()
                            .WriteLog(
                                ex.ToString());
                    }
                }

                _previewTempFolder = null;

                // The preview pages written by NavigateBrowserToHtml go too.
                if (Directory.Exists(PreviewHtmlFolder))
                {
                    // A page file that cannot be deleted throws here, which ends the loop. The
                    // outer catch logs it, and the remaining pages stay until the next cleanup.
                    foreach (string page in Directory.GetFiles(PreviewHtmlFolder, "preview_*.html"))
                        File.Delete(page);
                }
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "CleanupPreviewAttachments failed: "
                        + ex);
            }
        }

        /// <summary>
        /// A null value encodes as an empty string, so callers can pass MAPI fields that may be
        /// unset without checking them first.
        /// </summary>
        private string HtmlEncode(string value)
        {
            try
            {
                return System.Net.WebUtility
                    .HtmlEncode(
                        value ?? string.Empty);
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());

                return string.Empty;
            }
        }

        /// <summary>
        /// The blank white page used when there is no message to show.
        /// </summary>
        private string BuildEmptyMailHtml()
        {
            try
            {
                return "<!DOCTYPE html>" +
                       "<html><head>" +
                       "<meta charset=\"utf-8\">" +
                       "</head><body style=\"" +
                       "margin:0;padding:20px;" +
                       "font-family:Segoe UI,Arial;" +
                       "background:white;" +
                       "color:#666;" +
                       "\"></body></html>";
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());

                return string.Empty;
            }
        }

        /// <summary>
        /// The message is encoded before it goes into the page, so exception text containing angle
        /// brackets shows as text.
        /// </summary>
        private string BuildPreviewErrorHtml(
    string message)
        {
            try
            {
                return
                    "<!DOCTYPE html>" +
                    "<html><head>" +
                    "<meta charset=\"utf-8\">" +
                    "</head><body style=\"" +
                    "margin:0;padding:20px;" +
                    "font-family:Segoe UI,Arial;" +
                    "background:white;" +
                    "color:#c62828;" +
                    "word-break:break-word;" +
                    "\">" +

                    "<b>Unable to preview this item.</b>" +
                    "<br/><br/>" +

                    HtmlEncode(message) +

                    "</body>" +
                    "</html>";
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());

                return string.Empty;
            }
        }
        /// <summary>
        /// Reacts to two view-model properties, compared by their string names, which must match
        /// the property names in the view model. A new FolderTree queues the initial preview. A
        /// SelectedMailBody that becomes blank clears the browser and the temp files. Other
        /// properties, or a non-blank body, are ignored, since the page itself comes from
        /// OpenPreviewItemAsync.
        /// </summary>
        private void MainViewModel_PropertyChanged(
            object? sender,
            PropertyChangedEventArgs e)
        {
            try
            {
                if (DataContext is not MainViewModel mainViewModel)
                    return;

                // Load initial PST preview after FolderTree is ready
                if (e.PropertyName == "FolderTree")
                {
                    // The queued call is not awaited, so this handler returns at once. Background
                    // priority lets pending layout and input work run before the preview is
                    // loaded.
                    Dispatcher.InvokeAsync(
                        async () =>
                        {
                            try
                            {
                                await OpenInitialPstPreviewAsync();
                            }
                            catch (Exception ex)
                            {
                                CLogger
                                    .GetObject()
                                    .WriteLog(
                                        "Initial PST preview failed: "
                                        + ex);
                            }
                        },
                        System.Windows.Threading.DispatcherPriority.Background);

                    return;
                }

                if (e.PropertyName != "SelectedMailBody")
                    return;

                if (!string.IsNullOrWhiteSpace(
                mainViewModel.SelectedMailBody))
                    return;

                var browser =
                    GetMailPreviewBrowser();

                if (browser != null)
                {
                    NavigateBrowserToHtml(
                        browser,
                        "<html><body></body></html>");
                }

                CleanupPreviewAttachments();
            }
            catch (Exception ex)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        ex.ToString());
            }
        }

        /// <summary>
        /// Each page is written to a new preview_&lt;guid&gt;.html file under PreviewHtmlFolder and
        /// navigated to as a file URI. Encoding.UTF8 writes a byte-order mark, which matches the
        /// page's utf-8 meta tag. If writing or navigating throws, for example when the temp folder
        /// is unwritable, the HTML is loaded with NavigateToString instead.
        /// </summary>
        private void NavigateBrowserToHtml(WebBrowser browser, string html)
        {
            try
            {
                var tempFolder = PreviewHtmlFolder;

                Directory.CreateDirectory(
                    tempFolder);

                var filePath = Path.Combine(
                    tempFolder,
                    $"preview_{Guid.NewGuid():N}.html");

                File.WriteAllText(
                    filePath,
                    html,
                    Encoding.UTF8);

                browser.Navigate(
                    new Uri(filePath));
            }
            catch
            {
                browser.NavigateToString(html);
            }
        }
        /// <summary>
        /// The view model is cleaned up before Close. Close raises Window_Closing, which asks the
        /// user to confirm. If Cleanup throws, the window is still closed.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel.Cleanup();
                Close();
            }
            catch (Exception)
            {
                Close();
            }

        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpPopup.IsOpen = true;
        }

        /// <summary>
        /// Opens the purchase link from the tool details through the shell, so the default browser
        /// shows it.
        /// </summary>
        private void btnBuynow_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.BuyNowLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.ContactLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        private void HowtoWork_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.HomeMainLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }



        /// <summary>
        /// Builds one subscription request for this module with yearly pricing, asks the license
        /// controller to write a request file, and shows the file's path to the user.
        /// </summary>
        private void btnGenerateRequestFile_Click(object sender, RoutedEventArgs e)
        {
            License license = new License(CToolDetails.ToolId, CToolDetails.ToolName);
            LicenseApi.SubscriptionRequestModel subscriptionRequest = new LicenseApi.SubscriptionRequestModel()
            {
                ModuleIndex = CToolDetails.ModuleId,
                ModelName = CToolDetails.ModuleName,
                pricingType = LicenseApi.PricingType.Yearly,
            };
            List<LicenseApi.SubscriptionRequestModel> subscriptionRequestModels = new List<LicenseApi.SubscriptionRequestModel>();
            subscriptionRequestModels.Add(subscriptionRequest);
            string RequestFilePath = license.GenerateCustomLicenceRequest(subscriptionRequestModels);
            MessageBox.Show("Please share this file with our customer support: support@mailrepair.example. \n" + RequestFilePath, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows the license dialog modally, then reads the license status again. If the result is
        /// Full, the buy and activate buttons are hidden and InitializeLicenseStatus runs to update
        /// the view model. Failures are logged by message only.
        /// </summary>
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var projectDialog = new Views.license();
                projectDialog.Owner = this;
                projectDialog.ShowDialog();

                License license = new License(CToolDetails.ToolId, CToolDetails.ToolName);
                LicenseApi.ToolVersion version = license.GetLicenceStatus(150000);
                if (version == LicenseApi.ToolVersion.Full)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    InitializeLicenseStatus();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }

        }

        /// <summary>
        /// Same sequence as btnActivate_Click: the modal license dialog, a fresh status check, and
        /// on a Full license the buttons are hidden and the status is applied again.
        /// </summary>
        private void btnActive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var projectDialog = new Views.license();
                projectDialog.Owner = this;
                projectDialog.ShowDialog();

                License license = new License(CToolDetails.ToolId, CToolDetails.ToolName);
                LicenseApi.ToolVersion version = license.GetLicenceStatus(150000);
                if (version == LicenseApi.ToolVersion.Full)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    InitializeLicenseStatus();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }


        private void btnbuy_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.BuyNowLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Asks for confirmation; No cancels the close. Yes removes the view model's temporary PST
        /// files and the preview files before the window goes away. An exception is logged and the
        /// close goes on.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                MessageBoxResult result = MessageBox.Show(
    "Are you sure you want to exit from the Application?",
    CToolDetails.ToolTitle,

    MessageBoxButton.YesNo,MessageBoxImage.Information);

                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    _viewModel.CleanupTemporaryPstFiles();
                    CleanupPreviewAttachments();
                }
            }
            catch (Exception ex)
            {

                CLogger.GetObject().WriteLog(ex.ToString());
            }

        }
        /// <summary>
        /// Maps the license status onto the UI. Full hides the activate and buy buttons. Demo shows
        /// them, and any other value shows them too but is passed to the view model as Trial.
        /// Exceptions are swallowed, leaving the buttons as defined in XAML and the view model
        /// without a status.
        /// </summary>
        public void InitializeLicenseStatus()
        {
            try
            {
                License license = new License(CToolDetails.ToolId, CToolDetails.ToolName);
                LicenseApi.ToolVersion version = license.GetLicenceStatus(15);
                if (version == LicenseApi.ToolVersion.Full)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    _viewModel.SetVersionStatus(LicenseApi.ToolVersion.Full);
                }
                else if (version == LicenseApi.ToolVersion.Demo)
                {
                    btnActivate.Visibility = Visibility.Visible;
                    btnBuynow.Visibility = Visibility.Visible;
                    _viewModel.SetVersionStatus(LicenseApi.ToolVersion.Demo);
                }
                else
                {
                    btnActivate.Visibility = Visibility.Visible;
                    btnBuynow.Visibility = Visibility.Visible;
                    _viewModel.SetVersionStatus(LicenseApi.ToolVersion.Trial);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
