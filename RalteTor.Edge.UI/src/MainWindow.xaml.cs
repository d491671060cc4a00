/*
 * Holds the state of the main window, a WPF-UI FluentWindow, as private fields that its methods
 * share: busy and primed flags, cached selections and filters, timers, tray icon handles and fixed
 * constants. Most reference fields start as null and most flags start as false, so code that reads
 * them must handle the not-yet-set case.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Xps;
using RalteTor.Edge.Shared;
using Task = System.Threading.Tasks.Task;
using WF = System.Windows.Forms;

namespace RalteTor.Edge.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private ActionMenuDecision? _actionMenuDecision;
    private bool _actionMenuEvaluationPending;
    private bool _actionMenuSizing;
    private FloorViewButtonLook _floorViewRailLook;
    private DispatcherTimer? _layoutNoticeTimer;
    /// <summary>
    /// These match the Win32 WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE message ids, which Windows sends
    /// when an interactive move or resize of a window starts and ends.
    /// </summary>
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;
    private bool _outageResumeMode;
    private bool _categoryStripWanted;
    private long? _selChangesSessionId;
    private bool _selChangesExpanded;
    private CustomerRequestPopupWindow? _customerRequestPopup;
    private bool _customerInboxCloseHooked;
    private bool _isCustomerInboxHostClosed;
    private bool _customerInboxPrimed;
    private bool _customerSignupsPrimed;
    private bool _guidedTourAutoStartScheduled;
    private bool _guidedTourEventsAttached;
    private const double MarqueeStartDistance = 12.0;
    private const double MarqueeEdgeBand = 28.0;
    private const double MarqueeEdgeStep = 24.0;
    private ItemsControl? _marqueeItems;
    private ScrollViewer? _marqueeScroll;
    private Point _marqueeAnchor;
    private bool _marqueeActive;
    private bool _marqueeStartedOnGap;
    private bool _pendingPaymentRetired;
    private DispatcherTimer? _printerNoticeTimer;
    private long _lastNotifiedStationFailureId;
    private long? _activeStationFailureId;
    private const double DesignMinWidth = 1000.0;
    private const double DesignMinHeight = 600.0;
    private long? _factsSessionId;
    private string? _factsLiveTariff;
    private DateTimeOffset? _factsLiveStart;
    private SessionFactsLayout _factsLayout;
    private bool _supportNotificationsPrimed;
    private const string ServiceNotElevatedCode = "not-elevated";
    private const string RelaunchScriptName = "relaunch-ui.ps1";
    private UpdateStatusSnapshot? _updateSnapshot;
    private DateTimeOffset? _updateCountdownStartedAt;
    private bool _updateTickBusy;
    private bool _updateHandoffBusy;
    private string? _updateAskedVersion;
    private UpdateReadyBannerState _updateReadyBannerState;
    private WindowCloseIntent _closeIntent;
    private bool _closePromptOpen;
    private WF.NotifyIcon? _tray;
    private WF.ToolStripMenuItem? _trayInstallItem;
    private bool _trayHintShown;
    /// <summary>
    /// Base address of an HTTP service on the loopback interface, so it is reachable only from this
    /// same machine.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    private System.ComponentModel.ICollectionView? _tableView;
    private TableFloorViewMode _tableFloorViewMode = TableFloorViewMode.Grid;
    private DataTemplate? _floorCardTemplate;
    private TableFloorSort _tableFloorSort = TableFloorSort.Default;
    private decimal _currentShiftExpectedCash;
    private FeedPrivacyMode _feedPrivacyMode = FeedPrivacyMode.Separated;
    private bool _pricesHidden;
    private bool _durationsHidden;
    private bool _namesMasked;
    private decimal _openTablesTotal;
    private decimal _shiftRevenue;
    private SessionInfoRow? _selLive;
    private DetailTab _detailTab = DetailTab.Orders;
    private long? _historyLoadedFor;
    private string? _historyCursor;
    private bool _historyBusy;
    private int _feedState;
    private long? _selectedTableId;
    private long? _moveFromSessionId;
    private long? _transferFromSessionId;
    private bool _voidBusy;
    private bool _outageBusy;
    private bool _expenseBusy;
    private bool _cashMoveBusy;
    private bool _stockBusy;
    private bool _reservationBusy;
    private long? _currentShiftId;
    private const string KitchenSignatureStale = "<stale>";
    private string? _roleName;
    private ManagementPanelWindow? _managementPanel;
    private const double DetailPanelWidth = 352.0;
    private const double DetailStripWidth = 30.0;
    /// <summary>
    /// DateTime.MinValue serves as the starting value, so any comparison against a real timestamp
    /// treats this field as older than it.
    /// </summary>
    private DateTime _floorViewClosedAt = DateTime.MinValue;
    private const double StationPrinterSingleColumnWidth = 1180.0;
    /// <summary>
    /// Because it is readonly, this value can be assigned only in a constructor or initializer and
    /// stays fixed for the window's lifetime.
    /// </summary>
    private readonly string? _stationToken;
    private int _lastOverdueCount;
    private bool _expiryAlarmMuted;
    private const double NarrowHeaderWidth = 1180.0;
    private int _whatsNewUnreadCount;
    private bool _whatsNewFetchInFlight;
    private DateTimeOffset? _whatsNewLastFetchAttempt;
    private bool _whatsNewAutoShown;
    private bool _whatsNewAutoShowQueued;
    private string? _runningVersion;
    private TournamentsWindow? _tournamentsWin;
    private const string MemberDiscountLabel = "Müşteri İndirimi";
    private const string MemberDiscountVerificationLabel = "Müşteri Doğrulaması";
    /// <summary>
    /// This value tuple is not nullable, so until it is first assigned it holds session 0, discount
    /// 0 and DateTime.MinValue rather than null.
    /// </summary>
    private (long SessionId, decimal Discount, DateTime Verified) _memberDiscountQuote;
    private string _categoryFilter = "Tümü";
    private TableTypeFilter _typeFilter = TableTypeFilter.All;
    private const double FloorSidePadding = 20.0;
    private const double FloorVerticalPadding = 8.0;
    /// <summary>
    /// Declared internal rather than private, so other types in the same assembly can read this
    /// constant.
    /// </summary>
    internal const double FloorScrollTolerance = 3.0;
    private bool _tablesLoaded;
    private bool _suppressShiftPolicyEvents;
    private bool _shiftRequiredNoticeScheduled;
    private bool _shiftRequiredNoticeShown;
    private const string TableDragFormat = "RalteTor.TableDrag";
    private Point _dragAnchor;
    private TableItem? _dragCandidate;
    private TableItem? _dragSource;
    private long _detailListsVersion;
    private const double OrderListMinHeight = 144.0;
    private List<TariffRateRow>? _tariffRates;
    private const int HistoryPageSize = 20;
    private int _historyHiddenVoided;
    private decimal? _quickOpenAmount;
    private int _quickOpenQuoteSequence;
    private bool _quickOpenSyncing;
    private decimal? _quickOpenMinimum;
    private bool _quickOpenBelowMinimum;
    private const string PermissionPolicyMissingCode = "PERMISSION_POLICY_MISSING";
    private bool _couponsUsable;
    /// <summary>
    /// This tuple is nullable as a whole, so null stands for no pending pair; once set, its
    /// customer id can still be null on its own.
    /// </summary>
    private (long sessionId, long? customerId)? _nextPickerSession;
    private bool _checkoutVisibilityAvailable;
    private SettingsView _settings;
    private bool _syncOpensSettings;
    /// <summary>
    /// A nullable bool with three states: it starts as null and is distinct from both true and
    /// false until a value is assigned.
    /// </summary>
    private bool? _coreConnected;
}
