/*
 * Reads 48 kHz radio audio on a background thread and hands it to the module's receive sink, along
 * with blocks teed in from the monitor. The monitor's tap callback queues blocks under _tapGate,
 * capping the queue at TapMax and counting drops. Each pass of the loop drains that queue before
 * its next radio read, so teed audio reaches the sink on the loop thread. Radio reads are also
 * decimated for the AF scope when the rig's scope kind allows, and about once a minute the link
 * and tap loss totals are diffed and logged. A generation counter together with _live lets a newer
 * loop replace an older one.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using HamCommandCenter.Audio;
using HamCommandCenter.Modules;
using HamCommandCenter.Core.Radio;

namespace HamCommandCenter.Core;

public sealed partial class CockpitService
{
    internal sealed partial class WorkAudioBus : IAudioBus
    {
        public string Diag()
        {
            // Taking the tap counters resets them, so calling Diag also starts a new window for
            // the next TakeTapDiag.
            var (tapDrop, tapPeak) = TakeTapDiag();
            string idle;
            if (bya._scuLink is IcomLanLink icom) idle = "ICOM " + icom.TakeRxDiag();
            else if (bya._scuLink is ScuUdpLink scu) idle = "SCU " + scu.TakeRxDiag() + " | " + ScuUdpLink.TakeArrivalDiag();
            else idle = "SCU " + ScuUdpLink.TakeArrivalDiag();
            return idle + " | TEE drop=" + tapDrop + " peak=" + tapPeak + " | HEAR " + bya.Monitor.Diag();
        }

        private void BindHearTap()
        {
            bool want;
            // The tee is only wanted when it is enabled and a sink exists; reading both under
            // _gate keeps them consistent.
            lock (_gate) want = _tee && _sink is not null;
            bya.Monitor.SetTee(want ? OnScuTap : null);
        }

        private void OnScuTap(short[] pcm, int rate)
        {
            // Empty blocks or blocks at other rates are discarded without being counted as drops.
            if (pcm.Length == 0 || rate != 48000) return;
            lock (_gate) if (_sink is null || !_tee) return;
            lock (_tapGate)
            {
                _tapQ.Enqueue(pcm);
                if (_tapQ.Count > _tapPeak) _tapPeak = _tapQ.Count;
                // The oldest blocks go first: with one block over TapMax, a single Dequeue brings
                // the queue back to TapMax and both drop counters rise by one.
                while (_tapQ.Count > TapMax)
                {
                    _tapQ.Dequeue(); _tapDropped++; _tapDroppedTotal++;
                }
            }
        }

        // {dropped, peak} since the last call, then zeroed so each report speaks for the window since the last one
        internal (long, long) TakeTapDiag()
        {
            lock (_tapGate)
            {
                var r = (_tapDropped, _tapPeak);
                _tapDropped = 0L;
                _tapPeak = _tapQ.Count;     // the next window starts from whatever is still held
                return r;
            }
        }

        private void StartLoop()
        {
            if (Volatile.Read(ref _live) != 0) return;
            // The cheap read skips the common case, and CompareExchange lets only one caller flip
            // _live from 0 to 1 and start a thread.
            if (Interlocked.CompareExchange(ref _live, 1, 0) != 0) return;
            // A stale loop sees the changed generation and exits, and its finally then leaves
            // _live alone for the newer loop.
            int gen = Interlocked.Increment(ref _gen);
            var cts = new CancellationTokenSource();
            _cts = cts;
            var t = new Thread(() => Loop(cts, gen))
            { IsBackground = true, Name = "work-audio", Priority = ThreadPriority.AboveNormal };
            t.Start();
        }

        private void Loop(CancellationTokenSource cts, int gen)
        {
            var buf = new short[960];       // capacity for a 20 ms read
            try
            {
                // The loop ends on cancellation, on _live being cleared, or when a newer
                // generation has started.
                while (!cts.IsCancellationRequested && Volatile.Read(ref _live) == 1 && Volatile.Read(ref _gen) == gen)
                {
                    IRxSink? sink;
                    lock (_gate) sink = _sink;
                    if (sink is null) break;
                    DrainTap(sink);
                    NoteHealth();
                    var sess = _audio;
                    if (sess is null || !sess.IsOpen)
                    {
                        // The sink is rechecked before reopening, so a cleared sink stops the loop
                        // instead of opening audio.
                        lock (_gate) { if (_sink is null) break; }
                        EnsureOpen();
                        sess = _audio;
                        // When the open fails, the loop waits 200 ms before retrying instead of
                        // spinning.
                        if (sess is null || !sess.IsOpen) { Thread.Sleep(200); continue; }
                    }
                    int n;
                    try { n = sess.Read48k(buf, cts.Token); }
                    catch { break; }
                    if (n > 0 && Volatile.Read(ref _live) == 1 && Volatile.Read(ref _gen) == gen)
                    {
                        var pcm = buf.AsSpan(0, n);
                        FeedAf(pcm);
                        // While the monitor tee is armed, radio audio is tagged RadioRecord
                        // instead of Radio.
                        if (!bya.Monitor.TeeArmed) Feed(sink, pcm, RxSource.Radio);
                        else Feed(sink, pcm, RxSource.RadioRecord);
                    }
                }
            }
            catch (Exception ex) { bya._moduleLog.Write("work audio: " + ex.Message); }
            finally
            {
                if (Volatile.Read(ref _gen) == gen) Interlocked.Exchange(ref _live, 0);
            }
        }

        private void NoteHealth()
        {
            var now = Environment.TickCount64;
            // This runs at most once per 60 s, and the first run only records baselines.
            if (now - _healthAt < 60_000) return;
            bool first = _healthAt == 0;
            _healthAt = now;
            long lost = 0, late = 0;
            if (bya._scuLink is IcomLanLink icom) { var rx = icom.RxTotals; lost = rx.Item2; late = rx.Item1; }
            else if (bya._scuLink is ScuUdpLink scu) { var rx = scu.RxTotals; lost = rx.Item2; late = rx.Item1; }
            long tap;
            lock (_tapGate) tap = _tapDroppedTotal;
            // These are deltas since the last report, each scaled by 10 to give ms in the log: dl
            // = 3 is written as 30 ms.
            long dl = lost - _healthLost, dd = late - _healthLate, dt = tap - _healthTap;
            _healthLost = lost; _healthLate = late; _healthTap = tap;
            // A negative loss delta is skipped, and late packets alone never produce a log line.
            if (first || dl < 0 || (dl == 0 && dt == 0)) return;
            try
            {
                new EngineLog().Write("rx audio, last minute: " + (dl * 10L) + " ms never arrived from the door (filled with silence), "
                                                                + dd + " packets late, " + (dt * 10L) + " ms dropped before the module");
            }
            catch { }
        }

        // The one door into the module's OnRx
        private void Feed(IRxSink sink, ReadOnlySpan<short> pcm, RxSource src)
        {
            try { sink.OnRx(pcm, src); }
            catch (Exception ex)
            {
                // At most one fault line is logged per 10 s, and the exception is swallowed so
                // that a faulting module does not end the loop.
                long now = Environment.TickCount64, last = Interlocked.Read(ref _sinkFaultAt);
                if (now - last < 10_000) return;
                Interlocked.Exchange(ref _sinkFaultAt, now);
                bya._moduleLog.Write("work audio: the module's OnRx threw: " + ex.Message);
            }
        }

        private void DrainTap(IRxSink sink)
        {
            while (true)
            {
                short[]? blk;
                // One block is taken per lock, so the tap callback is not held up while the sink
                // runs.
                lock (_tapGate) { if (_tapQ.Count == 0) break; blk = _tapQ.Dequeue(); }
                if (blk is { Length: > 0 }) Feed(sink, blk, RxSource.Tee);
            }
        }

        private void FeedAf(ReadOnlySpan<short> pcm48)
        {
            if (bya._rig.Settings.UsesRemoteDoor) return;
            var scope = RigScopeProfile.Resolve(bya._rig.Settings);
            if (scope is not (RigScopeKind.Scu or RigScopeKind.Usb)) return;
            // Decimating by four turns 960 input samples into up to 240; the scratch buffer only
            // grows and is reused across calls.
            int max = pcm48.Length / 4;
            if (max <= 0) return;
            if (_afScratch.Length < max) _afScratch = new short[max];
            int n = Ft8Pcm.Decimate4(pcm48, _afScratch.AsSpan(0, max));
            if (n > 0) bya._afScope.Push(_afScratch.AsSpan(0, n));
        }
    }
}
