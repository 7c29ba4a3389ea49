using System;
using System.Threading;

namespace HamCommandCenter.Core;

/// <summary>
/// Audio session on an exclusive radio audio port: reads receive audio and writes transmit audio.
/// </summary>
public sealed class CwAudioSession : IDisposable
{
  private RadioAudio _radio;
  private RadioAudioPort _port;
  private short[] _scratch12 = Array.Empty<short>();


  /// <summary>
  /// YES if a port is open and the audio source is the door (scu)
  /// </summary>
  public bool IsScu { get => _port != null && (_radio?.SourceIsDoor ?? false); }

  /// <summary>
  /// YES if a port is open and the audio source is ready
  /// </summary>
  public bool IsOpen { get => _port != null && (_radio?.SourceReady ?? false); }

  /// <summary>
  /// A short hint message from the port, empty if there is none
  /// </summary>
  public string Hint { get => _port?.Hint ?? ""; }

  public bool TryOpen(RadioAudio radio, string owner, out string error)
  {
    // Any port already held is stopped first, so a failed open leaves the session closed rather
    // than on the old port.
    Close();
    var port = radio.OpenPort(owner, transmit: true);

    if (!port.TryStart(out error) || !radio.SourceReady)
    {
      // A failed start may leave error empty, so the radio hint or a fixed text fills it.
      if (error.Length == 0)
      {
        error = radio.Hint.Length > 0 ? radio.Hint : "no audio";
      }

      port.Stop();
      return false;
    }

    _radio = radio;
    _port = port;
    return true;
  }

  /// <summary>
  /// Reads 48kHz PCM samples into dest48.
  /// If the port does not run at 48kHz, it is read at 12kHz and converted to 48kHz.
  /// Returns the number of samples written to dest48.
  /// </summary>
  public int Read48k(Span<short> dest48, CancellationToken ct)
  {
    if (dest48.IsEmpty)
    {
      return 0;
    }

    var port = _port;

    if (port == null)
    {
      return 0;
    }

    if (port.SampleRate == 48000)
    {
      return port.Read(dest48, ct);
    }

    // Each 12 kHz sample becomes four 48 kHz samples, so only a quarter as many are read; a
    // 480-sample buffer reads 120. At least one is read even when dest48 holds fewer than four.
    var need = Math.Max(1, dest48.Length / 4);

    // The scratch buffer only grows and is reused across calls, so Read48k must not run on two
    // threads at once.
    if (_scratch12.Length < need)
    {
      _scratch12 = new short[need];
    }

    var got = port.Read(_scratch12.AsSpan(0, need), ct);
    if (got <= 0)
    {
      return 0;
    }

    return Ft8Pcm.To48k(_scratch12.AsSpan(0, got), dest48);
  }

  public void Write12k(ReadOnlySpan<short> pcm12k)
  {
    if (pcm12k.IsEmpty)
    {
      return;
    }

    _port?.Write(pcm12k);
  }
  public void CancelTx() => _port?.CancelTx();

  private void Close()
  {
    // The fields are cleared before Stop, so a Stop that throws still leaves the session closed.
    var port = _port;
    _port = null;
    _radio = null;

    try
    {
      port?.Stop();
    }
    catch
    {
    }
  }

  public void Dispose()
  {
    // Transmission is cancelled before the port is stopped.
    CancelTx();
    Close();
  }
}
