using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// The cabinet build of a design, as the Box Builder edits it: panel thicknesses, outside size,
/// the cut-outs of each way, the port (or passive-radiator opening), the rear port of a 6th-order
/// band-pass, the line fold, faceplates and the cutting sheet. Offsets are measured from the centre
/// of the panel an opening is on. Walls are "front", "back", "bottom", "side" or "sides" (split over
/// both side walls); faceplates are "round", "square", "truncated" or "truncated-sides".
/// </summary>
public class BoxGeometryConfig
{
    /// <summary>The user has sized or arranged this cabinet; until then the card sizes it to the
    /// target volume and arranges the openings itself.</summary>
    public bool Specified { get; set; }

    public double ThicknessCm { get; set; } = 1.8;
    // Per-panel thickness overrides; null = ThicknessCm.
    public double? FrontThicknessCm { get; set; }
    public double? BackThicknessCm { get; set; }
    public double? SideThicknessCm { get; set; }
    public double? TopBottomThicknessCm { get; set; }

    // Outside size. The defaults are also the proportions an unsized cabinet is scaled from.
    public double ExternalWidthCm { get; set; } = 30.0;
    public double ExternalHeightCm { get; set; } = 48.0;
    public double ExternalDepthCm { get; set; } = 36.0;

    // Woofer(s).
    public double CutoutDiameterCm { get; set; }
    public double DriverFlangeDiameterCm { get; set; }
    public double DriverDepthCm { get; set; }
    public double DriverOffsetXCm { get; set; }
    public double DriverOffsetYCm { get; set; }
    public bool DriversHorizontal { get; set; }
    public string DriverFaceplate { get; set; } = "round";
    public double DriverFlatsCm { get; set; }
    public double DriverFrameThicknessCm { get; set; }
    public double DriverRebateCm { get; set; }

    // Tweeter.
    public double TweeterCutoutDiameterCm { get; set; }
    public double TweeterFlangeDiameterCm { get; set; }
    public double TweeterDepthCm { get; set; }
    public double TweeterOffsetXCm { get; set; }
    public double TweeterOffsetYCm { get; set; }
    public string TweeterFaceplate { get; set; } = "round";
    public double TweeterFlatsCm { get; set; }
    public double TweeterFrameThicknessCm { get; set; }
    public double TweeterRebateCm { get; set; }

    // Midrange.
    public double MidrangeCutoutDiameterCm { get; set; }
    public double MidrangeFlangeDiameterCm { get; set; }
    public double MidrangeDepthCm { get; set; }
    public double MidrangeOffsetXCm { get; set; }
    public double MidrangeOffsetYCm { get; set; }
    public string MidrangeFaceplate { get; set; } = "round";
    public double MidrangeFlatsCm { get; set; }
    public double MidrangeFrameThicknessCm { get; set; }
    public double MidrangeRebateCm { get; set; }

    // Port, or the passive-radiator opening when PortIsRadiator.
    public double PortDiameterCm { get; set; } = 8.0;
    public int NumberOfPorts { get; set; } = 1;
    public double PortLengthCm { get; set; }
    public double PortFlangeDiameterCm { get; set; }
    public string PortWall { get; set; } = "front";
    public double PortOffsetXCm { get; set; }
    public double PortOffsetYCm { get; set; }
    public bool PortsHorizontal { get; set; }
    public bool PortIsRadiator { get; set; }
    public string PortFaceplate { get; set; } = "round";
    public double PortFlatsCm { get; set; }

    // Rear port of a 6th-order band-pass.
    public string RearPortWall { get; set; } = "back";
    public double RearPortOffsetXCm { get; set; }
    public double RearPortOffsetYCm { get; set; }

    // Transmission-line fold: number of sections and how the mouth ends ("edge", "slot", "panel").
    public int LineSections { get; set; } = 2;
    public string LineEnd { get; set; } = "edge";

    // Cutting map.
    public double CutSheetWidthMm { get; set; } = 1220.0;
    public double CutSheetLengthMm { get; set; } = 2440.0;
    public double CutKerfMm { get; set; } = 3.0;
    public int CutCabinetCount { get; set; } = 1;
    public bool CutAllowTurning { get; set; } = true;

    /// <summary>The main driver's mounting depth, under the name the cut-out code uses.</summary>
    [JsonIgnore]
    public double DepthCm
    {
        get => DriverDepthCm;
        set => DriverDepthCm = value;
    }

    [JsonIgnore] public bool HasPerPanelThickness =>
        FrontThicknessCm.HasValue || BackThicknessCm.HasValue || SideThicknessCm.HasValue || TopBottomThicknessCm.HasValue;

    // Effective thickness of each panel.
    [JsonIgnore] public double FrontWallCm => FrontThicknessCm ?? ThicknessCm;
    [JsonIgnore] public double BackWallCm => BackThicknessCm ?? ThicknessCm;
    [JsonIgnore] public double SideWallCm => SideThicknessCm ?? ThicknessCm;
    [JsonIgnore] public double TopBottomWallCm => TopBottomThicknessCm ?? ThicknessCm;

    [JsonIgnore] public double InternalWidthCm => ExternalWidthCm - 2.0 * SideWallCm;
    [JsonIgnore] public double InternalHeightCm => ExternalHeightCm - 2.0 * TopBottomWallCm;
    private double InternalDepthCm => ExternalDepthCm - FrontWallCm - BackWallCm;

    // Inside extent of the wall the port (rear port) is on; its offsets are measured on this plane.
    [JsonIgnore] public double PortPlaneWidthCm => PlaneOf(PortWall).WidthCm;
    [JsonIgnore] public double PortPlaneHeightCm => PlaneOf(PortWall).HeightCm;
    [JsonIgnore] public double RearPortPlaneWidthCm => PlaneOf(RearPortWall).WidthCm;
    [JsonIgnore] public double RearPortPlaneHeightCm => PlaneOf(RearPortWall).HeightCm;

    /// <summary>Ports laid on the first wall PortWall names.</summary>
    [JsonIgnore] public int PortsPerWall => OpeningsPerWall(PortWall, NumberOfPorts);

    private (double WidthCm, double HeightCm) PlaneOf(string? wall) => wall switch
    {
        "bottom" => (InternalWidthCm, InternalDepthCm),
        "side" or "sides" => (InternalDepthCm, InternalHeightCm),
        _ => (InternalWidthCm, InternalHeightCm)
    };

    /// <summary>
    /// Openings on the first wall: "sides" puts the larger half on the left wall (the right one
    /// gets the rest), any other wall takes them all.
    /// </summary>
    public static int OpeningsPerWall(string wall, int count) => wall == "sides" ? (count + 1) / 2 : count;

    /// <summary>The stored frame thickness of "tweeter", "midrange" or else the main driver, never below 0.</summary>
    public double FrameThicknessOf(string way) => Math.Max(way switch
    {
        "tweeter" => TweeterFrameThicknessCm,
        "midrange" => MidrangeFrameThicknessCm,
        _ => DriverFrameThicknessCm
    }, 0);

    /// <summary>
    /// A way's faceplate as the frame-edge model sees it: its shape, its size (the flange, or the
    /// cut-out when that is larger), its flats, and the step it stands proud of the baffle (frame
    /// thickness less the flush rebate; 0 when flush-mounted or without a frame).
    /// </summary>
    public (string Shape, double SizeCm, double FlatsCm, double StepCm) FrameOf(string way)
    {
        var (face, flange, cutout, flats, rebate) = way switch
        {
            "tweeter" => (TweeterFaceplate, TweeterFlangeDiameterCm, TweeterCutoutDiameterCm, TweeterFlatsCm, TweeterRebateCm),
            "midrange" => (MidrangeFaceplate, MidrangeFlangeDiameterCm, MidrangeCutoutDiameterCm, MidrangeFlatsCm, MidrangeRebateCm),
            _ => (DriverFaceplate, DriverFlangeDiameterCm, CutoutDiameterCm, DriverFlatsCm, DriverRebateCm)
        };
        string shape = face is "square" or "truncated" or "truncated-sides" ? face : "round";
        double step = Math.Max(FrameThicknessOf(way) - Math.Max(rebate, 0), 0);
        return (shape, Math.Max(flange, cutout), Math.Max(flats, 0), step);
    }

    /// <summary>Every member is a value or a string, so a member-wise copy is a full copy.</summary>
    public BoxGeometryConfig Clone() => (BoxGeometryConfig)MemberwiseClone();
}
