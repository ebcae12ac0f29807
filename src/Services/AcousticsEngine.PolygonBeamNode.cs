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
	/// the apex and entry coordinates and TreatedHits.
	/// </summary>
	private readonly record struct PolygonBeamNode(int ParentIndex, int Edge, int Depth, double PosXM, double PosYM, double WallAmplitude, bool Dead, double ApexXM, double ApexYM, double EntryXM, double EntryYM, ulong TreatedHits = 0uL) : IEquatable<PolygonBeamNode>
	{
		public int ParentIndex { get; init; } = ParentIndex;

		public int Edge { get; init; } = Edge;

		public int Depth { get; init; } = Depth;

		/// <summary>
		/// Position in the candidate list; zero until the node is stored.
		/// </summary>
		public int SelfIndex { get; init; }

		public double PosXM { get; init; } = PosXM;

		public double PosYM { get; init; } = PosYM;

		public double WallAmplitude { get; init; } = WallAmplitude;

		public bool Dead { get; init; } = Dead;

		public double ApexXM { get; init; } = ApexXM;

		public double ApexYM { get; init; } = ApexYM;

		public double EntryXM { get; init; } = EntryXM;

		public double EntryYM { get; init; } = EntryYM;

		/// <summary>
		/// Zero when the constructor call leaves it out.
		/// </summary>
		public ulong TreatedHits { get; init; } = TreatedHits;
	}
}
