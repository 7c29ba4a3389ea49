using System.Text.Json;
using HamCommandCenter.Modules;
using Xunit;

namespace HamCommandCenter.Tests;

/// <summary>DeskModuleBase's own rules, through a small module on a fake station.</summary>
public class DeskModuleBaseTests
{
    private sealed class TestModule() : DeskModuleBase(ModuleManifest.Parse("""{ "id": "test", "name": "Test" }"""))
    {
        public TaskCompletionSource<string> Dropped { get; } = new();
        protected override Task OnPttDroppedAsync(string reason)
        {
            Dropped.TrySetResult(reason);
            return Task.CompletedTask;
        }
    }

    /// <summary>The station seams the base touches: its store, the shared PTT and the audio bus.</summary>
    private sealed class FakeStation : IStation, IRadio, IModuleStore, IModuleLog, IPttArbiter, IAudioBus
    {
        public Dictionary<string, string> Values { get; } = [];
        public int TxCancels;
        public IStationInfo Info => throw new NotSupportedException();
        public IStationClock Clock => throw new NotSupportedException();
        public IModuleStore Store => this;
        public IModuleLog Log => this;
        public ILogBook LogBook => throw new NotSupportedException();
        public ISpotFeed Spots => throw new NotSupportedException();
        public IGeo Geo => throw new NotSupportedException();
        public IStationMap Map => throw new NotSupportedException();
        public IStationPanels Panels => throw new NotSupportedException();
        public IRadio Radio => this;
        public void Changed() { }
        public IRig Cat => throw new NotSupportedException();
        public IPttArbiter Ptt => this;
        public IAudioBus Audio => this;
        public IBandPlan Bands => throw new NotSupportedException();
        public IScopeFeed Scope => throw new NotSupportedException();
        public IMeters Meters => throw new NotSupportedException();
        public ITuner Tuner => throw new NotSupportedException();
        public IRotor Rotor => throw new NotSupportedException();
        public IIqFeed Iq => throw new NotSupportedException();
        public IAfFeed Af => throw new NotSupportedException();
        public string Get(string key, string fallback = "") => Values.TryGetValue(key, out var v) ? v : fallback;
        public void Set(string key, string value) => Values[key] = value;
        void IModuleLog.Info(string text) { }
        public void Warn(string text) { }
        public string Owner => "";
        public Task<string> KeyAsync(string owner, TimeSpan maxOn) => Task.FromResult("");
        public Task<string> ReleaseAsync(string owner) => Task.FromResult("");
        public Task ForceRxAsync(string reason) => Task.CompletedTask;
        public event Action<string, string>? Dropped;
        public void Drop(string owner, string reason) => Dropped?.Invoke(owner, reason);
        public string Attach(string owner, IRxSink sink, bool tee) => "";
        public void Detach(string owner) { }
        public string EnsureOpen() => "";
        public bool IsOpen => true;
        public bool Hear => true;
        public void WriteTx12k(ReadOnlySpan<short> pcm12k) { }
        public void CancelTx() => Interlocked.Increment(ref TxCancels);
        public string Diag() => "";
    }

    private static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    [Fact]
    public async Task Page_store_keeps_at_most_its_keys_of_bounded_values()
    {
        var station = new FakeStation();
        var module = new TestModule();
        await module.StartAsync(station, default);

        for (var i = 0; i < DeskModuleBase.MaxStoreKeys; i++)
            Assert.Equal("", (await module.HandleAsync("store", Json(new { key = "k" + i, value = "v" }), default)).Error);
        Assert.Equal("store: full", (await module.HandleAsync("store", Json(new { key = "one-more", value = "v" }), default)).Error);
        Assert.Equal("", (await module.HandleAsync("store", Json(new { key = "k0", value = "again" }), default)).Error);
        var tooLong = new string('x', DeskModuleBase.MaxStoreValue + 1);
        Assert.Equal("store: value is too long", (await module.HandleAsync("store", Json(new { key = "k1", value = tooLong }), default)).Error);

        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(station.Values[DeskModuleBase.PageStoreKey])!;
        Assert.Equal(DeskModuleBase.MaxStoreKeys, saved.Count);
        Assert.Equal("again", saved["k0"]);
    }

    [Fact]
    public async Task A_corrupt_stored_page_reads_as_empty()
    {
        var station = new FakeStation();
        station.Values[DeskModuleBase.PageStoreKey] = "{not json";
        var module = new TestModule();
        await module.StartAsync(station, default);
        var snapshot = JsonSerializer.SerializeToElement(module.Snapshot());
        Assert.Empty(snapshot.GetProperty("store").EnumerateObject());
    }

    [Fact]
    public async Task A_ptt_drop_of_its_own_key_reaches_the_module_and_cancels_tx()
    {
        var station = new FakeStation();
        var module = new TestModule();
        await module.StartAsync(station, default);

        station.Drop("other", "not mine");
        station.Drop("TEST", "swr 3.5");
        Assert.Equal("swr 3.5", await module.Dropped.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(1, station.TxCancels);
    }
}
