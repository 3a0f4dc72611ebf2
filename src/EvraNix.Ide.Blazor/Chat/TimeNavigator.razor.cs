/*
 * Drives a hover-based drill-down picker over the times held in a SlotIndex. Hovering the trigger
 * opens the panel and seeds both the active and selected year, month and day from CurrentTime.
 * Hovering a year or month narrows the selection and reloads which months or days have data.
 * Clicking any level raises OnJumpToTime with a UTC time at the start of that period.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using EvraNix.Teams;

namespace EvraNix.Ide.Blazor.Chat;

/// <summary>
/// Time navigation panel with year/month/day/slot hover layers.
/// </summary>
public partial class TimeNavigator : ComponentBase
{
    private bool _visible;
    private int _selectedYear;
    private int _selectedMonth;
    private int _selectedDay;
    /// <summary>
    /// The active fields keep CurrentTime's position for highlighting, while the selected fields
    /// follow the pointer.
    /// </summary>
    private int _activeYear;
    private int _activeMonth;
    private int _activeDay;
    private int _activeSlot;
    private List<int> _years = new();
    private HashSet<int> _monthsWithData = new();
    private HashSet<int> _daysWithData = new();

    /// <summary>
    /// The slot index holding available time slots.
    /// </summary>
    [Parameter]
    public SlotIndex? Index { get; set; }

    /// <summary>
    /// The currently loaded time (for highlighting).
    /// </summary>
    [Parameter]
    public DateTimeOffset CurrentTime { get; set; }

    /// <summary>
    /// Called when the user selects a time to jump to.
    /// </summary>
    [Parameter]
    public EventCallback<DateTimeOffset> OnJumpToTime { get; set; }

    /// <summary>
    /// A year counts as having data when the index reports at least one month for it; this is false
    /// when no index is set.
    /// </summary>
    private bool YearHasData(int year) => Index?.GetMonthsWithData(year).Any() ?? false;

    private void OnTriggerHover()
    {
        // Without an index the panel stays hidden.
        if (Index is null) return;
        _visible = true;
        _years = new List<int>(Index.GetYears());
        _activeYear = CurrentTime.Year;
        _activeMonth = CurrentTime.Month;
        _activeDay = CurrentTime.Day;
        _activeSlot = BitArray96.SlotFromTime(CurrentTime);
        _selectedYear = _activeYear;
        _selectedMonth = _activeMonth;
        _selectedDay = _activeDay;
        _monthsWithData = new HashSet<int>(Index.GetMonthsWithData(_selectedYear));
        _daysWithData = new HashSet<int>(Index.GetDaysWithData(_selectedYear, _selectedMonth));
    }

    private void OnPanelLeave()
    {
        _visible = false;
    }

    private void OnYearHover(int year)
    {
        _selectedYear = year;
        // Zero means no month or day is chosen yet, and the day set stays empty until a month is
        // hovered.
        _selectedMonth = 0;
        _selectedDay = 0;
        _monthsWithData = new HashSet<int>(Index?.GetMonthsWithData(year) ?? Array.Empty<int>());
        _daysWithData = new HashSet<int>();
    }

    private void OnYearClick(int year)
    {
        var dto = new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero);
        OnJumpToTime.InvokeAsync(dto);
    }

    private void OnMonthHover(int month)
    {
        _selectedMonth = month;
        _selectedDay = 0;
        _daysWithData = new HashSet<int>(Index?.GetDaysWithData(_selectedYear, month) ?? Array.Empty<int>());
    }

    private void OnMonthClick(int month)
    {
        var dto = new DateTimeOffset(_selectedYear, month, 1, 0, 0, 0, TimeSpan.Zero);
        OnJumpToTime.InvokeAsync(dto);
    }

    private void OnDayHover(int day)
    {
        _selectedDay = day;
    }

    private void OnDayClick(int day)
    {
        // Needs a month to have been hovered first, because a month of 0 makes this constructor
        // throw.
        var dto = new DateTimeOffset(_selectedYear, _selectedMonth, day, 0, 0, 0, TimeSpan.Zero);
        OnJumpToTime.InvokeAsync(dto);
    }

    private void OnSlotClick(int slot)
    {
        // Each slot is a quarter hour, so slot 37 gives hour 9 and minute 15, which is 09:15 UTC.
        var hour = slot / 4;
        var minute = (slot % 4) * 15;
        var dto = new DateTimeOffset(_selectedYear, _selectedMonth, _selectedDay, hour, minute, 0, TimeSpan.Zero);
        OnJumpToTime.InvokeAsync(dto);
    }
}
