using System.Globalization;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Stand-in for the Icom LAN door (RS-BA1 style remote on UDP 50001-50003 of the radio or its server). This build
/// carries no Icom network client: the door reports itself unreachable and answers every command as
/// not available, so the station falls back to a direct CAT link. Its receive-sequence accounting
/// (RxSeqTrack) is shared with the OpenSCU door.
/// </summary>
public sealed class IcomLanLink : IScuDoor
{
    private readonly RxSeqTrack _rxSeq = new(256);

    public IcomLanLink(string host, int port)
    {
        Host = host;
        TcpPort = port;
    }

    public string Status => I18n.T("radio.icomUnavailable");
    public bool Connected => false;
    public string Host { get; }
    public int TcpPort { get; }

    public bool EnsureConnected() => false;

    public Task<List<string>> CommandAsync(string command, CancellationToken ct) => Task.FromResult(new List<string> { "RPRT -11" });

    public int ReadRx(Span<short> dest, CancellationToken ct) => 0;

    public void WriteTx(ReadOnlySpan<short> pcm12k) { }

    public void CancelTx() { }

    public string TakeRxDiag() => _rxSeq.Take();

    public (long Late, long Lost, long Filled, long Spoofed, int Kind) RxTotals => _rxSeq.Totals;

    public void Dispose() { }

    /// <summary>
    /// Accounts the one-byte sequence numbers of received audio packets: an in-order packet passes, a
    /// packet ahead of the expected one reports the frames missing before it (filled with silence when
    /// few enough), and a packet behind it is late (or a repeat of the last one) and dropped.
    /// </summary>
    public sealed class RxSeqTrack(int window)
    {
        /// <summary>Gaps up to this many frames are filled with silence; longer ones resynchronise.</summary>
        public const int MaxFill = 8;

        private readonly object _gate = new();
        private int _expected = -1;
        private int _last = -1;
        private long _late, _lost, _filled, _spoofed;
        private long _tLate, _tLost, _tFilled, _tSpoofed;
        private int _kind;

        /// <summary>Frames missing before this packet (0 in order), or -1 when it is dropped.</summary>
        public int Note(byte seq, long timestamp)
        {
            lock (_gate)
            {
                if (_expected < 0)
                {
                    Accept(seq, 0);
                    return 0;
                }
                var ahead = (seq - _expected) & 255;
                if (ahead == 0)
                {
                    Accept(seq, 0);
                    return 0;
                }
                if (ahead < window / 2)
                {
                    _lost += ahead;
                    _tLost += ahead;
                    var fill = ahead <= MaxFill ? ahead : 0;
                    _filled += fill;
                    _tFilled += fill;
                    Accept(seq, 1);
                    return fill;
                }
                if (seq == _last)
                {
                    _spoofed++;
                    _tSpoofed++;
                    _kind = 3;
                }
                else
                {
                    _late++;
                    _tLate++;
                    _kind = 2;
                }
                return -1;
            }
        }

        private void Accept(byte seq, int kind)
        {
            _last = seq;
            _expected = (seq + 1) & 255;
            _kind = kind;
        }

        /// <summary>The counts since the last Take, as text, and starts them again.</summary>
        public string Take()
        {
            lock (_gate)
            {
                var text = string.Format(CultureInfo.InvariantCulture, "late={0} lost={1} filled={2} dup={3}", _late, _lost, _filled, _spoofed);
                _late = _lost = _filled = _spoofed = 0;
                return text;
            }
        }

        /// <summary>Counts since the start, and the kind of the last packet (0 in order, 1 after a gap, 2 late, 3 repeated).</summary>
        public (long Late, long Lost, long Filled, long Spoofed, int Kind) Totals
        {
            get { lock (_gate) return (_tLate, _tLost, _tFilled, _tSpoofed, _kind); }
        }
    }
}
