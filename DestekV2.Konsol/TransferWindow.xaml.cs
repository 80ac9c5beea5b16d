/*
 * Runs a two-pane window that moves files between this PC and a remote machine reached through a
 * HubClient, addressed by the agent token passed in. The right pane lists remote folders fetched
 * by LoadDirAsync, and browsing or selecting there sets the remote target folder. The left pane
 * either collects local files to send or shows the local folder that downloads go to, depending on
 * the mode radio button. Sending goes file by file through SendOneAsync, which begins a transfer,
 * streams chunks and completes it, while receiving hands each selected remote file to the hub's
 * download call. The _busy flag keeps directory loads from overlapping, and the action button is
 * disabled while a batch runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using DestekV2.Konsol.Services;
using DestekV2.Shared.Models;
using Microsoft.Win32;

namespace DestekV2.Konsol;

public partial class TransferWindow : Window
{
    /// <summary>
    /// Connection used for every remote call; the window receives it and only calls into it.
    /// </summary>
    private readonly HubClient _hub;
    /// <summary>
    /// Passed unchanged as the first argument of each hub call to address the remote side.
    /// </summary>
    private readonly string _agentToken;
    /// <summary>
    /// Local paths queued for sending, bound to LocalList; every add path checks Contains first, so
    /// a path appears at most once.
    /// </summary>
    private readonly ObservableCollection<string> _localFiles = new();
    /// <summary>
    /// Rows for the current remote listing, bound to RemoteList and rebuilt from scratch on each
    /// successful load.
    /// </summary>
    private readonly ObservableCollection<FsRow> _remoteRows = new();

    /// <summary>
    /// Remote path of the listing on screen, as reported by the hub; empty means the top level of
    /// drives and shortcuts, which Ust_Click and Yenile_Click rely on.
    /// </summary>
    private string _currentPath = "";
    /// <summary>
    /// Remote target for uploads and parent for new folders; set from a successful listing, a
    /// selected directory row or a newly created folder.
    /// </summary>
    private string _selectedFolder = "";
    /// <summary>
    /// Local folder downloads are written to, defaulted in the constructor and changed with
    /// LocalFolder_Click.
    /// </summary>
    private string _localDownloadFolder = "";
    /// <summary>
    /// Guards LoadDirAsync so a load requested while another is awaiting is dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cached radio button state that the handlers read; ApplyModeUi and Mode_Checked refresh it.
    /// </summary>
    private bool _receiveMode;

    /// <summary>
    /// View row for one remote entry, with Icon and SizeText already formatted for display when the
    /// listing is loaded.
    /// </summary>
    private sealed class FsRow
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsDirectory { get; set; }
        public string Icon { get; set; } = "";
        public string SizeText { get; set; } = "";
    }

    /// <summary>
    /// Binds the lists, picks a default download folder and seeds the send queue, then defers the
    /// first remote listing to Loaded. initialFiles may be null; entries that are not existing
    /// files, or are already queued, are skipped.
    /// </summary>
    public TransferWindow(HubClient hub, string agentToken, IEnumerable<string>? initialFiles = null)
    {
        _hub = hub;
        _agentToken = agentToken;
        InitializeComponent();
        LocalList.ItemsSource = _localFiles;
        RemoteList.ItemsSource = _remoteRows;

        try
        {
            // Prefers the Downloads folder under the user profile and falls back to the desktop
            // when it is missing or the lookup throws.
            _localDownloadFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(_localDownloadFolder))
                _localDownloadFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
        catch
        {
            _localDownloadFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        if (initialFiles != null)
            foreach (var f in initialFiles)
            {
                if (File.Exists(f) && !_localFiles.Contains(f)) _localFiles.Add(f);
            }

        // IsLoaded is still false here, so Mode_Checked ignores the radio button; this call sets
        // the left pane and drop handling to match its initial state.
        ApplyModeUi();
        Loaded += async (_, _) => await LoadDirAsync("");
    }

    /// <summary>
    /// Read live from the radio button; an unchecked or null state counts as send mode.
    /// </summary>
    private bool IsReceiveMode => ModeRecv.IsChecked == true;

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Ignored until the window has loaded; the constructor's own ApplyModeUi call covers the
        // initial state.
        if (!IsLoaded) return;
        _receiveMode = IsReceiveMode;
        ApplyModeUi();
    }

    /// <summary>
    /// Switches the left pane between the send queue and the download folder display, relabels the
    /// shared action button, and turns window-level drag and drop off in receive mode and on in
    /// send mode.
    /// </summary>
    private void ApplyModeUi()
    {
        _receiveMode = IsReceiveMode;
        if (_receiveMode)
        {
            LeftTitle.Text = "Bu PC — kayıt klasörü";
            LeftHint.Text = "İndirilen dosyalar bu klasöre yazılır";
            GonderBtnText.Text = "İndir";
            DosyaEkleBtn.Visibility = Visibility.Collapsed;
            TemizleBtn.Visibility = Visibility.Collapsed;
            LocalFolderBtn.Visibility = Visibility.Visible;
            LocalList.Visibility = Visibility.Collapsed;
            LocalFolderText.Visibility = Visibility.Visible;
            LocalFolderText.Text = string.IsNullOrEmpty(_localDownloadFolder)
                ? "Klasör seçilmedi" : _localDownloadFolder;
            DurumText.Text = "Sağdan dosya seçip İndir’e basın (çift tık da indirir)";
            AllowDrop = false;
        }
        else
        {
            LeftTitle.Text = "Gönderilecek dosyalar";
            LeftHint.Text = "Dosyaları buraya sürükleyip bırakın";
            GonderBtnText.Text = "Gönder";
            DosyaEkleBtn.Visibility = Visibility.Visible;
            TemizleBtn.Visibility = Visibility.Visible;
            LocalFolderBtn.Visibility = Visibility.Collapsed;
            LocalList.Visibility = Visibility.Visible;
            LocalFolderText.Visibility = Visibility.Collapsed;
            // In send mode the status line shows the current upload target once one has been
            // picked.
            DurumText.Text = string.IsNullOrEmpty(_selectedFolder)
                ? "Hedef klasör seçin, dosya sürükleyin veya ekleyin"
                : "Hedef: " + _selectedFolder;
            AllowDrop = true;
        }
    }

    private void LocalFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "İndirme klasörü seçin",
            Multiselect = false
        };
        // Opens the picker at the current download folder only if that folder still exists.
        if (!string.IsNullOrEmpty(_localDownloadFolder) && Directory.Exists(_localDownloadFolder))
            dlg.InitialDirectory = _localDownloadFolder;

        // Cancelling leaves the previous download folder untouched.
        if (dlg.ShowDialog(this) != true) return;
        _localDownloadFolder = dlg.FolderName!;
        LocalFolderText.Text = _localDownloadFolder;
        DurumText.Text = "Kayıt: " + _localDownloadFolder;
    }

    /// <summary>
    /// Fetches one remote folder and replaces the right pane with it; an empty path asks for the
    /// top level. On a failed listing the old rows, _currentPath and _selectedFolder are kept and
    /// only the status line changes. Exceptions are shown and logged here instead of reaching the
    /// async void callers.
    /// </summary>
    private async Task LoadDirAsync(string path)
    {
        if (_busy) return;
        _busy = true;
        DurumText.Text = "Klasörler yükleniyor…";
        try
        {
            var listing = await _hub.ListRemoteDirAsync(_agentToken, path);
            if (!listing.Ok)
            {
                DurumText.Text = listing.Error ?? "Liste alınamadı";
                SessionLog.Warn("ListDir: " + listing.Error);
                return;
            }

            // Uses the path the hub reports rather than the one requested, so later Up and Refresh
            // start from that value.
            _currentPath = listing.Path ?? "";
            PathBox.Text = string.IsNullOrEmpty(_currentPath) ? "(sürücüler / kısayollar)" : _currentPath;

            // A real folder listing also becomes the upload target; the top level, or a path
            // failing the shape check, leaves the previous target in place.
            if (!string.IsNullOrEmpty(_currentPath) && DirectoryPathLooksValid(_currentPath))
                _selectedFolder = _currentPath;

            _remoteRows.Clear();
            foreach (var e in listing.Entries)
            {
                _remoteRows.Add(new FsRow
                {
                    Name = e.Name,
                    FullPath = e.FullPath,
                    IsDirectory = e.IsDirectory,
                    Icon = e.IsDirectory ? "[DIR]" : "[FILE]",
                    SizeText = e.IsDirectory ? "" : FormatSize(e.Size)
                });
            }

            // Receive mode keeps the download hint instead of showing the upload target.
            if (_receiveMode)
            {
                DurumText.Text = "Sağdan dosya seçip İndir’e basın";
                return;
            }

            DurumText.Text = string.IsNullOrEmpty(_selectedFolder)
                ? "Hedef klasör seçin"
                : "Hedef: " + _selectedFolder;
        }
        catch (Exception ex)
        {
            DurumText.Text = ex.Message;
            SessionLog.Error("Transfer ListDir: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Shape check only: at least two characters and a slash or backslash, so "C:\Users" passes
    /// while "C:" or an empty string fails. Whether the folder exists is not checked.
    /// </summary>
    private static bool DirectoryPathLooksValid(string path)
        => path.Length >= 2 &&
           (path.Contains('\\') || path.Contains('/'));

    private async void Yenile_Click(object sender, RoutedEventArgs e)
        => await LoadDirAsync(_currentPath);

    /// <summary>
    /// Asks for a name and creates a folder under the current upload target, which must pass the
    /// shape check. A name that is blank after trimming is dropped without a message. On success
    /// the new folder becomes the target and is listed; if a load is already running, that listing
    /// is skipped by the _busy guard but the target still changes.
    /// </summary>
    private async void YeniKlasor_Click(object sender, RoutedEventArgs e)
    {
        var parent = _selectedFolder;
        if (string.IsNullOrWhiteSpace(parent) || !DirectoryPathLooksValid(parent))
        {
            MessageBox.Show(
                "Önce sağdan hedef klasör seçin (ör. Masaüstü'ne çift tıklayın).",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new PromptTextWindow(
            "Yeni klasör",
            "Konum: " + parent,
            "Klasör adı",
            "Yeni Klasör")
        {
            Owner = this
        };
        if (dlg.ShowDialog() != true) return;

        var folderName = dlg.Value.Trim();
        if (folderName.Length == 0) return;

        DurumText.Text = "Klasör oluşturuluyor…";
        try
        {
            var r = await _hub.CreateRemoteDirAsync(_agentToken, parent, folderName);
            if (!r.Ok)
            {
                MessageBox.Show(r.Error ?? "Klasör oluşturulamadı", Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                DurumText.Text = r.Error ?? "Hata";
                return;
            }

            _selectedFolder = r.Path;
            await LoadDirAsync(r.Path);
            DurumText.Text = "Hedef: " + _selectedFolder;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            SessionLog.Error("CreateDir: " + ex.Message);
        }
    }

    /// <summary>
    /// Goes one level up. From a drive root such as "D:\", or when the path cannot be parsed, it
    /// returns to the top level. For "C:\Users\x\" the trailing separator is trimmed first, so
    /// GetDirectoryName yields "C:\Users" instead of "C:\Users\x" again.
    /// </summary>
    private async void Ust_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentPath))
        {
            await LoadDirAsync("");
            return;
        }

        try
        {
            var cur = _currentPath.Trim();
            if (IsDriveRoot(cur))
            {
                await LoadDirAsync("");
                return;
            }

            var parent = Path.GetDirectoryName(cur.TrimEnd('\\', '/'));
            await LoadDirAsync(string.IsNullOrWhiteSpace(parent) ? "" : parent);
        }
        catch
        {
            await LoadDirAsync("");
        }
    }

    /// <summary>
    /// True for a letter followed by a colon once trailing separators are dropped, so "c:", "C:\"
    /// and "C:/" match while "C:\a" and "\\srv" do not.
    /// </summary>
    private static bool IsDriveRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Trim().TrimEnd('\\', '/');
        return p.Length == 2 && char.IsLetter(p[0]) && p[1] == ':';
    }

    /// <summary>
    /// Enter loads the typed remote path. The top-level placeholder starts with a parenthesis, so
    /// any text starting that way is treated as a request for the top level.
    /// </summary>
    private async void PathBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        var p = PathBox.Text?.Trim() ?? "";
        if (p.StartsWith("(")) p = "";
        await LoadDirAsync(p);
    }

    /// <summary>
    /// Double-clicking a folder opens it in either mode; double-clicking a file downloads just that
    /// file, and only in receive mode.
    /// </summary>
    private async void RemoteList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RemoteList.SelectedItem is not FsRow row) return;
        if (row.IsDirectory)
        {
            await LoadDirAsync(row.FullPath);
            return;
        }

        // Sağ paneldeki dosyaya çift tıklayınca indir (soldaki gönderimle karışmaz)
        if (_receiveMode)
            await DownloadSelectedAsync(new[] { row });
    }

    /// <summary>
    /// Keeps the upload target in step with the selection: a selected folder becomes the target,
    /// and anything else falls back to the listed folder when it passes the shape check. In receive
    /// mode the status line names a selected file instead.
    /// </summary>
    private void RemoteList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (RemoteList.SelectedItem is FsRow row && row.IsDirectory)
        {
            _selectedFolder = row.FullPath;
            if (!_receiveMode) DurumText.Text = "Hedef: " + _selectedFolder;
        }
        else if (!string.IsNullOrEmpty(_currentPath) && DirectoryPathLooksValid(_currentPath))
        {
            _selectedFolder = _currentPath;
            if (!_receiveMode) DurumText.Text = "Hedef: " + _selectedFolder;
        }

        if (_receiveMode && RemoteList.SelectedItem is FsRow sel && !sel.IsDirectory)
            DurumText.Text = "Alınacak: " + sel.Name;
    }

    /// <summary>
    /// Multiselect picker; paths already queued are not added twice.
    /// </summary>
    private void DosyaEkle_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Gönderilecek dosyaları seçin"
        };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var f in dlg.FileNames)
            if (!_localFiles.Contains(f)) _localFiles.Add(f);
    }

    private void Temizle_Click(object sender, RoutedEventArgs e) => _localFiles.Clear();

    /// <summary>
    /// Offers a copy effect only for file drops in send mode; in receive mode every drag is
    /// refused.
    /// </summary>
    private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (_receiveMode)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Adds dropped files directly and expands dropped folders recursively. Anything that is
    /// neither an existing file nor an existing folder is ignored.
    /// </summary>
    private void Window_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (_receiveMode) return;

        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        foreach (var p in paths)
        {
            if (File.Exists(p) && !_localFiles.Contains(p)) _localFiles.Add(p);
            else if (Directory.Exists(p))
            {
                // At most 200 files are taken from each dropped folder's enumeration, and files
                // already queued still count toward that cap.
                foreach (var file in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Take(200))
                    if (!_localFiles.Contains(file)) _localFiles.Add(file);
            }
        }
    }

    /// <summary>
    /// The single action button means download in receive mode and send otherwise. In receive mode
    /// folders in the selection are dropped, and the SelectedItem fallback covers a lone file when
    /// SelectedItems yields no file rows.
    /// </summary>
    private async void Gonder_Click(object sender, RoutedEventArgs e)
    {
        if (_receiveMode)
        {
            var selected = RemoteList.SelectedItems.OfType<FsRow>()
                .Where(r => !r.IsDirectory)
                .ToList();
            if (selected.Count == 0 && RemoteList.SelectedItem is FsRow one && !one.IsDirectory)
                selected.Add(one);
            if (selected.Count == 0)
            {
                MessageBox.Show("Sağdan indirilecek dosyayı seçin.", Title);
                return;
            }

            await DownloadSelectedAsync(selected);
            return;
        }

        await SendSelectedAsync();
    }

    /// <summary>
    /// Uploads every queued file to the current target one at a time, counting successes and
    /// failures instead of stopping at a failed file. The queue is cleared only when every file
    /// succeeded, so a partial failure leaves all files, including those already sent, queued for
    /// another try. An exception from a hub call ends the whole batch.
    /// </summary>
    private async Task SendSelectedAsync()
    {
        if (_localFiles.Count == 0)
        {
            MessageBox.Show("Önce dosya ekleyin veya sürükleyin.", Title);
            return;
        }

        // Captured once so every file in the batch goes to the same folder even if the selection
        // changes during the awaits.
        var dest = _selectedFolder;
        if (string.IsNullOrWhiteSpace(dest))
        {
            MessageBox.Show("Sağdan hedef klasör seçin (klasöre çift tıklayın veya seçin).", Title);
            return;
        }

        // Disabled for the batch so another click cannot start a second run; finally re-enables
        // it.
        GonderBtn.IsEnabled = false;
        int okCount = 0, failCount = 0;
        try
        {
            for (var i = 0; i < _localFiles.Count; i++)
            {
                var src = _localFiles[i];
                DurumText.Text = $"Gönderiliyor ({i + 1}/{_localFiles.Count}): {Path.GetFileName(src)}";
                ProgressBar.Value = 0;
                var r = await SendOneAsync(src, dest);
                if (r.Ok)
                {
                    okCount++;
                    SessionLog.Info("Transfer OK: " + r.SavedPath);
                }
                else
                {
                    failCount++;
                    SessionLog.Error("Transfer FAIL: " + r.Error);
                }
            }

            ProgressBar.Value = 100;
            DurumText.Text = $"Bitti — başarılı: {okCount}, hata: {failCount}";
            MessageBox.Show(
                $"{okCount} dosya gönderildi.\nHata: {failCount}\nHedef: {dest}",
                Title,
                MessageBoxButton.OK,
                failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            if (failCount == 0)
                _localFiles.Clear();
        }
        catch (Exception ex)
        {
            DurumText.Text = ex.Message;
            SessionLog.Error("Transfer: " + ex.Message);
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            GonderBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Downloads each given remote file into the local folder one after another, tallying results
    /// the same way as SendSelectedAsync. The local folder must still exist when this starts.
    /// Progress is routed through Dispatcher.BeginInvoke so the bar is updated on the window's
    /// thread whichever thread reports it; 3 MB done of 12 MB sets 25, and a total of zero or less
    /// leaves the bar unchanged.
    /// </summary>
    private async Task DownloadSelectedAsync(IReadOnlyList<FsRow> files)
    {
        if (string.IsNullOrWhiteSpace(_localDownloadFolder) || !Directory.Exists(_localDownloadFolder))
        {
            MessageBox.Show("Soldan bu PC’de kayıt klasörü seçin.", Title);
            return;
        }

        GonderBtn.IsEnabled = false;
        int okCount = 0, failCount = 0;
        // Only the last successful saved path is named in the summary.
        string? lastPath = null;
        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var row = files[i];
                DurumText.Text = $"İndiriliyor ({i + 1}/{files.Count}): {row.Name}";
                ProgressBar.Value = 0;
                var r = await _hub.DownloadRemoteFileAsync(
                    _agentToken,
                    row.FullPath,
                    _localDownloadFolder,
                    (done, total) => Dispatcher.BeginInvoke(() =>
                    {
                        if (total > 0) ProgressBar.Value = Math.Min(100, done * 100.0 / total);
                    }));

                if (r.Ok)
                {
                    okCount++;
                    lastPath = r.SavedPath;
                    SessionLog.Info("Download OK: " + r.SavedPath);
                }
                else
                {
                    failCount++;
                    SessionLog.Error("Download FAIL: " + r.Error);
                }
            }

            ProgressBar.Value = 100;
            DurumText.Text = $"İndirme bitti — başarılı: {okCount}, hata: {failCount}";
            MessageBox.Show(
                $"{okCount} dosya indirildi.\nHata: {failCount}\nKayıt: {_localDownloadFolder}" +
                (lastPath != null ? "\nSon: " + lastPath : ""),
                Title,
                MessageBoxButton.OK,
                failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            DurumText.Text = ex.Message;
            SessionLog.Error("Download: " + ex.Message);
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            GonderBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uploads one file in three phases: BeginFileTransferAsync announces a fresh id, name, target
    /// folder and size; each 256 KiB read is sent with its byte offset; CompleteFileTransferAsync
    /// supplies the final result. A false return from begin or from any chunk ends the upload with
    /// a failure result, and no completion is sent for it.
    /// </summary>
    private async Task<FileTransferResult> SendOneAsync(string localPath, string destFolder)
    {
        var info = new FileInfo(localPath);
        if (!info.Exists) return new FileTransferResult { Ok = false, Error = "Dosya yok" };

        // A new id per file, written as 32 hex digits without hyphens, ties the chunks and the
        // completion to this transfer.
        var transferId = Guid.NewGuid().ToString("N");
        var begin = new FileTransferBegin
        {
            TransferId = transferId,
            FileName = info.Name,
            DestFolder = destFolder,
            TotalBytes = info.Length
        };

        if (!await _hub.BeginFileTransferAsync(_agentToken, begin))
            return new FileTransferResult { Ok = false, TransferId = transferId, Error = "Begin başarısız" };

        await using var fs = info.OpenRead();
        var buffer = new byte[256 * 1024];
        long offset = 0;
        int read;
        while ((read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
        {
            // A full read passes the buffer itself, and a short read is copied into an array of
            // exactly that many bytes. For a 600 KiB file read in full blocks, the chunks are 256,
            // 256 and 88 KiB at offsets 0, 262144 and 524288.
            var chunk = read == buffer.Length ? buffer : buffer.AsSpan(0, read).ToArray();
            if (!await _hub.SendFileChunkAsync(_agentToken, transferId, offset, chunk))
                return new FileTransferResult { Ok = false, TransferId = transferId, Error = "Chunk gönderilemedi" };

            offset += read;
            // Skipped when the recorded length is zero, and capped at 100 in case more bytes are
            // read than FileInfo reported.
            if (info.Length > 0)
                ProgressBar.Value = Math.Min(100, offset * 100.0 / info.Length);
        }

        return await _hub.CompleteFileTransferAsync(_agentToken, transferId);
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Binary units, with up to one decimal below a gigabyte and two from there on, using the
    /// current culture's decimal separator: 1536 gives "1.5 KB", 1048576 gives "1 MB" and
    /// 3221225472 gives "3 GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }
}
