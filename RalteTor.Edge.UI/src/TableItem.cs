/*
 * Holds the state behind one table card in a WPF grid and turns it into bindable text, brushes,
 * visibilities and icons through INotifyPropertyChanged. From builds a card from a TableRow:
 * identity goes into init-only properties, SetIconKind resolves the device icon, then the row is
 * handed to Apply. Most display properties are computed on each read from private flags, so
 * whatever changes those flags must raise their names by hand; the setters and
 * RefreshCardAppearance do this. TickClock and TickAutoPause are meant for a periodic timer and
 * rewrite TimeText from the clock anchor or the auto-pause end time. SetPrivacy and the static
 * icon and highlight preferences change how the same state is rendered without changing the state.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed partial class TableItem : INotifyPropertyChanged
{
    /// <summary>
    /// Identity properties are init-only, so a card is created with an object initializer as in
    /// From; everything else arrives through private setters.
    /// </summary>
    public TableItem()
    { }

    /// <summary>
    /// Base help text for every card; CardTooltip returns it alone or with a hidden-by-settings
    /// line in front.
    /// </summary>
    private const string CardHelpTooltip = "Tek tık: seç · Ctrl+tık: çoklu seçim · Çift tık: boş masada süresiz aç, dolu masada Hesap Al · Sağ tık: işlem menüsü · Dolu kartı sürükleyip bırak: hesabı aktar";

    /// <summary>
    /// Last whole-minute reading of the countdown; TickClock compares against it so
    /// TimedBadgeTooltip is raised once per minute rather than on every tick.
    /// </summary>
    private int? _badgeRemainingMinutes;
    /// <summary>
    /// Feeds ArmBadgeIconCount and ArmBadgeTooltip; null gives an empty tooltip string.
    /// </summary>
    private int? _armCount;
    /// <summary>
    /// The three privacy flags are written only by SetPrivacy, which also raises the properties
    /// that read them.
    /// </summary>
    private bool _pricesHidden;
    private bool _durationsHidden;
    private bool _namesMasked;
    /// <summary>
    /// Cached by RefreshCardAppearance so ClassicBorderThickness can read the same decision without
    /// recomputing it.
    /// </summary>
    private bool _memberBorder;
    /// <summary>
    /// Alert flags read by ClassicStatus, ClassicBorderThickness and RefreshCardAppearance;
    /// _expiredAutoPaused also hides the timed badge.
    /// </summary>
    private bool _expired;
    private bool _warning;
    private bool _expiredAutoPaused;
    /// <summary>
    /// When null, TickClock does nothing and LiveRemainingSeconds falls back to the snapshot
    /// RemainingSeconds.
    /// </summary>
    private SessionClockAnchor? _clockAnchor;
    /// <summary>
    /// When set, PanelTimeText shows it in place of TimeText.
    /// </summary>
    private string? _pausedCounterText;

    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Zone { get; init; } = "";
    public int CategorySort { get; init; } = 9999;
    public string CategoryName { get; init; } = "";
    public long? CategoryId { get; init; }
    public long? DefaultTariffId { get; init; }

    public string TypeLabel { get; init; } = "";
    public string RawType { get; init; } = "";
    /// <summary>
    /// Set only in From's initializer; passed to TableIconImages.ForState together with the icon
    /// kind and console model.
    /// </summary>
    public string WebIcon { get; private set; } = "";

    public TableIconKind IconKind { get; private set; }
    public string? ConsoleModel { get; private set; }

    /// <summary>Applies the saved icon colour preferences.</summary>
    public static void SetIconColorPreferences(TableIconColorPreferences preferences) =>
        IconColorPreferences = preferences.Normalized();

    /// <summary>
    /// Static and shared by every card; replacing it raises nothing on existing cards, which pick
    /// up the new colours when their icon properties are raised again, as RefreshIconAppearance
    /// does.
    /// </summary>
    public static TableIconColorPreferences IconColorPreferences { get; private set; } = UiPreferences.TableIconColors;

    /// <summary>Member-highlight preference.</summary>
    internal static MemberHighlightVariant HighlightVariant { get; set; } = MemberHighlightVariant.CornerBadge;

    /// <summary>
    /// Recomputed on every read from the icon kind, both occupancy flags and the shared colour
    /// preferences, so occupancy changes only reach the icon once the three icon properties are
    /// raised.
    /// </summary>
    private TableIconVisualState CurrentIconVisual =>
        TableIconAppearance.ResolveVisualState(IconKind, Occupied, RemoteOccupied, IconColorPreferences);

    public System.Windows.Media.Geometry DeviceGeometry =>
        TableIconGeometries.For(IconKind, CurrentIconVisual.Variant);

    public System.Windows.Media.Brush DeviceIconBrush =>
        TableIconImages.BrushForColor(CurrentIconVisual.ColorHex);

    public System.Windows.Media.ImageSource? DeviceImage
    {
        get
        {
            // Read once into a local so the variant and colour passed on come from the same
            // evaluation.
            var visual = CurrentIconVisual;
            return TableIconImages.ForState(IconKind, ConsoleModel, WebIcon, IsMember,
                visual.Variant, visual.ColorHex);
        }
    }

    /// <summary>Call after the table's render kind or console model changes.</summary>
    public void RefreshIconAppearance()
    {
        // Also called at the end of RefreshCardAppearance, which is how an occupancy change
        // recolours the icon.
        Raise(nameof(DeviceGeometry));
        Raise(nameof(DeviceIconBrush));
        Raise(nameof(DeviceImage));
    }

    /// <summary>Device group used by the quick-session bar targeting.</summary>
    public RalteTor.Edge.Shared.TableDeviceKind DeviceKind { get; private set; }

    // ---- Member highlight -------------------------------------------
    /// <summary>Whether the occupying session's customer is a loyalty member.</summary>
    public bool IsMember { get; private set; }
    /// <summary>The member's tier, if any.</summary>
    public string? MemberTierName { get; private set; }

    /// <summary>The optional tier mark.</summary>
    public string MemberBadgeText => MemberHighlight.BadgeText(MemberTierName);

    /// <summary>
    /// Collapsed for non-members; HasNameRowBadge and RefreshCardAppearance both depend on this
    /// value.
    /// </summary>
    public System.Windows.Visibility MemberBadgeVisibility =>
        IsMember ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>What the badge means when hovered.</summary>
    public string MemberTooltip => MemberHighlight.TooltipText(MemberTierName);

    /// <summary>
    /// Depends on the static HighlightVariant as well, which raises nothing itself;
    /// RefreshCardAppearance raises this name.
    /// </summary>
    public System.Windows.Visibility MemberGlowVisibility =>
        IsMember && MemberHighlight.UsesGlow(HighlightVariant)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    // ---- Device -------------------------------------------------------
    public void SetIconKind(TableIconKind kind, string? consoleModel)
    {
        // Assigned before the equality check, so DeviceKind is recomputed on every call, including
        // the ones that return early; it raises no change notification.
        DeviceKind = TableQuickBarLogic.DeviceKindOf(kind);
        // Same kind and model means nothing visible changes, so no events are raised.
        if (IconKind == kind && ConsoleModel == consoleModel)
        {
            return;
        }

        IconKind = kind;
        ConsoleModel = consoleModel;
        Raise(nameof(IconKind));
        RefreshIconAppearance();
    }

    // ---- Occupancy / timer -------------------------------------------
    private bool _occupied;
    /// <summary>
    /// The setter raises only TimeVisibility; the card chrome and badges that also read Occupied
    /// are raised by RefreshCardAppearance.
    /// </summary>
    public bool Occupied
    {
        get => _occupied;
        private set
        {
            if (Set(ref _occupied, value))
            {
                Raise(nameof(TimeVisibility));
            }
        }
    }

    /// <summary>A table another till holds.</summary>
    private bool _remoteOccupied;
    /// <summary>
    /// Same pattern as Occupied; TimeVisibility, IsTimed and the badge visibilities treat the two
    /// flags alike.
    /// </summary>
    public bool RemoteOccupied
    {
        get => _remoteOccupied;
        private set
        {
            if (Set(ref _remoteOccupied, value))
            {
                Raise(nameof(TimeVisibility));
            }
        }
    }

    /// <summary>Collapsed only for a genuinely free table, so the remote
    /// owner line can take its place.</summary>
    public Visibility TimeVisibility =>
        (Occupied || RemoteOccupied) ? Visibility.Visible : Visibility.Collapsed;

    // ---- Remote occupancy --------------------------------------------

    /// <summary>The same sale is live on another till — remote on this one.</summary>
    private bool _conflict;
    /// <summary>
    /// These remote-state setters raise only their own name through Set.
    /// </summary>
    public bool Conflict
    {
        get => _conflict;
        private set => Set(ref _conflict, value);
    }

    /// <summary>Your own session reopened on another workstation.</summary>
    private bool _adoptable;
    public bool Adoptable
    {
        get => _adoptable;
        private set => Set(ref _adoptable, value);
    }

    private string? _ownerTillName;
    public string? OwnerTillName
    {
        get => _ownerTillName;
        private set => Set(ref _ownerTillName, value);
    }

    private bool _isMaintenance;
    public bool IsMaintenance
    {
        get => _isMaintenance;
        private set => Set(ref _isMaintenance, value);
    }

    /// <summary>Cloud row of the competing sale, for the takeover call.</summary>
    private long? _conflictCloudSessionId;
    public long? ConflictCloudSessionId
    {
        get => _conflictCloudSessionId;
        private set => Set(ref _conflictCloudSessionId, value);
    }

    private long? _remoteCloudSessionId;
    public long? RemoteCloudSessionId
    {
        get => _remoteCloudSessionId;
        private set => Set(ref _remoteCloudSessionId, value);
    }

    /// <summary>Running cloud total, for the billing handoff.</summary>
    public decimal RemoteAmount { get; private set; }

    private long? _sessionId;
    public long? SessionId
    {
        get => _sessionId;
        private set => Set(ref _sessionId, value);
    }

    public long? CustomerId { get; private set; }
    /// <summary>
    /// Snapshot value from the last apply; LiveRemainingSeconds uses it only when there is no
    /// counting-down anchor.
    /// </summary>
    public int? RemainingSeconds { get; private set; }

    /// <summary>False when the source is missing, stale, or has an arithmetic
    /// inconsistency. The UI must say so instead of displaying zero.</summary>
    private bool _remainingKnown;
    /// <summary>
    /// Binding code should check this before trusting RemainingSeconds, since a null or stale value
    /// is not zero time left.
    /// </summary>
    public bool RemainingKnown
    {
        get => _remainingKnown;
        private set => Set(ref _remainingKnown, value);
    }

    /// <summary>An untimed session has no countdown to expire.</summary>
    private bool _openEnded;
    public bool OpenEnded
    {
        get => _openEnded;
        private set => Set(ref _openEnded, value);
    }

    /// <summary>True for a running session that has a countdown.</summary>
    public bool IsTimed => (Occupied || RemoteOccupied) && !OpenEnded;

    /// <summary>
    /// Hidden while the session is in its expired auto-pause even though IsTimed may still be true.
    /// </summary>
    public Visibility TimedBadgeVisibility =>
        IsTimed && !_expiredAutoPaused ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Evaluated against UtcNow at read time, so it only changes on screen when the name is raised,
    /// which TickClock does on each minute change.
    /// </summary>
    public string TimedBadgeTooltip => _durationsHidden
        ? "Ayarlar'dan gizlendi"
        : TimedBadgeText.Tooltip(LiveRemainingSeconds(DateTimeOffset.UtcNow));

    /// <summary>One countdown reading, shared by the badge tooltip and every
    /// refresh so they can never disagree about the time left.</summary>
    private int? LiveRemainingSeconds(DateTimeOffset now) => _clockAnchor is { CountsDown: true } anchor
        ? SessionClock.RemainingSeconds(anchor, now)
        : RemainingSeconds;
    /// <summary>
    /// Paused outranks the expired and warning states in the border and dot choices of
    /// RefreshCardAppearance.
    /// </summary>
    private bool _paused;
    public bool Paused
    {
        get => _paused;
        private set => Set(ref _paused, value);
    }
    /// <summary>
    /// RunningTotal adds LiveAmount, OpenOrdersTotal and TransferredAmount; PrepaidAmount,
    /// OpeningFee and PaidSoFar are not part of it.
    /// </summary>
    public decimal LiveAmount { get; private set; }      // running / current amount (₺)
    public decimal OpenOrdersTotal { get; private set; }
    public string? TariffName { get; private set; }
    public DateTimeOffset? StartedAt { get; private set; }
    public decimal PrepaidAmount { get; private set; }   // direct prepayment only
    public decimal OpeningFee { get; private set; }      // true folio opening item
    /// <summary>Amount carried in from another table, counted once in the
    /// running total.</summary>
    public decimal TransferredAmount { get; private set; }
    public string? TransferredFrom { get; private set; }
    public decimal PaidSoFar { get; private set; }       // partial/capped payments (₺)

    /// <summary>Running total of everything this table currently owes.</summary>
    public decimal RunningTotal => LiveAmount + OpenOrdersTotal + TransferredAmount;

    private string _statusText = "";
    /// <summary>
    /// A null or empty status hides the badge through BadgeVisibility, which is raised from here.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (Set(ref _statusText, value))
            {
                Raise(nameof(BadgeVisibility));
            }
        }
    }

    public Visibility BadgeVisibility => string.IsNullOrEmpty(_statusText)
        ? Visibility.Collapsed : Visibility.Visible;

    private bool _isSelected;
    /// <summary>
    /// Public setter so the view can drive selection; SelectionVisibility follows it.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (Set(ref _isSelected, value))
            {
                Raise(nameof(SelectionVisibility));
            }
        }
    }

    public Visibility SelectionVisibility => _isSelected ? Visibility.Visible : Visibility.Collapsed;

    // ---- Drag-to-transfer visuals ---------------------------------------
    private bool _isDragSource;
    /// <summary>
    /// A card being dragged fades to 0.45 opacity and returns to 1.0 when the flag clears.
    /// </summary>
    public bool IsDragSource
    {
        get => _isDragSource;
        set
        {
            if (Set(ref _isDragSource, value))
            {
                Raise(nameof(DragOpacity));
            }
        }
    }

    public double DragOpacity => _isDragSource ? 0.45 : 1.0;

    private TableDropHint _dropHint;
    /// <summary>
    /// Unchanged values return early so the two overlay visibilities are raised only on a real
    /// change.
    /// </summary>
    public TableDropHint DropHint
    {
        get => _dropHint;
        set
        {
            if (!Set(ref _dropHint, value))
            {
                return;
            }

            Raise(nameof(DropTargetVisibility));
            Raise(nameof(DropRejectVisibility));
        }
    }

    /// <summary>
    /// Accept and Reject each show one overlay; any other value collapses both.
    /// </summary>
    public Visibility DropTargetVisibility =>
        _dropHint == TableDropHint.Accept ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DropRejectVisibility =>
        _dropHint == TableDropHint.Reject ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Foreground for the StatusText badge.</summary>
    private Brush _statusBrush = Brushes.Gray;
    /// <summary>
    /// Starts Gray, not a theme brush, because the initial _statusKey never passes through the
    /// StatusKey setter; the first key change or RefreshThemeBrushes replaces it.
    /// </summary>
    public Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }

    private string _statusKey = "StFree";
    /// <summary>Status key the brush is derived from — recolours when the
    /// status flips between occupied and paused without new raw data.</summary>
    public string StatusKey
    {
        get => _statusKey;
        private set
        {
            // The brush is looked up only when the key changes, so a theme switch alone needs
            // RefreshThemeBrushes.
            if (Set(ref _statusKey, value))
            {
                StatusBrush = ThemeBrush(value);
            }
        }
    }

    /// <summary>Card border / accent — mirrors web .t-card[data-state] (variant-aware).</summary>
    private Brush _cardBorderBrush = Brushes.Transparent;
    public Brush CardBorderBrush { get => _cardBorderBrush; private set => Set(ref _cardBorderBrush, value); }

    /// <summary>Re-reads every theme brush after the theme changes.</summary>
    public void RefreshThemeBrushes()
    {
        // Theme brushes are resolved once and stored in fields, so after the application's
        // resources change they must be read again here.
        StatusBrush = ThemeBrush(_statusKey);
        RefreshCardAppearance();
    }

    private Brush _cardDotBrush = Brushes.Gray;
    public Brush CardDotBrush { get => _cardDotBrush; private set => Set(ref _cardDotBrush, value); }

    private Visibility _cardDotVisibility = Visibility.Collapsed;
    public Visibility CardDotVisibility { get => _cardDotVisibility; private set => Set(ref _cardDotVisibility, value); }

    private Brush _cardSubBrush = Brushes.Gray;
    public Brush CardSubBrush { get => _cardSubBrush; private set => Set(ref _cardSubBrush, value); }

    private bool _dotPulses;
    public bool DotPulses { get => _dotPulses; private set => Set(ref _dotPulses, value); }

    /// <summary>Number of capped arm images for the top-right badge.</summary>
    public int ArmBadgeIconCount => (Occupied || RemoteOccupied)
        ? WebTableMetrics.ArmBadgeIconCount(_armCount)
        : 0;

    /// <summary>
    /// Example: an icon count of 3 shows the third icon and hides the fourth; a free card has a
    /// count of 0, so both stay collapsed.
    /// </summary>
    public Visibility ArmBadgeThirdIconVisibility => ArmBadgeIconCount >= 3
        ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ArmBadgeFourthIconVisibility => ArmBadgeIconCount >= 4
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether any badge shows in the card's name row.</summary>
    public bool HasNameRowBadge =>
        MemberBadgeVisibility == Visibility.Visible
        || CustomerLoyaltyCardVisibility == Visibility.Visible
        || CustomerBadgeVisibility == Visibility.Visible;

    /// <summary>Rendered tooltip, which cannot bind to a parent's optional
    /// value without producing WPF's empty glass panel.</summary>
    public string ArmBadgeTooltip => _armCount is { } count ? count + " kol" : "";

    /// <summary>
    /// Needs both open orders above zero and a busy table, local or remote.
    /// </summary>
    public Visibility OrderBadgeVisibility => OpenOrdersTotal > 0 && (Occupied || RemoteOccupied)
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With prices hidden only the label is shown; otherwise the total follows with two decimals in
    /// the current culture.
    /// </summary>
    public string OrderBadgeTooltip =>
        _pricesHidden ? "Sipariş Var" : $"Sipariş Var: ₺{OpenOrdersTotal:N2}";

    /// <summary>A named customer other than a walk-in.</summary>
    public bool HasCustomer => !string.IsNullOrWhiteSpace(_rawCustomerText)
                               && _rawCustomerText != "Walk-in";

    /// <summary>
    /// Only shown when a named, non-walk-in customer sits at a busy table.
    /// </summary>
    public bool CustomerHasLoyaltyCard { get; private set; }

    public Visibility CustomerLoyaltyCardVisibility =>
        CustomerHasLoyaltyCard && HasCustomer && (Occupied || RemoteOccupied)
            ? Visibility.Visible : Visibility.Collapsed;

    public decimal? CustomerDiscountPercent { get; private set; }

    /// <summary>
    /// Never shown for a member, so the member badge and this customer badge do not appear
    /// together.
    /// </summary>
    public Visibility CustomerBadgeVisibility =>
        !IsMember && (CustomerDiscountPercent is > 0 || HasCustomer) && (Occupied || RemoteOccupied)
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A positive discount switches the badge to the tag icon and the percentage; no discount or
    /// zero gives the person icon with the fixed label.
    /// </summary>
    public string CustomerBadgeIcon => CustomerDiscountPercent is > 0
        ? "Tag24"
        : "Person24";

    /// <summary>
    /// Example: 12.5 gives "%12.5" and 10 gives "%10" because the format drops trailing zeros.
    /// </summary>
    public string CustomerBadgeText => CustomerDiscountPercent is > 0 and var discount
        ? $"%{discount:0.##}"
        : "ÜYE";

    public string CustomerBadgeTooltip => "Kayıtlı müşteri";

    private Brush _cardBackgroundBrush = Brushes.Transparent;
    public Brush CardBackgroundBrush { get => _cardBackgroundBrush; private set => Set(ref _cardBackgroundBrush, value); }

    /// <summary>
    /// Border thickness, background and icon opacity keep these defaults until
    /// RefreshCardAppearance first runs.
    /// </summary>
    private Thickness _cardBorderThickness = new(1);
    public Thickness CardBorderThickness { get => _cardBorderThickness; private set => Set(ref _cardBorderThickness, value); }

    private double _deviceIconOpacity = 0.5;
    public double DeviceIconOpacity { get => _deviceIconOpacity; private set => Set(ref _deviceIconOpacity, value); }

    // Counter is client-side and recomputed on each 1 Hz tick (and on each apply).
    private string _timeText = "";
    /// <summary>
    /// A change raises every property derived from the time text, so the card, tooltip and classic
    /// line never show an old reading.
    /// </summary>
    public string TimeText
    {
        get => _timeText;
        private set
        {
            if (Set(ref _timeText, value))
            {
                Raise(nameof(DisplayTime));
                Raise(nameof(CardTime));
                Raise(nameof(CardTooltip));
                Raise(nameof(ClassicStatus));
            }
        }
    }

    private string _amountText = "";
    /// <summary>
    /// Same chaining as TimeText for the amount-derived properties.
    /// </summary>
    public string AmountText
    {
        get => _amountText;
        private set
        {
            if (Set(ref _amountText, value))
            {
                Raise(nameof(DisplayAmount));
                Raise(nameof(CardAmount));
                Raise(nameof(CardTooltip));
            }
        }
    }
    /// <summary>
    /// The raw value is kept so masking can be turned off again; only the rendered CustomerText is
    /// bound.
    /// </summary>
    private string _rawCustomerText = "";
    private string _customerText = "";
    /// <summary>Rendered from the raw value through the privacy setting.</summary>
    public string CustomerText { get => _customerText; private set => Set(ref _customerText, value); }

    /// <summary>
    /// HasCustomer reads the raw value, so masking never changes whether the customer badges
    /// appear; this method raises no badge properties.
    /// </summary>
    private void SetRawCustomer(string value)
    {
        _rawCustomerText = value;
        CustomerText = ViewPrivacy.FormatCustomerLabel(_rawCustomerText, _namesMasked);
    }
    /// <summary>
    /// Stored in seconds, per the note beside it.
    /// </summary>
    public int ActiveSeconds { get; private set; }                 // total active minutes×60 for client counting

    // ---- Privacy-aware display text ------------------------------------
    public string DisplayTime =>
        _durationsHidden && (Occupied || RemoteOccupied) ? "••:••" : TimeText;

    /// <summary>
    /// Built from DisplayTime, so the masked placeholder also reaches the compact card text.
    /// </summary>
    public string CardTime => TableCardText.CompactTime(DisplayTime);

    /// <summary>
    /// Priority order: any alert shows the compact time, then a pause shows the paused label, then
    /// a TimeText of exactly the reserved or maintenance label is passed through, else empty; an
    /// expired and paused card therefore shows the time.
    /// </summary>
    public string ClassicStatus =>
        _expired || _warning || _expiredAutoPaused ? CardTime
        : Paused ? "Duraklatıldı"
        : TimeText is "Rezerve" or "Bakımda" ? TimeText
        : "";

    /// <summary>
    /// With ClassicStatus empty, a busy card shows either this line or the classic member badge,
    /// never both, depending on IsMember.
    /// </summary>
    public Visibility ClassicBusyLineVisibility =>
        (Occupied || RemoteOccupied) && !IsMember && ClassicStatus.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ClassicMemberBadgeVisibility =>
        IsMember && ClassicStatus.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Alert and pause states take precedence here, giving 1.8, then the cached member border gives
    /// 2.2, otherwise no border.
    /// </summary>
    public Thickness ClassicBorderThickness =>
        _expired || _warning || _expiredAutoPaused || Paused ? new Thickness(1.8)
        : _memberBorder ? new Thickness(2.2)
        : new Thickness(0);

    /// <summary>
    /// Resolves the theme brush on every read, so it is only refreshed when this name is raised.
    /// </summary>
    public Brush ClassicBackgroundBrush =>
        IsMember && MemberHighlight.UsesGoldFill(HighlightVariant)
            ? ThemeBrush("WebCardFillMember") : Brushes.Transparent;

    public string CardAmount => TableCardText.CompactAmount(DisplayAmount);

    /// <summary>
    /// Null means no tooltip; the note only appears on a busy card with durations hidden.
    /// </summary>
    public string? TimeTooltip =>
        _durationsHidden && (Occupied || RemoteOccupied) ? "Ayarlar'dan gizlendi" : null;

    /// <summary>
    /// Empty text and the dash placeholder are left as they are because there is no amount to hide;
    /// any other text becomes the dots.
    /// </summary>
    public string DisplayAmount =>
        _pricesHidden && !string.IsNullOrEmpty(AmountText) && AmountText != "—" ? "••••" : AmountText;

    public string? AmountTooltip =>
        _pricesHidden && !string.IsNullOrEmpty(AmountText) && AmountText != "—" ? "Ayarlar'dan gizlendi" : null;

    /// <summary>
    /// Free cards keep the plain help text even when a privacy setting is on.
    /// </summary>
    public string CardTooltip =>
        (_pricesHidden || _durationsHidden) && (Occupied || RemoteOccupied)
            ? "Ayarlar'dan gizlendi\n" + CardHelpTooltip
            : CardHelpTooltip;

    /// <summary>Applies the privacy settings for prices, durations and names.</summary>
    public void SetPrivacy(bool pricesHidden, bool durationsHidden, bool namesMasked)
    {
        // Gathers both checks so CardTooltip is raised at most once even when prices and durations
        // change together.
        bool tooltipChanged = false;
        if (_pricesHidden != pricesHidden)
        {
            _pricesHidden = pricesHidden;
            tooltipChanged = true;
            Raise(nameof(DisplayAmount));
            Raise(nameof(CardAmount));
            Raise(nameof(AmountTooltip));
            Raise(nameof(OrderBadgeTooltip));
        }

        if (_durationsHidden != durationsHidden)
        {
            _durationsHidden = durationsHidden;
            tooltipChanged = true;
            Raise(nameof(DisplayTime));
            Raise(nameof(CardTime));
            Raise(nameof(TimeTooltip));
            Raise(nameof(TimedBadgeTooltip));
        }

        if (_namesMasked != namesMasked)
        {
            _namesMasked = namesMasked;
            // Re-rendered from the raw value, so turning masking off restores the full name.
            CustomerText = ViewPrivacy.FormatCustomerLabel(_rawCustomerText, _namesMasked);
        }

        if (tooltipChanged)
        {
            Raise(nameof(CardTooltip));
        }
    }

    /// <summary>
    /// Looked up in the application's resources on every call, so it requires Application.Current;
    /// a value under the key that is not a Brush fails the cast.
    /// </summary>
    static Brush ThemeBrush(string key) => (Brush)System.Windows.Application.Current.Resources[key];

    /// <summary>Map from a web-shaped row (already shared/contract tested).</summary>
    public static TableItem From(TableRow r)
    {
        // A blank category name falls back to the zone for icon resolution only; CategoryName
        // itself keeps the row's value.
        string groupName = string.IsNullOrWhiteSpace(r.CategoryName)
            ? r.Zone
            : r.CategoryName;
        var kind = TableIconKinds.Resolve(r.Type, groupName, r.Name);
        string? model = TableIconKinds.ConsoleModel(r.Type, groupName, r.Name);
        // Identity values go through the initializer because they are init-only and cannot be set
        // afterwards.
        var t = new TableItem
        {
            WebIcon = r.Icon,
            Id = r.Id,
            Name = r.Name,
            Zone = r.Zone,
            CategorySort = r.CategorySort,
            CategoryName = r.CategoryName,
            CategoryId = r.CategoryId,
            DefaultTariffId = r.DefaultTariffId,
            TypeLabel = TableTypes.DisplayLabel(r.TypeLabel, r.Type),
            RawType = r.Type,
        };
        // The icon kind and DeviceKind are in place before the row's live state is applied.
        t.SetIconKind(kind, model);
        t.Apply(r);
        return t;
    }

    /// <summary>True only when the sale identity is identical (name/type/categories).</summary>
    public bool HasSameIdentity(TableRow r) =>
        Name == r.Name
        && Zone == r.Zone
        && CategorySort == r.CategorySort
        && CategoryName == r.CategoryName
        && CategoryId == r.CategoryId
        && DefaultTariffId == r.DefaultTariffId
        && RawType == r.Type
        && TypeLabel == TableTypes.DisplayLabel(r.TypeLabel, r.Type);

    /// <summary>Periods drive the client-side minute loop between snapshots (web sessionPeriods).</summary>
    public List<PeriodRow> Periods { get; private set; } = new();

    /// <summary>In-progress transfer windows.</summary>
    public List<TransferRow> Transfers { get; private set; } = new();

    /// <summary>
    /// Read-only views of private state for code outside the card.
    /// </summary>
    public bool IsExpiredAutoPaused => _expiredAutoPaused;
    public DateTimeOffset? AutoPauseEndsAt { get; private set; }
    public int? AutoPauseRemainingSeconds { get; private set; }
    public DateTimeOffset? PausedAt { get; private set; }

    /// <summary>Counter text for the side panel; a paused session keeps its frozen reading.</summary>
    public string PanelTimeText => _pausedCounterText ?? TimeText;

    public SessionClockAnchor? ClockAnchor => _clockAnchor;

    /// <summary>
    /// Live counter tick. Refreshes the counter text and, when the whole
    /// remaining minute changes, the timed badge tooltip.
    /// </summary>
    public void TickClock(DateTimeOffset now)
    {
        // Without an anchor the last TimeText stays as it was.
        if (_clockAnchor is not { } anchor)
        {
            return;
        }

        // The counter is recomputed from the anchor each tick rather than incremented, so missed
        // ticks do not drift.
        TimeText = SessionClock.CounterText(anchor, now);

        // The same LiveRemainingSeconds path as TimedBadgeTooltip, so the comparison and the
        // tooltip agree on the minute.
        int? floorMinutes = TimedBadgeText.RemainingMinutes(LiveRemainingSeconds(now));

        if (floorMinutes != _badgeRemainingMinutes)
        {
            _badgeRemainingMinutes = floorMinutes;
            Raise(nameof(TimedBadgeTooltip));
        }
    }

    /// <summary>
    /// Auto-paused for an expired official timer: the countdown runs live
    /// while staff take the money.
    /// </summary>
    public void TickAutoPause(DateTimeOffset now)
    {
        // Needs both the auto-pause flag and an end time; otherwise the tick leaves state alone.
        if (!_expiredAutoPaused || AutoPauseEndsAt is not { } ends)
        {
            return;
        }

        // Rounds up and clamps at zero: 4.2 seconds left gives 5, and an end 3 seconds in the past
        // gives 0.
        int seconds = Math.Max(0, (int)Math.Ceiling((ends - now).TotalSeconds));
        AutoPauseRemainingSeconds = seconds;
        // Overwrites TimeText, so the card shows the auto-pause countdown instead of the session
        // counter while this state lasts.
        TimeText = TimeLimitRules.AutoPauseText(seconds);
    }
    public bool IsExpired => _expired;
    public bool IsWarning => _warning;
    /// <summary>A free table whose status is a reservation.</summary>
    public bool IsReserved => !Occupied && !RemoteOccupied && StatusKey == "StReserve";

    /// <summary>Picks the card chrome from the current state.</summary>
    private void RefreshCardAppearance()
    {
        // Local and remote occupancy are treated the same for all chrome below.
        bool busy = Occupied || RemoteOccupied;
        // True only for a running card with no pause, auto-pause, expiry or warning.
        bool timedCardMetricsVisible = busy && !_expiredAutoPaused && !Paused && !_expired && !_warning;
        // The gold border decision receives timedCardMetricsVisible, so it can depend on whether
        // the card is in a plain running state.
        bool memberBorder = IsMember
            && MemberHighlight.UsesGoldBorder(HighlightVariant, timedCardMetricsVisible);
        // Stored before ClassicBorderThickness is raised below, so bindings read the new decision.
        _memberBorder = memberBorder;
        // First match wins: member, auto-pause, pause, expired, warning, busy, free; a paused and
        // expired card gets the paused border.
        CardBorderBrush = ThemeBrush(memberBorder ? "WebCardBorderMember" :
            _expiredAutoPaused ? "WebCardBorderWarning" :
            Paused ? "WebCardBorderPaused" :
            _expired ? "WebCardBorderExpired" :
            _warning ? "WebCardBorderWarning" :
            busy ? "WebCardBorderOccupied" : "WebCardBorderFree");
        // Member cards get 2.2, busy cards 1.8 and free cards 1.
        CardBorderThickness = memberBorder ? new Thickness(2.2)
            : busy ? new Thickness(1.8) : new Thickness(1);
        CardBackgroundBrush = ThemeBrush(IsMember && MemberHighlight.UsesGoldFill(HighlightVariant)
            ? "WebCardFillMember" : busy ? "WebCardFillOccupied" : "WebCardFill");
        // Busy cards show the icon at full opacity, free cards at 0.90.
        DeviceIconOpacity = busy ? 1.0 : 0.90;
        // Maintenance only colours the dot on a card that is neither busy, paused nor auto-paused.
        CardDotBrush = ThemeBrush(_expiredAutoPaused ? "WebDotReserved" :
            Paused ? "WebDotPaused" :
            busy ? "WebDotOccupied" :
            IsMaintenance ? "WebDotMaintenance" :
            "WebDotFree");
        // A free card with no pause, auto-pause or maintenance hides the dot entirely.
        CardDotVisibility = busy || Paused || _expiredAutoPaused || IsMaintenance
            ? Visibility.Visible : Visibility.Collapsed;
        // Auto-pause, pause, expiry and warning each pick their ink in that order; everything else
        // uses the plain ink.
        CardSubBrush = ThemeBrush(_expiredAutoPaused ? "WebCardTimedInk" :
            Paused ? "WebSubInk" :
            _expired ? "WebSubInkExpired" :
            _warning ? "WebSubInkWarning" :
            "WebSubInk");
        // Paused cards pulse too, even when the busy flags are off.
        DotPulses = busy || Paused;
        // These are computed properties with no setter of their own, so every one that reads the
        // state above is raised here to make bindings re-read it.
        Raise(nameof(ClassicStatus));
        Raise(nameof(ClassicBusyLineVisibility));
        Raise(nameof(ClassicBorderThickness));
        Raise(nameof(ArmBadgeIconCount));
        Raise(nameof(ArmBadgeThirdIconVisibility));
        Raise(nameof(ArmBadgeFourthIconVisibility));
        Raise(nameof(ArmBadgeTooltip));
        Raise(nameof(TimedBadgeVisibility));
        Raise(nameof(TimedBadgeTooltip));
        Raise(nameof(IsTimed));
        Raise(nameof(OrderBadgeVisibility));
        Raise(nameof(OrderBadgeTooltip));
        Raise(nameof(CardBackgroundBrush));
        Raise(nameof(CardBorderThickness));
        Raise(nameof(DeviceIconOpacity));
        Raise(nameof(CustomerLoyaltyCardVisibility));
        Raise(nameof(CustomerBadgeVisibility));
        Raise(nameof(MemberBadgeVisibility));
        Raise(nameof(HasNameRowBadge));
        Raise(nameof(MemberBadgeText));
        Raise(nameof(MemberTooltip));
        Raise(nameof(MemberGlowVisibility));
        Raise(nameof(ClassicMemberBadgeVisibility));
        Raise(nameof(ClassicBackgroundBrush));
        // Raises the three icon properties last so the occupancy-based icon colour matches the
        // chrome.
        RefreshIconAppearance();
    }

    // ---------------------------------------------------------------------
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns whether the value changed so setters can raise their dependent properties only on a
    /// real change; CallerMemberName supplies the calling property's name.
    /// </summary>
    bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // object.Equals handles nulls and value types, so setting the same value raises nothing.
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Raises a name without touching any field; used for computed properties whose inputs changed
    /// elsewhere.
    /// </summary>
    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
