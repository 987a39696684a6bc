using ZALMERA.UEScript;

namespace HPEngine
{
	/// <summary>
	/// The viewport camera: a point and Euler angles in the Unreal convention (Pitch, Yaw, Roll in degrees).
	/// When the facing/right/up axes are stored (<see cref="HasAxes"/>) they are used as they stand;
	/// otherwise they are derived lazily from the angles.
	/// </summary>
	public struct Camera
	{
		public float X, Y, Z;
		/// <summary>Degrees, Unreal convention as above; used to derive the axes when none are stored.</summary>
		public float Pitch, Yaw, Roll;
		/// <summary>Degrees; must lie strictly between 0 and 180 to have a projection.</summary>
		public float Fov;
		public bool HasAxes; public float FX, FY, FZ, RX, RY, RZ, UX, UY, UZ;

		/// <summary>From the interpreter's snapshot: its UESceneNode.MasterCoords basis *is* the axes.</summary>
		public static Camera From(CameraSnapshot c)
		{
			if (!(c.FovAngle > 0 && c.FovAngle < 180)) throw new System.InvalidOperationException($"Camera: FovAngle {c.FovAngle} has no projection (FSceneNode::ComputeRenderSize)");
			var a = UESceneNode.MasterCoords(c.Location, c.Rotation);
			// Rotator units are 65536 per turn, so a Yaw of 16384 becomes 90 degrees. The up axis
			// is the basis Y axis negated.
			return new Camera { X = c.Location.x, Y = c.Location.y, Z = c.Location.z,
				Pitch = c.Rotation.Pitch * 360f / 65536f, Yaw = c.Rotation.Yaw * 360f / 65536f, Roll = c.Rotation.Roll * 360f / 65536f, Fov = c.FovAngle, HasAxes = true,
				FX = a.Z.x, FY = a.Z.y, FZ = a.Z.z, RX = a.X.x, RY = a.X.y, RZ = a.X.z, UX = -a.Y.x, UY = -a.Y.y, UZ = -a.Y.z };
		}

		/// <summary>The facing, right and up axes: the stored ones when present, else derived from the angles.</summary>
		public void Axes(out float fx, out float fy, out float fz, out float rx, out float ry, out float rz, out float ux, out float uy, out float uz)
		{
			if (HasAxes) { fx = FX; fy = FY; fz = FZ; rx = RX; ry = RY; rz = RZ; ux = UX; uy = UY; uz = UZ; return; }
			// Converts back to rotator units with rounding: 90 degrees gives 16384, and 45.01
			// gives 8194.
			int U(float deg) => (int)System.MathF.Round(deg * 65536f / 360f);
			// The location is left at the origin because only the basis is read.
			var a = UESceneNode.MasterCoords(default, new ZALMERA.UEScript.UERotator(U(Pitch), U(Yaw), U(Roll)));
			fx = a.Z.x; fy = a.Z.y; fz = a.Z.z; rx = a.X.x; ry = a.X.y; rz = a.X.z; ux = -a.Y.x; uy = -a.Y.y; uz = -a.Y.z;
		}

		/// <summary>Fills the four rows of the view-projection matrix <paramref name="m"/> (4 floats per row): right and up
		/// scaled by the projection, then depth with near plane 1 and far plane 32769, then the facing axis as w.</summary>
		public void Rows(int w, int h, float[] m)
		{
			Axes(out float fx, out float fy, out float fz, out float rx, out float ry, out float rz, out float ux, out float uy, out float uz);
			if (!(Fov > 0 && Fov < 180)) throw new System.InvalidOperationException($"Camera: FovAngle {Fov} has no projection");
			float u = UESceneNode.ProjZOf(w, Fov, false), n = 1f, f = 32768 + 1;
			float X = this.X, Y = this.Y, Z = this.Z;
			// Each row is the axis times k. Its w term is minus the axis dotted with the camera
			// position, times k, plus w0. m needs at least 16 floats.
			void SetRow(int i, float x, float y, float z, float k, float w0) { m[i * 4] = x * k; m[i * 4 + 1] = y * k; m[i * 4 + 2] = z * k; m[i * 4 + 3] = -(x * X + y * Y + z * Z) * k + w0; }
			// With n = 1 and f = 32769, a = 32769/32768 and bD = -a, so depth over w is 0 at
			// distance 1 and 1 at distance 32769.
			float fcX = 2f * u / w, fcY = 2f * u / h, a = f / (f - n), bD = -n * f / (f - n);
			SetRow(0, rx, ry, rz, fcX, 0);
			SetRow(1, ux, uy, uz, fcY, 0);
			SetRow(2, fx, fy, fz, a, bD);
			SetRow(3, fx, fy, fz, 1f, 0);
		}

		/// <summary>WASD in the view plane: W/S along the facing axis, D/A along the right one, 600 units per second
		/// (three times that with left Shift held). Letting go stops dead.</summary>
		public unsafe void Move(System.Collections.Generic.HashSet<SDL.SDL_Keycode> keys, float dt)
		{
			// At dt = 1/60 this moves 10 units per call, or 30 with left Shift held.
			float f = 100f * 6f * dt * (keys.Contains(SDL.SDL_Keycode.SDLK_LSHIFT) ? 3f : 1f);
			Axes(out var fx, out var fy, out var fz, out var rx, out var ry, out var rz, out _, out _, out _);
			float fwd = (keys.Contains(SDL.SDL_Keycode.SDLK_W) ? 1 : 0) - (keys.Contains(SDL.SDL_Keycode.SDLK_S) ? 1 : 0);
			float side = (keys.Contains(SDL.SDL_Keycode.SDLK_D) ? 1 : 0) - (keys.Contains(SDL.SDL_Keycode.SDLK_A) ? 1 : 0);
			// W with D moves along both axes at once, about 1.41 times the single-axis speed. W/S
			// follow the facing axis, including its vertical part.
			X += (fx * fwd + rx * side) * f; Y += (fy * fwd + ry * side) * f; Z += (fz * fwd + rz * side) * f;
		}
	}
}
