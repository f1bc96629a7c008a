/*
 * Shared web-default JSON options with case-insensitive names, plus the apply-result record.
 */
using System.Text.Json;

namespace CYVATIX.Services;

public static class RestJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };
}

public sealed record RestApplyResult(bool Ok, string Message);
