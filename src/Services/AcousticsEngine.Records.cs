/*
 * Holds the result records that AcousticsEngine returns for baffle placement and transmission-line
 * layouts, plus an equality key over three double arrays and a room-geometry record.
 * MinimumPhaseKey hashes its arrays once and then compares their contents element by element, so
 * it works as a dictionary key.
 */
using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    public readonly partial record struct BafflePlacementResult
    {
        /// <summary>Kinds of the other openings this one comes closer to than the margin.</summary>
        public IReadOnlyList<string> CollidingWith { get; init; } = [];
    }

    public sealed record TransmissionLineEndLayout(
        string End,
        bool AtBottom,
        double BackPanelHeightCm,
        double BackPanelShiftCm,
        double EndPanelDepthCm,
        double SlotWidthCm,
        double SlotHeightCm,
        double SlotCentreFromBackMiddleCm,
        double MouthAreaCm2,
        bool Fits);

    public sealed record TransmissionLineFold(
        int Sections,
        double ChannelGapCm,
        double InternalHeightCm,
        double InternalDepthCm,
        double DividerLengthCm,
        IReadOnlyList<double> RunGapsCm,
        IReadOnlyList<double> DividerLengthsCm)
    {
        /// <summary>
        /// Uses the last run's gap, or ChannelGapCm when there are no runs; for example, runs of 4,
        /// 3 and 2 cm give 2 cm.
        /// </summary>
        public double MouthGapCm => RunGapsCm.Count > 0 ? RunGapsCm[^1] : ChannelGapCm;
        /// <summary>
        /// An empty or single-valued gap list gives false.
        /// </summary>
        public bool Tapered => RunGapsCm.Distinct().Count() > 1;
    }

    private sealed class MinimumPhaseKey(double[] grid, double[] level, double[] at) : IEquatable<MinimumPhaseKey>
    {
        /// <summary>
        /// The hash is taken once when the key is built, so the arrays must stay unchanged after
        /// that.
        /// </summary>
        private readonly int _hash = Hash(grid, level, at);

        /// <summary>
        /// Grid values are left out of the hash; Equals still compares them in full.
        /// </summary>
        private static int Hash(double[] grid, double[] level, double[] at)
        {
            var h = new HashCode();
            h.Add(grid.Length);
            h.Add(at.Length);
            foreach (var value in level) h.Add(value);
            foreach (var value in at) h.Add(value);
            return h.ToHashCode();
        }

        /// <summary>
        /// A differing hash rejects the key early, before the arrays are compared element by
        /// element.
        /// </summary>
        public bool Equals(MinimumPhaseKey? other)
            => other != null && _hash == other._hash
            && grid.AsSpan().SequenceEqual(other.Grid)
            && level.AsSpan().SequenceEqual(other.Level)
            && at.AsSpan().SequenceEqual(other.At);

        public override bool Equals(object? obj)
            => Equals(obj as MinimumPhaseKey);

        public override int GetHashCode()
            => _hash;

        private double[] Grid => grid;

        private double[] Level => level;

        private double[] At => at;
    }

    internal readonly partial record struct RoomImageGeometry(
        double PosXM,
        double PosYM,
        double PosZM,
        int NX0,
        int NXL,
        int NY0,
        int NYL,
        int NZ0,
        int NZL);
}
