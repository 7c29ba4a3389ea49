namespace HamCommandCenter.Core.Radio;

/// <summary>The Hamlib build of the rig seam: rig controls are rigctld sessions of the Hamlib install
/// found on this machine, with its model list loaded on demand.</summary>
public sealed class HamlibRigFactory : IRigControlFactory
{
    private readonly object _gate = new();
    private IReadOnlyList<HamlibModel> _models = [];

    public HamlibInstall? Install => HamlibLocator.Find();

    public IReadOnlyList<HamlibModel> Models
    {
        get { lock (_gate) return _models; }
    }

    public bool CatalogReady
    {
        get { lock (_gate) return _models.Count > 0; }
    }

    /// <summary>Loads the model list (rigctl -l) when it is not loaded yet; slow the first time.</summary>
    public void EnsureModels()
    {
        if (CatalogReady || Install is not { } install) return;
        var loaded = HamlibCatalog.Order(HamlibCatalog.Load(install));
        lock (_gate) _models = loaded;
    }

    public IRigControl Create(int number, EngineLog log) => new HamlibRigSession(number, log, Install, Models);
}
