/*
 * Maps category names and product ids to printer names for routing; both maps start empty.
 */
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using System.Text.Json;

namespace CYVATIX.Services;

public sealed class PrinterRoutingSettings
{
    public Dictionary<string, string> CategoryPrinters { get; set; } = new();
    public Dictionary<int, string> ProductPrinters { get; set; } = new();
}
