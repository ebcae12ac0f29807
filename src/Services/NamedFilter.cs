namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Named filter building blocks.
/// </summary>
public enum NamedFilter
{
    /// <summary>First-order lowpass.</summary>
    FirstOrderLowpass,

    /// <summary>First-order highpass.</summary>
    FirstOrderHighpass,

    /// <summary>Second-order lowpass.</summary>
    SecondOrderLowpass,

    /// <summary>Second-order highpass.</summary>
    SecondOrderHighpass,

    /// <summary>Damped second-order lowpass.</summary>
    DampedSecondOrderLowpass,

    /// <summary>Damped second-order highpass.</summary>
    DampedSecondOrderHighpass,

    /// <summary>Third-order lowpass.</summary>
    ThirdOrderLowpass,

    /// <summary>Third-order highpass.</summary>
    ThirdOrderHighpass,

    /// <summary>Series resistor.</summary>
    SeriesResistor,

    /// <summary>Zobel network.</summary>
    Zobel,

    /// <summary>Parallel LC tank.</summary>
    ResonanceTrap,

    /// <summary>Series LC tank (notch filter).</summary>
    Notch,

    /// <summary>Baffle step shelf (resistor and inductor).</summary>
    BaffleStep,

    /// <summary>Tweeter protection.</summary>
    TweeterProtection
}
