/*
 * Holds a seven-day by 24-hour grid of optional hourly tariffs that an admin edits, and turns it
 * back into schedule drafts for saving. Load fills both a working grid and a snapshot from
 * schedule rows, clears the selection, and records notes about rows that saving will drop or
 * round. Edits go through the selection methods and then ApplyPrice or ClearSelectedCells. The
 * dirty and change checks compare the working grid with the snapshot, one cell at a time. Build
 * merges runs of equal hours within each day into rows, keeps midnight-crossing rows whose cells
 * are all unchanged as they were loaded, and keeps their exact minutes at boundary cells that
 * stayed the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>Admin haftalık takvim ekranının model tarafı.</summary>
public sealed class TariffWeekPlanEditor
{
	/// <summary>Izgara satırlarının sırası: Pazartesiden Pazara.</summary>
	public static readonly int[] DisplayOrder = [1, 2, 3, 4, 5, 6, 0];

	/// <summary>
	/// Day index 0 to 6, where 0 is Sunday as in DayName, and hour 0 to 23. Every loop and InRange
	/// use these bounds.
	/// </summary>
	private const int Days = 7;
	private const int Hours = 24;

	/// <summary>Gün adı; aralık dışı değer için tire.</summary>
	public static string DayName(int dayOfWeek) => dayOfWeek switch
	{
		0 => "Pazar",
		1 => "Pazartesi",
		2 => "Salı",
		3 => "Çarşamba",
		4 => "Perşembe",
		5 => "Cuma",
		6 => "Cumartesi",
		_ => "—"
	};

	/// <summary>
	/// Gives the screen row of a day index. For example, RowOf(0) is 6 because Sunday is listed
	/// last. Any value outside 0 to 6 gives -1, which DragRect rejects.
	/// </summary>
	public static int RowOf(int dayOfWeek) => System.Array.IndexOf(DisplayOrder, dayOfWeek);

	/// <summary>
	/// _cells is the working grid. _loaded is the snapshot taken by Load, and comparing the two
	/// drives IsDirty, ChangesOpeningFee and the untouched test in Build. A null cell means the
	/// hour has no override price and uses the base price.
	/// </summary>
	private readonly TariffPlanCell?[,] _cells = new TariffPlanCell?[Days, Hours];
	private readonly TariffPlanCell?[,] _loaded = new TariffPlanCell?[Days, Hours];
	private readonly HashSet<(int day, int hour)> _selection = [];
	/// <summary>
	/// Holds one entry for each active midnight-crossing row that won at least one cell in Load.
	/// WrappedCells are the cells it won, and Range is every cell that any minute of the row
	/// touches.
	/// </summary>
	private readonly List<(TariffManageScheduleView Row, List<(int day, int hour)> WrappedCells, List<(int day, int hour)> Range)> _wrapped = [];
	private readonly List<string> _lossyReasons = [];

	public IReadOnlyList<string> LossyReasons => _lossyReasons;

	/// <summary>Kaydedince yüklenen dilimlerin bir kısmı silinecek ya da yuvarlanacak.</summary>
	public bool IsLossy => _lossyReasons.Count > 0;

	public IReadOnlySet<(int Day, int Hour)> Selection => _selection;
	public int SelectedCount => _selection.Count;

	/// <summary>Yüklenenden farklı bir hücre var mı.</summary>
	public bool IsDirty
	{
		get
		{
			for (var day = 0; day < Days; day++)
			{
				for (var hour = 0; hour < Hours; hour++)
				{
					if (_cells[day, hour] != _loaded[day, hour])
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>Boş ya da aralık dışı hücre null döner.</summary>
	public TariffPlanCell? CellAt(int day, int hour) => InRange(day, hour) ? _cells[day, hour] : null;

	public bool IsSelected(int day, int hour) => _selection.Contains((day, hour));

	/// <summary>Izgarada özel fiyatlı en az bir hücre var mı.</summary>
	public bool HasAnyOverride
	{
		get
		{
			for (var day = 0; day < Days; day++)
			{
				for (var hour = 0; hour < Hours; hour++)
				{
					if (_cells[day, hour] is not null)
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>Açılış ücreti olan bir hücrenin açılış ücreti yüklenenden farklı mı.</summary>
	public bool ChangesOpeningFee
	{
		get
		{
			for (var day = 0; day < Days; day++)
			{
				for (var hour = 0; hour < Hours; hour++)
				{
					var cell = _cells[day, hour];
					// Cells without an opening fee are skipped, so dropping a fee to zero does not
					// count. A loaded null counts as fee 0, so setting fee 5 on a base-price hour
					// returns true.
					if (cell is null || cell.Value.OpeningFee <= 0)
						continue;
					if (cell.Value.OpeningFee != (_loaded[day, hour]?.OpeningFee ?? 0))
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>Yüklenen planda özel fiyatlı en az bir hücre var mıydı.</summary>
	public bool LoadedHasAnyOverride
	{
		get
		{
			for (var day = 0; day < Days; day++)
			{
				for (var hour = 0; hour < Hours; hour++)
				{
					if (_loaded[day, hour] is not null)
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>Dilimleri ızgaraya yükler; seçim ve kayıp notları sıfırlanır.</summary>
	public void Load(IEnumerable<TariffManageScheduleView>? schedules)
	{
		// A null input acts as an empty list, which leaves every cell empty.
		var rows = schedules?.ToList() ?? [];
		_selection.Clear();
		_lossyReasons.Clear();
		_wrapped.Clear();
		CollectLossyReasons(rows);

		// The dictionary is keyed by reference, so two distinct row objects stay separate even if
		// they compare equal.
		var wrappedByRow = new Dictionary<TariffManageScheduleView, List<(int, int)>>(ReferenceEqualityComparer.Instance!);

		for (var day = 0; day < Days; day++)
		{
			for (var hour = 0; hour < Hours; hour++)
			{
				// Each cell samples only minute 0 of its hour, so a row fills an hour only if it
				// covers HH:00 on that day.
				var slot = SlotAt(rows, day, hour);
				// Rows priced at zero or below leave the cell empty, which matches the lossy note
				// that saving removes them.
				TariffPlanCell? cell = slot is null || slot.Price <= 0 ? null : new TariffPlanCell(slot.Price, slot.OpeningFee, slot.MinCharge);
				_cells[day, hour] = cell;
				// Both grids get the same value, so a freshly loaded editor is not dirty.
				_loaded[day, hour] = cell;

				if (cell is not null && TariffTimeWindow.Wraps(slot!.StartTime, slot.EndTime))
				{
					if (!wrappedByRow.TryGetValue(slot, out var cells))
						wrappedByRow[slot] = cells = [];
					cells.Add((day, hour));
				}
			}
		}

		// RangeOf runs once for each wrapped row here, not on every Build.
		_wrapped.AddRange(wrappedByRow.Select(kv => (kv.Key, kv.Value, RangeOf(kv.Key))));
	}

	/// <summary>Dilimin herhangi bir dakikasına denk gelen hücreler.</summary>
	private static List<(int day, int hour)> RangeOf(TariffManageScheduleView row)
	{
		var result = new List<(int, int)>();
		for (var day = 0; day < Days; day++)
		{
			for (var hour = 0; hour < Hours; hour++)
			{
				var cellStart = CellMoment(day, hour);
				// Checks all 60 minutes. A row from 10:30 to 11:45 therefore lands in hour 10's
				// range even though SlotAt never gives it cell 10.
				if (Enumerable.Range(0, 60).Any(minute => TariffTimeWindow.MatchesLocalMoment(row.DayOfWeek, row.StartTime, row.EndTime, cellStart.AddMinutes(minute), TariffSlotRule.WrapsMidnight)))
					result.Add((day, hour));
			}
		}
		return result;
	}

	private static TariffManageScheduleView? SlotAt(IReadOnlyList<TariffManageScheduleView> rows, int day, int hour)
	{
		var cellMoment = CellMoment(day, hour);
		// Inactive rows never win. Rows tied to a specific day beat rows for all days, and after
		// that the lowest Id wins.
		return rows.Where(x => x.IsActive && TariffTimeWindow.MatchesLocalMoment(x.DayOfWeek, x.StartTime, x.EndTime, cellMoment, TariffSlotRule.WrapsMidnight))
		    .OrderBy(x => x.DayOfWeek is null ? 1 : 0)
		    .ThenBy(x => x.Id)
		    .FirstOrDefault();
	}

	/// <summary>
	/// The fixed base date is a Sunday, so AddDays(day) gives a moment whose weekday equals the day
	/// index, at HH:00.
	/// </summary>
	private static DateTime CellMoment(int day, int hour) => new DateTime(2024, 1, 7, hour, 0, 0).AddDays(day);

	/// <summary>
	/// Parsing uses the invariant culture, so "08:00:00" reads the same under any thread culture.
	/// </summary>
	private static bool TryTime(string text, out TimeSpan value) => TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value);

	private void CollectLossyReasons(IReadOnlyList<TariffManageScheduleView> rows)
	{
		if (rows.Any(r => !r.IsActive))
			_lossyReasons.Add("Kapalı dilimler var; kaydedince bunlar plandan silinir.");

		var active = rows.Where(r => r.IsActive).ToList();
		if (active.Any(r => r.Price <= 0))
			_lossyReasons.Add("Özel fiyatı olmayan dilimler var; kaydedince bunlar plandan silinir.");

		// Midnight-crossing rows are left out of these notes. Build reports their rounding
		// separately.
		var nonWrapActive = active.Where(r => !TariffTimeWindow.Wraps(r.StartTime, r.EndTime)).ToList();
		// An unparseable start also counts as needing rounding. For example, "08:30:00" has
		// Minutes 30.
		if (nonWrapActive.Any(r => !TryTime(r.StartTime, out var start) || start.Minutes != 0 || start.Seconds != 0))
			_lossyReasons.Add("Bazı dilimler tam saat başında başlamıyor; başlangıçları saat başına yuvarlanacak.");
		// Ends are expected in the HH:59:00 form that HourEnd writes, so "09:00:00" triggers this
		// note.
		if (nonWrapActive.Any(r => !TryTime(r.EndTime, out var end) || end.Minutes != 59 || end.Seconds != 0))
			_lossyReasons.Add("Bazı dilimler saatin sonunda bitmiyor; bitişleri saatin sonuna yuvarlanacak.");
	}

	public void ClearSelection() => _selection.Clear();

	public void SelectSingle(int day, int hour)
	{
		// The selection is cleared first, so out-of-range input leaves nothing selected.
		_selection.Clear();
		if (InRange(day, hour))
			_selection.Add((day, hour));
	}

	public void ToggleCell(int day, int hour)
	{
		if (!InRange(day, hour))
			return;
		// Add returns false for a coordinate that is already present, so a second toggle removes
		// it.
		if (!_selection.Add((day, hour)))
			_selection.Remove((day, hour));
	}

	public void DragRect((int day, int hour) start, (int day, int hour) end)
	{
		// The rectangle spans screen rows, not day indices, so Sunday sits below Saturday.
		var rowStart = RowOf(start.day);
		var rowEnd = RowOf(end.day);
		if (rowStart < 0 || rowEnd < 0 || !InRange(start.day, start.hour) || !InRange(end.day, end.hour))
			return;

		_selection.Clear();
		// Example: dragging from Monday hour 3 to Sunday hour 5 covers rows 0 to 6 and hours 3 to
		// 5, which is all seven days.
		for (var row = Math.Min(rowStart, rowEnd); row <= Math.Max(rowStart, rowEnd); row++)
		{
			for (var hour = Math.Min(start.hour, end.hour); hour <= Math.Max(start.hour, end.hour); hour++)
				_selection.Add((DisplayOrder[row], hour));
		}
	}

	public void SelectDay(int day)
	{
		_selection.Clear();
		// An invalid day leaves the selection empty because it was cleared above.
		if (day < 0 || day >= Days)
			return;
		for (var hour = 0; hour < Hours; hour++)
			_selection.Add((day, hour));
	}

	public void SelectHour(int hour)
	{
		_selection.Clear();
		if (hour < 0 || hour >= Hours)
			return;
		foreach (var day in DisplayOrder)
			_selection.Add((day, hour));
	}

	public void SelectAll()
	{
		_selection.Clear();
		for (var day = 0; day < Days; day++)
		{
			for (var hour = 0; hour < Hours; hour++)
				_selection.Add((day, hour));
		}
	}

	/// <summary>
	/// A null argument keeps each selected cell's existing value for that field.
	/// </summary>
	public TariffPlanEditResult ApplyPrice(decimal? price, decimal? openingFee, decimal? minCharge = null)
	{
		if (_selection.Count == 0)
			return TariffPlanEditResult.Failed("Önce ızgaradan hücre seçin.");
		// Comparisons with a null decimal are false, so null arguments pass the sign and limit
		// checks.
		if (price < 0)
			return TariffPlanEditResult.Failed("Fiyat negatif olamaz.");
		if (price == 0)
			return TariffPlanEditResult.Failed("Saatlik ücret sıfırdan büyük olmalı. Seçimi baza döndürmek için \"Baz ücrete döndür\"ü kullanın.");
		if (openingFee < 0)
			return TariffPlanEditResult.Failed("Açılış ücreti negatif olamaz.");
		if (minCharge < 0)
			return TariffPlanEditResult.Failed("Taban ücret negatif olamaz.");
		if (price > TariffLimits.MaxMoney || openingFee > TariffLimits.MaxMoney || minCharge > TariffLimits.MaxMoney)
			return TariffPlanEditResult.Failed(TariffLimits.MoneyTooLarge("Fiyat, açılış ve taban ücreti"));
		// A null price is allowed only when every selected cell already has a price, which makes
		// previous!.Value safe below.
		if (price is null && _selection.Any(coord => _cells[coord.day, coord.hour] is null))
			return TariffPlanEditResult.Failed("Saatlik ücret girin. Seçimde baz ücretli hücre var, korunacak bir fiyatı yok.");

		foreach (var coord in _selection)
		{
			var previous = _cells[coord.day, coord.hour];
			// The opening fee falls back to the previous fee and then to 0. The minimum charge
			// falls back to the previous one and may stay null.
			_cells[coord.day, coord.hour] = new TariffPlanCell(
				price ?? previous!.Value.Price,
				openingFee ?? previous?.OpeningFee ?? 0,
				minCharge ?? previous?.MinCharge);
		}
		// The selection is kept, so further edits apply to the same cells.
		return TariffPlanEditResult.Applied(_selection.Count);
	}

	public TariffPlanEditResult ClearSelectedCells()
	{
		if (_selection.Count == 0)
			return TariffPlanEditResult.Failed("Önce ızgaradan hücre seçin.");
		foreach (var coord in _selection)
			_cells[coord.day, coord.hour] = null;
		return TariffPlanEditResult.Applied(_selection.Count);
	}

	/// <summary>
	/// Only the working grid is emptied. The selection and snapshot stay, so IsDirty turns true if
	/// anything was loaded.
	/// </summary>
	public void ClearAll()
	{
		for (var day = 0; day < Days; day++)
		{
			for (var hour = 0; hour < Hours; hour++)
				_cells[day, hour] = null;
		}
	}

	/// <summary>
	/// Each call runs Build again from the current grid.
	/// </summary>
	public IReadOnlyList<TariffScheduleDraft> ToScheduleRows()
		=> Build().rows;

	/// <summary>Kaydedince yuvarlanacak gece yarısı dilim sınırlarının notları.</summary>
	public IReadOnlyList<string> SaveRoundingReasons => Build().reasons;

	private (List<TariffScheduleDraft> rows, List<string> reasons) Build()
	{
		var rows = new List<TariffScheduleDraft>();
		var boundaryLost = false;
		// A wrapped row is untouched when every cell in its Range still equals the snapshot, even
		// cells won by another row.
		var untouchedRows = _wrapped.Where(IsUntouched).ToList();
		var wrappedRows = _wrapped.Where(w => !IsUntouched(w)).ToList();
		// Cells won by untouched rows are skipped in the scan, so those hours are not written
		// twice.
		var claimed = untouchedRows.SelectMany(w => w.WrappedCells).ToHashSet();
		// Exact times are kept only for the rows being rebuilt.
		var (startAt, endAt) = ExactBoundaries(wrappedRows);

		// Output follows display order. Each scanned row gets a specific day index, even if the
		// loaded row applied to all days.
		foreach (var day in DisplayOrder)
		{
			var hour = 0;
			while (hour < Hours)
			{
				if (claimed.Contains((day, hour)) || _cells[day, hour] is not { } cell)
				{
					hour++;
					continue;
				}

				var start = hour;
				// A run ends at a claimed cell, an empty cell or a different cell.
				while (hour < Hours && !claimed.Contains((day, hour)) && _cells[day, hour] == cell)
				{
					// A preserved end time closes the run after including that hour, so the exact
					// end applies to the last hour of the run.
					if (endAt.ContainsKey((day, hour)))
					{
						hour++;
						break;
					}
					hour++;
				}

				// startAt is looked up only at the run's first hour. Otherwise the start is
				// written as HH:00:00.
				var startText = startAt.GetValueOrDefault((day, start)) ?? HourStart(start);
				var endText = endAt.GetValueOrDefault((day, hour - 1)) ?? HourEnd(hour - 1);
				// Example: a start of "22:30:00" and an end of "22:10:00" in the same hour give
				// 1330 ≤ 1350. The end then falls back to "22:59:00" and is flagged as lost.
				if (TariffTimeWindow.MinuteOfDay(endText) <= TariffTimeWindow.MinuteOfDay(startText))
				{
					endText = HourEnd(hour - 1);
					boundaryLost = true;
				}
				rows.Add(new TariffScheduleDraft(startText, endText, cell.Price, day, OpeningFee: cell.OpeningFee, MinCharge: cell.MinCharge));
			}
		}

		// Untouched rows are appended after the scanned rows with their original times, price, day
		// and fees.
		rows.AddRange(untouchedRows.Select(w => new TariffScheduleDraft(w.Row.StartTime, w.Row.EndTime, w.Row.Price, w.Row.DayOfWeek, OpeningFee: w.Row.OpeningFee, MinCharge: w.Row.MinCharge)));

		var reasons = new List<string>();
		// Raised for any changed wrapped row whose start is off the hour, whether or not its start
		// cell kept the exact time.
		if (wrappedRows.Any(w => TariffTimeWindow.MinuteOfDay(w.Row.StartTime) % 60 != 0))
			reasons.Add("Değişen bir gece yarısı diliminin başlangıcı saat başında değil; başlangıcı saat başına yuvarlanacak.");
		if (boundaryLost || wrappedRows.Any(EndCellChanged))
			reasons.Add("Bir gece yarısı diliminin bitiş saatindeki hücre değişti; o dilimin bitişi saatin sonuna yuvarlanacak.");
		return (rows, reasons);
	}

	private bool IsUntouched((TariffManageScheduleView Row, List<(int day, int hour)> WrappedCells, List<(int day, int hour)> Range) wrapped)
		=> wrapped.Range.All(c => _cells[c.day, c.hour] == _loaded[c.day, c.hour]);

	private bool Unchanged((int day, int hour) cell) => _cells[cell.day, cell.hour] == _loaded[cell.day, cell.hour];

	/// <summary>Belirli günü olan dilim için o gün, yoksa bütün günler.</summary>
	private static IEnumerable<int> DaysOf(TariffManageScheduleView row) => row.DayOfWeek is { } specific ? [specific] : Enumerable.Range(0, Days);

	/// <summary>
	/// Example: "02:15:00" is minute 135, and 135 / 60 gives cell hour 2.
	/// </summary>
	private static (int, int) StartCell(TariffManageScheduleView row, int day)
		=> (day, TariffTimeWindow.MinuteOfDay(row.StartTime) / 60);

	/// <summary>
	/// Uses the same day index as the start cell, not the following day.
	/// </summary>
	private static (int, int) EndCell(TariffManageScheduleView row, int day)
		=> (day, TariffTimeWindow.MinuteOfDay(row.EndTime) / 60);

	/// <summary>
	/// Ends already at minute 59 of an hour never need this note.
	/// </summary>
	private bool EndCellChanged((TariffManageScheduleView Row, List<(int day, int hour)> WrappedCells, List<(int day, int hour)> Range) wrapped)
		=> TariffTimeWindow.MinuteOfDay(wrapped.Row.EndTime) % 60 != 59
		    && DaysOf(wrapped.Row).Select(day => EndCell(wrapped.Row, day)).Any(cell => wrapped.WrappedCells.Contains(cell) && !Unchanged(cell));

	/// <summary>Değişen gece yarısı dilimlerinin değişmeyen başlangıç ve bitiş hücrelerindeki tam saatler.</summary>
	private (Dictionary<(int, int), string> startAt, Dictionary<(int, int), string> endAt) ExactBoundaries(
		IEnumerable<(TariffManageScheduleView Row, List<(int day, int hour)> WrappedCells, List<(int day, int hour)> Range)> rebuilt)
	{
		var startAt = new Dictionary<(int, int), string>();
		var endAt = new Dictionary<(int, int), string>();
		foreach (var w in rebuilt)
		{
			foreach (var day in DaysOf(w.Row))
			{
				var start = StartCell(w.Row, day);
				// An exact time is recorded only when this row won the boundary cell in Load and
				// that cell is unchanged.
				if (w.WrappedCells.Contains(start) && Unchanged(start)) startAt[start] = w.Row.StartTime;
				var end = EndCell(w.Row, day);
				if (w.WrappedCells.Contains(end) && Unchanged(end)) endAt[end] = w.Row.EndTime;
			}
		}
		return (startAt, endAt);
	}

	/// <summary>
	/// Example: HourStart(7) gives "07:00:00" and HourEnd(7) gives "07:59:00".
	/// </summary>
	private static string HourStart(int hour) => hour.ToString("00", CultureInfo.InvariantCulture) + ":00:00";
	private static string HourEnd(int hour) => hour.ToString("00", CultureInfo.InvariantCulture) + ":59:00";
	/// <summary>
	/// Valid cells are day 0 to 6 and hour 0 to 23.
	/// </summary>
	private static bool InRange(int day, int hour) => day is >= 0 and < Days && hour is >= 0 and < Hours;
}
