/*
 * Packs the quarter hours of each day that hold timestamps into 96 bits and keeps the days sorted
 * by date, so years, months and days can be listed where data exists. Timestamps are converted to
 * UTC before the day and slot are taken.
 */
namespace EvraNix.Teams;

/// <summary>The 96 quarter-hour slots of one day.</summary>
public readonly struct BitArray96
{
    private readonly ulong _low;
    private readonly uint _high;

    private BitArray96(ulong low, uint high) => (_low, _high) = (low, high);

    /// <summary>
    /// Slots 0 to 63 are bits of _low and 64 to 95 bits of _high, e.g. slot 70 is bit 6 of _high.
    /// There is no range check.
    /// </summary>
    public bool this[int slot] => slot < 64 ? (_low >> slot & 1) != 0 : (_high >> (slot - 64) & 1) != 0;

    public BitArray96 With(int slot) =>
        slot < 64 ? new(_low | 1UL << slot, _high) : new(_low, _high | 1U << (slot - 64));

    /// <summary>
    /// E.g. 13:40 gives 13 * 4 + 40 / 15 = 52 + 2 = 54.
    /// </summary>
    public static int SlotFromTime(DateTimeOffset time) => time.Hour * 4 + time.Minute / 15;
}

/// <summary>Which years, months, days and quarter-hour slots hold at least one timestamp (UTC).</summary>
public sealed class SlotIndex
{
    private readonly SortedDictionary<DateOnly, BitArray96> _days = new();

    public SlotIndex(IEnumerable<DateTimeOffset> timestamps)
    {
        foreach (var t in timestamps.Select(t => t.ToUniversalTime()))
        {
            var day = DateOnly.FromDateTime(t.UtcDateTime);
            // A day seen for the first time starts from the empty default, with no bits set.
            _days[day] = _days.GetValueOrDefault(day).With(BitArray96.SlotFromTime(t));
        }
    }

    /// <summary>
    /// Years come out in ascending order because the keys are sorted dates.
    /// </summary>
    public IEnumerable<int> GetYears() => _days.Keys.Select(d => d.Year).Distinct();

    public IEnumerable<int> GetMonthsWithData(int year) =>
        _days.Keys.Where(d => d.Year == year).Select(d => d.Month).Distinct();

    public IEnumerable<int> GetDaysWithData(int year, int month) =>
        _days.Keys.Where(d => d.Year == year && d.Month == month).Select(d => d.Day);

    public BitArray96 GetSlots(DateOnly day) => _days.GetValueOrDefault(day);
}
