/*
 * Shared web-default serializer options used by both the API client and the overlay reader.
 */
using System.Text.Json;

namespace EvsaVan;

internal static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };
}
