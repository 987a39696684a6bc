/*
 * Decides whether a pawn can get to a point or an actor by test-moving it through the level in
 * bounded steps and then putting it back. Reachable picks a walking, flying or swimming search
 * from the pawn's zone and Physics value; PointReachable and ActorReachable first reject by range,
 * water, pain zones and line of sight, then snap the destination with a test FarMove. Each search
 * drives WalkMove, FlyMove or SwimMove, which return 5 on touching the target, 1 on progress and 0
 * or -1 otherwise, and may hand over to another search, OR-ing its bit into the result. The pawn's
 * Location and Velocity are mutated shared state, so every search ends in FinishReach to restore
 * them. Comparisons go through X87Ext, where Fcom mask 0x41 means "less or equal" and mask 1 means
 * "less", following the x87 condition bits.
 */
using System;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
	/// <summary>
	/// Adjusts a blocked move for a second wall, scaled by the unused fraction 1 - time. When the
	/// two normals face the same way (dot &gt; 0), delta is slid along the new wall's plane and
	/// zeroed if it no longer points along desiredDir. Otherwise it is projected onto the crease
	/// between both walls and flipped to follow desiredDir. Example: time 0.25, delta (10,-4,0),
	/// hitNormal (0,1,0) gives slide (10,0,0), scaled to (7.5,0,0).
	/// </summary>
	public static void TwoWallAdjust(UEVector desiredDir, ref UEVector delta, UEVector hitNormal, UEVector oldNormal, float time)
	{
		double remaining = 1.0 - (double)time;
		if ((double)hitNormal.y * (double)oldNormal.y + (double)oldNormal.z * (double)hitNormal.z + (double)hitNormal.x * (double)oldNormal.x > 0.0)
		{
			double dot = (double)hitNormal.y * (double)delta.y + (double)delta.x * (double)hitNormal.x + (double)delta.z * (double)hitNormal.z;
			float slideZ = delta.z - (float)(dot * hitNormal.z);
			float slideY = delta.y - (float)(dot * hitNormal.y);
			double slideX = (double)delta.x - dot * (double)hitNormal.x;
			// The RuOrder path multiplies in float and sums the dot products in a different order,
			// so results can differ in the last bits; both paths must be kept as they are.
			if (UEEdition.RuOrder)
			{
				float slideXf = (float)slideX;
				float remainingF = (float)remaining;
				delta = new UEVector(slideXf * remainingF, slideY * remainingF, slideZ * remainingF);
			}
			else
			{
				delta = new UEVector((float)(slideX * remaining), (float)((double)slideY * remaining), (float)((double)slideZ * remaining));
			}
			// Written as a negated "> 0" so a zero or NaN dot product also cancels the move.
			if (!((double)desiredDir.z * (double)delta.z + (double)desiredDir.y * (double)delta.y + (double)desiredDir.x * (double)delta.x > 0.0))
			{
				delta = UEVector.zero;
			}
		}
		else
		{
			// The cross product of the two normals runs along the crease; it is normalized so the
			// following dot product gives a plain length along it.
			UEVector edge = new UEVector((float)((double)hitNormal.y * (double)oldNormal.z - (double)hitNormal.z * (double)oldNormal.y), (float)((double)oldNormal.x * (double)hitNormal.z - (double)hitNormal.x * (double)oldNormal.z), (float)((double)hitNormal.x * (double)oldNormal.y - (double)hitNormal.y * (double)oldNormal.x)).normalized;
			double along = (UEEdition.RuOrder ? ((double)edge.z * (double)delta.z + (double)edge.y * (double)delta.y + (double)edge.x * (double)delta.x) : ((double)edge.x * (double)delta.x + (double)edge.z * (double)delta.z + (double)edge.y * (double)delta.y)) * remaining;
			delta = new UEVector((float)((double)edge.x * along), (float)((double)edge.y * along), (float)((double)edge.z * along));
			if ((double)desiredDir.z * (double)delta.z + (double)desiredDir.y * (double)delta.y + (double)desiredDir.x * (double)delta.x < 0.0)
			{
				delta = new UEVector(delta.x * -1f, delta.y * -1f, delta.z * -1f);
			}
		}
	}

	/// <summary>
	/// Counts WalkMove, FlyMove and SwimMove calls; only ResetReachStepCountForTest sets it back to
	/// zero.
	/// </summary>
	internal int ReachStepCountForTest { get; private set; }

	internal void ResetReachStepCountForTest()
	{
		ReachStepCountForTest = 0;
	}

	/// <summary>
	/// Test move that ignores pawns, using the pawn's current rotation. rec is shared with the
	/// caller, so its Normal afterwards belongs to the most recent move, which WalkReachable relies
	/// on.
	/// </summary>
	private ReachHit ReachMoveActor(UEInterpreter interp, UEObject pawn, UEVector delta, MoveCheck rec)
	{
		MoveActor(interp, pawn, delta, UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation)), bTest: true, bIgnorePawns: true, bIgnoreBases: false, bNoFail: false, rec);
		return new ReachHit(rec.Time, rec.Normal, rec.Actor);
	}

	/// <summary>
	/// Returns +1 only when the zone gravity has a positive z; zero or negative gravity gives -1,
	/// so "down" is -z in the usual case.
	/// </summary>
	public static float DownSign(UEObject pawn)
	{
		if (!(UEInterpreter.AsVector3(ZoneOf(pawn, "Region")?.GetProp(PK.ZoneGravity)).z > 0f))
		{
			return -1f;
		}
		return 1f;
	}

	/// <summary>
	/// A null target never counts as touched.
	/// </summary>
	private static bool TouchedTarget(in ReachHit hit, UEObject? target)
	{
		if (target != null)
		{
			return hit.Actor == target;
		}
		return false;
	}

	/// <summary>
	/// True when minProgress² &lt;= squared distance moved, i.e. the pawn moved at least
	/// minProgress. Example: minProgress 4.1 gives 16.81; a 5-unit move (25) counts.
	/// </summary>
	internal static bool ReachProgressed(UEVector now, UEVector entry, float minProgress)
	{
		return (X87Ext.Fcom(R64(X87Ext.From(minProgress) * X87Ext.From(minProgress)), DistSq87(now, entry)) & 0x41) != 0;
	}

	/// <summary>
	/// One horizontal walking step with step-up. Returns 5 on touching target, 1 on progress, 0 if
	/// blocked or too little progress, and -1 if no walkable floor lies below. z is zeroed so only
	/// the floor probe changes height.
	/// </summary>
	private int WalkMove(UEInterpreter interp, UEObject pawn, UEVector delta, UEObject? target, float minProgress, bool bRestoreToEntry, MoveCheck rec)
	{
		ReachStepCountForTest++;
		UEVector entryLoc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
		float down = DownSign(pawn);
		float stepHeight = UEInterpreter.AsFloat(pawn.GetProp(PK.MaxStepHeight));
		delta = new UEVector(delta.x, delta.y, 0f);
		ReachHit hit = ReachMoveActor(interp, pawn, delta, rec);
		if (TouchedTarget(in hit, target))
		{
			return 5;
		}
		// Blocked: lift by the step height against gravity, retry the rest of the move, then drop
		// back by the same height.
		if (hit.Time < 1f)
		{
			float remaining = 1f - hit.Time;
			ReachMoveActor(interp, pawn, new UEVector(0f, 0f, stepHeight * down * -1f), rec);
			hit = ReachMoveActor(interp, pawn, new UEVector(delta.x * remaining, delta.y * remaining, 0f), rec);
			if (TouchedTarget(in hit, target))
			{
				return 5;
			}
			hit = ReachMoveActor(interp, pawn, new UEVector(0f, 0f, stepHeight * down), rec);
			if (TouchedTarget(in hit, target))
			{
				return 5;
			}
			// Normal z below 0.7 after dropping back means a surface too steep to stand on, so the
			// step fails and the pawn goes back to its entry point.
			if (hit.Time < 1f && hit.Normal.z < 0.7f)
			{
				FarMove(interp, pawn, entryLoc, bTest: true, bNoCheck: true);
				return 0;
			}
		}
		UEVector afterLoc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
		// Floor probe two units deeper than a step; a full-length move (Time 1) found nothing to
		// stand on, reported as -1.
		hit = ReachMoveActor(interp, pawn, new UEVector(0f, 0f, (stepHeight + 2f) * down), rec);
		if (hit.Time == 1f)
		{
			FarMove(interp, pawn, bRestoreToEntry ? entryLoc : afterLoc, bTest: true, bNoCheck: true);
			return -1;
		}
		// A floor with normal z of at least 0.7 counts as walkable; only then does progress decide
		// between 1 and 0.
		if ((double)hit.Normal.z >= 0.7)
		{
			if (!ReachProgressed(UEInterpreter.AsVector3(pawn.GetProp(PK.Location)), entryLoc, minProgress))
			{
				if (bRestoreToEntry)
				{
					FarMove(interp, pawn, entryLoc, bTest: true, bNoCheck: true);
				}
				return 0;
			}
			return 1;
		}
		FarMove(interp, pawn, entryLoc, bTest: true, bNoCheck: true);
		return -1;
	}

	/// <summary>
	/// Flying step: moves along full 3D delta, and on a block climbs straight up by MaxStepHeight
	/// (world +z, not gravity-relative) before retrying the rest. Never returns -1.
	/// </summary>
	private int FlyMove(UEInterpreter interp, UEObject pawn, UEVector delta, UEObject? target, float minProgress, bool bRestoreOnFail)
	{
		ReachStepCountForTest++;
		UEVector loc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
		float stepHeight = UEInterpreter.AsFloat(pawn.GetProp(PK.MaxStepHeight));
		MoveCheck rec = new MoveCheck();
		ReachHit hit = ReachMoveActor(interp, pawn, delta, rec);
		if (TouchedTarget(in hit, target))
		{
			return 5;
		}
		if (hit.Time < 1f)
		{
			float remaining = 1f - hit.Time;
			ReachMoveActor(interp, pawn, new UEVector(-0f, -0f, stepHeight), rec);
			hit = ReachMoveActor(interp, pawn, delta * remaining, rec);
			if (TouchedTarget(in hit, target))
			{
				return 5;
			}
		}
		if (ReachProgressed(UEInterpreter.AsVector3(pawn.GetProp(PK.Location)), loc, minProgress))
		{
			return 1;
		}
		if (bRestoreOnFail)
		{
			FarMove(interp, pawn, loc, bTest: true, bNoCheck: true);
		}
		return 0;
	}

	/// <summary>
	/// Same as FlyMove, except leaving water ends the step with 0 after pulling the pawn back to
	/// the water line.
	/// </summary>
	private int SwimMove(UEInterpreter interp, UEObject pawn, UEVector delta, UEObject? target, float minProgress, bool bRestoreOnFail)
	{
		ReachStepCountForTest++;
		UEVector loc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
		float stepHeight = UEInterpreter.AsFloat(pawn.GetProp(PK.MaxStepHeight));
		MoveCheck rec = new MoveCheck();
		ReachHit hit = ReachMoveActor(interp, pawn, delta, rec);
		if (TouchedTarget(in hit, target))
		{
			return 5;
		}
		if (!UEInterpreter.ToBool(ZoneOf(pawn, "Region")?.GetProp(PK.bWaterZone)))
		{
			UEVector start = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
			UEVector end = start;
			// Bisects between the step's start and the current location for where the zone's water
			// flag changes.
			FindWaterLine(pawn, loc, ref end);
			// Skips the corrective move when the bisection left end unchanged, so no zero-length
			// move is made.
			if (end.x != start.x || end.y != start.y || end.z != start.z)
			{
				ReachMoveActor(interp, pawn, end - start, rec);
			}
			return 0;
		}
		if (hit.Time < 1f)
		{
			float remaining = 1f - hit.Time;
			ReachMoveActor(interp, pawn, new UEVector(-0f, -0f, stepHeight), rec);
			hit = ReachMoveActor(interp, pawn, delta * remaining, rec);
			if (TouchedTarget(in hit, target))
			{
				return 5;
			}
		}
		if (ReachProgressed(UEInterpreter.AsVector3(pawn.GetProp(PK.Location)), loc, minProgress))
		{
			return 1;
		}
		if (bRestoreOnFail)
		{
			FarMove(interp, pawn, loc, bTest: true, bNoCheck: true);
		}
		return 0;
	}

	/// <summary>
	/// Recursive bisection, stops once end is within one unit of start. Midpoints whose water flag
	/// matches the pawn's current zone become the new end, others the new start. Example: 64 units
	/// apart takes seven halvings (64 to 0.5).
	/// </summary>
	private void FindWaterLine(UEObject pawn, UEVector start, ref UEVector end)
	{
		if ((X87Ext.Fcom(SwDistSq(end, start), SwX(1f)) & 1) != 0)
		{
			return;
		}
		UEVector mid = new UEVector(SwF(SwX(SwF(SwX(start.x) + SwX(end.x))) * SwX(0.5f)), SwF(SwX(SwF(SwX(start.y) + SwX(end.y))) * SwX(0.5f)), SwF(SwR(SwX(start.z) + SwX(end.z)) * SwX(0.5f)));
		if (UEInterpreter.ToBool(ResolveRegion(mid, pawn.GetProp(PK.Level) as UEObject).Item1?.GetProp(PK.bWaterZone)) == UEInterpreter.ToBool(ZoneOf(pawn, "Region")?.GetProp(PK.bWaterZone)))
		{
			end = mid;
		}
		else
		{
			start = mid;
		}
		FindWaterLine(pawn, start, ref end);
	}

	/// <summary>
	/// Returns a nonzero flag mask when reachable, 0 otherwise. Being in water takes priority over
	/// Physics; Physics 1 and 3 use the walk search, 4 the fly search, anything else fails.
	/// </summary>
	public int Reachable(UEInterpreter interp, UEObject? self, UEVector dest, float tolerance, UEObject? target)
	{
		if (self == null)
		{
			return 0;
		}
		if (UEInterpreter.ToBool(ZoneOf(self, "Region")?.GetProp(PK.bWaterZone)))
		{
			return SwimReachable(interp, self, dest, tolerance, 0, target);
		}
		switch (UEInterpreter.ToInt(self.GetProp(PK.Physics)))
		{
		case 1:
		case 3:
			return WalkReachable(interp, self, dest, tolerance, 0, target);
		case 4:
			return FlyReachable(interp, self, dest, tolerance, 0, target);
		default:
			return 0;
		}
	}

	/// <summary>
	/// Range check uses only horizontal distance. The destination is rejected when it is water and
	/// the pawn is neither in water nor able to swim, or when it is a pain zone the pawn's feet are
	/// not already in and whose damage type differs from the pawn's ReducedDamageType.
	/// </summary>
	public int PointReachable(UEInterpreter interp, UEObject? self, UEVector dest, bool bKnowVisible)
	{
		if (self == null)
		{
			return 0;
		}
		UEVector loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
		if (!PointReachInRange(dest, loc))
		{
			return 0;
		}
		UEObject levelInfo = interp.GetLevelInfo();
		UEObject destZone = ResolveRegion(dest, levelInfo).Item1;
		if (!UEInterpreter.ToBool(ZoneOf(self, "Region")?.GetProp(PK.bWaterZone)) && !UEInterpreter.ToBool(self.GetProp(PK.bCanSwim)) && UEInterpreter.ToBool(destZone?.GetProp(PK.bWaterZone)))
		{
			return 0;
		}
		if (!UEInterpreter.ToBool(ZoneOf(self, "FootRegion")?.GetProp(PK.bPainZone)) && UEInterpreter.ToBool(destZone?.GetProp(PK.bPainZone)) && !SameDamageType(destZone, self))
		{
			return 0;
		}
		if (!bKnowVisible)
		{
			// Sight line starts at eye height: Location z plus BaseEyeHeight.
			UEVector eye = new UEVector(loc.x, loc.y, loc.z + UEInterpreter.AsFloat(self.GetProp(PK.BaseEyeHeight)));
			if (Bsp == null)
			{
				// Throws instead of skipping the sight check, so a missing BSP is not read as
				// "visible".
				throw new InvalidOperationException("pointReachable: level BSP not loaded — the shipped visibility check would be skipped silently (§8)");
			}
			if (!Bsp.FastLineCheckClear(dest, eye))
			{
				return 0;
			}
		}
		// If the pawn can be placed at dest, the adjusted landing spot becomes the target point
		// and the pawn is moved back before the search starts.
		if (FarMove(interp, self, dest, bTest: true, bNoCheck: false))
		{
			dest = UEInterpreter.AsVector3(self.GetProp(PK.Location));
			FarMove(interp, self, loc, bTest: true, bNoCheck: true);
		}
		return Reachable(interp, self, dest, ReachDefaultTolerance, null);
	}

	/// <summary>
	/// For pawn targets the pain check uses the target's foot zone and the range limit is not
	/// applied (a far pawn instead widens tolerance below); other targets use their main zone and
	/// the range limit on full 3D distance.
	/// </summary>
	public int ActorReachable(UEInterpreter interp, UEObject? self, UEObject? target, bool bKnowVisible)
	{
		if (self == null || target == null)
		{
			return 0;
		}
		UEVector loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
		UEVector dest = UEInterpreter.AsVector3(target.GetProp(PK.Location));
		UEVector toTarget = dest - loc;
		float dist2 = DistSq87(dest, loc).ToFloat();
		bool isPawn = UEInterpreter.ClassIsA(target.Class, "Pawn");
		if (isPawn)
		{
			UEObject footZone = ZoneOf(target, "FootRegion");
			if (UEInterpreter.ToBool(footZone?.GetProp(PK.bPainZone)) && !SameDamageType(footZone, self))
			{
				return 0;
			}
		}
		else
		{
			if (dist2 > ReachMaxRangeSquared)
			{
				return 0;
			}
			UEObject zone = ZoneOf(target, "Region");
			if (UEInterpreter.ToBool(zone?.GetProp(PK.bPainZone)) && !SameDamageType(zone, self))
			{
				return 0;
			}
		}
		if (UEInterpreter.ToBool(ZoneOf(target, "Region")?.GetProp(PK.bWaterZone)) && !UEInterpreter.ToBool(self.GetProp(PK.bCanSwim)))
		{
			return 0;
		}
		if (!bKnowVisible)
		{
			UEVector start = new UEVector(loc.x, loc.y, loc.z + UEInterpreter.AsFloat(self.GetProp(PK.BaseEyeHeight)));
			LineCheckHit lineCheckHit = SingleLineCheck(interp, self, self, start, dest, UEVector.zero, 6);
			// A blocked sight line still passes when what it hit is the target itself.
			if (lineCheckHit.Time != 1f && lineCheckHit.Actor != target)
			{
				return 0;
			}
		}
		float tolerance;
		if (isPawn)
		{
			// Close enough for melee returns 1 immediately, without test moves; tolerance is set
			// either way and reused beyond this.
			if (ActorReachMelee(UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius)), UEInterpreter.AsFloat(self.GetProp(PK.MeleeRange)), UEInterpreter.AsFloat(target.GetProp(PK.CollisionRadius)), dist2, out tolerance))
			{
				return 1;
			}
			if (dist2 > ReachMaxRangeSquared)
			{
				tolerance = ActorReachFar(toTarget, tolerance);
			}
		}
		else
		{
			tolerance = ReachDefaultTolerance;
			if (UEInterpreter.ClassIsA(target.Class, "Inventory") || UEInterpreter.ClassIsA(target.Class, "Trigger"))
			{
				// Pickups and triggers count as reached once the collision cylinders overlap to
				// within 2 units.
				tolerance = (float)((double)UEInterpreter.AsFloat(target.GetProp(PK.CollisionRadius)) + (double)UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius)) - 2.0);
			}
		}
		UEVector reachDest = dest;
		if (FarMove(interp, self, dest, bTest: true, bNoCheck: false))
		{
			reachDest = UEInterpreter.AsVector3(self.GetProp(PK.Location));
			FarMove(interp, self, loc, bTest: true, bNoCheck: true);
		}
		// Passed on as Reachable's target, so touching it ends the search with success and its
		// height and radius feed the walk tolerances; other targets are approached by point only.
		UEObject collisionIgnoreActor = ((isPawn || UEInterpreter.ToBool(target.GetProp(PK.bBlockActors)) || UEInterpreter.ClassIsA(target.Class, "WarpZoneMarker")) ? target : null);
		return Reachable(interp, self, reachDest, tolerance, collisionIgnoreActor);
	}

	/// <summary>
	/// Reach distance is min(1.5 * radius, melee) plus both radii; returns dist2 &lt;= that
	/// squared. Example: radius 20, melee 50, target radius 20 gives 30 + 20 + 20 = 70, so dist2
	/// 4000 &lt;= 4900 succeeds.
	/// </summary>
	internal static bool ActorReachMelee(float radius, float melee, float targetRadius, float dist2, out float tolerance)
	{
		X87Ext x = X87(radius) * X87(1.5f);
		if ((X87Ext.Fcom(x, X87(melee)) & 0x41) == 0)
		{
			x = X87(melee);
		}
		X87Ext x2 = R64(R64(x + X87(targetRadius)) + X87(radius));
		tolerance = x2.ToFloat();
		return (X87Ext.Fcom(X87(dist2), R64(x2 * X87(tolerance))) & 0x41) != 0;
	}

	/// <summary>
	/// True when horizontal squared distance &lt;= ReachMaxRangeSquared; x goes through float
	/// rounding while y stays at the wider precision.
	/// </summary>
	internal static bool PointReachInRange(UEVector dest, UEVector loc)
	{
		X87Ext dy = R64(X87(dest.y) - X87(loc.y));
		X87Ext dx = X87(R64(X87(dest.x) - X87(loc.x)).ToFloat());
		return (X87Ext.Fcom(R64(R64(dy * dy) + R64(dx * dx)), X87(ReachMaxRangeSquared)) & 0x41) != 0;
	}

	/// <summary>
	/// arrived: flat squared distance &lt;= tolSq; fullStep: flat squared distance &gt;= stepSq.
	/// Returns false, ending the walk search, when dz exceeds heightTol and 0.8 * (dz - heightTol)²
	/// &gt; flat squared distance. Example: dz 100, heightTol 40 gives 2880, passing at 60 units
	/// away (3600) and failing at 50 (2500).
	/// </summary>
	internal static bool WalkReachCompares(float dx, float dy, float dz, float heightTol, float tolSq, float stepSq, out bool arrived, out bool fullStep)
	{
		X87Ext flatSq = R64(R64(X87(dy) * X87(dy)) + R64(X87(dx) * X87(dx)));
		arrived = (X87Ext.Fcom(flatSq, X87(tolSq)) & 0x41) != 0;
		fullStep = (X87Ext.Fcom(flatSq, X87(stepSq)) & 1) == 0;
		if ((X87Ext.Fcom(X87(dz), X87(heightTol)) & 0x41) != 0)
		{
			return true;
		}
		X87Ext rise = R64(X87(dz) - X87(heightTol));
		return (X87Ext.Fcom(R64(R64(rise * rise) * X87Ext.From(0.8)), flatSq) & 0x41) != 0;
	}

	/// <summary>
	/// Slope tangent from a floor normal's z: sqrt(1/nz² - 1). Example: nz 0.8 gives sqrt(0.5625) =
	/// 0.75.
	/// </summary>
	internal static double WalkRampTan(float nz)
	{
		X87Ext tanSq = R64(X87Ext.Div64(X87(1f), X87(nz) * X87(nz)) - X87(1f));
		return X87Ext.Sqrt64(X87Ext.From(tanSq.ToDouble())).ToDouble();
	}

	/// <summary>
	/// True when the drop -dz is less than radius * tan + height. Example: 20 * 0.75 + 40 = 55, so
	/// dz -50 fits.
	/// </summary>
	internal static bool WalkRampBelowFits(float radius, double tan, float height, float dz)
	{
		return (X87Ext.Fcom(R64(R64(X87(radius) * X87Ext.From(tan)) + X87(height)), X87(dz) * X87(-1f)) & 0x41) == 0;
	}

	/// <summary>
	/// True when dz &lt; (otherRadius + ReachDefaultTolerance - radius) * tan + heightTol.
	/// </summary>
	internal static bool WalkRampWideFits(float otherRadius, float radius, double tan, float heightTol, float dz)
	{
		return (X87Ext.Fcom(R64(R64(R64(R64(X87(otherRadius) + X87(ReachDefaultTolerance)) - X87(radius)) * X87Ext.From(tan)) + X87(heightTol)), X87(dz)) & 0x41) == 0;
	}

	/// <summary>
	/// Returns the larger of (3D distance - 800) and tolerance.
	/// </summary>
	internal static float ActorReachFar(UEVector delta, float tolerance)
	{
		X87Ext x = R64(UEVector.Size64Ext(delta.y, delta.z, delta.x) - X87(800f));
		if ((X87Ext.Fcom(x, X87(tolerance)) & 1) == 0)
		{
			return x.ToFloat();
		}
		return tolerance;
	}

	/// <summary>
	/// Null actor, region or zone all give null.
	/// </summary>
	private static UEObject? ZoneOf(UEObject? actor, string region)
	{
		return (actor?.GetProp(region) as UEObject)?.GetProp(PK.Zone) as UEObject;
	}

	/// <summary>
	/// Two missing values compare equal, so a zone and pawn both lacking these properties match.
	/// </summary>
	private static bool SameDamageType(UEObject? zone, UEObject? pawn)
	{
		return object.Equals(zone?.GetProp(PK.DamageType), pawn?.GetProp(PK.ReducedDamageType));
	}

	/// <summary>
	/// Walk search: up to ReachMaxSteps + 1 steps while state stays 1. Steps are at least the
	/// collision radius, or 128 for jumpers; height tolerance is the larger of own and target
	/// collision height.
	/// </summary>
	private int WalkReachable(UEInterpreter interp, UEObject self, UEVector dest, float tolerance, int flags, UEObject? target)
	{
		flags |= 0x1;
		UEVector loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
		UEVector savedVel = UEInterpreter.AsVector3(self.GetProp(PK.Velocity));
		float radius = UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius));
		float stepSize = radius;
		bool canJump = UEInterpreter.ToBool(self.GetProp(PK.bCanJump));
		if (canJump && stepSize < 128f)
		{
			stepSize = 128f;
		}
		float stepSq = stepSize * stepSize;
		float heightTol = UEInterpreter.AsFloat(self.GetProp(PK.CollisionHeight));
		if (target != null)
		{
			float targetHeight = UEInterpreter.AsFloat(target.GetProp(PK.CollisionHeight));
			if (targetHeight > heightTol)
			{
				heightTol = targetHeight;
			}
		}
		bool success = false;
		int state = 1;
		MoveCheck rec = new MoveCheck();
		for (int step = ReachMaxSteps; state == 1 && step >= 0; step--)
		{
			UEVector cur = UEInterpreter.AsVector3(self.GetProp(PK.Location));
			float dx = dest.x - cur.x;
			float dy = dest.y - cur.y;
			float dz = dest.z - cur.z;
			// Destination too far above relative to horizontal distance ends the search as
			// unreachable.
			if (!WalkReachCompares(dx, dy, dz, heightTol, tolerance * tolerance, stepSq, out var arrived, out var fullStep))
			{
				break;
			}
			if (arrived)
			{
				state = 0;
				// Horizontally arrived: any outcome ends the loop since state is now 0; success
				// needs dz inside heightTol or one of the ramp cases below.
				if (Math.Abs(dz) < heightTol)
				{
					success = true;
					break;
				}
				double normalZ = rec.Normal.z;
				// Ramp cases apply only for a last-hit normal z strictly between 0.7 and 0.95;
				// steeper or flatter floors fail.
				if (!(normalZ >= 0.95) && !(normalZ <= 0.7))
				{
					double tan = WalkRampTan(rec.Normal.z);
					if (dz < 0f && WalkRampBelowFits(radius, tan, UEInterpreter.AsFloat(self.GetProp(PK.CollisionHeight)), dz))
					{
						success = true;
						break;
					}
					// Without a target, a radius of 46 is used for the other cylinder.
					float otherRadius = ((target != null) ? UEInterpreter.AsFloat(target.GetProp(PK.CollisionRadius)) : 46f);
					if (!(radius >= otherRadius) && WalkRampWideFits(otherRadius, radius, tan, heightTol, dz))
					{
						success = true;
						break;
					}
				}
				// Skips the pain and water checks below; the loop ends because state is 0.
				continue;
			}
			UEVector flat = new UEVector(dx, dy, 0f);
			UEVector delta = (fullStep ? (SafeNormal(flat) * stepSize) : flat);
			// A full step must gain at least 4.1 units, the final short step at least 8.
			float minProgress = (fullStep ? 4.1f : 8f);
			// state takes the raw move result, so 0 or -1 ends the loop unless a branch below sets
			// it back to 1 or to a jump result.
			int moveResult = (state = WalkMove(interp, self, delta, target, minProgress, bRestoreToEntry: false, rec));
			if (moveResult != 1)
			{
				if (moveResult == 5)
				{
					success = true;
					state = 0;
				}
				else if (UEInterpreter.ToInt((self.GetProp(PK.Region) as UEObject)?.GetProp(PK.ZoneNumber)) == 0)
				{
					state = 0;
				}
				else if (UEInterpreter.ToBool(self.GetProp(PK.bCanFly)))
				{
					// Hands over to flying from the current spot; its FinishReach moves the pawn
					// back here, so the checks below look at the handover point.
					flags = FlyReachable(interp, self, dest, tolerance, flags, target);
					success = flags != 0;
					state = 0;
				}
				else if (!canJump)
				{
					float maxStep = UEInterpreter.AsFloat(self.GetProp(PK.MaxStepHeight));
					// After a fall, retries with the smaller MaxStepHeight as step length; a
					// blocked move (0) still ends the search.
					if (moveResult == -1 && maxStep < stepSize)
					{
						stepSize = maxStep;
						state = 1;
					}
				}
				else
				{
					// Jump direction is toward dest at GroundSpeed; -1 uses FindBestJump, 0 uses
					// FindJumpUp.
					flags |= 0x8;
					UEVector vector = SafeNormal(flat) * UEInterpreter.AsFloat(self.GetProp(PK.GroundSpeed));
					if (moveResult == -1)
					{
						state = FindBestJump(interp, self, dest, vector, bRestoreToEntry: false);
					}
					else if (moveResult == 0)
					{
						state = FindJumpUp(interp, self, vector);
					}
				}
			}
			// Standing in a pain zone of a different damage type fails the whole search, even
			// after an earlier success.
			if (UEInterpreter.ToBool(ZoneOf(self, "FootRegion")?.GetProp(PK.bPainZone)) && !SameDamageType(ZoneOf(self, "FootRegion"), self))
			{
				success = false;
				state = 0;
			}
			UEObject zone = ZoneOf(self, "Region");
			if (UEInterpreter.ToBool(zone?.GetProp(PK.bWaterZone)))
			{
				state = 0;
				if (UEInterpreter.ToBool(self.GetProp(PK.bCanSwim)) && (!UEInterpreter.ToBool(zone.GetProp(PK.bPainZone)) || SameDamageType(zone, self)))
				{
					flags = SwimReachable(interp, self, dest, tolerance, flags, target);
					success = flags != 0;
				}
			}
		}
		return FinishReach(interp, self, loc, savedVel, success, flags, target);
	}

	/// <summary>
	/// Arrival needs full 3D squared distance &lt;= tolSq and |dz| &lt;= height; d2 is returned
	/// even on failure for the step-size choice.
	/// </summary>
	internal static bool ReachArrived(UEVector dest, UEVector loc, float tolSq, float height, out float d2)
	{
		X87Ext x = DistSq87(dest, loc);
		d2 = x.ToFloat();
		if ((X87Ext.Fcom(x, X87(tolSq)) & 0x41) == 0)
		{
			return false;
		}
		X87Ext x2 = R64(X87(dest.z) - X87(loc.z));
		if ((X87Ext.Fcom(x2, X87(0f)) & 1) != 0)
		{
			x2 = X87Ext.From(0) - x2;
		}
		return (X87Ext.Fcom(x2, X87(height)) & 0x41) != 0;
	}

	/// <summary>
	/// Fly search: steps of at least 200 units. FlyMove result 0 ends in failure, 5 in success;
	/// entering water hands over to swimming only when the pawn can swim and the water isn't a pain
	/// zone of another damage type.
	/// </summary>
	private int FlyReachable(UEInterpreter interp, UEObject self, UEVector dest, float tolerance, int flags, UEObject? target)
	{
		flags |= 0x2;
		UEVector savedLoc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
		UEVector savedVel = UEInterpreter.AsVector3(self.GetProp(PK.Velocity));
		float stepSize = UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius));
		if (stepSize < 200f)
		{
			stepSize = 200f;
		}
		float height = UEInterpreter.AsFloat(self.GetProp(PK.CollisionHeight));
		bool success = false;
		bool moving = true;
		for (int step = ReachMaxSteps; moving && step >= 0; step--)
		{
			UEVector loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
			if (ReachArrived(dest, loc, tolerance * tolerance, height, out var dist2))
			{
				success = true;
				break;
			}
			bool far = dist2 >= stepSize * stepSize;
			UEVector delta = ((!far) ? (dest - loc) : (SafeNormal(dest - loc) * stepSize));
			float minProgress = (far ? 4.1f : 8f);
			int moveResult = FlyMove(interp, self, delta, target, minProgress, bRestoreOnFail: false);
			if (moveResult == 5)
			{
				success = true;
				break;
			}
			if (moveResult == 0)
			{
				return FinishReach(interp, self, savedLoc, savedVel, success, flags, target);
			}
			UEObject zone = ZoneOf(self, "Region");
			if (UEInterpreter.ToBool(zone?.GetProp(PK.bWaterZone)))
			{
				if (!UEInterpreter.ToBool(self.GetProp(PK.bCanSwim)) || (UEInterpreter.ToBool(zone.GetProp(PK.bPainZone)) && !SameDamageType(zone, self)))
				{
					return FinishReach(interp, self, savedLoc, savedVel, success, flags, target);
				}
				flags = SwimReachable(interp, self, dest, tolerance, flags, target);
				success = flags != 0;
				break;
			}
		}
		return FinishReach(interp, self, savedLoc, savedVel, success, flags, target);
	}

	/// <summary>
	/// Swim search: steps of at least 200 units; leaving water hands over to flying, or to a
	/// lift-then-fly attempt for walkers.
	/// </summary>
	private int SwimReachable(UEInterpreter interp, UEObject self, UEVector dest, float tolerance, int flags, UEObject? target)
	{
		flags |= 0x4;
		UEVector savedLoc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
		UEVector savedVel = UEInterpreter.AsVector3(self.GetProp(PK.Velocity));
		float stepSize = UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius));
		if (stepSize < 200f)
		{
			stepSize = 200f;
		}
		float height = UEInterpreter.AsFloat(self.GetProp(PK.CollisionHeight));
		bool success = false;
		for (int i = 1, step = ReachMaxSteps; i != 0 && step >= 0; step--)
		{
			UEVector loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
			UEVector toDest = dest - loc;
			if (ReachArrived(dest, loc, tolerance * tolerance, height, out var dist2))
			{
				success = true;
				break;
			}
			bool far = dist2 >= stepSize * stepSize;
			UEVector delta = ((!far) ? toDest : (SafeNormal(toDest) * stepSize));
			float minProgress = (far ? 4.1f : 8f);
			i = SwimMove(interp, self, delta, target, minProgress, bRestoreOnFail: false);
			if (i == 5)
			{
				success = true;
				i = 0;
			}
			UEObject zone = ZoneOf(self, "Region");
			if (!UEInterpreter.ToBool(zone?.GetProp(PK.bWaterZone)))
			{
				if (UEInterpreter.ToBool(self.GetProp(PK.bCanFly)))
				{
					flags = FlyReachable(interp, self, dest, tolerance, flags, target);
					success = flags != 0;
					break;
				}
				float curZ = UEInterpreter.AsVector3(self.GetProp(PK.Location)).z;
				// Walkers only continue when dest.z is below current z + MaxStepHeight + 50.
				if (!UEInterpreter.ToBool(self.GetProp(PK.bCanWalk)) || !(dest.z < UEInterpreter.AsFloat(self.GetProp(PK.MaxStepHeight)) + curZ + 50f))
				{
					break;
				}
				// Lift is at least body height plus step height, more if dest is higher; a blocked
				// lift fails the search.
				float lift = height + UEInterpreter.AsFloat(self.GetProp(PK.MaxStepHeight));
				if (dest.z - curZ > lift)
				{
					lift = dest.z - curZ;
				}
				if (ReachMoveActor(interp, self, new UEVector(0f, 0f, lift), new MoveCheck()).Time != 1f)
				{
					break;
				}
				success = FlyReachable(interp, self, dest, tolerance, flags, target) != 0;
				// The result on success is 1, not the bits gathered so far.
				flags = 1;
				break;
			}
			if (UEInterpreter.ToBool(zone.GetProp(PK.bPainZone)) && !SameDamageType(zone, self))
			{
				success = false;
				break;
			}
		}
		return FinishReach(interp, self, savedLoc, savedVel, success, flags, target);
	}

	/// <summary>
	/// The warp-zone check reads the pawn's zone before it is moved back, so it must come before
	/// FarMove. Every search ends here, restoring Location and Velocity whatever the outcome.
	/// </summary>
	private int FinishReach(UEInterpreter interp, UEObject self, UEVector savedLoc, UEVector savedVel, bool success, int flags, UEObject? target)
	{
		if (!success && target != null && UEInterpreter.ClassIsA(target.Class, "WarpZoneMarker"))
		{
			success = ZoneOf(self, "Region") == target.GetProp(PK.markedWarpZone) as UEObject;
		}
		FarMove(interp, self, savedLoc, bTest: true, bNoCheck: true);
		self.Props["Velocity"] = savedVel;
		if (!success)
		{
			return 0;
		}
		return flags;
	}

	/// <summary>
	/// Temporarily sets MaxStepHeight to 48 for one walk step in the jump direction; step length
	/// uses the saved step height. The finally block restores it even if WalkMove throws. A touch
	/// result 5 is reported as 1.
	/// </summary>
	private int FindJumpUp(UEInterpreter interp, UEObject self, UEVector jumpVec)
	{
		float stepHeight = UEInterpreter.AsFloat(self.GetProp(PK.MaxStepHeight));
		self.Props["MaxStepHeight"] = 48f;
		try
		{
			int result = WalkMove(interp, self, SafeNormal(jumpVec) * stepHeight, null, 4.1f, bRestoreToEntry: true, new MoveCheck());
			return (result != 5) ? result : 1;
		}
		finally
		{
			self.Props["MaxStepHeight"] = stepHeight;
		}
	}

	private static UEVector SafeNormal(UEVector v)
	{
		return v.normalized;
	}

	/// <summary>
	/// Skeletal meshes are animated first; with no valid sequence box the mesh's primitive box is
	/// placed by the mesh coords, otherwise the sequence box is placed by the first place's coords
	/// taken relative to the mesh coords. LodMesh goes to the vertex-mesh path; any other class
	/// throws.
	/// </summary>
	public BrushCoords MeshRenderBoundingBox(UEObject actor)
	{
		UEResourceRef meshRef = actor.GetProp(PK.Mesh) as UEResourceRef;
		if (meshRef == null)
		{
			throw new InvalidOperationException($"GetRenderBoundingBox: actor {actor.GetProp(PK.Name)} without Mesh");
		}
		if (MeshCatalog == null)
		{
			throw new InvalidOperationException("GetRenderBoundingBox without a mesh catalog");
		}
		if (meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
		{
			SkelCache skelCache = ApplyAnim(actor, true);
			Hp1SkeletalMesh mesh = MeshCatalog.Get(meshRef);
			Hp1Box seqBox = SequenceRenderBox(actor);
			if (!seqBox.IsValid)
			{
				Hp1Box primitiveBox = mesh.PrimitiveBox;
				return BoxByCoords(in primitiveBox, in skelCache.MeshCoords);
			}
			BoneWorld place = CoordsOfPlace(in skelCache.Places[0]);
			BoneWorld meshWorld = AsBoneWorld(in skelCache.MeshCoords);
			BoneWorld relative = DivCoords(in place, in meshWorld);
			BrushCoords coords = default(BrushCoords);
			coords.Origin = relative.Origin;
			coords.X = relative.X;
			coords.Y = relative.Y;
			coords.Z = relative.Z;
			return BoxByCoords(in seqBox, in coords);
		}
		if (meshRef.Class.Equals("LodMesh", StringComparison.OrdinalIgnoreCase))
		{
			return VertexMeshRenderBoundingBox(actor, meshRef);
		}
		throw new NotSupportedException("GetRenderBoundingBox: mesh of class " + meshRef.Class + " not ported mesh=" + meshRef.Name);
	}
}
