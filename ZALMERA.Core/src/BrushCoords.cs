/*
 * Builds and applies brush coordinate frames: an origin plus three axes whose dot products carry
 * vectors, points and planes into another space. Each transform chooses between double or
 * extended-precision sums and per-step single-precision rounding, depending on
 * UEWorldFrameProducer.FastMathWindow. ToWorld and ToLocal start from Identity and chain scale,
 * sheer and rotation steps through Mul. Rotations read one lazily built sine table shared by all
 * frames. The plane transforms differ only in the order their products are summed and rounded,
 * which decides the low bits of their results; the remaining types are immutable records holding
 * parsed BSP data, hit and region results, bounds and resolved material references.
 */
using System;
using ZALMERA.Core;

namespace ZALMERA.UEScript
{
	/// <summary>Brush coordinate system (origin plus three axes) with the
	/// table-driven rotation, scale and sheer steps used to build the
	/// world/local transforms of a brush.</summary>
	public struct BrushCoords
	{
		/// <summary>
		/// Translation subtracted from a point before it is projected onto the axes in
		/// TransformPoint; ToWorld seeds it with the negated location.
		/// </summary>
		public UEVector Origin;
		/// <summary>
		/// X, Y and Z act as matrix rows in TransformVector, where each output component is the
		/// input's dot product with one axis, and as columns in UntransformVector.
		/// </summary>
		public UEVector X;
		public UEVector Y;
		public UEVector Z;

		/// <summary>
		/// Angle increment between adjacent sine-table entries; entry i holds the
		/// extended-precision sine of i times this step, narrowed to float.
		/// </summary>
		private const float TableStep = 0.0003834952f;
		/// <summary>
		/// Cached table, null until SinTab is first read.
		/// </summary>
		private static float[] _sinTab;

		private static float[] SinTab
		{
			get
			{
				// Built once on first access and then reused by every SinAngle and CosAngle call;
				// the table is completely filled before it is stored in _sinTab.
				if (_sinTab == null)
				{
					float[] table = new float[16384];
					for (int i = 0; i < table.Length; i++)
						table[i] = UEX87Transcendental.Fsin(X87Ext.From(i * (double)TableStep)).ToFloat();
					_sinTab = table;
				}
				return _sinTab;
			}
		}

		/// <summary>
		/// The low two bits of angle are dropped and the rest is masked to 14 bits, so any int,
		/// negative ones included, maps to one of the 16384 entries. Angles that differ by a
		/// multiple of 65536 read the same entry, and angle 16384 reads entry 4096.
		/// </summary>
		public static float SinAngle(int angle)
		{
			return SinTab[(angle >> 2) & 16383];
		}

		/// <summary>
		/// Adding 16384 before the shift moves the index forward by 4096, a quarter of the table,
		/// so cosine reuses the sine data: angle 0 reads entry 4096 and angle 16384 reads entry
		/// 8192.
		/// </summary>
		public static float CosAngle(int angle)
		{
			return SinTab[((angle + 16384) >> 2) & 16383];
		}

		/// <summary>
		/// Unit axes at a zero origin, returned as a fresh copy on each read; ToWorld, ToLocal and
		/// SheerCoords all start from it.
		/// </summary>
		public static BrushCoords Identity
		{
			get
			{
				return new BrushCoords
				{
					Origin = UEVector.zero,
					X = new UEVector(1f, 0f, 0f),
					Y = new UEVector(0f, 1f, 0f),
					Z = new UEVector(0f, 0f, 1f)
				};
			}
		}

		/// <summary>
		/// Each component is summed in double and narrowed to float only once at the end. Under
		/// FastMathWindow the per-step rounded path is used instead, so the two modes can differ in
		/// the last bits.
		/// </summary>
		public UEVector TransformVector(UEVector v)
		{
			if (UEWorldFrameProducer.FastMathWindow)
				return TransformVector24(v);
			return new UEVector(
				(float)((double)v.x * X.x + (double)v.y * X.y + (double)v.z * X.z),
				(float)((double)v.x * Y.x + (double)v.y * Y.y + (double)v.z * Y.z),
				(float)((double)v.x * Z.x + (double)v.y * Z.y + (double)v.z * Z.z));
		}

		/// <summary>
		/// Rounds every product and every partial sum through Round24 to mimic single-precision
		/// accumulation: the x term is added to the y term first, then the z term is added.
		/// </summary>
		private static float Dot24(double x, double y, double z, UEVector axis)
		{
			double R(double d)
			{
				return X87Ext.Round24(d);
			}
			return (float)R(R(R(x * axis.x) + R(y * axis.y)) + R(z * axis.z));
		}

		private UEVector TransformVector24(UEVector v)
		{
			return TransformVector24((double)v.x, (double)v.y, (double)v.z);
		}

		/// <summary>
		/// Takes doubles so TransformPoint can pass origin-relative deltas already rounded by
		/// Round24 without narrowing them to float again.
		/// </summary>
		private UEVector TransformVector24(double x, double y, double z)
		{
			return new UEVector(Dot24(x, y, z, X), Dot24(x, y, z, Y), Dot24(x, y, z, Z));
		}

		/// <summary>
		/// When the axes are orthonormal this inverts TransformVector; with scaled or sheered axes
		/// it does not. It has no FastMathWindow branch and always sums in double.
		/// </summary>
		public UEVector UntransformVector(UEVector v)
		{
			return new UEVector(
				(float)((double)X.x * v.x + (double)Y.x * v.y + (double)Z.x * v.z),
				(float)((double)X.y * v.x + (double)Y.y * v.y + (double)Z.y * v.z),
				(float)((double)X.z * v.x + (double)Y.z * v.y + (double)Z.z * v.z));
		}

		/// <summary>
		/// Subtracts Origin before projecting, so a point equal to Origin maps to zero; Identity
		/// with Origin (-10,0,0) sends (0,0,0) to (10,0,0).
		/// </summary>
		public UEVector TransformPoint(UEVector v)
		{
			if (UEWorldFrameProducer.FastMathWindow)
			{
				return TransformVector24(
					X87Ext.Round24((double)v.x - Origin.x),
					X87Ext.Round24((double)v.y - Origin.y),
					X87Ext.Round24((double)v.z - Origin.z));
			}
			double dx = (double)v.x - Origin.x;
			double dy = (double)v.y - Origin.y;
			double dz = (double)v.z - Origin.z;
			return new UEVector(
				(float)(dx * X.x + dy * X.y + dz * X.z),
				(float)(dx * Y.x + dy * Y.y + dz * Y.z),
				(float)(dx * Z.x + dy * Z.y + dz * Z.z));
		}

		/// <summary>
		/// Returns the transformed normal together with w reduced by that normal's dot product with
		/// the origin projected onto the axes. The fast path accumulates in float in expression
		/// order, while the other path uses extended-precision Dot87 with the same y, z, x term
		/// order.
		/// </summary>
		public (float, float, float, float) TransformPlane(float nx, float ny, float nz, float w)
		{
			if (UEWorldFrameProducer.FastMathWindow)
			{
				float fx = X.y * ny + X.z * nz + X.x * nx;
				float fy = Y.y * ny + Y.z * nz + Y.x * nx;
				float fz = Z.y * ny + Z.z * nz + Z.x * nx;
				float fox = Origin.x * X.x + Origin.y * X.y + Origin.z * X.z;
				float foy = Origin.x * Y.x + Origin.y * Y.y + Origin.z * Y.z;
				float foz = Origin.x * Z.x + Origin.y * Z.y + Origin.z * Z.z;
				return (fx, fy, fz, w - (foy * fy + fox * fx + foz * fz));
			}
			float tx = Dot87(X.y, ny, X.z, nz, X.x, nx).ToFloat();
			float ty = Dot87(Y.y, ny, Y.z, nz, Y.x, nx).ToFloat();
			float tz = Dot87(Z.y, ny, Z.z, nz, Z.x, nx).ToFloat();
			float ox = Dot87(Origin.x, X.x, Origin.y, X.y, Origin.z, X.z).ToFloat();
			float oy = Dot87(Origin.x, Y.x, Origin.y, Y.y, Origin.z, Y.z).ToFloat();
			float oz = Dot87(Origin.x, Z.x, Origin.y, Z.y, Origin.z, Z.z).ToFloat();
			// The subtraction is done in extended precision and rounded with Round64 before
			// narrowing; the origin dot product is summed in y, x, z order.
			return (tx, ty, tz, X87Ext.Round64(X87Ext.From(w) - Dot87(oy, ty, ox, tx, oz, tz)).ToFloat());
		}

		/// <summary>
		/// Same result shape as TransformPlane, but the terms are summed z, y, x, and the origin is
		/// projected through TransformVector, whose own precision follows FastMathWindow.
		/// </summary>
		public (float, float, float, float) TransformNodePlaneSweep(float nx, float ny, float nz, float w)
		{
			if (UEWorldFrameProducer.FastMathWindow)
				return NodePlaneByOperatorDot24(nx, ny, nz, w);
			float tz = Dot87(Z.z, nz, Z.y, ny, Z.x, nx).ToFloat();
			float ty = Dot87(Y.z, nz, Y.y, ny, Y.x, nx).ToFloat();
			float tx = Dot87(X.z, nz, X.y, ny, X.x, nx).ToFloat();
			UEVector o = TransformVector(Origin);
			return (tx, ty, tz, W87(w, tz, ty, tx, o));
		}

		/// <summary>
		/// Extended-precision three-term dot product: the first two products are added and rounded
		/// with Round64, then the third is added and rounded again. Swapping argument pairs changes
		/// which products share the first rounding.
		/// </summary>
		private static X87Ext Dot87(float a1, float b1, float a2, float b2, float a3, float b3)
		{
			X87Ext F(float v)
			{
				return X87Ext.From(v);
			}
			return X87Ext.Round64(X87Ext.Round64(F(a1) * F(b1) + F(a2) * F(b2)) + F(a3) * F(b3));
		}

		/// <summary>
		/// Offsets w by the dot product of the transformed normal with the projected origin, summed
		/// z, y, x with Dot87 rounding.
		/// </summary>
		private static float W87(float w, float tz, float ty, float tx, UEVector o)
		{
			return X87Ext.Round64(X87Ext.From(w) - Dot87(tz, o.z, ty, o.y, tx, o.x)).ToFloat();
		}

		/// <summary>
		/// Float-only counterpart of the Dot87 path in TransformNodePlaneSweep, with the same z, y,
		/// x term order.
		/// </summary>
		private (float, float, float, float) NodePlaneByOperatorDot24(float nx, float ny, float nz, float w)
		{
			float tz = Z.z * nz + Z.y * ny + Z.x * nx;
			float ty = Y.z * nz + Y.y * ny + Y.x * nx;
			float tx = X.z * nz + X.y * ny + X.x * nx;
			UEVector o = TransformVector(Origin);
			return (tx, ty, tz, w - (tz * o.z + ty * o.y + tx * o.x));
		}

		/// <summary>
		/// Like TransformNodePlaneSweep except that the normal terms are summed x, z, y; the w
		/// offset is still summed z, y, x.
		/// </summary>
		public (float, float, float, float) TransformNodePlanePoint(float nx, float ny, float nz, float w)
		{
			if (UEWorldFrameProducer.FastMathWindow)
			{
				float fz = Z.x * nx + Z.z * nz + Z.y * ny;
				float fy = Y.x * nx + Y.z * nz + Y.y * ny;
				float fx = X.x * nx + X.z * nz + X.y * ny;
				UEVector fo = TransformVector(Origin);
				return (fx, fy, fz, w - (fz * fo.z + fy * fo.y + fx * fo.x));
			}
			float tz = Dot87(Z.x, nx, Z.z, nz, Z.y, ny).ToFloat();
			float ty = Dot87(Y.x, nx, Y.z, nz, Y.y, ny).ToFloat();
			float tx = Dot87(X.x, nx, X.z, nz, X.y, ny).ToFloat();
			return (tx, ty, tz, W87(w, tz, ty, tx, TransformVector(Origin)));
		}

		/// <summary>
		/// Shares the sweep variant's term order and rounding exactly.
		/// </summary>
		public (float, float, float, float) TransformNodePlaneLine(float nx, float ny, float nz, float w)
		{
			return TransformNodePlaneSweep(nx, ny, nz, w);
		}

		/// <summary>
		/// Normals go through the plain axis dot product with no renormalisation, so scaled or
		/// sheered frames return non-unit vectors.
		/// </summary>
		public UEVector NormalToWorld(UEVector n)
		{
			return TransformVector(n);
		}

		/// <summary>
		/// Replaces the origin with its image as a point under b, and each axis with its image as a
		/// direction under b. All four use b's values; b is passed by in and left unchanged.
		/// </summary>
		public void Mul(in BrushCoords b)
		{
			Origin = b.TransformPoint(Origin);
			X = b.TransformVector(X);
			Y = b.TransformVector(Y);
			Z = b.TransformVector(Z);
		}

		/// <summary>
		/// Applies yaw, which keeps Z, then pitch, which keeps Y, then roll, which keeps X, as
		/// three successive Mul calls; reordering them changes the frame.
		/// </summary>
		public void MulRotator(int pitch, int yaw, int roll)
		{
			float sy = SinAngle(yaw);
			float cy = CosAngle(yaw);
			Mul(new BrushCoords
			{
				Origin = UEVector.zero,
				X = new UEVector(cy, sy, 0f),
				Y = new UEVector(-sy, cy, 0f),
				Z = new UEVector(0f, 0f, 1f)
			});
			float sp = SinAngle(pitch);
			float cp = CosAngle(pitch);
			Mul(new BrushCoords
			{
				Origin = UEVector.zero,
				X = new UEVector(cp, 0f, sp),
				Y = new UEVector(0f, 1f, 0f),
				Z = new UEVector(-sp, 0f, cp)
			});
			float sr = SinAngle(roll);
			float cr = CosAngle(roll);
			Mul(new BrushCoords
			{
				Origin = UEVector.zero,
				X = new UEVector(1f, 0f, 0f),
				Y = new UEVector(0f, cr, -sr),
				Z = new UEVector(0f, sr, cr)
			});
		}

		/// <summary>
		/// Applies roll, pitch and yaw in the reverse of MulRotator's order, with every sine term
		/// negated so each step is the transpose of its MulRotator counterpart.
		/// </summary>
		public void DivRotator(int pitch, int yaw, int roll)
		{
			float sr = SinAngle(roll);
			float cr = CosAngle(roll);
			Mul(new BrushCoords
			{
				Origin = UEVector.zero,
				X = new UEVector(1f, 0f, 0f),
				Y = new UEVector(0f, cr, sr),
				Z = new UEVector(0f, -sr, cr)
			});
			float sp = SinAngle(pitch);
			float cp = CosAngle(pitch);
			Mul(new BrushCoords
			{
				Origin = UEVector.zero,
				X = new UEVector(cp, 0f, -sp),
				Y = new UEVector(0f, 1f, 0f),
				Z = new UEVector(sp, 0f, cp)
			});
			float sy = SinAngle(yaw);
			float cy = CosAngle(yaw);
			Mul(new BrushCoords
			{
				Origin = UEVector.zero,
				X = new UEVector(cy, -sy, 0f),
				Y = new UEVector(sy, cy, 0f),
				Z = new UEVector(0f, 0f, 1f)
			});
		}

		/// <summary>
		/// Divides the axis components by scale and multiplies the origin by it, then applies the
		/// negated snapped sheer; this reverses MulScale's order of steps. A zero scale component
		/// yields infinity or NaN rather than an exception.
		/// </summary>
		public void DivScale(UEVector scale, float sheerRate, int sheerAxis)
		{
			X = new UEVector(X.x / scale.x, X.y / scale.y, X.z / scale.z);
			Y = new UEVector(Y.x / scale.x, Y.y / scale.y, Y.z / scale.z);
			Z = new UEVector(Z.x / scale.x, Z.y / scale.y, Z.z / scale.z);
			Origin = new UEVector(Origin.x * scale.x, Origin.y * scale.y, Origin.z * scale.z);
			Mul(SheerCoords(-SnapSheer(sheerRate), sheerAxis));
		}

		/// <summary>
		/// Only axis values 1 to 6 set an off-diagonal entry; any other value, 0 included, returns
		/// Identity unchanged. For example, axis 3 with sheer 0.25 gives Y = (0.25, 1, 0).
		/// </summary>
		public static BrushCoords SheerCoords(float sheer, int sheerAxis)
		{
			BrushCoords coords = Identity;
			switch (sheerAxis)
			{
				case 1:
					coords.X.y = sheer;
					break;
				case 2:
					coords.X.z = sheer;
					break;
				case 3:
					coords.Y.x = sheer;
					break;
				case 4:
					coords.Y.z = sheer;
					break;
				case 5:
					coords.Z.x = sheer;
					break;
				case 6:
					coords.Z.y = sheer;
					break;
			}
			return coords;
		}

		/// <summary>
		/// The checks run from the outer band inward, so their order matters. For example, 0.7
		/// becomes 0.55, both 0.6 and exactly 0.65 become 0.5, 0.3 becomes 0.25, and anything
		/// within ±0.05 becomes 0. Negative values mirror these, and NaN fails every comparison and
		/// returns 0.
		/// </summary>
		public static float SnapSheer(float v)
		{
			if (v < -0.65f) return v + 0.15f;
			if (v > 0.65f) return v - 0.15f;
			if (v < -0.55f) return -0.5f;
			if (v > 0.55f) return 0.5f;
			if (v < -0.05f) return v + 0.05f;
			if (v > 0.05f) return v - 0.05f;
			return 0f;
		}

		/// <summary>
		/// Applies the snapped sheer before scaling, the reverse of DivScale's order; the origin is
		/// divided by scale, so a zero component gives infinity or NaN.
		/// </summary>
		public void MulScale(UEVector scale, float sheerRate, int sheerAxis)
		{
			Mul(SheerCoords(SnapSheer(sheerRate), sheerAxis));
			X = new UEVector(X.x * scale.x, X.y * scale.y, X.z * scale.z);
			Y = new UEVector(Y.x * scale.x, Y.y * scale.y, Y.z * scale.z);
			Z = new UEVector(Z.x * scale.x, Z.y * scale.y, Z.z * scale.z);
			Origin = new UEVector(Origin.x / scale.x, Origin.y / scale.y, Origin.z / scale.z);
		}

		/// <summary>
		/// Starts from Identity with the origin at minus location, then applies post scale,
		/// rotation and main scale in that order. prePivot is added only after every Mul, so it is
		/// neither rotated nor scaled.
		/// </summary>
		public static BrushCoords ToWorld(UEVector location, int pitch, int yaw, int roll, UEVector prePivot,
			UEVector mainScale, float mainSheer, int mainSheerAxis,
			UEVector postScale, float postSheer, int postSheerAxis)
		{
			BrushCoords coords = Identity;
			coords.Origin -= location;
			coords.MulScale(postScale, postSheer, postSheerAxis);
			coords.MulRotator(pitch, yaw, roll);
			coords.MulScale(mainScale, mainSheer, mainSheerAxis);
			coords.Origin += prePivot;
			return coords;
		}

		/// <summary>
		/// Runs ToWorld's steps in reverse with their Div counterparts: prePivot is removed first,
		/// then main scale, rotation and post scale are divided out, and location is added last.
		/// </summary>
		public static BrushCoords ToLocal(UEVector location, int pitch, int yaw, int roll, UEVector prePivot,
			UEVector mainScale, float mainSheer, int mainSheerAxis,
			UEVector postScale, float postSheer, int postSheerAxis)
		{
			BrushCoords coords = Identity;
			coords.Origin -= prePivot;
			coords.DivScale(mainScale, mainSheer, mainSheerAxis);
			coords.DivRotator(pitch, yaw, roll);
			coords.DivScale(postScale, postSheer, postSheerAxis);
			coords.Origin += location;
			return coords;
		}
	}

	/// <summary>BSP bounding box with a validity byte.</summary>
	public readonly struct BspBox
	{
		public UEVector Min { get; }
		public UEVector Max { get; }
		/// <summary>
		/// Kept as a byte exactly as given; nothing here checks it against Min and Max.
		/// </summary>
		public byte IsValid { get; }

		public BspBox(UEVector Min, UEVector Max, byte IsValid)
		{
			this.Min = Min;
			this.Max = Max;
			this.IsValid = IsValid;
		}
	}

	public readonly struct BspLeaf
	{
		public int Zone { get; }
		public int Permeating { get; }
		public int Volumetric { get; }
		public ulong VisibleZones { get; }

		public BspLeaf(int Zone, int Permeating, int Volumetric, ulong VisibleZones)
		{
			this.Zone = Zone;
			this.Permeating = Permeating;
			this.Volumetric = Volumetric;
			this.VisibleZones = VisibleZones;
		}
	}

	/// <summary>Level reach spec record: distance, start/end exports,
	/// collision radius/height, reach flags and pruned state.</summary>
	public readonly struct LevelReachSpecRef
	{
		public int Distance { get; }
		public int StartExport { get; }
		public int EndExport { get; }
		public int CollisionRadius { get; }
		public int CollisionHeight { get; }
		public int ReachFlags { get; }
		public byte Pruned { get; }
		public LevelReachSpecRef(int Distance, int StartExport, int EndExport, int CollisionRadius, int CollisionHeight, int ReachFlags, byte Pruned)
		{
			this.Distance = Distance;
			this.StartExport = StartExport;
			this.EndExport = EndExport;
			this.CollisionRadius = CollisionRadius;
			this.CollisionHeight = CollisionHeight;
			this.ReachFlags = ReachFlags;
			this.Pruned = Pruned;
		}
	}

	public readonly struct ActorHit
	{
		public bool Blocked { get; }
		public float Time { get; }
		public UEVector Location { get; }
		public UEVector Normal { get; }

		public ActorHit(bool Blocked, float Time, UEVector Location, UEVector Normal)
		{
			this.Blocked = Blocked;
			this.Time = Time;
			this.Location = Location;
			this.Normal = Normal;
		}
	}

	public readonly struct BrushBounds
	{
		public UEVector BoxMin { get; }
		public UEVector BoxMax { get; }
		public UEVector SphereCenter { get; }
		public float SphereRadius { get; }

		public BrushBounds(UEVector BoxMin, UEVector BoxMax, UEVector SphereCenter, float SphereRadius)
		{
			this.BoxMin = BoxMin;
			this.BoxMax = BoxMax;
			this.SphereCenter = SphereCenter;
			this.SphereRadius = SphereRadius;
		}
	}

	/// <summary>Resolved material reference: object NAME + Group + resolution
	/// state.</summary>
	public sealed class SurfMaterialRef
	{
		public string Name { get; }
		public string Group { get; }
		public string SourcePackage { get; }
		public int LocalExport { get; }
		/// <summary>Full outer chain, nearest first, root last. Null = the
		/// Name+Group constructions, where OuterChain falls back to
		/// {Group}.</summary>
		public string[] Outers { get; }
		public string ClassName { get; }

		public SurfMaterialRef(string Name, string Group, string SourcePackage, int LocalExport)
			: this(Name, Group, SourcePackage, LocalExport, null, null) { }

		public SurfMaterialRef(string Name, string Group, string SourcePackage, int LocalExport, string[] Outers)
			: this(Name, Group, SourcePackage, LocalExport, Outers, null) { }

		public SurfMaterialRef(string Name, string Group, string SourcePackage, int LocalExport, string[] Outers, string ClassName)
		{
			this.Name = Name;
			this.Group = Group;
			this.SourcePackage = SourcePackage;
			this.LocalExport = LocalExport;
			this.Outers = Outers;
			this.ClassName = ClassName;
		}

		/// <summary>Outer chain nearest first, exclusive of the root.</summary>
		public string[] OuterChain
		{
			// Drops the last element as the root, so Outers {"A","B","Pkg"} gives {"A","B"} and a
			// one-element Outers gives an empty chain. When Outers is null or empty the chain is
			// {Group}, or empty if Group is null.
			get { return Outers != null && Outers.Length > 0 ? Outers[..^1] : Group is null ? Array.Empty<string>() : new[] { Group }; }
		}

		/// <summary>Case-sensitive identity key: package and export index for
		/// local exports, otherwise package, class, outer chain and name.</summary>
		public string IdentityKey
		{
			get
			{
				// A positive LocalExport keys on package and index alone, so a null package with
				// export 5 gives "<map>#5". Otherwise the key joins package, class ("<?>" when
				// null), the dotted outer chain and Name with '|'.
				return LocalExport > 0 ? $"{SourcePackage ?? "<map>"}#{LocalExport}" :
					$"{SourcePackage ?? "<map>"}|{ClassName ?? "<?>"}|{string.Join(".", OuterChain)}|{Name}";
			}
		}

		/// <summary>Resolved path: "export:" + Name for local exports,
		/// otherwise the outers root first, joined with the name.</summary>
		public string Path { get => _path ??= BuildPath(); }
		/// <summary>
		/// Cache behind Path, built on first read and returned unchanged afterwards.
		/// </summary>
		private string _path;
		private string BuildPath()
		{
			if (LocalExport > 0) return "export:" + Name;
			if (Outers is null || Outers.Length == 0) return Name;
			var sb = new System.Text.StringBuilder();
			// Walks Outers from the end, so the root comes first and, unlike OuterChain, is kept:
			// Outers {"A","B","Pkg"} with Name "T" gives "Pkg.B.A.T".
			for (int i = Outers.Length - 1; i >= 0; i--) sb.Append(Outers[i]).Append('.');
			return sb.Append(Name).ToString();
		}
	}

	public sealed class BspParseTables
	{
		public int VectorCount { get; }
		public int NumSharedSides { get; }
		public ulong[] ZoneConnectivity { get; }
		public ulong[] ZoneVisibility { get; }
		public BspLeaf[] Leaves { get; }
		public UEVector[] Vectors { get; }
		public BspSurfRecord[] Surfs { get; }
		public int[] VertSides { get; }
		public BspLightMapIndex[] LightMaps { get; }
		public byte[] LightBits { get; }
		public int[] Lights { get; }
		/// <summary>
		/// Init-only members are set by an object initializer after the constructor runs, so they
		/// stay null or 0 when a caller omits them.
		/// </summary>
		public int PolysRef { get; init; }
		public ulong[] NodeZoneMask { get; init; }
		public int[] NodeRenderBound { get; init; }
		public BspBox[] Bounds { get; init; }

		public BspParseTables(int VectorCount, int NumSharedSides, ulong[] ZoneConnectivity, ulong[] ZoneVisibility,
			BspLeaf[] Leaves, UEVector[] Vectors, BspSurfRecord[] Surfs, int[] VertSides,
			BspLightMapIndex[] LightMaps, byte[] LightBits, int[] Lights)
		{
			this.VectorCount = VectorCount;
			this.NumSharedSides = NumSharedSides;
			this.ZoneConnectivity = ZoneConnectivity;
			this.ZoneVisibility = ZoneVisibility;
			this.Leaves = Leaves;
			this.Vectors = Vectors;
			this.Surfs = Surfs;
			this.VertSides = VertSides;
			this.LightMaps = LightMaps;
			this.LightBits = LightBits;
			this.Lights = Lights;
		}
	}

	/// <summary>FBspSurf import record.</summary>
	public sealed class BspSurfRecord
	{
		public int Material { get; }
		public int PolyFlags { get; }
		public int PBase { get; }
		public int VNormal { get; }
		public int VTextureU { get; }
		public int VTextureV { get; }
		public int LightMap { get; }
		public int BrushPoly { get; }
		public short PanU { get; }
		public short PanV { get; }
		public int BrushActor { get; }

		public BspSurfRecord(int Material, int PolyFlags, int PBase, int VNormal, int VTextureU, int VTextureV,
			int LightMap, int BrushPoly, short PanU, short PanV, int BrushActor)
		{
			this.Material = Material;
			this.PolyFlags = PolyFlags;
			this.PBase = PBase;
			this.VNormal = VNormal;
			this.VTextureU = VTextureU;
			this.VTextureV = VTextureV;
			this.LightMap = LightMap;
			this.BrushPoly = BrushPoly;
			this.PanU = PanU;
			this.PanV = PanV;
			this.BrushActor = BrushActor;
		}
	}

	/// <summary>FLightMapIndex as stored on the surface.</summary>
	public sealed class BspLightMapIndex
	{
		public int DataOffset { get; }
		public UEVector Pan { get; }
		public int UClamp { get; }
		public int VClamp { get; }
		public float UScale { get; }
		public float VScale { get; }
		public int LightActors { get; }

		public BspLightMapIndex(int DataOffset, UEVector Pan, int UClamp, int VClamp,
			float UScale, float VScale, int LightActors)
		{
			this.DataOffset = DataOffset;
			this.Pan = Pan;
			this.UClamp = UClamp;
			this.VClamp = VClamp;
			this.UScale = UScale;
			this.VScale = VScale;
			this.LightActors = LightActors;
		}
	}

	public readonly struct BspHit
	{
		public bool Blocked { get; }
		public float Fraction { get; }
		public UEVector Normal { get; }
		public int Node { get; }
		public UEVector Location { get; }

		public BspHit(bool Blocked, float Fraction, UEVector Normal, int Node, UEVector Location)
		{
			this.Blocked = Blocked;
			this.Fraction = Fraction;
			this.Normal = Normal;
			this.Node = Node;
			this.Location = Location;
		}

		/// <summary>
		/// Result for no hit: not blocked, fraction 1, node -1 and zero vectors.
		/// </summary>
		public static BspHit None { get { return new BspHit(false, 1.0f, UEVector.zero, -1, UEVector.zero); } }
	}

	public readonly struct BspRegion
	{
		public int ZoneNumber { get; }
		public int Leaf { get; }
		public int ZoneActorIndex { get; }

		public BspRegion(int ZoneNumber, int Leaf, int ZoneActorIndex)
		{
			this.ZoneNumber = ZoneNumber;
			this.Leaf = Leaf;
			this.ZoneActorIndex = ZoneActorIndex;
		}

		/// <summary>
		/// Default region with zone 0, leaf -1 and zone actor index 0.
		/// </summary>
		public static BspRegion None { get { return new BspRegion(0, -1, 0); } }
	}
}
