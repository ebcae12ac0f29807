/*
 * Checks the acoustics engine, taken from the app's service container, against closed-form
 * results. It covers sealed-box Qtc, F3 and impedance peak; the vented-box impedance dip and port
 * velocity at the tuning; a passive two-way's input impedance rebuilt by hand from its parts; how
 * wall reflectivity changes the listener SPL; and a forward FFT of a known signal. Every
 * simulation uses the same Woofer driver, so the expected numbers below follow from its Fs of 30
 * Hz, Qts of 0.35 and Vas of 60 L.
 */
using System.Numerics;
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

public class EngineTests : IClassFixture<AppFactory>
{
    private readonly AcousticsEngine _engine;
    public EngineTests(AppFactory factory) => _engine = factory.Services.GetRequiredService<AcousticsEngine>();

    /// <summary>
    /// The one driver every simulation here uses. Xmax is not set, so it keeps the model's default
    /// until the sealed-box test clears it.
    /// </summary>
    private static Driver Woofer() => new() { Fs = 30, Qts = 0.35, Qes = 0.38, Qms = 4.5, Vas = 60, Re = 5.2, Le = 0.5, Sd = 220 };

    /// <summary>
    /// Returns the index of the largest value in [from, min(to, Count)). Ties keep the earliest
    /// index because the comparison is strict, and a range that starts at or past Count returns
    /// from unchanged.
    /// </summary>
    private static int ArgMax(IReadOnlyList<double> v, int from = 0, int to = int.MaxValue)
    {
        int best = from;
        for (int i = from; i < Math.Min(to, v.Count); i++) if (v[i] > v[best]) best = i;
        return best;
    }

    [Fact]
    public void SealedBoxGivesClosedBoxQtcAndF3()
    {
        var driver = Woofer();
        var result = _engine.Simulate(driver, new EnclosureConfig { Type = EnclosureType.Sealed, BoxVolumeLiters = 30, LeakageQl = 100 },
            points: 400, fMin: 10, fMax: 1000);

        // With Vas 60 L in a 30 L box, alpha = 2, so fc = 30·√3 ≈ 52.0 Hz and Qtc = 0.35·√3 ≈
        // 0.606. Then a = 1/0.3675 − 2 ≈ 0.721, and F3 ≈ 52.0·√((0.721 + 2.126)/2) ≈ 62 Hz, the −3
        // dB point of a second-order highpass with that Qtc.
        double alpha = driver.Vas / 30.0;
        double fc = driver.Fs * Math.Sqrt(1 + alpha), qtc = driver.Qts * Math.Sqrt(1 + alpha);
        double a = 1 / (qtc * qtc) - 2;
        double f3 = fc * Math.Sqrt((a + Math.Sqrt(a * a + 4)) / 2);
        // Qtc is compared to three decimals. F3 and the peak frequency, both read off the sampled
        // curve, only need to land within ±5 %.
        Assert.Equal(qtc, result.Qtc, 3);
        Assert.InRange(result.F3, f3 * 0.95, f3 * 1.05);
        // The impedance peak of a closed box sits at Fc.
        Assert.InRange(result.FrequencyHz[ArgMax(result.ImpedanceOhms)], fc * 0.95, fc * 1.05);
        // An unknown Xmax (0) sets no excursion limit, so the maximum SPL is the power-limited one.
        driver.Xmax = 0;
        // The driver object was changed after the first run, so this second simulation sees Xmax 0
        // in the same box.
        var unlimited = _engine.Simulate(driver, new EnclosureConfig { Type = EnclosureType.Sealed, BoxVolumeLiters = 30, LeakageQl = 100 },
            points: 400, fMin: 10, fMax: 1000);
        Assert.Equal(unlimited.MolPowerLimitedDb, unlimited.MolMaxSplDb);
    }

    [Fact]
    public void VentedBoxTuningShowsInImpedanceAndPortVelocity()
    {
        const double fb = 35;
        var result = _engine.Simulate(Woofer(), new EnclosureConfig { Type = EnclosureType.Vented, BoxVolumeLiters = 60, TuningFrequencyHz = fb, PortDiameterCm = 10 },
            points: 400, fMin: 10, fMax: 300);

        var f = result.FrequencyHz;
        var z = result.ImpedanceOhms;
        // Two impedance peaks with the minimum between them at the box tuning.
        int low = ArgMax(z, 0, f.FindIndex(x => x > fb));
        int high = ArgMax(z, f.FindIndex(x => x > fb));
        int dip = low;
        for (int i = low; i <= high; i++) if (z[i] < z[dip]) dip = i;
        Assert.InRange(f[dip], fb * 0.9, fb * 1.1);
        // Each peak must be more than twice the dip, so one broad peak with a shallow notch would
        // not pass.
        Assert.True(z[low] > 2 * z[dip] && z[high] > 2 * z[dip]);
        // Port air velocity must peak within ±15 % of the 35 Hz tuning.
        Assert.InRange(f[ArgMax(result.PortVelocityMs)], fb * 0.85, fb * 1.15);
    }

    [Fact]
    public void PassiveTwoWayFromNamedFiltersGivesItsPartsImpedance()
    {
        // Both named second-order filters are built from the same inputs. Their element lists
        // become the woofer and tweeter networks.
        var inputs = new NamedFilterInputs(2000, 8, 0.7071, 0);
        var lowpass = AcousticsEngine.NamedFilterElements(NamedFilter.SecondOrderLowpass, inputs).Elements!;
        var highpass = AcousticsEngine.NamedFilterElements(NamedFilter.SecondOrderHighpass, inputs).Elements!;
        var twoWay = new TwoWayCrossoverConfig
        {
            Enabled = true,
            Mode = CrossoverMode.Network,
            WooferNetwork = new PassiveNetwork { Elements = lowpass },
            TweeterNetwork = new PassiveNetwork { Elements = highpass },
        };
        var tweeter = new TweeterConfig { ImpedanceOhms = 8 };
        var result = _engine.Simulate(Woofer(), new EnclosureConfig { Type = EnclosureType.Sealed }, points: 60, fMin: 200, fMax: 20000);

        var system = AcousticsEngine.SystemImpedanceOhms(result, tweeter, twoWay, result.FrequencyHz)!.Value.Ohms;

        // Series L (mH) then shunt C (µF) before the woofer; series C then shunt L before the 8 Ω tweeter.
        double l1 = lowpass[0].Parts[0].Value / 1000, c1 = lowpass[1].Parts[0].Value * 1e-6;
        double c2 = highpass[0].Parts[0].Value * 1e-6, l2 = highpass[1].Parts[0].Value / 1000;
        // The series inductor must come out near 0.90 mH, and the lowpass's second element must be
        // a shunt, the topology the hand calculation below assumes.
        Assert.InRange(l1, 0.89e-3, 0.91e-3);
        Assert.Equal(ElementPosition.Shunt, lowpass[1].Position);
        // Impedance of two branches in parallel, x·y/(x+y).
        static Complex Par(Complex x, Complex y) => x * y / (x + y);
        // Every seventh of the 60 points is checked (indices 0, 7, …, 56, nine in all). The
        // woofer's complex impedance is rebuilt from the simulated magnitude and phase (degrees to
        // radians), and the tweeter is a plain 8 Ω resistor. The two branches in parallel must
        // match the engine's system magnitude to six decimals.
        for (int i = 0; i < result.FrequencyHz.Count; i += 7)
        {
            double w = 2 * Math.PI * result.FrequencyHz[i];
            var woofer = Complex.FromPolarCoordinates(result.ImpedanceOhms[i], result.ImpedancePhaseDeg[i] * Math.PI / 180);
            var wooferBranch = new Complex(0, w * l1) + Par(new Complex(0, -1 / (w * c1)), woofer);
            var tweeterBranch = new Complex(0, -1 / (w * c2)) + Par(new Complex(0, w * l2), 8);
            Assert.Equal(Par(wooferBranch, tweeterBranch).Magnitude, system[i], 6);
        }
    }

    // Floor and ceiling absorb fully, so only the footprint's walls reflect.
    private static RoomAdvancedPlacementConfig Placement() => new()
    {
        SpeakerXCm = 150, SpeakerYCm = 60, SpeakerZCm = 90,
        ListenerXCm = 200, ListenerYCm = 250, ListenerZCm = 110,
        FloorReflectivityPercent = 0, CeilingReflectivityPercent = 0,
    };

    /// <summary>
    /// Builds a room 250 cm high with the given footprint. After ReplaceVertices and SyncEdgeCount,
    /// every entry of WallReflectivityPercent is set to the same percent.
    /// </summary>
    private static RoomGainConfig Room(List<PolygonVertexCm> vertices, double wallPercent)
    {
        var room = new RoomGainConfig { Enabled = true, RoomHeightCm = 250 };
        room.Polygon.ReplaceVertices(vertices);
        room.Polygon.SyncEdgeCount();
        for (int i = 0; i < room.Polygon.WallReflectivityPercent.Count; i++) room.Polygon.WallReflectivityPercent[i] = wallPercent;
        return room;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReflectiveRoomChangesTheListenerResponse(bool lShaped)
    {
        // The L shape is the 500 × 450 cm rectangle with the 200 × 150 cm corner from (300, 300)
        // to (500, 450) cut away. Speaker (150, 60) and listener (200, 250) stand inside both
        // shapes.
        var vertices = lShaped
            ? new List<PolygonVertexCm> { new(0, 0), new(500, 0), new(500, 300), new(300, 300), new(300, 450), new(0, 450) }
            : new List<PolygonVertexCm> { new(0, 0), new(500, 0), new(500, 450), new(0, 450) };
        var box = new EnclosureConfig { Type = EnclosureType.Sealed };
        // Absolute SPL with smoothing off, so no averaging hides the room modes. A null room gives
        // the anechoic reference.
        List<double> Spl(RoomGainConfig? room) =>
            _engine.Simulate(Woofer(), box, room, null, Placement(), splSmoothingFractionOfOctave: 0, points: 120, fMin: 20, fMax: 300).SplDbAbsolute;

        var anechoic = Spl(null);
        var dead = Spl(Room(vertices, 0));
        var live = Spl(Room(vertices, 90));

        // Fully absorbing walls leave only the direct sound; reflective walls add modes.
        Assert.All(anechoic.Zip(dead), p => Assert.InRange(p.Second - p.First, -0.5, 0.5));
        // The dead room must stay within ±0.5 dB at every point. The live room passes only if at
        // least one of its 120 points differs from anechoic by more than 6 dB.
        Assert.True(anechoic.Zip(live).Max(p => Math.Abs(p.Second - p.First)) > 6);
    }

    [Fact]
    public void FftOfKnownSignalGivesItsSpectrum()
    {
        const int n = 64;
        var re = new double[n];
        var im = new double[n];
        // The signal is a unit cosine at bin 5 plus 0.5·sine at bin 12 over 64 samples. re and im
        // are transformed in place.
        for (int t = 0; t < n; t++) re[t] = Math.Cos(2 * Math.PI * 5 * t / n) + 0.5 * Math.Sin(2 * Math.PI * 12 * t / n);

        Fft.Forward(re, im, n);

        for (int k = 0; k < n; k++)
        {
            // The cosine puts n/2 = 32 into the real part at bins 5 and 64 − 5 = 59. The sine puts
            // −n/4 = −16 into the imaginary part at bin 12 and +16 at 64 − 12 = 52, the
            // e^(−i2πkt/n) sign of a forward transform. Every other bin must be zero to nine
            // decimals.
            double expectedRe = k is 5 or 59 ? n / 2.0 : 0;
            double expectedIm = k == 12 ? -n / 4.0 : k == 52 ? n / 4.0 : 0;
            Assert.Equal(expectedRe, re[k], 9);
            Assert.Equal(expectedIm, im[k], 9);
        }
        // NextPowerOfTwo rounds up (300 to 512) and returns an exact power of two unchanged.
        Assert.Equal(512, Fft.NextPowerOfTwo(300));
        Assert.Equal(512, Fft.NextPowerOfTwo(512));
    }
}
