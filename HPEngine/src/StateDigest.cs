/*
 * Builds one canonical text record per live actor from the interpreter's projected state, then
 * appends HUD command lines, audio channel states, the level time, the random draw totals and the
 * map name. The whole string is hashed with SHA-256, and one summary line per call goes to the
 * writer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZALMERA.UEScript;

namespace HPEngine
{
	/// <summary>
	/// The DETERMINISM surface: one line per tick, taken from the interpreter itself
	/// (naming via <see cref="WorldFrameProjector"/>) - one canonical string per actor in
	/// store order, hashed, so two sim runs over the same map are byte-identical.
	/// </summary>
	internal static class StateDigest
	{
		/// <summary>
		/// Round-trip format with the invariant culture, so a float prints the same text under any
		/// locale; 1.5 stays "1.5" rather than "1,5".
		/// </summary>
		static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
		public static void Write(TextWriter w, UEGameEngine host, int tick, float dt, bool menu)
		{
			var run = host.Runtime;
			var sb = new StringBuilder();
			int n = 0;
			foreach (var o in run.Actors)
			{
				// Null and destroyed slots are skipped and not counted, so n is the live-actor
				// count reported as actors=.
				if (o == null || o.Destroyed) continue;
				n++;
				var s = WorldFrameProjector.Project(o, true);
				sb.Append(s.Name).Append(' ').Append(s.Class)
					.Append(" loc=").Append(F(s.Location.x)).Append(',').Append(F(s.Location.y)).Append(',').Append(F(s.Location.z))
					.Append(" rot=").Append(s.Rotation.Pitch).Append(',').Append(s.Rotation.Yaw).Append(',').Append(s.Rotation.Roll)
					.Append(" vel=").Append(F(s.Velocity.x)).Append(',').Append(F(s.Velocity.y)).Append(',').Append(F(s.Velocity.z))
					.Append(" accel=").Append(F(s.Acceleration.x)).Append(',').Append(F(s.Acceleration.y)).Append(',').Append(F(s.Acceleration.z))
					.Append(" phys=").Append(s.Physics).Append(" zone=").Append(s.ZoneNumber).Append('/').Append(s.Leaf)
					.Append(" base=").Append(s.Base).Append(" owner=").Append(s.Owner)
					.Append(" state=").Append(s.State).Append(" latent=").Append(s.Latent)
					.Append(" movetimer=").Append(F(s.MoveTimer))
					.Append(" anim=").Append(s.AnimSequence).Append(':').Append(F(s.AnimFrame)).Append(':').Append(F(s.AnimRate))
					.Append(" timer=").Append(F(s.TimerRate)).Append('/').Append(F(s.TimerCounter))
					.Append(" lifespan=").Append(F(s.LifeSpan))
					.Append(" touch=").Append(string.Join(',', s.Touching))
					.Append('\n');
			}
			// the CANVAS stream (HUD command lines), then each audio CHANNEL's state line
			var draw = run.LatestFrame;
			if (draw != null)
			{
				foreach (var c in draw.Hud) sb.Append("hud ").Append(c.Kind).Append(' ').Append(F(c.X)).Append(',').Append(F(c.Y)).Append(',').Append(F(c.XL)).Append(',').Append(F(c.YL)).Append(' ').Append(c.TexturePath).Append(' ').Append(c.Text).Append('\n');
				// A null channel still emits "chan -", so every channel keeps its place in the
				// hashed text.
				if (draw.AudioChannels is { } channels) foreach (var p in channels) sb.Append("chan ").Append(p is { } pl ? $"{pl.Serial} {pl.Sound} {pl.Playing}" : "-").Append('\n');
			}
			var nat = host.Natives; // the native random draw totals
			// A null map path gives an empty map name instead of failing.
			string map = Path.GetFileNameWithoutExtension(run.LoadedMapPath ?? ""), tstr = F(run.PresentedLevelTime);
			sb.Append("time ").Append(tstr).Append(" rand ").Append(nat.GameRandomDraws)
				.Append(' ').Append(nat.RenderRandomDraws)
				.Append(" map ").Append(map);
			// The hash covers every actor, HUD, channel and time line built above, so any change
			// in them changes sha.
			var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
			// Only the first 12 hash bytes are printed, as 24 hex digits; frame= is left empty
			// when there is no latest frame.
			w.WriteLine($"tick {tick} dt={F(dt)} map={map} frame={draw?.Tick} time={tstr} actors={n} menu={menu} rand={nat.GameRandomDraws}/{nat.RenderRandomDraws} sha={Convert.ToHexString(hash, 0, 12)}");
		}
	}
}
