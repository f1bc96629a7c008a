/*
 * Data holder pairing a last issued number with an optional day-start timestamp.
 */
using System.Text.Json;

namespace CYVATIX.Services;

public sealed class DailyOrderNumberState
{
    public int LastNumber { get; set; }
    public DateTime? DayStartedAt { get; set; }
}
