/*
 * Keeps the last published weight and when it was seen, under a lock, for readers on other
 * threads.
 */
using System;

namespace CYVATIX.Services
{
    /// <summary>Terazinin son okunan ağırlığının anlık görüntüsü.</summary>
    public static class ScaleWebSnapshot
    {
        private static readonly object Gate = new();
        private static decimal _kg;
        private static DateTime _seen = DateTime.MinValue;

        public static void Publish(decimal kilograms)
        {
            lock (Gate)
            {
                // Negative weights are stored as 0.
                _kg = Math.Max(0m, kilograms);
                _seen = DateTime.UtcNow;
            }
        }

        public static (bool Connected, decimal Kg) Get()
        {
            lock (Gate)
            {
                // Connected means a reading arrived within the last 6 seconds; before any Publish,
                // _seen is MinValue, so it is false.
                return ((DateTime.UtcNow - _seen).TotalSeconds <= 6, _kg);
            }
        }
    }
}
