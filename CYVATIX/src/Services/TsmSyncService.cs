/*
 * Holds the data shapes used to talk to a TSM server: connection settings, a device pick-list
 * entry, a mutable record of one pending sync, immutable result records, and an exception that
 * carries a numeric status. Apart from default values and one computed label, nothing here has
 * behavior.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CYVATIX.Services
{
    public sealed class TsmOptions
    {
        /// <summary>
        /// Server starts at a fixed test host, so it has to be set explicitly when another server
        /// is wanted.
        /// </summary>
        public string Server { get; set; } = "https://tsmtest.inpos.com.tr";
        public string Email { get; set; } = "";
        public string Vkn { get; set; } = "";
    }

    public sealed class TsmDeviceChoice
    {
        public string MatchId { get; set; } = "";
        public string SerialNo { get; set; } = "";
        public string Branch { get; set; } = "";
        /// <summary>
        /// Rebuilt on every read; for example SerialNo "A1" and Branch "Main" give "A1 • Main".
        /// </summary>
        public string Label => $"{SerialNo} • {Branch}";
    }

    /// <summary>
    /// Every string starts empty rather than null, numbers start at zero and flags start false.
    /// </summary>
    public sealed class TsmPending
    {
        public string Key { get; set; } = "";
        public string Id { get; set; } = "";
        public string Server { get; set; } = "";
        public string MatchId { get; set; } = "";
        public string SerialNo { get; set; } = "";
        public string Name { get; set; } = "";
        public int Number { get; set; }
        public decimal Total { get; set; }
        public string Fingerprint { get; set; } = "";
        public decimal CapturedLockedAmount { get; set; }
        public string PaymentFingerprint { get; set; } = "";
        public bool ManualPartial { get; set; }
        public bool ManualPartialUncertain { get; set; }
        public decimal ManualRequestedAmount { get; set; }
        public decimal ManualBaseRemaining { get; set; }
        public bool Applied { get; set; }
        public bool LocalPaymentApplied { get; set; }
        public bool SuppressAutoSync { get; set; }
        /// <summary>
        /// Until set, this is default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public DateTime LastAttemptUtc { get; set; }
    }

    public sealed record TsmPayment(string Type, decimal Amount);
    /// <summary>
    /// Payments defaults to null rather than an empty list, so readers must check for null.
    /// </summary>
    public sealed record TsmResult(bool Paid, string Message, string PaymentType = "", decimal Amount = 0, List<TsmPayment>? Payments = null);
    public sealed record TsmSyncResult(bool Success, bool Reachable, string Message);

    public sealed class TsmHttpException : Exception
    {
        /// <summary>
        /// Keeps the numeric status separate from the message text.
        /// </summary>
        public int Status { get; }
        public TsmHttpException(int status, string message) : base(message) { Status = status; }
    }
}
