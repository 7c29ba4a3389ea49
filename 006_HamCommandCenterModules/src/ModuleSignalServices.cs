/*
 * Declares contracts for streaming signal data to modules: IQ samples pushed to sinks,
 * audio-frequency lines read by sequence number, and an audio bus carrying 48 kHz receive audio
 * and 12 kHz transmit audio. The IQ and AF feeds are requested per owner and hand back an
 * IDisposable, while the audio bus attaches and detaches sinks by owner.
 */
using System;
using System.Collections.Generic;

namespace HamCommandCenter.Modules;

public interface IIqSink
{
    /// <summary>
    /// The header arrives by readonly reference and the samples as a ReadOnlySpan, which cannot
    /// outlive the call, so a sink that needs the data later must copy it.
    /// </summary>
    void OnIq(in IqHeader header, ReadOnlySpan<float> iq);
}

public interface IIqFeed
{
    public const string SourceSdr = "sdr";

    public const string SourceIf = "if";

    public const string SourceNone = "none";

    /// <summary>
    /// In both modes the usable width is one third of the sample rate: 64,000 of 192,000 for sdr
    /// and 16,000 of 48,000 for if.
    /// </summary>
    public const int SdrRate = 192_000;

    public const int SdrUsableHz = 64_000;

    public const int IfRate = 48_000;

    public const int IfUsableHz = 16_000;

    bool Available { get; }

    string Source { get; }

    int SampleRate { get; }

    long CenterHz { get; }

    int UsableHz { get; }

    IDisposable Request(string owner, IIqSink sink);
}

public interface IAfFeed
{
    bool Available { get; }

    int HighHz { get; }

    int Bins { get; }

    int HopMs { get; }

    IDisposable Request(string owner);

    AfLine Latest { get; }

    IReadOnlyList<AfLine> Since(long seq, int max);
}

public interface IRxSink
{
    /// <summary>
    /// The pcm48 samples match IAudioBus.RxRate, 48,000 per second.
    /// </summary>
    void OnRx(ReadOnlySpan<short> pcm48, RxSource source);
}

public interface IAudioBus
{
    public const int RxRate = 48_000;

    /// <summary>
    /// Transmit runs at a quarter of the receive rate, 12,000 against 48,000, which is the rate
    /// WriteTx12k takes.
    /// </summary>
    public const int TxRate = 12_000;

    string Attach(string owner, IRxSink sink, bool tee);

    void Detach(string owner);

    string EnsureOpen();

    bool IsOpen { get; }

    bool Hear { get; }

    void WriteTx12k(ReadOnlySpan<short> pcm12k);

    void CancelTx();

    string Diag();
}
