/*
 * Calls GetSupportInfo through ServiceClient and maps the JSON answer into an Info record of a
 * message, an email and Phone entries, reading any missing field as an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Zenvalia.AV.UI.Services;

/// <summary>Support contacts from the service's <c>GetSupportInfo</c>.</summary>
public sealed class SupportInfoService
{
    private readonly ServiceClient _service;

    public SupportInfoService(ServiceClient service) => _service = service;

    public sealed record Phone(string Label, string Number);

    public sealed record Info(string Message, string Email, IReadOnlyList<Phone> Phones);

    /// <summary>Empty values when the service cannot be reached, so callers keep their fallback text.</summary>
    public async Task<Info> GetAsync()
    {
        try
        {
            var r = await _service.CallAsync("GetSupportInfo");
            // A missing or non-array phones value gives an empty list, and a phone entry without a
            // label or number keeps an empty string for that field.
            var phones = (r?["phones"] as JsonArray ?? [])
                .Select(p => new Phone((string?)p?["label"] ?? "", (string?)p?["number"] ?? ""))
                .ToList();
            return new Info((string?)r?["message"] ?? "", (string?)r?["email"] ?? "", phones);
        }
        catch
        {
            return new Info("", "", []);
        }
    }
}
