using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Typical airflow resistivities of the porous materials a room surface can be treated with.
/// </summary>
public static class AbsorbentMaterialCatalog
{
    /// <summary>
    /// Flow resistivity in Pa·s/m²; 0 for None, which leaves the surface untreated.
    /// </summary>
    public static double FlowResistivity(AbsorbentMaterial material) => material switch
    {
        AbsorbentMaterial.MineralWool => 20000,
        AbsorbentMaterial.AcousticFoam => 10000,
        AbsorbentMaterial.HeavyCurtain => 40000,
        AbsorbentMaterial.Carpet => 30000,
        AbsorbentMaterial.FiberglassBatt => 8000,
        _ => 0
    };
}
