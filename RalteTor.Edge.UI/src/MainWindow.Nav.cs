/*
 * Drives the main window's section navigation. Radio buttons tagged with a section name choose
 * which page panel is visible, and header buttons open context menus built from per-group entry
 * tables. Both paths use the same permission and module rule: menu items are filtered by
 * NavEntryAllowed, and PageAllowed maps a page tag to its menu header so that a tab is allowed
 * exactly when its menu entry would be. A menu entry either checks one of the page radio buttons
 * or runs an action. When settings change, the code falls back to the Masalar page by checking
 * NavMasalar. The current tag is kept in _active, and Vis compares each page against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using NavEntry = (string? Group, string Header, Wpf.Ui.Controls.SymbolRegular Icon, System.Windows.Controls.RadioButton? Target, System.Action? Run);

namespace RalteTor.Edge.UI
{
    public partial class MainWindow
    {
        private void OnNav(object sender, RoutedEventArgs e)
        {
            // Only radio buttons whose Tag is a string take part; any other sender is ignored.
            if (sender is not RadioButton { Tag: string tag }) return;
            // A denied tag leaves _active unchanged and switches selection to the Masalar button
            // instead.
            if (!PageAllowed(tag))
            {
                // İzni olmayan bölüme geçiş (ör. gizlenmiş açılış sekmesi) → Masalar'a dön.
                NavMasalar.IsChecked = true;
                return;
            }
            // _active is set before the IsLoaded check so that the initial tag is still remembered
            // during InitializeComponent, when the page fields are null.
            _active = tag;
            if (!IsLoaded) return; // InitializeComponent ilk IsChecked değişimi de buradan — page alanları henüz oluşmadı
            // Taşıma modunda sekme değişirse müşteri listede kalsın; iptal butonu da görünmez olsun.
            CancelMoveMode();
            PageMasalar.Visibility = Vis("masalar");
            PageDevices.Visibility = Vis("devices");
            PageReservations.Visibility = Vis("reservations");
            PageKitchen.Visibility = Vis("kitchen");
            PageStock.Visibility = Vis("stock");
            PageReports.Visibility = Vis("reports");
            PageSettings.Visibility = Vis("settings");
            PageStatus.Visibility = Vis("status");
            // The generic page is hidden on every tab change, whichever tag was chosen.
            PageGeneric.Visibility = Visibility.Collapsed;
            var masalar = tag == "masalar";
            var reservations = tag == "reservations";
            ToolbarViewGroup.Visibility = masalar ? Visibility.Visible : Visibility.Collapsed;
            ToolbarActions.Visibility = reservations ? Visibility.Visible : Visibility.Collapsed;
            // This is the inverse of ToolbarViewGroup: the tables toolbar shows on every tab
            // except Masalar.
            TablesToolbar.Visibility = masalar ? Visibility.Collapsed : Visibility.Visible;
            BtnNewRes.Visibility = reservations ? Visibility.Visible : Visibility.Collapsed;
            // «Diğer» menüsündeki işletme operasyon girişleri yalnız Masalar bölümünde
            // görünür; Hızlı Satış ve Masa Ekle de yalnız Masalar'da.
            SetActionMenuVisibility(BtnRecentClosed, masalar);
            SetActionMenuVisibility(BtnOutage, masalar);
            BtnQuickSale.Visibility = masalar ? Visibility.Visible : Visibility.Collapsed;
            BtnAddTable.Visibility =
                masalar && Can("catalog.manage") ? Visibility.Visible : Visibility.Collapsed;
            // With one child or fewer in CategoryTabs there is nothing to choose between, so the
            // strip stays hidden.
            ShowCategoryStrip(tag == "masalar" && CategoryTabs.Children.Count > 1);
            RequestActionMenuEvaluation(true);
            RefreshQuickActionBar(null);
            // "masalar" and any unlisted tag fall through to the default title.
            PageTitle.Text = tag switch
            {
                "devices" => "Cihaz Kiralama",
                "reservations" => "Rezervasyon",
                "kitchen" => "Mutfak / KDS",
                "stock" => "Stok",
                "reports" => "Günün Özeti",
                "settings" => "Ayarlar",
                "status" => "Sistem Durumu",
                _ => "Salon Yerleşimi"
            };
            Status("");
            // The load is started without being awaited, so OnNav returns before the page data
            // arrives.
            LoadActiveAsync();
        }

        private Visibility Vis(string tag) => _active == tag ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Üst menü grubunun girdileri; bilinmeyen grup taşma listesindeki
        /// grupların girdilerini, her grubun ilk girdisine taşma başlığını koyarak birleştirir.</summary>
        private NavEntry[] NavEntries(string group)
        {
            // Known groups return fixed tables. Any other key, including "diger", is built from
            // the overflow list.
            switch (group)
            {
                case "kasa":
                    return new NavEntry[]
                    {
                        (null, "Vardiya / Kasa", (SymbolRegular)0xEE2D, null, OpenShiftManagement),
                        (null, "Günlük Kasa Hesaplayıcı", (SymbolRegular)0xE233, null, OpenCashCalculator),
                        (null, "Alacaklar", (SymbolRegular)0xF550, null, OpenReceivables),
                        (null, "İşlem Kayıtları", (SymbolRegular)0xF47F, null, OpenActivityLogs),
                        (null, "Müşteriler", Symbols.Customers, null, OpenCustomers),
                        (null, "Rezervasyon", (SymbolRegular)0xE24F, NavReservationsPage, null)
                    };
                case "cihazlar":
                    return new NavEntry[]
                    {
                        (null, "Cihaz Kiralama", (SymbolRegular)0xF840, NavDevicesPage, null),
                        (null, "Kol & Donanım Takibi", (SymbolRegular)0xF451, null, OpenGamepadManagement),
                        (null, "Oyun Takas", (SymbolRegular)0xF172, null, OpenGameExchange),
                        (null, "Teknik Servis", (SymbolRegular)0xF8C1, null, OpenDeviceService),
                        (null, "E-Spor Turnuvaları", (SymbolRegular)0xF837, null, OpenTournaments),
                        ("TANIMLAR", "Konsollar", (SymbolRegular)0xF8C3, null, OpenConsoles),
                        (null, "PC İstasyonları", (SymbolRegular)0xF35A, null, OpenPcStations),
                        (null, "PSN Kardeşlik & Lisanslar", (SymbolRegular)0xF8C3, null, OpenPsnAccounts)
                    };
                case "katalog":
                    return new NavEntry[]
                    {
                        (null, "Stok", (SymbolRegular)0xE1BC, NavStockPage, null),
                        (null, "Masalar", (SymbolRegular)0xF75E, null, OpenTables),
                        (null, "QR Kod", (SymbolRegular)0xF635, null, OpenQrCode),
                        (null, "Ürünler", (SymbolRegular)0xE668, null, OpenProducts),
                        (null, "Tarifeler", (SymbolRegular)0xF550, null, OpenTariffs),
                        (null, "Kampanyalar", (SymbolRegular)0xED7D, null, OpenPromotions),
                        (null, "Duyuru Gönder", (SymbolRegular)0xF538, null, OpenAppBroadcast),
                        (null, "Mesaj Şablonları", (SymbolRegular)0xF387, null, OpenMessageTemplates),
                        (null, "İndirimler", (SymbolRegular)0xF550, null, OpenDiscountCatalog),
                        (null, "Sadakat", Symbols.LoyaltyStar, null, OpenLoyalty)
                    };
                case "raporlar":
                    return new NavEntry[]
                    {
                        (null, "Günün Özeti", (SymbolRegular)0xF342, NavReportsPage, null),
                        (null, "Raporlar (detaylı)", (SymbolRegular)0xE558, null, OpenReports),
                        (null, "Sadakat / İndirim Raporu", (SymbolRegular)0xF550, null, OpenDiscountReport),
                        (null, "Yapay Zekâ Asistanı", (SymbolRegular)0xF1F9, null, OpenAiAssistant)
                    };
                case "ayarlar":
                    var settingsEntries = new List<NavEntry>
                    {
                        (null, "Ayarlar", (SymbolRegular)0xF6AA, NavSettingsPage, null),
                        (null, "Personel (Web)", (SymbolRegular)0xF5A9, null, OpenStaffPanel),
                        (null, "Yönetim Paneli (Web)", (SymbolRegular)0xF45B, null, OpenManagementPanel),
                        (null, "Paket ve Özellikler", (SymbolRegular)0xEA30, null, OpenLicenseStatus),
                        (null, "Sistem Durumu", (SymbolRegular)0xE9DD, NavStatusPage, null)
                    };
                    // This adds nothing, or exactly one entry, depending on
                    // AnyModuleWithRecordsOff.
                    settingsEntries.AddRange(ClosedModuleRecordsEntry);
                    // The "BAKIM" label starts a new group at this entry. The lambdas discard the
                    // returned tasks.
                    settingsEntries.Add(("BAKIM", "Yenile (F5)", (SymbolRegular)0xF191, null, () => LoadActiveAsync()));
                    settingsEntries.Add((null, "Bulut Yapılandırmasını Çek (Ctrl+F5)", (SymbolRegular)0xE38E, null, () => PullConfigAsync()));
                    return settingsEntries.ToArray();
                case "destek":
                    return new NavEntry[]
                    {
                        (null, "Destek ve Geri Bildirim", (SymbolRegular)0xF5DA, null, OpenSupport)
                    };
                default:
                    // Each overflow pair gives a group key (Item1) and a label (Item2). The label
                    // replaces the Group of that group's first entry only, and later labels such
                    // as "TANIMLAR" are kept. For example, the pair ("raporlar", X) yields four
                    // entries, with X set on "Günün Özeti".
                    return _navOverflow
                        .SelectMany(overflow => NavEntries(overflow.Item1)
                            .Select((entry, index) => index == 0 ? entry with { Group = overflow.Item2 } : entry))
                        .ToArray();
            }
        }

        /// <summary>Kayıtları olan bir modül kapatıldıysa o kayıtlara giden girdi; yoksa boş.</summary>
        private NavEntry[] ClosedModuleRecordsEntry =>
            AnyModuleWithRecordsOff
                ? new NavEntry[]
                {
                    (null, "Kapatılan Bölümlerde Açık Kayıtlar", (SymbolRegular)0xF13A, null, OpenClosedModuleRecords)
                }
                : Array.Empty<NavEntry>();

        /// <summary>Menü girdisi oturumun izin şablonu ve modül anahtarlarına göre gösterilebilir mi.</summary>
        private bool NavEntryAllowed(string header) =>
            TopMenuAccess.Allows(header, _perms, Modules);

        /// <summary>İşletme ayarlarındaki modül anahtarları.</summary>
        private ModuleSwitches Modules => ModuleSwitches.From(_settings?.Modules);

        /// <summary>
        /// Modules builds a new ModuleSwitches from _settings on each access, so this always
        /// reflects the current settings.
        /// </summary>
        private bool ModuleOn(TillModule module) => Modules.IsOn(module);

        /// <summary>Sekmenin menüdeki adı; null = süzülmeyen sekme (Masalar, Mutfak).</summary>
        static string? PageMenuHeader(string tag) => tag switch
        {
            "devices" => "Cihaz Kiralama",
            "reservations" => "Rezervasyon",
            "stock" => "Stok",
            "reports" => "Günün Özeti",
            "settings" => "Ayarlar",
            "status" => "Sistem Durumu",
            _ => null
        };

        /// <summary>Sekme, menüdeki karşılığıyla aynı izin ve modül kuralına uyar.</summary>
        private bool PageAllowed(string tag)
        {
            var menuName = PageMenuHeader(tag);
            // Tabs with no menu header, such as Masalar and Mutfak, are never filtered.
            return menuName == null || NavEntryAllowed(menuName);
        }

        private void ApplyMenuVisibility()
        {
            // The overflow is recalculated first so that the header matches the new permissions
            // before the active page is checked again.
            UpdateNavOverflow();
            // If the open page has just lost its permission or module, the user is moved back to
            // Masalar with an explanation.
            if (!PageAllowed(_active))
            {
                NavMasalar.IsChecked = true;
                Status("Bu bölüm işletme ayarlarından kapatıldı");
            }
        }

        private async Task OnModuleSwitchedOffAsync()
        {
            // Settings are reloaded before any switch so that later filtering uses the new module
            // switches.
            await LoadBusinessSettingsAsync();
            if (_active != "masalar")
            {
                NavMasalar.IsChecked = true;
            }
            // The message is shown even when Masalar was already active.
            Status("Bu bölüm işletme ayarlarından kapatıldı");
        }

        private void OpenClosedModuleRecords()
        {
            // The dialog is modal, so this call blocks until the window closes.
            new ClosedModuleRecordsWindow { Owner = this, StationToken = _stationToken }.ShowDialog();
        }

        private void OnNavGroup(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string group } button) return;
            // "destek" has a single entry, so the action runs directly without opening a menu.
            if (group == "destek")
            {
                OpenSupport();
                return;
            }
            // A new menu is built on every click, which means the permission filtering and checked
            // states are current each time it opens.
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                MinWidth = 232
            };
            // Only "diger" gets the release-note items, and they are placed ahead of the overflow
            // entries.
            if (group == "diger")
            {
                AppendWhatsNewEntries(menu);
            }
            AppendNavEntries(menu, NavEntries(group));
            // Setting IsOpen opens the menu below the button that was clicked.
            menu.IsOpen = true;
        }

        /// <summary>İzinli girdileri menüye ekler; grup başlığı grubun ilk görünen girdisinden önce yazılır.</summary>
        private void AppendNavEntries(ContextMenu menu, IEnumerable<NavEntry> entries)
        {
            string? pendingGroup = null;
            foreach (var (group, header, icon, target, run) in entries)
            {
                // A label stays pending until an allowed entry appears. If "Konsollar" is denied
                // but "PC İstasyonları" is allowed, "TANIMLAR" is printed above "PC İstasyonları".
                // If no later entry is allowed, the label is dropped. A new non-null group
                // replaces any label still pending.
                pendingGroup = group ?? pendingGroup;
                if (!NavEntryAllowed(header)) continue;
                if (pendingGroup != null)
                {
                    menu.Items.Add(new MenuItem
                    {
                        Header = pendingGroup,
                        Style = (Style)Application.Current.Resources["MenuGroupLabel"]
                    });
                    // Clearing the label ensures it is written only once, above the first visible
                    // entry of its group.
                    pendingGroup = null;
                }
                var item = new MenuItem
                {
                    Header = header,
                    Icon = new SymbolIcon { Symbol = icon, FontSize = 16 },
                    IsChecked = target?.IsChecked == true
                };
                item.Click += (_, _) =>
                {
                    // Target takes priority: checking the radio button routes the choice through
                    // OnNav, and Run is not called.
                    if (target != null)
                    {
                        target.IsChecked = true;
                        return;
                    }
                    run?.Invoke();
                };
                menu.Items.Add(item);
            }
        }

        private void AppendWhatsNewEntries(ContextMenu menu)
        {
            // The count shown beside the entry: notes of this version not yet marked seen.
            _whatsNewUnreadCount = ReleaseNotesResolver.ForRunningVersion(_availableReleaseNotes, RunningVersion)
                .Count(n => !UiPreferences.IsWhatsNewSeen(n.Version));
            var whatsNew = new MenuItem
            {
                Header = _whatsNewUnreadCount > 0 ? $"Yenilikler ({_whatsNewUnreadCount})" : "Yenilikler",
                Icon = new SymbolIcon { Symbol = (SymbolRegular)0xEB34, FontSize = 16 }
            };
            whatsNew.Click += (_, _) => OpenWhatsNew(null);
            menu.Items.Add(whatsNew);

            var notes = ReleaseNotesResolver.ForRunningVersion(_availableReleaseNotes, RunningVersion);
            // With no notes, the menu keeps only the "Yenilikler" item and leaves out the history
            // submenu.
            if (notes.Count == 0) return;

            var history = new MenuItem
            {
                Header = "Geçmiş Sürümler",
                Icon = new SymbolIcon { Symbol = (SymbolRegular)0xF47F, FontSize = 16 }
            };
            foreach (var note in notes)
            {
                // Each item's click handler captures the local version, so it opens that note's
                // version.
                var noteVersion = note.Version;
                // A blank title falls back to the resolver's default title for that version.
                var title = string.IsNullOrWhiteSpace(note.Title)
                    ? ReleaseNotesResolver.DefaultTitle(noteVersion)
                    : note.Title;
                var item = new MenuItem
                {
                    Header = "v" + noteVersion + " — " + title,
                    Icon = new SymbolIcon { Symbol = (SymbolRegular)0xF403, FontSize = 16 }
                };
                item.Click += (_, _) => OpenWhatsNew(noteVersion);
                history.Items.Add(item);
            }
            menu.Items.Add(history);
        }

        private void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A change in header size can alter how many groups fit, so the overflow is
            // recalculated.
            UpdateNavOverflow();
        }
    }
}
