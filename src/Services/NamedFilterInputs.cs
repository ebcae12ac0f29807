using System.Numerics;

namespace SpeakerBoxDesigner.Services;

/// <summary>Inputs for one named filter: frequency, impedance, 𝑄 and level, plus optional driver data
/// (𝑅<sub>𝑒</sub>, 𝐿<sub>𝑒</sub>, 𝑓<sub>𝑠</sub>, 𝑄<sub>es</sub>, 𝑄<sub>ms</sub>) that stay <c>null</c> when unknown.</summary>
public sealed record NamedFilterInputs(
    double FrequencyHz,
    double ImpedanceOhms,
    double Q,
    double LevelDb,
    double? ReOhms = null,
    double? LeMh = null,
    double? FsHz = null,
    double? Qes = null,
    double? Qms = null);
