/*
 * Holds a branch connection's id, name, key and device id, along with its last sync times and
 * summary version, as plain settable properties.
 */
using System;

namespace CYVATIX.Services
{
    public sealed class SubeTakipConnection
    {
        public string BranchId { get; set; } = "";
        public string BranchName { get; set; } = "";
        public string BranchKey { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public DateTimeOffset? LastSync { get; set; }
        public DateTimeOffset? LastHistorySync { get; set; }
        public int SummaryVersion { get; set; }
    }
}
