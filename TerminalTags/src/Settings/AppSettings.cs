using System.Text.Json;
using System.Text.Json.Serialization;
using TerminalTags.Tagging;

namespace TerminalTags.Settings;

/// <summary>
/// The app's persisted settings, stored as JSON in settings.json under the
/// config directory. Every change is written straight to disk.
/// </summary>
public sealed class AppSettings
{
    private readonly string _storePath;
    private readonly object _gate = new();

    private SettingsModel _model;

    /// <summary>
    /// Loads synchronously. A missing, unreadable or corrupt file yields the model defaults.
    /// </summary>
    public AppSettings(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(Constants.ConfigDir, "settings.json");
        _model = Load(_storePath);
    }

    /// <summary>Local-only diagnostics; default true.</summary>
    public bool DiagnosticsEnabled
    {
        get { lock (_gate) return _model.DiagnosticsEnabled; }
        set
        {
            lock (_gate)
            {
                // Every setter returns early on an unchanged value, so the disk is not rewritten
                // needlessly.
                if (_model.DiagnosticsEnabled == value)
                    return;

                _model.DiagnosticsEnabled = value;
                // Persist runs inside the lock, so concurrent changes write whole snapshots one
                // after another.
                Persist();
            }
        }
    }

    /// <summary>Error telemetry consent; default true.</summary>
    public bool ErrorTelemetryEnabled
    {
        get { lock (_gate) return _model.ErrorTelemetryEnabled; }
        set
        {
            lock (_gate)
            {
                if (_model.ErrorTelemetryEnabled == value)
                    return;

                _model.ErrorTelemetryEnabled = value;
                Persist();
            }
        }
    }

    /// <summary>Analytics consent; default true.</summary>
    public bool AnalyticsEnabled
    {
        get { lock (_gate) return _model.AnalyticsEnabled; }
        set
        {
            lock (_gate)
            {
                if (_model.AnalyticsEnabled == value)
                    return;

                _model.AnalyticsEnabled = value;
                Persist();
            }
        }
    }

    /// <summary>The tag body silhouette, app-wide.</summary>
    public TagShape TagShape
    {
        // A missing or unknown stored shape reads as Rounded. Case and surrounding spaces are
        // ignored.
        get { lock (_gate) return ParseShape(_model.TagShape); }
        set
        {
            lock (_gate)
            {
                // This compares the normalized wire strings. A stored "Pill" therefore reads as
                // Pill but is rewritten as "pill" when set.
                var wire = ShapeWire(value);
                if (_model.TagShape == wire)
                    return;

                _model.TagShape = wire;
                Persist();
            }
        }
    }

    private const string DefaultFont = "Monospace";

    /// <summary>
    /// The tag-body font family, app-wide. Persisted as the raw family
    /// string; blank/whitespace reads as "Monospace".
    /// </summary>
    public string TagFont
    {
        get { lock (_gate) return string.IsNullOrWhiteSpace(_model.TagFont) ? DefaultFont : _model.TagFont; }
        set
        {
            lock (_gate)
            {
                // The value is trimmed before comparing, so " Mono " and "Mono" store the same
                // thing. A blank value stores "Monospace" explicitly.
                var normalized = string.IsNullOrWhiteSpace(value) ? DefaultFont : value.Trim();
                if (_model.TagFont == normalized)
                    return;

                _model.TagFont = normalized;
                Persist();
            }
        }
    }

    /// <summary>
    /// Big tags scale (default off).
    /// </summary>
    public bool BigTags
    {
        get { lock (_gate) return _model.BigTags; }
        set
        {
            lock (_gate)
            {
                if (_model.BigTags == value)
                    return;

                _model.BigTags = value;
                Persist();
            }
        }
    }

    /// <summary>
    /// The effective color rows: the stored customized rows, or the
    /// built-in defaults when none are stored. Entries whose bg is not
    /// hex are dropped.
    /// </summary>
    public IReadOnlyList<PaletteEntry> Palette
    {
        get
        {
            lock (_gate)
            {
                // The palette is reparsed on every read, so each call returns a new list.
                var parsed = ParsePalette(_model.Palette);
                // Defaults are returned when the stored list is null or empty, or when no row has
                // a hex bg.
                return parsed.Count > 0 ? parsed : TagPalette.Defaults;
            }
        }
    }

    /// <summary>
    /// Persists the customized color rows; entries with an invalid bg are
    /// dropped and an invalid text falls back to #FFFFFF. Empty/invalid
    /// input resets to the defaults.
    /// </summary>
    public void SetPalette(IEnumerable<PaletteEntry> entries)
    {
        lock (_gate)
        {
            var normalized = (entries ?? Array.Empty<PaletteEntry>())
                .Where(e => TagPalette.TryParseHex(e.Bg, out _, out _, out _))
                .Select(e => new PaletteEntryModel
                {
                    Bg = e.Bg,
                    Text = TagPalette.TryParseHex(e.Text, out _, out _, out _) ? e.Text : "#FFFFFF",
                })
                .ToList();

            // An empty result writes the eight default rows out explicitly rather than clearing
            // the palette.
            _model.Palette = normalized.Count > 0
                ? normalized
                : TagPalette.Defaults.Select(d => new PaletteEntryModel { Bg = d.Bg, Text = d.Text }).ToList();
            Persist();
        }
    }

    /// <summary>
    /// Resolves the beta-updates preference: a stored "linux-beta" channel
    /// means beta, "linux" means stable; when unset it seeds from the
    /// installed build and persists that seed. Returns the effective value.
    /// </summary>
    public bool ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        lock (_gate)
        {
            // Any other token, including null, counts as no explicit preference.
            bool? explicitPreference = _model.UpdateChannel switch
            {
                "linux-beta" => true,
                "linux" => false,
                _ => null,
            };

            // A null policy result resolves to stable.
            var resolved = Services.Updates.UpdateChannelPolicy.Resolve(explicitPreference, installedIsPrerelease)
                ?? false;

            // The seed is written only once. Later calls find a known token and skip the write. An
            // unknown stored token is overwritten here.
            if (explicitPreference is null)
            {
                // First launch on this build: seed the channel from what's installed.
                _model.UpdateChannel = resolved ? "linux-beta" : "linux";
                Persist();
            }

            return resolved;
        }
    }

    /// <summary>
    /// The update channel token, "linux-beta" or "linux"; the setter
    /// normalizes anything unknown to "linux" (stable default).
    /// </summary>
    public string UpdateChannel
    {
        // An unknown stored token reads as "linux" here, while ResolveBetaUpdates treats it as
        // unset.
        get { lock (_gate) return _model.UpdateChannel == "linux-beta" ? "linux-beta" : "linux"; }
        set
        {
            lock (_gate)
            {
                var normalized = value == "linux-beta" ? "linux-beta" : "linux";
                if (_model.UpdateChannel == normalized)
                    return;

                _model.UpdateChannel = normalized;
                Persist();
            }
        }
    }

    /// <summary>
    /// Whether the tag demo has already completed on this install.
    /// </summary>
    public bool TagDemoComplete
    {
        get { lock (_gate) return _model.TagDemoComplete; }
        set
        {
            lock (_gate)
            {
                if (_model.TagDemoComplete == value)
                    return;

                _model.TagDemoComplete = value;
                Persist();
            }
        }
    }

    /// <summary>The active global-hotkey binding.</summary>
    public HotkeyBinding Hotkey
    {
        get
        {
            // A blank key name reads as "VcBackQuote". A fresh model has Ctrl, Shift and Enabled
            // all on.
            lock (_gate)
                return new HotkeyBinding(
                    string.IsNullOrWhiteSpace(_model.HotkeyKey) ? "VcBackQuote" : _model.HotkeyKey,
                    _model.HotkeyCtrl,
                    _model.HotkeyShift,
                    _model.HotkeyEnabled);
        }
        set
        {
            // Unlike the other setters, this one persists even when the binding is unchanged.
            lock (_gate)
            {
                _model.HotkeyKey = string.IsNullOrWhiteSpace(value.Key) ? "VcBackQuote" : value.Key;
                _model.HotkeyCtrl = value.Ctrl;
                _model.HotkeyShift = value.Shift;
                _model.HotkeyEnabled = value.Enabled;
                Persist();
            }
        }
    }

    /// <summary>
    /// Resets every setting in memory to a fresh install's defaults;
    /// nothing is written to disk here.
    /// </summary>
    public void ResetToDefaults()
    {
        // The old file stays as it is until the next setter that changes a value writes the whole
        // fresh model. A restart before then reloads the old settings.
        lock (_gate)
            _model = new SettingsModel();
    }

    /// <summary>
    /// System.Text.Json leaves initializers in place for absent properties. Fields missing from an
    /// older file therefore keep these fresh-install defaults.
    /// </summary>
    private sealed class SettingsModel
    {
        [JsonPropertyName("diagnosticsEnabled")]
        public bool DiagnosticsEnabled { get; set; } = true;

        [JsonPropertyName("tagShape")]
        public string? TagShape { get; set; }

        [JsonPropertyName("tagFont")]
        public string? TagFont { get; set; }

        [JsonPropertyName("bigTags")]
        public bool BigTags { get; set; } = false;

        [JsonPropertyName("palette")]
        public List<PaletteEntryModel>? Palette { get; set; }

        // Update channel token: "linux" (stable) | "linux-beta"; unset reads as "linux".
        [JsonPropertyName("updateChannel")]
        public string? UpdateChannel { get; set; }

        [JsonPropertyName("tagDemoComplete")]
        public bool TagDemoComplete { get; set; }

        // Diagnostics consent: all default on.
        [JsonPropertyName("errorTelemetryEnabled")]
        public bool ErrorTelemetryEnabled { get; set; } = true;

        [JsonPropertyName("analyticsEnabled")]
        public bool AnalyticsEnabled { get; set; } = true;

        // Global-hotkey chord; the key is stored as a key name.
        [JsonPropertyName("hotkeyKey")]
        public string? HotkeyKey { get; set; }

        [JsonPropertyName("hotkeyCtrl")]
        public bool HotkeyCtrl { get; set; } = true;

        [JsonPropertyName("hotkeyShift")]
        public bool HotkeyShift { get; set; } = true;

        [JsonPropertyName("hotkeyEnabled")]
        public bool HotkeyEnabled { get; set; } = true;
    }

    private sealed class PaletteEntryModel
    {
        [JsonPropertyName("bg")]
        public string? Bg { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }

    /// <summary>
    /// Null fields such as tagShape or palette are left out of the file, so they reload as null and
    /// take their read-side defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static TagShape ParseShape(string? wire) => wire?.Trim().ToLowerInvariant() switch
    {
        "pill" => TagShape.Pill,
        "square" => TagShape.Square,
        _ => TagShape.Rounded,
    };

    private static string ShapeWire(TagShape shape) => shape switch
    {
        TagShape.Pill => "pill",
        TagShape.Square => "square",
        _ => "rounded",
    };

    private static List<PaletteEntry> ParsePalette(List<PaletteEntryModel>? stored)
    {
        var parsed = new List<PaletteEntry>();
        if (stored is null)
            return parsed;

        foreach (var entry in stored)
        {
            // The null check on the entry covers null rows in the JSON array. Rows without a hex
            // bg are dropped.
            if (entry?.Bg is null || !TagPalette.TryParseHex(entry.Bg, out _, out _, out _))
                continue;

            var text = entry.Text is not null && TagPalette.TryParseHex(entry.Text, out _, out _, out _)
                ? entry.Text
                : "#FFFFFF";

            parsed.Add(new PaletteEntry(entry.Bg, text));
        }

        return parsed;
    }

    private static SettingsModel Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A JSON null literal deserializes to null and falls through to fresh defaults.
                var loaded = JsonSerializer.Deserialize<SettingsModel>(File.ReadAllText(path), JsonOptions);
                if (loaded is not null)
                    return loaded;
            }
        }
        catch
        {
            // Corrupt settings.json → fresh defaults.
        }

        return new SettingsModel();
    }

    private void Persist()
    {
        // Direct write at the call site — rare events (toggle flips, opt-in) don't need debounce.
        try
        {
            var directory = Path.GetDirectoryName(_storePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(_storePath, JsonSerializer.Serialize(_model, JsonOptions));
        }
        catch
        {
            // Swallow: settings save failure shouldn't take the app down.
        }
    }
}
