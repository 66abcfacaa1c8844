/*
 * Fetches a JSON news feed and returns it as a Feed holding a version, a build and a list of
 * items. Fetch makes one blocking GET through a client from SecureHttp.Create with an 8-second
 * timeout. It accepts either a bare array of items or an object with an "items" array, and reads
 * every field through GetStr. Any network, parse or shape failure ends the fetch quietly, and
 * Fetch returns whatever it had gathered before the failure.
 */
using System.Net.Http;
using System.Text.Json;

namespace Aldeto;

internal static class News
{
    public readonly record struct Item(string Category, string Title, string Body, string Url);
    public readonly record struct Feed(string Version, string Build, List<Item> Items);

    // Pure network fetch, stateless so it can run off-thread. Never throws.
    public static Feed Fetch(string url)
    {
        var items = new List<Item>();
        string version = "", build = "";
        // A null or blank url returns an empty feed without touching the network.
        if (string.IsNullOrWhiteSpace(url)) return new Feed(version, build, items);
        try
        {
            using var http = SecureHttp.Create(TimeSpan.FromSeconds(8));
            byte[] resp = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;
            JsonElement list;
            // A root array is the item list itself, so version and build read as "". An object
            // without an "items" array keeps its version and build but returns no items.
            if (root.ValueKind == JsonValueKind.Array) list = root;
            else if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out list)
                     || list.ValueKind != JsonValueKind.Array)
                return new Feed(root.ValueKind == JsonValueKind.Object ? GetStr(root, "version") : "", GetStr(root, "build"), items);
            version = GetStr(root, "version");
            build   = GetStr(root, "build");
            foreach (var it in list.EnumerateArray())
            {
                if (it.ValueKind != JsonValueKind.Object) continue;
                var category = GetStr(it, "category");
                var title    = GetStr(it, "title");
                var body     = GetStr(it, "body");
                var itemUrl  = GetStr(it, "url");
                // An entry with neither a title nor a body is skipped. For example, {"url":"x"} is
                // dropped, while {"title":"T"} is kept with its other fields as "".
                if (title.Length == 0 && body.Length == 0) continue;
                items.Add(new Item(category, title, body, itemUrl));
            }
        }
        catch { }
        return new Feed(version, build, items);
    }

    /// <summary>
    /// Missing, null or non-string properties, and any property of a non-object (the bare array
    /// form), all read as an empty string, so callers test Length instead of null.
    /// </summary>
    private static string GetStr(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
}
