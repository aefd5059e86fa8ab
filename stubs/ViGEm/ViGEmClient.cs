// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client, not served by NuGet here). The real
// client talks to the ViGEmBus kernel driver; this one opens nothing, so the pads it creates connect
// only in memory and no game ever sees them.
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client;

public sealed class ViGEmClient : IDisposable
{
    public IXbox360Controller CreateXbox360Controller() => new Xbox360Controller();

    // Nothing is held open, so there is nothing to release.
    public void Dispose() { }
}
