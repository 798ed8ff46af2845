namespace MonitorSwitcher.Core.Ddc;

/// <summary>Opens the physical monitors behind every active display over dxva2.</summary>
public sealed class DdcService : IDdcService
{
    private readonly DdcCapabilitiesCache cache;

    public DdcService(DdcCapabilitiesCache cache)
    {
        this.cache = cache;
    }

    public IDdcSession OpenSession(bool useCachedCapabilities) => throw new NotImplementedException();
}
