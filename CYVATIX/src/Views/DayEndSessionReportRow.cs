/*
 * Holds one row of a day-end session report as an immutable value: every property is init-only, so
 * its values are fixed once the object initializer has run. Display columns are kept as
 * preformatted strings that default to empty. The start and end times, SessionId and the decimal
 * amounts keep their raw values alongside those strings.
 */
using System;
using System.IO.Compression;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Views
{
    public sealed class DayEndSessionReportRow
    {
        public DateTime StartedAtTime { get; init; }
        /// <summary>
        /// Nullable, so a row can be built for a session that has no end time.
        /// </summary>
        public DateTime? EndedAtTime { get; init; }
        public string Status { get; init; } = "";
        public string Start { get; init; } = "";
        public string End { get; init; } = "";
        public string Period { get; init; } = "";
        public string Cash { get; init; } = "";
        public string Card { get; init; } = "";
        public string MealVoucher { get; init; } = "";
        public string Discount { get; init; } = "";
        public string Total { get; init; } = "";
        public string StartedBy { get; init; } = "";
        public string EndedBy { get; init; } = "";
        public string Duration { get; init; } = "";
        public int SessionId { get; init; }
        /// <summary>
        /// Raw decimal amounts; any that the initializer does not set stay at 0m.
        /// </summary>
        public decimal NakitGelir { get; init; }
        public decimal NakitGider { get; init; }
        public decimal KartGelir { get; init; }
        public decimal KartGider { get; init; }
        public decimal Ekstra { get; init; }
        public decimal EkstraGider { get; init; }
        public string ExtraDisplay { get; init; } = "";
        public string Not { get; init; } = "";
    }
}
