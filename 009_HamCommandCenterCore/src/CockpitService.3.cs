using System;

namespace HamCommandCenter.Core;

public sealed partial class CockpitService : IDisposable
{
}
