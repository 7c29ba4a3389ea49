using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>Shared mechanics of a desk module: per-module page memory, PTT-drop safety,
/// tune/mode/passband/band/store/flash verbs, and message field parsing. A module supplies
/// its own verbs and snapshot.</summary>
public abstract class DeskModuleBase : ILorralorModule, IAsyncDisposable
{
    public ModuleManifest Manifest { get; }
    protected string Id => Manifest.Id;
    protected IStation St => _station ?? throw new InvalidOperationException($"{Id} is not started");
    protected bool Started => _station != null;

    /// <summary>The page's own memory, keyed per module.</summary>
    public const string PageStoreKey = "web.store";

    /// <summary>What the page store may hold: few and small — it rides every snapshot, and
    /// every write rewrites the stored value whole.</summary>
    public const int MaxStoreKeys = 64;
    public const int MaxStoreValue = 4096;
    private IStation? _station;
    private readonly object _gate = new();
    private Dictionary<string, string> _store = new(StringComparer.Ordinal);

    protected DeskModuleBase(ModuleManifest manifest) => Manifest = manifest;

    public async Task StartAsync(IStation station, CancellationToken ct)
    {
        _station = station;
        try
        {
            var page = station.Store.Get(PageStoreKey, "");
            // When the stored text deserialises to null, the empty dictionary already held is
            // kept.
            if (!string.IsNullOrWhiteSpace(page)) _store = JsonSerializer.Deserialize<Dictionary<string, string>>(page) ?? _store;
        }
        catch (JsonException) { /*a corrupt memory reads as no memory*/ }
        // The handler is attached before OnStartAsync runs, so a drop can arrive before the
        // module's own start has finished.
        station.Radio.Ptt.Dropped += OnDropped;
        // A failure in OnStartAsync still leaves the station set and the Dropped handler attached.
        await OnStartAsync(ct).ConfigureAwait(false);
    }

    protected virtual Task OnStartAsync(CancellationToken ct) => Task.CompletedTask;

    public virtual Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;

    public async Task DeactivateAsync(CancellationToken ct)
    {
        // The finally block releases the key, audio TX and the audio attachment even when the
        // module's own teardown throws.
        try { await OnDeactivateAsync(ct).ConfigureAwait(false); }
        finally
        {
            var st = _station;
            if (st != null)
            {
                // The key is released only when this module owns it, so another module's
                // transmission is not cut.
                if (string.Equals(st.Radio.Ptt.Owner, Id, StringComparison.OrdinalIgnoreCase))
                    await st.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false); // still keyed when leaving: release
                st.Radio.Audio.CancelTx();
                st.Radio.Audio.Detach(Id);
            }
        }
    }

    protected virtual Task OnDeactivateAsync(CancellationToken ct) => Task.CompletedTask;

    public virtual object Snapshot() => new { store = PageStore };

    /// <summary>A desk's live state; none by default.</summary>
    public virtual object? Live() => null;

    protected IReadOnlyDictionary<string, string> PageStore
    {
        // A copy is taken under the lock, so a snapshot never shares the live dictionary with a
        // concurrent store.
        get { lock (_gate) return new Dictionary<string, string>(_store, StringComparer.Ordinal); }
    }

    public async Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
    {
        if (_station == null) return ModuleReply.Fail(Id + ": not started");
        // Verbs are matched without regard to case or surrounding space, and the lowercased verb
        // is what OnOpAsync receives.
        var verb = (op ?? "").Trim().ToLowerInvariant();
        return verb switch
        {
            "tune" => await OnTuneAsync(msg, ct).ConfigureAwait(false),
            "mode" => await OnModeAsync(msg, ct).ConfigureAwait(false),
            "passband" => await OnPassbandAsync(msg, ct).ConfigureAwait(false),
            "store" => OnStore(msg),
            "flash" => OnFlash(msg),
            "band" => await OnBandAsync(msg, ct).ConfigureAwait(false),
            _ => await OnOpAsync(verb, msg, ct).ConfigureAwait(false),
        };
    }

    protected virtual Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, op)));

    /// <summary>The key dropped uncommanded — a module holding TX state cleans up. The base
    /// has already cancelled the audio TX before this runs.</summary>
    protected virtual Task OnPttDroppedAsync(string reason) => Task.CompletedTask;

    private void OnDropped(string? owner, string reason)
    {
        // The key belongs to some other module, or to none, so there is nothing for this module to
        // clean up.
        if (!string.Equals(owner, Id, StringComparison.OrdinalIgnoreCase)) return;
        // Cancelling runs at once on the event thread; the module's own cleanup runs later on the
        // thread pool, so the raiser is not held up.
        try { _station?.Radio.Audio.CancelTx(); } catch { }
        _ = Task.Run(async () =>
        {
            try { await OnPttDroppedAsync(reason).ConfigureAwait(false); }
            catch (Exception e) { _station?.Log.Warn($"PTT dropped: {e.Message}"); }
        });
    }

    /// <summary>Move the dial through the shared CAT rig. A module hosting its own radio
    /// overrides this.</summary>
    protected virtual async Task<ModuleReply> OnTuneAsync(JsonElement msg, CancellationToken ct)
    {
        // The dial must lie between 10 kHz and 250 GHz; a fractional number is rounded by Long
        // first.
        if (!Long(msg, "hz", out var hz) || hz < 10_000 || hz > 250_000_000_000)
            return ModuleReply.Fail("tune: hz?");
        var mode = Text(msg, "mode").ToUpperInvariant();
        var rig = St.Radio.Cat;
        await rig.HaltIfRadiatingAsync().ConfigureAwait(false); // stop any transmission before moving the dial
        var error = await rig.TuneAsync(hz, mode).ConfigureAwait(false);
        if (error.Length > 0) return ModuleReply.Fail(error);
        rig.ShowDial(hz, mode.Length > 0 ? mode : null);
        // For example, hz 14074000 with mode FT8 replies "FT8 14074.000".
        return ModuleReply.Done((mode.Length > 0 ? mode + " " : "") + (hz / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Set the mode on the current frequency: a phone mode (USB/LSB/AM/FM) directly,
    /// any other mode as a data tune on the current dial. Overridden by a module hosting its
    /// own radio.</summary>
    protected virtual async Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct)
    {
        var mode = Text(msg, "mode").ToUpperInvariant();
        if (mode.Length == 0) return ModuleReply.Fail("mode?");
        var rig = St.Radio.Cat;
        var error = mode is "USB" or "LSB" or "AM" or "FM"
            ? await rig.SetPhoneModeAsync(mode).ConfigureAwait(false)
            : await rig.TuneAsync(rig.FreqHz, mode).ConfigureAwait(false);
        return error.Length > 0 ? ModuleReply.Fail(error) : ModuleReply.Done(mode);
    }

    /// <summary>Set the radio's IF passband width (payload <c>hz</c>, 50 Hz – 250 kHz).
    /// Overridden by a module hosting its own radio.</summary>
    protected virtual async Task<ModuleReply> OnPassbandAsync(JsonElement msg, CancellationToken ct)
    {
        if (!Long(msg, "hz", out var width) || width is < 50 or > 250_000) return ModuleReply.Fail("passband: hz?");
        // The cast to int cannot overflow, because width is already held at 250000 or less.
        var error = await St.Radio.Cat.SetPassbandAsync((int)width).ConfigureAwait(false);
        return error.Length > 0 ? ModuleReply.Fail(error) : ModuleReply.Done($"BW {width.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
    }

    /// <summary>Jump the dial to a band (payload <c>band</c>, lowercase): the band plan's dial
    /// for the module's first advertised mode, or for the rig's current mode when the module
    /// advertises none.</summary>
    protected virtual async Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct)
    {
        var band = Text(msg, "band").ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal);
        if (band.Length == 0) return ModuleReply.Fail("band?");
        var rig = St.Radio.Cat;
        var own = Manifest.Modes.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)); // first advertised mode
        var mode = own ?? rig.Mode;                 // else the rig's current mode
        var dial = St.Radio.Bands.DialHz(band, mode);
        if (dial <= 0) return ModuleReply.Fail($"{band}: no {mode} dial");
        await rig.HaltIfRadiatingAsync().ConfigureAwait(false);
        // The tune passes the module's own mode, which may be null; the rig's mode is used only to
        // look up the dial.
        var error = await rig.TuneAsync(dial, own).ConfigureAwait(false);
        if (error.Length > 0) return ModuleReply.Fail(error);
        rig.ShowDial(dial, own);
        return ModuleReply.Done($"{band} {(dial / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    /// <summary>Remember a value for this module page (payload: key, value) — keyed PER MODULE,
    /// so a page cannot write another module's secrets; an
    /// empty/omitted value deletes.</summary>
    protected virtual ModuleReply OnStore(JsonElement msg)
    {
        var key = Text(msg, "key");
        // The key length is capped by MaxStoreKeys, the same limit that caps the key count.
        if (key.Length is 0 or > MaxStoreKeys) return ModuleReply.Fail("store: key?");
        var value = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("value", out var v) && v.ValueKind != JsonValueKind.Null
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()
            : null;
        // A present empty string has length 0 and is stored; only an omitted or null value deletes
        // the key.
        if (value != null && value.Length > MaxStoreValue) return ModuleReply.Fail("store: value is too long");
        string json;
        lock (_gate)
        {
            if (value == null) _store.Remove(key);
            else
            {
                // Overwriting a key that already exists is still allowed when the store is full.
                if (!_store.ContainsKey(key) && _store.Count >= MaxStoreKeys) return ModuleReply.Fail("store: full");
                _store[key] = value;
            }
            // The JSON is built under the lock, but it is written outside it, so two stores can
            // write in either order.
            json = JsonSerializer.Serialize(_store);
        }
        St.Store.Set(PageStoreKey, json);
        St.Changed();
        return ModuleReply.Ok;
    }

    /// <summary>A small toast echoing the given text, capped at 120 characters.</summary>
    protected virtual ModuleReply OnFlash(JsonElement msg)
    {
        var text = Text(msg, "text");
        if (text.Length > 120) text = text[..120];
        return text.Length > 0 ? ModuleReply.Done(text) : ModuleReply.Ok;
    }

    // ---- option-shape helpers ----
    protected static string Text(JsonElement msg, string name)
        => msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? (el.GetString() ?? "").Trim()
            : "";

    protected static bool Long(JsonElement msg, string name, out long value)
    {
        value = 0;
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
            return false;
        if (el.TryGetInt64(out value)) return true;
        if (!el.TryGetDouble(out var d) || double.IsNaN(d) || double.IsInfinity(d)) return false;
        // A number too large for Int64 is rounded through double, and the cast to long does not
        // check for overflow.
        value = (long)Math.Round(d);
        return true;
    }

    public virtual ValueTask DisposeAsync()
    {
        var st = _station;
        // Both the handler and the station stay in place when the module is disposed.
        if (st != null) st.Radio.Ptt.Dropped -= OnDropped;
        return ValueTask.CompletedTask;
    }
}
