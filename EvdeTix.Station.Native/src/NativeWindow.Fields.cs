using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;
using EvdeTix.Station.Desktop;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Prefixes the request id of a selector-editor pick, so it differs in form from the bare
    /// activity id that ChooseTargetAsync sends with the same command.
    /// </summary>
    private const string SelectorIndicationPrefix = "selector-indication:";
    private const string SelectedVariablesFormat = "StationVariables";
    /// <summary>
    /// Static, so one flag serves every NativeWindow in the process rather than each window.
    /// </summary>
    private static bool _hoverHandlersInstalled;

    // Built once and re-parented by every Render.
    private readonly DockPanel _root = new() { LastChildFill = true };
    private readonly ContentControl _body = new();
    private readonly TextBlock _status = new() { Text = "Starting automation worker…", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _runStatus = new() { Text = "Execution: Idle", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(12, 6, 12, 6) };
    private readonly ListBox _logs = new();
    private readonly StackPanel _properties = new() { Margin = new Thickness(12) };
    private readonly UIElement _watch;
    private readonly StackPanel _workflow = new() { Margin = new Thickness(16) };
    private readonly List<Control> _editControls = [];
    private readonly List<ListBox> _detachedLogViews = [];
    private TextBox? _name;
    private Button? _undoButton, _redoButton, _timingButton;
    private UIElement? _viewButton;
    private StackPanel? _homeSchedules, _scheduleList, _recordingButtons;
    private TextBlock? _schedulerNotice, _recordingNotice;
    private DataGrid? _variableTable;
    private Popup? _activePopup, _timingPopup, _hoverPopup;
    private FrameworkElement? _hoverTarget;
    private HoverDescription? _hoverDescription;
    private Window? _recordingToolbar;
    private Button? _recordingPauseButton, _recordingTextButton;

    // Services, stores and timers.
    private readonly WorkspaceStore _store;
    private readonly DesktopPipeServer _runtime;
    /// <summary>
    /// The worker executable sits beside the application; the .exe suffix is added only on Windows.
    /// </summary>
    private readonly string _runtimePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "EvdeTix.Desktop.Assistant.exe" : "EvdeTix.Desktop.Assistant");
    private readonly RunHistoryStore _runHistory;
    private StationScheduleStore _scheduleStore = null!;
    private SchedulerPowerRequest? _wakeRequest;
    private readonly DispatcherTimer _save = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _hoverTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private readonly DispatcherTimer _recordingToastTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Initial and maximum count of one, so it acts as a lock that, unlike the lock statement, can
    /// be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _uiPreferencesGate = new(1, 1);

    // Document and editor state.
    private JsonObject _document;
    private string _mode = "home", _view = "regular";
    private JsonObject? _selected, _pendingSelectionActivity;
    private JsonArray? _selectedParent, _selectionScope;
    private readonly HashSet<string> _selectedIds = [];
    private string? _selectionAnchor, _focusedGroupId, _historyCurrent, _logProjectId;
    private readonly Stack<string?> _groupNavigation = new();
    private readonly Dictionary<string, bool> _activityExpansion = [];
    private readonly Dictionary<string, JsonObject> _ungroupedActivities = [];
    private bool _suppressSelectionStart, _restoring;
    private readonly HashSet<string> _invalidVariableEdits = [];
    private double[]? _variableColumnWidths;
    private readonly List<string> _undo = [], _redo = [];
    private Action? _refreshActivitySidebar;
    private readonly HashSet<string> _favorites = [];
    private readonly ObservableCollection<LogEntry> _logEntries = [];

    // Run and recording state.
    private bool _busy, _recording, _recordingTransition, _recordingPaused, _indicating, _preparingRun, _projectRemovalPending;
    private bool _closing, _closed, _textComposerOpen, _hideToolbarThisSession, _saveAfterRecording, _bridgeRun, _bridgeIsJson;
    private DebugPausePayload? _pause;
    private readonly Dictionary<string, string> _changes = [];
    private string? _activeRunId, _failedStep, _failedActivityId, _bridgeResult;
    private string _bridgeInput = "", _bridgeVariable = "input", _bridgeOutputNames = "";
    private double? _lastRecordedTimestamp;
    private RecordingInsertion? _recordingCursor;
    private WindowState? _recordingWindowState, _runWindowState;
    /// <summary>
    /// Each holds at most one pending request; a new request replaces it, and the owning method
    /// clears it in its finally block.
    /// </summary>
    private (string RequestId, TaskCompletionSource<JsonElement> Result)? _selectorIndication;
    private (string RequestId, TaskCompletionSource<HighlightResultPayload> Result)? _selectorHighlight;

    // Scheduler state.
    private StationScheduleSettings _schedules = StationScheduleSettings.Empty;
    private bool _scheduleReadFailed, _scheduleTick;
    private string? _scheduleError, _wakeError;
    private Guid? _activeScheduleId;
    private DateTimeOffset _schedulerOpenedAt;

    // Preferences, read from ui-settings.json.
    private bool _showRecordingToolbar = true, _variablesExpanded = true, _hoverHelpEnabled = true;
    private int _minimumStepGap = 100, _maxGroupDepth = 3;
    private double _variablesPaneHeight = 220;
    private double? _runtimeDockHeight;
    private string _defaultEditor = "lite", _lastEditor = "lite";
    /// <summary>
    /// Not initialised here: the constructor sets all three before LoadUiPreferences, so a missing
    /// key still leaves a real theme key.
    /// </summary>
    private string _themeKey, _darkTheme, _lightTheme;

    /// <summary>The workflow file of the open project, or the draft while it has no project id.</summary>
    private string SavePath => Guid.TryParse(_document["projectId"]?.ToString(), out var id)
        ? Path.Combine(_store.LibraryDirectory, $"{id:N}.station.json")
        : Path.Combine(_store.Profile, "draft.station.json");

    public NativeWindow()
    {
        // Created first because LoadUiPreferences and every path below read _store.Profile.
        _store = new WorkspaceStore(WorkspaceStore.DefaultProfile);
        // The first light and the first dark theme are the fallbacks; First throws if the theme
        // list has none of either kind.
        _themeKey = _lightTheme = NativeDesign.Themes.First(theme => theme.Light).Key;
        _darkTheme = NativeDesign.Themes.First(theme => !theme.Light).Key;
        LoadUiPreferences();
        // FindResource throws for a missing key, so the palette is in place before anything renders.
        NativeDesign.Theme(NativeDesign.GetTheme(_themeKey).Key);
        Style = (Style)FindResource(typeof(Window));
        Title = "EvdeTix Station";
        Width = 1280; Height = 820; MinWidth = 760; MinHeight = 520;
        WindowPlacement.Fit(this);
        // With no draft on disk the editor opens on an empty workflow.
        _document = _store.LoadDraft() ?? WorkspaceStore.Empty();
        _historyCurrent = _document.ToJsonString();
        Content = _root;
        var watch = new DockPanel();
        var logsButton = Action("Execution & logs", DetachLogs, false, false);
        logsButton.Height = 26; logsButton.FontSize = 12; logsButton.Margin = new Thickness(0, 4, 8, 4);
        DockPanel.SetDock(logsButton, Dock.Right);
        watch.Children.Add(logsButton);
        watch.Children.Add(_runStatus);
        _watch = watch;
        ConfigureDiagnostics();
        _save.Tick += OnSaveTimerTick;
        _runtime = new DesktopPipeServer(new FileAppLogger(Path.Combine(_store.Profile, "station.log")));
        _runtime.MessageReceived += OnRuntimeMessage;
        _runtime.Disconnected += OnRuntimeDisconnected;
        _runtime.Faulted += OnRuntimeFault;
        _runHistory = new RunHistoryStore(_store.Profile);
        Loaded += OnWindowLoaded;
        Closing += CloseAsync;
        PreviewKeyDown += EditorKeys;
        PreviewMouseDown += OnNavigationButton;
        DpiChanged += OnWindowDpiChanged;
        // SystemEvents is static and keeps a reference to its handlers, so the handler is removed
        // on Closed; otherwise a closed window would stay reachable and keep receiving display
        // changes.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        InitializeHoverHelp();
        InitializeScheduler();
        // Runs last, once the store, runtime, preferences and scheduler are set up.
        Render();
    }

    /// <summary>Reads back what SaveUiPreferencesAsync and the favourite star write; a missing file keeps the defaults.</summary>
    private void LoadUiPreferences()
    {
        var settingsPath = Path.Combine(_store.Profile, "ui-settings.json");
        // Invalid JSON makes JsonNode.Parse throw; a valid file whose root is not an object is
        // ignored and keeps the defaults.
        if (File.Exists(settingsPath) && JsonNode.Parse(File.ReadAllText(settingsPath)) is JsonObject settings)
        {
            _showRecordingToolbar = settings["showRecordingToolbar"]?.GetValue<bool>() ?? _showRecordingToolbar;
            // Clamped to 0–60000 ms: a stored 90000 becomes 60000 and -5 becomes 0.
            _minimumStepGap = Math.Clamp(settings["minimumStepGapMs"]?.GetValue<int>() ?? _minimumStepGap, 0, 60000);
            _maxGroupDepth = Math.Clamp(settings["maxGroupDepth"]?.GetValue<int>() ?? _maxGroupDepth, 1, 20);
            // Clamped to 70–640, so a stored 1000 opens the pane at 640.
            _variablesPaneHeight = Math.Clamp(settings["variablesPanelHeight"]?.GetValue<double>() ?? _variablesPaneHeight, 70, 640);
            _variablesExpanded = settings["variablesExpanded"]?.GetValue<bool>() ?? _variablesExpanded;
            // Not clamped, and null when the key is absent.
            _runtimeDockHeight = settings["rightPanelHeight"]?.GetValue<double>();
            _defaultEditor = settings["defaultEditor"]?.GetValue<string>() ?? _defaultEditor;
            _lastEditor = settings["lastEditor"]?.GetValue<string>() ?? _lastEditor;
            _themeKey = settings["theme"]?.GetValue<string>() ?? _themeKey;
            _darkTheme = settings["darkTheme"]?.GetValue<string>() ?? _darkTheme;
            _lightTheme = settings["lightTheme"]?.GetValue<string>() ?? _lightTheme;
            _hoverHelpEnabled = settings["hoverHelp"]?.GetValue<bool>() ?? _hoverHelpEnabled;
        }
        var favoritesPath = Path.Combine(_store.Profile, "favorites.json");
        // Adds to the set rather than replacing it; a file holding JSON null adds nothing.
        if (File.Exists(favoritesPath)) _favorites.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(favoritesPath)) ?? []);
    }
}
