/*
 * Reads typed settings out of one JSON object, applying a default to each value that is missing or
 * unparseable and clamping numbers into fixed ranges. Numeric getters go through Number or a local
 * Num, and option lists go through Options. Options turns an array, an object or a JSON-encoded
 * string into label-bearing option objects by way of AddOption, puts pinned options first and
 * removes duplicate labels. OptionLabels, OptionDefault and OptionStatus build on Options and mix
 * in fixed placeholder labels for some keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ObneTec.Client.Services;

public sealed class BusinessConfiguration
{
    public JsonElement Values { get; }

    internal BusinessConfiguration(JsonElement values)
    {
        // Anything other than an object is swapped for an empty object, so every later
        // TryGetProperty call on Values has an object to work on; Clone detaches the element from
        // its source document so it stays usable after that document is disposed.
        Values = values.ValueKind == JsonValueKind.Object
            ? values.Clone()
            : JsonSerializer.SerializeToElement(new System.Collections.Generic.Dictionary<string, object?>());
    }

    /// <summary>
    /// For example, proxy_timeout 900 gives 580, the string "10" gives 20, and a missing key gives
    /// 180.
    /// </summary>
    public int ProxyTimeoutSeconds => Number("proxy_timeout", 180, 20, 580);

    public int KnowledgeCharCap => Number("knowledge_char_cap", 8000, 1000, 30000);

    public int UploadImageCapKb => Number("upload_img_cap_kb", 1024, 0, 8192);

    public int UploadRequestCapKb => Number("upload_img_request_cap_kb", 3072, 256, 32768);

    /// <summary>
    /// Only an explicit JSON false turns this off; a missing key, null, the string "false" or 0 all
    /// leave it on.
    /// </summary>
    public bool ProxyEnabled =>
        !Values.TryGetProperty("llm_proxy_enabled", out var v) || v.ValueKind != JsonValueKind.False;

    public PointCosts PointCosts
    {
        get
        {
            // Unlike Number, a value below min falls back instead of being clamped, and there is
            // no upper bound, so an image cost of 0 gives 100.
            int Num(string key, int fallback, int min) =>
                Values.TryGetProperty("point_costs", out var arr) && arr.ValueKind == JsonValueKind.Object &&
                arr.TryGetProperty(key, out var v) &&
                int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= min
                    ? n : fallback;
            return new PointCosts(Num("image", 100, 1), Num("text", 50, 0), Num("multimodal", 50, 0),
                Num("analysis", 100, 0), Num("doubao_wm", 10, 0), Num("overdraft_limit", 0, 0));
        }
    }

    // 缺失时走默认。
    public ImageOutputOptions ImageOutput
    {
        get
        {
            JsonElement io;

            // JSON true and false are read as 1 and 0 before parsing and clamping, so "max_side":
            // true clamps up to 512.
            int Num(string key, int fallback, int min, int max) =>
                io.TryGetProperty(key, out var e) &&
                int.TryParse(e.ValueKind == JsonValueKind.True ? "1" : e.ValueKind == JsonValueKind.False ? "0" : e.ToString(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    ? Math.Clamp(n, min, max) : fallback;

            bool Flag(string key, bool fallback)
            {
                if (!io.TryGetProperty(key, out var e)) return fallback;
                if (e.ValueKind == JsonValueKind.True) return true;
                if (e.ValueKind == JsonValueKind.False) return false;
                // A nonzero number or numeric string counts as true; any other string uses the
                // fallback.
                return int.TryParse(e.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    ? n != 0 : fallback;
            }

            if (!Values.TryGetProperty("imgbed_output", out io) || io.ValueKind != JsonValueKind.Object)
                return ImageOutputOptions.Default;
            var quality = Num("jpeg_quality", 95, 60, 100);
            // The minimum never exceeds the main quality: jpeg_quality 70 with min_quality 90
            // gives 70 for both.
            var minQuality = Math.Min(quality, Num("min_quality", 85, 60, 100));
            return new ImageOutputOptions(Flag("enabled", true), Num("max_kb", 1536, 256, 8192), quality,
                minQuality, Num("max_side", 2560, 512, 8192));
        }
    }

    public string MinimumVersion => BusinessApi.String(Values, "min_client_version");

    public string Prompt(string key, string fallback = "") => MapString("prompts", key, fallback);

    public string KnowledgeBase(string key) => MapString("knowledge_bases", key, "");

    private string MapString(string map, string key, string fallback)
    {
        return Values.TryGetProperty(map, out var values) && values.ValueKind == JsonValueKind.Object &&
            values.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? fallback
                : fallback;
    }

    public IReadOnlyList<JsonElement> Options(string key)
    {
        if (!Values.TryGetProperty(key, out var value)) return Array.Empty<JsonElement>();
        if (value.ValueKind == JsonValueKind.String)
        {
            var encoded = value.GetString()?.Trim() ?? "";
            // A string that looks like JSON is parsed; if the root is a scalar, value stays the
            // original string.
            if (encoded.StartsWith("[") || encoded.StartsWith("{"))
            {
                try
                {
                    // The parsed root is cloned because the document is disposed when this block
                    // ends.
                    using var document = JsonDocument.Parse(encoded);
                    if (document.RootElement.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
                        value = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Malformed embedded JSON yields no options at all rather than one raw string
                    // option.
                    return Array.Empty<JsonElement>();
                }
            }
        }
        var items = new List<JsonElement>();
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
                AddOption(item, "", ref items);
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            // An object with a string label is treated as one option; otherwise each property
            // becomes an option, and its name serves as the fallback label.
            if (value.TryGetProperty("label", out var label) && label.ValueKind == JsonValueKind.String)
                AddOption(value, "", ref items);
            else foreach (var property in value.EnumerateObject())
                AddOption(property.Value, property.Name, ref items);
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            AddOption(value, "", ref items);
        }
        // OrderByDescending is stable, so pinned items come first in their original order, and
        // DistinctBy keeps the first label seen, which lets a pinned duplicate win over an earlier
        // unpinned one.
        return items
            .OrderByDescending(IsPinned)
            .DistinctBy(item => BusinessApi.String(item, "label"), StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Accepts JSON true or a value whose trimmed, lower-cased text is "1" or "true".
    /// </summary>
    internal static bool IsPinned(JsonElement item) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty("pinned", out var flag) &&
        (flag.ValueKind == JsonValueKind.True ||
         flag.ToString().Trim().ToLowerInvariant() is "1" or "true");

    internal static IReadOnlyList<string> SpecialOptions(string key) => key switch
    {
        "formulas" => new[] { "（不指定公式 · 自由生成）" },
        "liquid_options" => new[] { "不指定" },
        "dialect_options" => new[] { "普通话", "随机方言（根据提示词场景）" },
        "role_options" => new[] { "随机", "自定义（见素材）" },
        _ => Array.Empty<string>(),
    };

    public IReadOnlyList<string> OptionLabels(string key)
    {
        var special = SpecialOptions(key);
        // Remote labels that repeat a fixed label are dropped, and so are random-dialect labels
        // under dialect_options, so each one appears only once in the list below.
        var remote = Options(key).Select(item => BusinessApi.String(item, "label"))
            .Where(label => !special.Contains(label, StringComparer.Ordinal) &&
                !(key == "dialect_options" && NativePromptRules.IsRandomDialect(label))).ToArray();
        // For dialect_options, the first fixed label is forced to the front and the random one to
        // the end; for other keys, the fixed labels lead.
        return key == "dialect_options"
            ? new[] { "普通话" }.Concat(remote).Append("随机方言（根据提示词场景）").Distinct(StringComparer.Ordinal).ToArray()
            : special.Concat(remote).Distinct(StringComparer.Ordinal).ToArray();
    }

    public string OptionDefault(string key, string? current = null)
    {
        var labels = OptionLabels(key);
        // The caller's current choice survives only while it is still an offered label.
        if (!string.IsNullOrWhiteSpace(current) && labels.Contains(current, StringComparer.Ordinal)) return current;
        // Since Options sorts pinned items first, this picks the first pinned option that is not a
        // placeholder.
        var pinned = BusinessApi.String(
            Options(key).FirstOrDefault(item => IsPinned(item) &&
                !IsPlaceholderOption(key, BusinessApi.String(item, "label"))), "label");
        if (pinned.Length > 0) return pinned;
        if (key == "role_options") return "随机";
        return key == "dialect_options" ? "随机方言（根据提示词场景）" : labels.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// This differs from SpecialOptions: for dialect_options only the random entry counts as a
    /// placeholder, so the other fixed label can still be a pinned default.
    /// </summary>
    static bool IsPlaceholderOption(string key, string label) => key switch
    {
        "formulas" => label == "（不指定公式 · 自由生成）",
        "liquid_options" => label == "不指定",
        "role_options" => label is "随机" or "自定义（见素材）",
        "dialect_options" => NativePromptRules.IsRandomDialect(label),
        _ => false
    };

    public string OptionStatus(string key)
    {
        // The key is absent; OptionStatus returns one of three states, and the other two come from
        // the check below.
        if (!Values.TryGetProperty(key, out _)) return "remote_missing_special_only";
        return Options(key).Any(item => !SpecialOptions(key).Contains(
            BusinessApi.String(item, "label"), StringComparer.Ordinal) &&
            !(key == "dialect_options" && NativePromptRules.IsRandomDialect(BusinessApi.String(item, "label"))))
            ? "remote" : "remote_empty_special_only";
    }

    public IReadOnlyList<int> ModelOrder(string function)
    {
        // Only numeric elements that fit in Int32 are kept: [3, "2", 1.5, 4] gives [3, 4].
        return Values.TryGetProperty("model_order", out var order) &&
            order.ValueKind == JsonValueKind.Object &&
            order.TryGetProperty(function, out var values) &&
            values.ValueKind == JsonValueKind.Array
                ? values.EnumerateArray()
                    .Where(value => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _))
                    .Select(value => value.GetInt32())
                    .ToArray()
                : Array.Empty<int>();
    }

    int Number(string key, int fallback, int min, int max)
    {
        if (!Values.TryGetProperty(key, out var value)) return fallback;
        // ToString yields a string element's text, so "120" parses, while 120.5 or "abc" falls
        // back.
        if (!int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return fallback;
        return Math.Clamp(number, min, max);
    }

    private static void AddOption(JsonElement item, string mapLabel, ref List<JsonElement> output)
    {
        // Other kinds, such as numbers, null and arrays, are skipped.
        if (item.ValueKind != JsonValueKind.Object && item.ValueKind != JsonValueKind.String) return;
        var label = item.ValueKind == JsonValueKind.Object ? BusinessApi.String(item, "label") : "";
        // The label comes from the object's label, then from the map key, then from the string
        // value itself.
        if (string.IsNullOrWhiteSpace(label)) label = mapLabel.Length > 0 ? mapLabel :
            item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
        label = label.Trim();
        if (label.Length == 0) return;
        // The option is rebuilt so that the trimmed label and a normalized boolean pinned flag
        // replace whatever the source held.
        var copy = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (item.ValueKind == JsonValueKind.Object)
            foreach (var property in item.EnumerateObject())
                copy[property.Name] = property.Value.Clone();
        copy["label"] = JsonSerializer.SerializeToElement(label);
        // A plain string stored under a map key becomes both the content and the desc of the
        // option.
        if (item.ValueKind == JsonValueKind.String && mapLabel.Length > 0)
        {
            copy["content"] = item.Clone();
            copy["desc"] = item.Clone();
        }
        copy["pinned"] = JsonSerializer.SerializeToElement(IsPinned(item));
        output.Add(JsonSerializer.SerializeToElement(copy));
    }
}
