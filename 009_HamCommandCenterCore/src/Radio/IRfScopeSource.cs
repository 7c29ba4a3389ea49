/*
 * Exposes the latest RF scope frame and raises an event carrying frames.
 */
using System;

namespace HamCommandCenter.Core.Radio
{
    public interface IRfScopeSource
    {
        RfScopeFrame Latest { get; }
        event Action<RfScopeFrame> Frame;
    }
}
