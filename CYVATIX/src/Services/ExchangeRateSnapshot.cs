/*
 * Holds one set of exchange rates and its update time; it counts as valid when at least one rate
 * is positive.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace CYVATIX.Services;

    public sealed class ExchangeRateSnapshot
    {
        public DateTime UpdatedAt { get; set; }
        public decimal USD { get; set; }
        public decimal EUR { get; set; }
        public decimal SAR { get; set; }
        public bool IsValid => USD > 0 || EUR > 0 || SAR > 0;
    }
