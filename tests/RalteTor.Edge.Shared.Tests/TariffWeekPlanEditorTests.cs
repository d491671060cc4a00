/*
 * Drives the weekly tariff grid editor. Load turns schedule rows into per-day, per-hour cells, and
 * selections plus ApplyPrice edit those cells. ToScheduleRows then writes the cells back as rows,
 * and reasons are reported where the grid cannot hold a row exactly.
 */
namespace RalteTor.Edge.Shared.Tests;

public class TariffWeekPlanEditorTests
{
    private static TariffManageScheduleView Row(long id, int? day, string start, string end, decimal price, bool active = true) =>
        new(id, day, start, end, price, 0m, active);

    [Fact]
    public void Load_then_save_keeps_hour_runs_and_day_rows_win()
    {
        var editor = new TariffWeekPlanEditor();
        // The null-day row applies to all seven days. Monday's own row overrides it at hour 10,
        // hour 11 keeps the shared 50, and hour 12 stays empty.
        editor.Load([Row(1, null, "10:00:00", "11:59:00", 50m), Row(2, 1, "10:00:00", "10:59:00", 80m)]);

        Assert.False(editor.IsDirty);
        Assert.Equal(80m, editor.CellAt(1, 10)!.Value.Price);
        Assert.Equal(50m, editor.CellAt(1, 11)!.Value.Price);
        Assert.Null(editor.CellAt(1, 12));
        // Rows are split where the price changes, and each row ends at minute 59 of its last hour.
        var monday = editor.ToScheduleRows().Where(r => r.DayOfWeek == 1).ToList();
        Assert.Equal([("10:00:00", "10:59:00", 80m), ("11:00:00", "11:59:00", 50m)],
            monday.Select(r => (r.StartTime, r.EndTime, r.Price)));
        // Six days with one 10:00–11:59 row, plus Monday's two rows, give 8.
        Assert.Equal(7 + 1, editor.ToScheduleRows().Count);
    }

    [Theory]
    [InlineData(-1.0, null, false)]
    [InlineData(0.0, null, false)]
    [InlineData(40.0, -1.0, false)]
    [InlineData(100000000.0, null, false)]
    [InlineData(40.0, 5.0, true)]
    public void ApplyPrice_validates(double price, double? fee, bool ok)
    {
        var editor = new TariffWeekPlanEditor();
        // SelectHour picks that hour on all seven days, so a success affects 7 cells. A price of
        // zero or less, a negative fee, or a price of 100,000,000 is refused and leaves the editor
        // not dirty.
        editor.SelectHour(9);
        var result = editor.ApplyPrice((decimal)price, (decimal?)fee);
        Assert.Equal(ok, result.Ok);
        Assert.Equal(ok ? 7 : 0, result.AffectedCells);
        Assert.Equal(ok, editor.IsDirty);
    }

    [Fact]
    public void ApplyPrice_without_price_needs_existing_cells_and_empty_selection_fails()
    {
        var editor = new TariffWeekPlanEditor();
        // With nothing selected ApplyPrice fails. With a selected but empty cell, a null price
        // also fails because there is no existing price to keep.
        Assert.False(editor.ApplyPrice(10m, null).Ok);
        editor.SelectSingle(2, 3);
        Assert.False(editor.ApplyPrice(null, 5m).Ok);
    }

    [Fact]
    public void ApplyPrice_without_min_charge_keeps_the_cell_floor()
    {
        var editor = new TariffWeekPlanEditor();
        editor.Load([new TariffManageScheduleView(1, 1, "10:00:00", "10:59:00", 50m, 0m, true, MinCharge: 30m)]);
        editor.SelectSingle(1, 10);
        // With a null fee the cell keeps fee 0, and the loaded MinCharge of 30 survives the price
        // change.
        Assert.True(editor.ApplyPrice(80m, null).Ok);
        Assert.Equal(new TariffPlanCell(80m, 0m, 30m), editor.CellAt(1, 10));
    }

    [Fact]
    public void Untouched_midnight_row_is_saved_as_loaded_and_changed_one_is_rebuilt()
    {
        var editor = new TariffWeekPlanEditor();
        editor.Load([Row(1, null, "22:30", "02:15", 70m)]);
        Assert.Null(editor.CellAt(5, 22));    // a cell is priced by its first minute
        Assert.Equal(70m, editor.CellAt(5, 23)!.Value.Price);
        Assert.Equal(70m, editor.CellAt(6, 2)!.Value.Price);
        // An untouched row is written back exactly as loaded, including its times without seconds.
        Assert.Equal([("22:30", "02:15")], editor.ToScheduleRows().Select(r => (r.StartTime, r.EndTime)));

        editor.SelectSingle(5, 23);
        editor.ApplyPrice(90m, null);
        var rows = editor.ToScheduleRows();
        // Once edited, the shared row is rebuilt per day as 23:00–23:59 plus 00:00–02:15, giving 2
        // × 7 = 14 rows, and only Friday's late row gets 90. One rounding reason is reported.
        Assert.Equal(14, rows.Count);
        Assert.Contains(rows, r => r is { DayOfWeek: 5, StartTime: "23:00:00", EndTime: "23:59:00", Price: 90m });
        Assert.Contains(rows, r => r is { DayOfWeek: 6, StartTime: "00:00:00", EndTime: "02:15", Price: 70m });
        Assert.Single(editor.SaveRoundingReasons);
    }

    [Fact]
    public void Lossy_reasons_flag_inactive_and_off_hour_rows()
    {
        var editor = new TariffWeekPlanEditor();
        editor.Load([Row(1, 1, "10:15:00", "11:59:00", 50m), Row(2, 2, "10:00:00", "10:59:00", 50m, active: false)]);
        // A start off the hour (10:15) and an inactive row each add one lossy reason.
        Assert.Equal(2, editor.LossyReasons.Count);
    }
}
