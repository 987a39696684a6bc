using System;

namespace ZALMERA.UEScript
{
	/// <summary>UE native scripted cylinder extent and mesh bound-corner math.</summary>
	public static class CylinderExtent
	{
		// elementwise component pick: max(-min, max)
		private static float Pick(float min, float max)
		{
			// Negating in double and narrowing back is exact, so this matches plain float
			// negation.
			float a = (float)(-(double)min);
			// Ties go to the negated min, so min = 0 with max = 0 returns negative zero.
			return (a >= max) ? a : max;
		}

		/// <summary>Each component is max(-min, max), taken elementwise.</summary>
		public static UEVector FromLocalBox(UEVector min, UEVector max)
		{
			// The result is a half-size that covers both sides of the local origin. For example,
			// min (-10,-5,-20) and max (8,6,30) give (10,6,30).
			return new UEVector(Pick(min.x, max.x), Pick(min.y, max.y), Pick(min.z, max.z));
		}

		/// <summary>Mesh bound-corner transform. Skeletal meshes multiply the
		/// offset from the origin by DrawScale and Scale in double precision;
		/// other meshes use the single-precision DrawScale*Scale factor.</summary>
		public static (UEVector min, UEVector max) MeshCollisionLocalBox(
			UEVector boundMin, UEVector boundMax, UEVector scale, UEVector origin,
			float drawScale, bool skeletal)
		{
			if (skeletal) {
				UEVector C(UEVector b)
				{
					// The whole product stays in double and is rounded once, unlike the
					// non-skeletal branch.
					return new UEVector((float)(((double)b.x - origin.x) * drawScale * scale.x),
						(float)(((double)b.y - origin.y) * drawScale * scale.y),
						(float)(((double)b.z - origin.z) * drawScale * scale.z));
				}
				return (C(boundMin), C(boundMax));
			}
			else {
				// The factor is rounded to float before the multiply, so results can differ in the
				// last bit from the skeletal path.
				float mcx = drawScale * scale.x;
				float mcy = drawScale * scale.y;
				float mcz = drawScale * scale.z;
				UEVector M(UEVector b)
				{
					return new UEVector((float)(((double)b.x - origin.x) * mcx),
						(float)(((double)b.y - origin.y) * mcy),
						(float)(((double)b.z - origin.z) * mcz));
				}
				return (M(boundMin), M(boundMax));
			}
		}

		/// <summary>Mesh bound box with per-axis rounding: the x delta is kept
		/// in double, the y and z deltas are rounded to single before the
		/// multiply.</summary>
		public static (UEVector min, UEVector max) MeshLocalBox(
			UEVector boundMin, UEVector boundMax, UEVector scale, UEVector origin,
			float drawScale)
		{
			float sx = (float)((double)drawScale * scale.x);
			float sy = (float)((double)drawScale * scale.y);
			// Only the z factor stays unrounded; the x and y factors are rounded to float.
			double sz = (double)drawScale * scale.z;
			UEVector Corner(UEVector b)
			{
				return new UEVector(
					(float)(((double)b.x - origin.x) * sx),
					(float)((float)((double)b.y - origin.y) * (double)sy),
					(float)((float)((double)b.z - origin.z) * sz));
			}
			return (Corner(boundMin), Corner(boundMax));
		}
	}

	/// <summary>FindSpot overlap/try skeleton. The predicates are caller work
	/// and are taken as delegates here.</summary>
	public static class FindSpotMath
	{
		public delegate void AdjustProc(ref UEVector spot, UEVector tryPoint, float adjust);

		/// <summary>Point-bbox spot adjust: pushes the spot along the hit
		/// normal by (1.05 - hitTime) * adjust.</summary>
		public static UEVector AdjustSpotPush(UEVector spot, float hitTime, UEVector hitNormal, float adjust)
		{
			// 1.05f is a float literal widened to double, not exactly 1.05. For example, hitTime
			// 0.25 with adjust 10 pushes about 8 units along the normal.
			double push = 1.05f - (double)hitTime;
			// x and y round to float after each step, while z stays in double until the final
			// cast; the casts are needed to match the game's results.
			return new UEVector(
				(float)((double)(float)((double)(float)(push * hitNormal.x) * (double)adjust) + (double)spot.x),
				(float)((double)(float)((double)(float)(push * hitNormal.y) * (double)adjust) + (double)spot.y),
				(float)(push * (double)hitNormal.z * (double)adjust + (double)spot.z));
		}

		/// <summary>FindSpot with spot == this->Location passed. When the
		/// location is already free it is left unchanged.</summary>
		public static bool FindSpot(
			UEVector extent,
			ref UEVector location,
			bool tryCurrent,
			Func<UEVector, bool> pointFree,
			AdjustProc adjustSpot)
		{
			// A zero extent only tests the point; the location is never moved.
			if (extent.x == 0f && extent.y == 0f && extent.z == 0f)
				return pointFree(location);

			if (tryCurrent && pointFree(location))
				return true;

			UEVector spot = location;

			// The terms are summed z, y, x. For example, extent (3,4,12) gives 13 + 2 = 15.
			float radius = (float)(Math.Sqrt(
				(double)extent.z * (double)extent.z +
				(double)extent.y * (double)extent.y +
				(double)extent.x * (double)extent.x) + 2.0);

			for (int sx = -1; sx <= 1; sx += 2)
			{
				// Each probe starts from the spot as moved by the previous call, so the order x,
				// y, z and the order -1 then +1 both change the result.
				adjustSpot(ref spot, new UEVector(sx * extent.x + spot.x, spot.y, spot.z), extent.x);
				adjustSpot(ref spot, new UEVector(spot.x, sx * extent.y + spot.y, spot.z), extent.y);
				adjustSpot(ref spot, new UEVector(spot.x, spot.y, sx * extent.z + spot.z), extent.z);
			}

			if (pointFree(spot))
			{
				location = spot;
				return true;
			}

			// Eight corner probes, each adjusting by the radius rather than by one axis extent.
			for (int ix = -1; ix <= 1; ix += 2)
				for (int iy = -1; iy <= 1; iy += 2)
					for (int iz = -1; iz <= 1; iz += 2)
						adjustSpot(ref spot,
							new UEVector(ix * extent.x + spot.x,
								spot.y + iy * extent.y,
								spot.z + iz * extent.z),
							radius);

			// final overlap gate: a spot moved too far from the location fails
			float dx = spot.x - location.x;
			float dy = spot.y - location.y;
			float dz = spot.z - location.z;
			float dist2 = (float)((double)dx * dx + (double)dy * dy + (double)dz * dz);
			// Fails when the squared move exceeds 1.5 times the squared extent length. For extent
			// (3,4,12) the limit is 253.5, a move of about 15.9 units.
			if ((float)((double)extent.x * extent.x + (double)extent.y * extent.y + (double)extent.z * extent.z) * 1.5 < dist2)
				return false;

			if (pointFree(spot))
			{
				location = spot;
				return true;
			}
			// On failure, location is left as passed.
			return false;
		}

	}
}
