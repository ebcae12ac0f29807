using System;
using System.Numerics;
using System.Collections.Concurrent;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
	public enum BandpassPortChamber
	{
		Front,
		AcrossDivider,
		Rear
	}

	/// <summary>
	/// A readonly record struct, so two nodes are equal only when every field matches, including
	/// the aperture coordinates and TreatedHits.
	/// </summary>
	private readonly record struct PolygonBeamNode(int ParentIndex, int Edge, int SelfIndex, double PosXM, double PosYM, double WallAmplitude, bool HasAperture, double A0X, double A0Y, double A1X, double A1Y, ulong TreatedHits = 0uL) : IEquatable<PolygonBeamNode>
	{
		public int ParentIndex { get; init; } = ParentIndex;

		public int Edge { get; init; } = Edge;

		public int SelfIndex { get; init; } = SelfIndex;

		public double PosXM { get; init; } = PosXM;

		public double PosYM { get; init; } = PosYM;

		public double WallAmplitude { get; init; } = WallAmplitude;

		public bool HasAperture { get; init; } = HasAperture;

		public double A0X { get; init; } = A0X;

		public double A0Y { get; init; } = A0Y;

		public double A1X { get; init; } = A1X;

		public double A1Y { get; init; } = A1Y;

		/// <summary>
		/// Zero when the constructor call leaves it out.
		/// </summary>
		public ulong TreatedHits { get; init; } = TreatedHits;
	}
}
