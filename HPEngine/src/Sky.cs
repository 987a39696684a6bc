using ZALMERA.UEScript;

namespace HPEngine;

// per-zone sky pan speeds as a lookup: false for zones out of range or without a pan
static class Sky
{
	public static WorldMesh.ZonePan PanSpeeds(StaticGeometry g, WorldFrame frame)
	{
		bool[] ok = SurfacePan.ZoneSpeeds(g, frame, out float[] u, out float[] v);
		int n = ok.Length;
		// The lambda keeps the arrays from this one call. Any zone at or past their length, or
		// negative, reports false with both speeds zero.
		return (int zone, out float pu, out float pv) =>
		{
			pu = pv = 0f;
			if (zone < 0 || zone >= n || !ok[zone]) return false;
			pu = u[zone];
			pv = v[zone];
			return true;
		};
	}
}
