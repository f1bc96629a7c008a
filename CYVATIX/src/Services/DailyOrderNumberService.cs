/*
 * Hands out sequential order numbers that survive restarts by keeping the counter in a JSON file
 * in the profile folder. One static lock serializes callers in this process. ResetForNewDay writes
 * a zeroed counter, NextConfirmedOrderNumber loads, increments and saves it, and PeekNext only
 * reads it.
 */
namespace CYVATIX.Services;

using System.IO;
using System.Text.Json;

public static class DailyOrderNumberService
{
    private static readonly object Sync = new();
    private static string FilePath => Path.Combine(TestModeService.ProfileFolder, "daily_order_number.json");

    public static void ResetForNewDay(DateTime startedAt)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(TestModeService.ProfileFolder);
            Save(new DailyOrderNumberState { LastNumber = 0, DayStartedAt = startedAt });
        }
    }

    public static int NextConfirmedOrderNumber()
    {
        lock (Sync)
        {
            Directory.CreateDirectory(TestModeService.ProfileFolder);
            var state = Load();
            // Example: a stored LastNumber of 41 returns 42, which is saved before returning;
            // after a reset the first number handed out is 1.
            var next = state.LastNumber + 1;
            state.LastNumber = next;
            Save(state);
            return next;
        }
    }

    public static int PeekNext()
    {
        lock (Sync) return Load().LastNumber + 1;
    }

    private static DailyOrderNumberState Load()
    {
        try
        {
            // A missing, unreadable or malformed file gives LastNumber 0, so numbering restarts at
            // 1 instead of throwing.
            if (!File.Exists(FilePath)) return new DailyOrderNumberState();
            return JsonSerializer.Deserialize<DailyOrderNumberState>(File.ReadAllText(FilePath)) ?? new DailyOrderNumberState();
        }
        catch
        {
            return new DailyOrderNumberState();
        }
    }

    private static void Save(DailyOrderNumberState state)
    {
        // Writing a temporary file and then moving it over the target means a half-written counter
        // file is never read back.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, true);
    }
}
