/*
 * Supporting types and lookup tables for the main window. A filter decides which recent-connection
 * rows are shown. A per-tab viewer state bundles the WPF controls built for a remote session with
 * its mutable input, display and chat state. Records track incoming and outgoing file transfers
 * and named capture-quality profiles. Read-only dictionaries map lowercase status keys to
 * Portuguese display labels.
 */
namespace LanleVex.Desktop;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Any IsChecked value other than true (unchecked, indeterminate or a null checkbox) shows
    /// every row; only an explicit true restricts the list to favorites.
    /// </summary>
    private bool IsRecentConnectionVisible(RecentConnectionRow item) =>
        FavoriteConnectionsOnly?.IsChecked != true || item.Favorite;

    /// <summary>
    /// MonitorId and Request are fixed at construction, and only State changes afterwards.
    /// </summary>
    private sealed class HostDisplayContext(string monitorId, string request)
    {
        public readonly string MonitorId = monitorId;
        public readonly string Request = request;
        /// <summary>
        /// Volatile makes a State reference written on one thread visible to readers on another
        /// without a lock. Only the reference swap is ordered, not changes made inside the object
        /// it points to.
        /// </summary>
        public volatile LanleVex.Desktop.Services.DesktopDisplayState? State;
    }

    /// <summary>
    /// Because this is a record, two instances are equal only when stream id, sequence and the same
    /// bitmap reference all match; WriteableBitmap compares by reference.
    /// </summary>
    private sealed record RegionSurface(
        string StreamId,
        long Sequence,
        System.Windows.Media.Imaging.WriteableBitmap Bitmap);

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching. Keeping one static
    /// instance reuses its cached metadata instead of rebuilding it on each serialize call.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions RegionJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the controls of one session tab, passed in once and exposed read-only, together with
    /// settable per-session state that the window updates as frames, input and chat arrive.
    /// </summary>
    private sealed class ViewerSession(
        string sessionId,
        string target,
        System.Windows.Controls.TabItem tab,
        System.Windows.Controls.Grid contentRoot,
        System.Windows.Controls.Image image,
        System.Windows.Controls.Canvas cursorLayer,
        System.Windows.Controls.Border remoteCursor,
        System.Windows.Controls.Border overlay,
        System.Windows.Controls.TextBlock statusText,
        System.Windows.Controls.TextBlock statusDetail,
        System.Windows.Controls.TextBlock fileStatus,
        System.Windows.Controls.ProgressBar fileProgress,
        System.Windows.Controls.TextBlock controlStatus,
        System.Windows.Controls.TextBlock performanceStatus,
        System.Windows.Controls.TextBlock onlineStatus,
        System.Windows.Controls.TextBlock screenPresenceText,
        System.Windows.Controls.Button sendFileButton,
        System.Windows.Controls.Button requestFileButton,
        System.Windows.Controls.Button chatButton,
        System.Windows.Controls.Button clipboardButton,
        System.Windows.Controls.Button fullscreenButton,
        System.Windows.Controls.ComboBox qualitySelector,
        System.Windows.Controls.Border chatPanel,
        System.Windows.Controls.StackPanel chatMessages,
        System.Windows.Controls.TextBox chatInput,
        System.Windows.Controls.ScrollViewer chatScroll,
        System.Windows.Controls.Button chatSoundButton)
    {
        public string SessionId { get; } = sessionId;
        public string Target { get; } = target;
        public System.Windows.Controls.TabItem Tab { get; } = tab;
        public System.Windows.Controls.Grid ContentRoot { get; } = contentRoot;
        public System.Windows.Controls.Image Image { get; } = image;
        public System.Windows.Controls.Canvas CursorLayer { get; } = cursorLayer;
        public System.Windows.Controls.Border RemoteCursor { get; } = remoteCursor;
        public System.Windows.Controls.Border Overlay { get; } = overlay;
        public System.Windows.Controls.TextBlock StatusText { get; } = statusText;
        public System.Windows.Controls.TextBlock StatusDetail { get; } = statusDetail;
        public System.Windows.Controls.TextBlock FileStatus { get; } = fileStatus;
        public System.Windows.Controls.ProgressBar FileProgress { get; } = fileProgress;
        public System.Windows.Controls.TextBlock ControlStatus { get; } = controlStatus;
        public System.Windows.Controls.TextBlock PerformanceStatus { get; } = performanceStatus;
        public System.Windows.Controls.TextBlock OnlineStatus { get; } = onlineStatus;
        public System.Windows.Controls.TextBlock ScreenPresenceText { get; } = screenPresenceText;
        public System.Windows.Controls.Button SendFileButton { get; } = sendFileButton;
        public System.Windows.Controls.Button RequestFileButton { get; } = requestFileButton;
        public System.Windows.Controls.Button ChatButton { get; } = chatButton;
        public System.Windows.Controls.Button ClipboardButton { get; } = clipboardButton;
        public System.Windows.Controls.Button FullscreenButton { get; } = fullscreenButton;
        public System.Windows.Controls.ComboBox QualitySelector { get; } = qualitySelector;
        public System.Windows.Controls.ScrollViewer? ScreenScroll { get; set; }
        public bool NativeScale { get; set; }
        /// <summary>
        /// A factor of 1 means the image is drawn unscaled.
        /// </summary>
        public double ZoomFactor { get; set; } = 1;
        public LanleVex.Desktop.Services.DesktopDisplayState? Display { get; set; }
        public string PendingDisplayRequest { get; set; } = "";
        /// <summary>
        /// A set, so adding an id that is already retired leaves it stored once.
        /// </summary>
        public HashSet<string> RetiredDisplays { get; } = [];
        public System.Windows.Controls.Button? MonitorButton { get; set; }
        public string SelectedMonitorId { get; set; } = "";
        public bool ObserveOnly { get; set; }
        public bool Active { get; set; }
        public System.Windows.Controls.Button? ObserveButton { get; set; }
        public System.Windows.FrameworkElement? Toolbar { get; set; }
        public System.Windows.Controls.Button? FocusHandle { get; set; }
        public System.Windows.Controls.Border? Diagnostics { get; set; }
        /// <summary>
        /// Key codes held down; a repeated key-down for a held key adds nothing, so each key
        /// appears at most once.
        /// </summary>
        public HashSet<int> PressedKeys { get; } = [];
        public LanleVex.Desktop.Services.PressedMouseButtons MouseButtons { get; } = new();
        /// <summary>
        /// Matches the "fullhd" case of CaptureProfile.From; any value not listed there resolves to
        /// Balanced instead.
        /// </summary>
        public string SelectedQuality { get; set; } = "fullhd";
        public DateTime LastMouseSentAt { get; set; }
        public double LastPointerX { get; set; } = .5;
        public double LastPointerY { get; set; } = .5;
        public System.Windows.Window? FullscreenWindow { get; set; }
        public System.Windows.Controls.Border ChatPanel { get; } = chatPanel;
        public System.Windows.Controls.StackPanel ChatMessages { get; } = chatMessages;
        public System.Windows.Controls.TextBox ChatInput { get; } = chatInput;
        public System.Windows.Controls.ScrollViewer ChatScroll { get; } = chatScroll;
        public System.Windows.Controls.Button ChatSoundButton { get; } = chatSoundButton;
        public HashSet<string> Permissions { get; set; } = [];
        public double CanvasWidth { get; set; }
        public double CanvasHeight { get; set; }
        public int LastFrameWidth { get; set; }
        public int LastFrameHeight { get; set; }
        public int UnreadChatMessages { get; set; }
        public int FrameCount { get; set; }
        public DateTime FrameWindowStarted { get; set; }
    }

    /// <summary>
    /// Owns the open FileStream writing to TemporaryPath for one transfer. Received counts bytes so
    /// far against the expected Size and Sha256.
    /// </summary>
    private sealed class IncomingFileTransfer(
        string transferId,
        string sessionId,
        string path,
        long size,
        string sha256,
        System.IO.FileStream stream,
        LanleVex.Desktop.Services.SignalConnection connection,
        string temporaryPath)
    {
        public string TemporaryPath { get; } = temporaryPath;
        public string TransferId { get; } = transferId;
        public string SessionId { get; } = sessionId;
        public string Path { get; } = path;
        public long Size { get; } = size;
        public string Sha256 { get; } = sha256;
        public System.IO.FileStream Stream { get; } = stream;
        public LanleVex.Desktop.Services.SignalConnection Connection { get; } = connection;
        /// <summary>
        /// The semaphore starts with one free slot, so callers that await it write to Stream and
        /// update Received one at a time.
        /// </summary>
        public System.Threading.SemaphoreSlim WriteLock { get; } = new(1, 1);
        public DateTime StartedAt { get; } = DateTime.UtcNow;
        /// <summary>
        /// MinValue makes any elapsed-time check against the last progress report see a very large
        /// gap on the first report.
        /// </summary>
        public DateTime LastProgressAt { get; set; } = DateTime.MinValue;
        public long Received { get; set; }
    }

    private sealed record OutgoingFileTransfer(
        string TransferId,
        string SessionId,
        string Path,
        string Name,
        long Size,
        string Sha256,
        LanleVex.Desktop.Services.SignalConnection Connection,
        bool DeleteAfterSend = false)
    {
        /// <summary>
        /// Each new instance gets its own source. A `with` copy shares the same source, because the
        /// copy constructor copies the backing field.
        /// </summary>
        public System.Threading.CancellationTokenSource Cancellation { get; } = new();
        /// <summary>
        /// A public int field rather than a property, so it can be passed by ref, as the
        /// Interlocked methods require.
        /// </summary>
        public int Sending;
    }

    private sealed class RecentConnectionRow(
        string sessionId,
        string client,
        string device,
        string deviceDigits,
        string status,
        DateTime lastSeen)
    {
        /// <summary>
        /// Every field except DeviceDigits is settable, so a row can be updated in place when
        /// fresher data arrives.
        /// </summary>
        public string SessionId { get; set; } = sessionId;
        public string Client { get; set; } = client;
        public string Alias { get; set; } = "";
        /// <summary>
        /// Falls back to Client when Alias is empty or only whitespace; for example, Alias "  "
        /// shows Client.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Alias) ? Client : Alias;
        public string Device { get; set; } = device;
        public string DeviceDigits { get; } = deviceDigits;
        public string Status { get; set; } = status;
        public DateTime LastSeen { get; set; } = lastSeen;
        public bool Favorite { get; set; }
        public System.Windows.Media.ImageSource? Thumbnail { get; set; }
        /// <summary>
        /// MinValue makes the row look stale to any age check until a thumbnail is first stored.
        /// </summary>
        public DateTime LastThumbnailUpdateUtc { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Each profile caps frame size, sets JPEG quality and sets a delay per frame. For example,
    /// Performance's 40 ms delay allows at most 25 frames per second, and Quality's 100 ms allows
    /// 10.
    /// </summary>
    private sealed record CaptureProfile(
        string Name,
        int MaxWidth,
        int MaxHeight,
        long JpegQuality,
        int FrameDelayMs)
    {
        public static CaptureProfile Performance { get; } = new("performance", 1280, 720, 55, 40);
        public static CaptureProfile Balanced { get; } = new("balanced", 1600, 900, 68, 55);
        public static CaptureProfile Quality { get; } = new("quality", 1920, 1080, 88, 100);
        public static CaptureProfile FullHd { get; } = new("fullhd", 1920, 1080, 80, 65);

        /// <summary>
        /// Trims and lowercases with invariant culture before matching, so " Quality " gives
        /// Quality. Null skips the switch arms and falls to Balanced, and so do "balanced" and any
        /// unknown name.
        /// </summary>
        public static CaptureProfile From(string? value)
            => value?.Trim().ToLowerInvariant() switch
            {
                "performance" => Performance,
                "quality" => Quality,
                "fullhd" => FullHd,
                _ => Balanced,
            };
    }

    /// <summary>
    /// The dictionary uses the default ordinal, case-sensitive comparer, so only exact lowercase
    /// keys such as "open" find a label. Exposing it as IReadOnlyDictionary keeps callers from
    /// adding entries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TicketStatuses =
        new Dictionary<string, string>
        {
            ["open"] = "Aberto",
            ["in_progress"] = "Em atendimento",
            ["waiting"] = "Aguardando",
            ["resolved"] = "Resolvido",
            ["cancelled"] = "Cancelado"
        };

    /// <summary>
    /// Same key scheme as the table above. "in_progress", "waiting" and "cancelled" appear in both,
    /// but with labels specific to this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> WorkOrderStatuses =
        new Dictionary<string, string>
        {
            ["scheduled"] = "Agendada",
            ["in_progress"] = "Em execução",
            ["waiting"] = "Aguardando",
            ["completed"] = "Finalizada",
            ["cancelled"] = "Cancelada"
        };

    /// <summary>
    /// Adds "confirmed" and "no_show", which the other two tables lack.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AppointmentStatuses =
        new Dictionary<string, string>
        {
            ["scheduled"] = "Agendado",
            ["confirmed"] = "Confirmado",
            ["in_progress"] = "Em andamento",
            ["completed"] = "Concluído",
            ["cancelled"] = "Cancelado",
            ["no_show"] = "Não compareceu"
        };

    /// <summary>
    /// All fields are strings, including Started, so sorting or date arithmetic on it needs parsing
    /// first.
    /// </summary>
    private sealed record SessionRow(
        string Id,
        string Status,
        string Client,
        string Device,
        string Technician,
        string Started,
        string Permission);
}
