namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Absorbent material types for elements behind the speaker.
/// </summary>
public enum AbsorbentMaterial
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    MineralWool,
    AcousticFoam,
    HeavyCurtain,
    Carpet,
    FiberglassBatt
}

/// <summary>
/// Electrical crossover implementation.
/// </summary>
public enum CrossoverMode
{
    /// <summary>
    /// The first member, value 0, so it is the default for any unset CrossoverMode, including Mode
    /// in both crossover configs.
    /// </summary>
    Electronic,
    PassiveLc,

    /// <summary>
    /// Schematic passive crossover. Components are in the crossover editor and are
    /// wired symbol by symbol.
    /// </summary>
    Network
}

/// <summary>
/// Requested filter alignment.
/// </summary>
public enum CrossoverAlignment
{
    Butterworth,
    LinkwitzRiley,
    Custom
}

/// <summary>
/// Enclosure type.
/// </summary>
public enum EnclosureType
{
    /// <summary>
    /// The numbers are explicit and not in declaration order. Reordering members is safe, but
    /// changing a number changes which type an existing integer maps to.
    /// </summary>
    Sealed = 0,
    Vented = 1,
    PassiveRadiator = 4,
    Bandpass = 2,
    Bandpass6 = 5,
    TransmissionLine = 3
}

/// <summary>
/// Kind of element in the filter network.
/// </summary>
public enum PartKind { Resistor, Capacitor, Inductor, Fuse }

/// <summary>
/// How multiple drivers are wired.
/// </summary>
public enum DriverWiring { Parallel, Series, Separate }

/// <summary>
/// Where an element sits relative to the main signal path.
/// </summary>
public enum ElementPosition { Series, Shunt }

/// <summary>
/// On-axis direction a speaker faces in a room simulation.
/// </summary>
public enum SpeakerAiming
{
    /// <summary>No direction of its own.</summary>
    Omnidirectional,

    /// <summary>Straight ahead.</summary>
    StraightAhead,

    /// <summary>Toward the listening position.</summary>
    TowardListener
}

/// <summary>
/// How a driver's mounting height is set: shared between the drivers, set exactly
/// for one driver, or taken from the enclosure.
/// </summary>
public enum DriverHeightMode { Shared, Exact, FromEnclosure }

/// <summary>
/// Diffusion of non-mounting surface materials (walls, ceiling, floor,
/// and side/rear surfaces the speakers stand close to).
/// </summary>
public enum SurfaceScattering
{
    /// <summary>
    /// Off is value 0, so an unset SurfaceScattering means no diffusion.
    /// </summary>
    Off,
    Low,
    Medium,
    High
}
