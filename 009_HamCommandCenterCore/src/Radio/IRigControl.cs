/*
 * Describes one numbered, disposable rig control. It reports its rig type, status and network
 * endpoints, and exposes frequency, VFO, split, RIT, XIT, transmit and mode as settable
 * properties. Whole settings go in through Apply. Status, parameter and rig-type changes reach
 * listeners through events.
 */
using System;
using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio
{
    public interface IRigControl : IDisposable
    {
        int Number { get; }
        string RigType { get; }
        RigStatus Status { get; }
        string StatusText { get; }
        int ListenPort { get; }
        string ClientEndpoint { get; }

        int ReadableParams { get; }
        int WriteableParams { get; }

        bool SetBothModes { get; set; }

        bool SettingsVisible { get; set; }

        void Apply(RigSettings settings);

        long Freq { get; set; }
        long FreqA { get; set; }
        long FreqB { get; set; }
        int RitOffset { get; set; }
        RigParam Vfo { get; set; }
        RigParam Split { get; set; }
        RigParam Rit { get; set; }
        RigParam Xit { get; set; }
        RigParam Tx { get; set; }
        RigParam Mode { get; set; }

        ConnectionProbe Probe();

        /// <summary>
        /// Stop is a separate member from the Dispose that IDisposable also requires.
        /// </summary>
        void Stop();

        event EventHandler StatusChanged;
        /// <summary>
        /// Unlike the other two events, this one passes an int with each notification.
        /// </summary>
        event EventHandler<int> ParamsChanged;
        event EventHandler RigTypeChanged;
    }
}
