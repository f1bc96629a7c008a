/*
 * Keeps change bundles that could not be applied on disk, one JSON file per bundle, and replays
 * them in the order they were queued. Enqueue writes each file under a fixed-width UTC timestamp
 * plus a GUID, so sorting the names gives queue order. QueueFlush starts at most one background
 * FlushNow at a time through _flushQueued. FlushNow sends files oldest-first via
 * GalrelixRestClient.ApplyChanges, deleting each one that succeeds and stopping at the first
 * failure so later bundles are not applied ahead of it. FlushGate keeps FlushNow calls from
 * overlapping, and errors are appended to a log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CYVATIX.Data;

namespace CYVATIX.Services;

/// <summary>
/// İSTEMCİ'da ANA KASA'ya ULAŞILAMADIĞINDA uygulanamayan değişiklikleri diskte
/// sıraya alan kuyruk. Her bundle AYRI bir dosya olduğundan eşzamanlı kayıt
/// yarışı YOKTUR.
/// </summary>
public static class RestOfflineOutbox
{
    /// <summary>
    /// FlushNow takes this with Wait(0), so a call made during a running flush returns false at
    /// once instead of blocking.
    /// </summary>
    private static readonly SemaphoreSlim FlushGate = new(1, 1);
    /// <summary>
    /// Set to 1 while a background flush task is queued or running, and back to 0 when it ends;
    /// IsFlushing reads it.
    /// </summary>
    private static int _flushQueued;

    private static string Folder =>
        Path.Combine(TestModeService.ProfileFolder, "rest-outbox");

    private static string LogFile =>
        Path.Combine(TestModeService.ProfileFolder, "ek_kasa_offline_sync.log");

    public static bool IsFlushing => Volatile.Read(ref _flushQueued) != 0;

    public static int PendingCount
    {
        get
        {
            try
            {
                // Counts only top-level .json files, so .tmp and .bad files are not counted; any
                // IO error is reported as 0.
                return Directory.Exists(Folder)
                    ? Directory.GetFiles(Folder, "*.json", SearchOption.TopDirectoryOnly).Length
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    public static void Enqueue(RestChangeBundle bundle)
    {
        // A null bundle, or one with null or empty Changes, writes nothing.
        if (bundle?.Changes == null || bundle.Changes.Count == 0) return;

        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(TestModeService.ProfileFolder);

        // The 21-digit fixed-width stamp makes name order match time order; the GUID keeps two
        // bundles in the same tick apart.
        var ticks = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff");
        var fileName = $"{ticks}_{Guid.NewGuid():N}.json";
        var path = Path.Combine(Folder, fileName);
        var temp = path + ".tmp";

        // Writing to .tmp and then renaming means the *.json scan never picks up a half-written
        // bundle.
        File.WriteAllText(temp, JsonSerializer.Serialize(bundle, RestJson.Options));
        File.Move(temp, path, true);
    }

    public static void QueueFlush()
    {
        if (!GalrelixRestClient.IsClient || PendingCount == 0) return;
        // Only the caller that flips the flag from 0 to 1 starts a task; the others return.
        if (Interlocked.CompareExchange(ref _flushQueued, 1, 0) != 0) return;

        _ = Task.Run(() =>
        {
            try
            {
                FlushNow();
            }
            catch (Exception ex)
            {
                Log("Kuyruk aktarim hatasi", ex);
            }
            finally
            {
                // Reset in finally so a later QueueFlush can start again even after an error.
                Interlocked.Exchange(ref _flushQueued, 0);
            }
        });
    }

    /// <summary>
    /// Bundle'ları ANA KASA'ya sırayla aktarır. Sunucu hatası = dosya SİLİNMEZ;
    /// sonraki denemede aynı sırayla yeniden gider.
    /// </summary>
    public static bool FlushNow(int maxBundles = 250)
    {
        if (!GalrelixRestClient.IsClient) return true;
        if (!FlushGate.Wait(0)) return false;

        try
        {
            Directory.CreateDirectory(Folder);

            // Math.Max(1, maxBundles) means a zero or negative limit still processes one file.
            var files = Directory
                .GetFiles(Folder, "*.json", SearchOption.TopDirectoryOnly)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, maxBundles))
                .ToArray();

            foreach (var file in files)
            {
                RestChangeBundle? bundle;
                try
                {
                    bundle = JsonSerializer.Deserialize<RestChangeBundle>(
                        File.ReadAllText(file),
                        RestJson.Options);

                    // A file that parses to nothing to apply is deleted as spent.
                    if (bundle == null || bundle.Changes == null || bundle.Changes.Count == 0)
                    {
                        File.Delete(file);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // Renaming to .bad takes the file out of the *.json queue; if the rename
                    // fails, the file stays and is read again next time.
                    var bad = file + ".bad";
                    try { File.Move(file, bad, true); }
                    catch { }
                    Log("Bozuk offline kuyruk dosyasi", ex);
                    continue;
                }

                try
                {
                    GalrelixRestClient.ApplyChanges(bundle);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log("ANA KASA'ya aktarilamadi; kuyrukta tutuluyor", ex);
                    // The failed file and every later one stay on disk for the next flush.
                    return false;
                }
            }

            // Returns true only when the folder is empty afterwards, so hitting the cap or a new
            // Enqueue during the run gives false.
            return PendingCount == 0;
        }
        finally
        {
            FlushGate.Release();
        }
    }

    private static void Log(string title, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(TestModeService.ProfileFolder);
            File.AppendAllText(
                LogFile,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}: {ex.GetBaseException().Message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
