/*
 * Reads the audio settings section of the game's ini into an immutable config, then computes each
 * voice's priority, volume, pan slot and Doppler ratio, plus the ambient-sound radius, pitch and
 * volume of an actor. Arithmetic runs on the emulated x87 type, with R rounding to double
 * precision after each step, so the order and grouping of operations is part of the result.
 * Listener builds the frame's listener from the viewport actor and camera. Update rejects a
 * listener that has no camera coordinates. The pan table is built lazily on first use and kept in
 * static state.
 */
using System;
using ZALMERA.Core;

namespace ZALMERA.UEScript
{
    /// <summary>[Galaxy.GalaxyAudioSubsystem] from the game's System/HarryPotter.ini.
    /// UseSurround/ReverseStereo/AmbientFactor build the listener weights; DopplerSpeed is the
    /// Doppler scaling. Latency + OutputRate pick the voice/sample slot geometry.</summary>
    public sealed class UEGalaxyConfig
    {
        public readonly bool UseSurround, ReverseStereo;
        public readonly float AmbientFactor, DopplerSpeed;
        public readonly int Latency, OutputRate;

        /// <summary>
        /// OutputRate must name one of these rates with an "Hz" suffix, for example "22050Hz"
        /// yields 22050.
        /// </summary>
        static readonly int[] OutputRates = { 8000, 11025, 16000, 22050, 32000, 44100, 48000 };

        public UEGalaxyConfig(bool useSurround, bool reverseStereo, float ambientFactor, float dopplerSpeed,
                              int latency, int outputRate)
        {
            UseSurround = useSurround; ReverseStereo = reverseStereo; AmbientFactor = ambientFactor;
            DopplerSpeed = dopplerSpeed; Latency = latency; OutputRate = outputRate;
        }

        /// <summary>
        /// Keeps a key only while the most recent header is this section; a repeated key overwrites
        /// the earlier one. The key is not trimmed, so any space before '=' makes it unrecognised.
        /// All six keys are required.
        /// </summary>
        public static UEGalaxyConfig Load(string systemDir)
        {
            string path = UELevelRuntime.DefaultIniPath(systemDir);
            string section = null;
            string surround = null, reversed = null, ambient = null, doppler = null, latency = null, rate = null;
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Any line starting with '[' switches sections, so keys under a later header are
                // ignored.
                if (line.StartsWith("[")) { section = line; continue; }
                if (!string.Equals(section, "[Galaxy.GalaxyAudioSubsystem]", StringComparison.OrdinalIgnoreCase)) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key.Equals("UseSurround", StringComparison.OrdinalIgnoreCase)) surround = value;
                else if (key.Equals("ReverseStereo", StringComparison.OrdinalIgnoreCase)) reversed = value;
                else if (key.Equals("AmbientFactor", StringComparison.OrdinalIgnoreCase)) ambient = value;
                else if (key.Equals("DopplerSpeed", StringComparison.OrdinalIgnoreCase)) doppler = value;
                else if (key.Equals("Latency", StringComparison.OrdinalIgnoreCase)) latency = value;
                else if (key.Equals("OutputRate", StringComparison.OrdinalIgnoreCase)) rate = value;
            }
            if (surround == null || reversed == null || ambient == null || doppler == null
                || latency == null || rate == null)
                throw new System.IO.InvalidDataException(path + ": [Galaxy.GalaxyAudioSubsystem] has no UseSurround/ReverseStereo/AmbientFactor/DopplerSpeed/Latency/OutputRate");

            // NumberStyles.None rejects signs and whitespace, so "44100Hz" parses to 44100, but
            // "44100 Hz" fails and throws.
            string r = rate.Trim();
            int hz;
            if (!r.EndsWith("Hz", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(r.Substring(0, r.Length - 2),
                                 System.Globalization.NumberStyles.None,
                                 System.Globalization.CultureInfo.InvariantCulture, out hz)
                || Array.IndexOf(OutputRates, hz) < 0)
                throw new System.IO.InvalidDataException(path + ": [Galaxy.GalaxyAudioSubsystem] OutputRate=" + rate + " is not in the Galaxy OutputRates list");

            // A non-numeric Latency throws FormatException from int.Parse rather than
            // InvalidDataException. The accepted range is 10 to 250 inclusive.
            int latencyMs = int.Parse(latency, System.Globalization.CultureInfo.InvariantCulture);
            if (latencyMs < 10 || latencyMs > 250)
                throw new System.IO.InvalidDataException(path + ": [Galaxy.GalaxyAudioSubsystem] Latency=" + latencyMs
                                                          + " outside [10, 250] — clamp path not ported");

            return new UEGalaxyConfig(
                bool.Parse(surround),
                bool.Parse(reversed),
                float.Parse(ambient, System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(doppler, System.Globalization.CultureInfo.InvariantCulture),
                latencyMs,
                hz);
        }
    }

    // Live sound mixing with x87 double rounding. Listener = the current frame's listener
    // (local-player branch).
    public readonly struct UEAudioListener
    {
        /// <summary>
        /// Only the two-argument constructor sets Valid. A default instance, returned for a null
        /// viewport actor, has both flags false.
        /// </summary>
        public readonly bool Valid;       // a Coords entry exists for the viewer
        public readonly bool HasViewer;   // the subsystem holds a ViewportActor
        public readonly BrushCoords Coords;
        public readonly UEVector Viewer;

        public UEAudioListener(BrushCoords coords, UEVector viewer)
        {
            Valid = true; HasViewer = true; Coords = coords; Viewer = viewer;
        }
        public UEAudioListener(UEVector viewer)
        {
            Valid = false; HasViewer = true; Coords = default; Viewer = viewer;
        }
    }

    /// <summary>
    /// Volume and Pan come from Update, with Volume in 0..32767 and Pan in 0..32767 or 49152.
    /// </summary>
    public readonly struct UEGalaxyVoice
    {
        public readonly float Priority;
        public readonly int Volume, Pan;
        public readonly float Doppler;
        public UEGalaxyVoice(float priority, int volume, int pan, float doppler)
        {
            Priority = priority; Volume = volume; Pan = pan; Doppler = doppler;
        }
    }

    /// <summary>The per-voice priority/volume/pan (SetVolumeAndPan chain) and the Doppler
    /// ratio, as the Galaxy listener update computes them. Listener = the current frame's
    /// listener (local-player branch).</summary>
    public static class UEGalaxyVoiceMix
    {
        /// <summary>
        /// Fraction of the radius inside which the pan angle is scaled down toward centre.
        /// </summary>
        const double NearFraction = 0.1;
        const float PanScale = 9126.303f;
        const float PanCenter = 16383f;              // D16_MAX
        const float Full = 32767f;                   // F16_MAX
        const double InvByte = 0.00392156862745098;  // 1/255

        /// <summary>
        /// Null until the first PanTable call fills it.
        /// </summary>
        static ushort[] _panTable;

        /// <summary>
        /// Uses the ViewTarget when it is set and the viewport actor otherwise, reading the viewer
        /// position from its Location. Without a valid camera, the listener has no coordinates and
        /// Update throws for it.
        /// </summary>
        public static UEAudioListener Listener(UEObject viewportActor, in CameraSnapshot camera)
        {
            if (viewportActor == null) return default;
            UEObject player = viewportActor.GetProp(PK.ViewTarget) as UEObject ?? viewportActor;
            UEVector viewer = UEValue.AsVector3(player.GetProp(PK.Location));
            if (!camera.Valid) return new UEAudioListener(viewer);
            // SP's listener is the local pawn unconditionally.
            return new UEAudioListener(UESceneNode.MasterCoords(camera.Location, camera.Rotation), viewer);
        }

        // Accumulation order DstDist[0]^2 + DstDist[1]^2 + DstDist[2]^2, FP64 throughout.
        public static float Priority(in UEAudioListener l, UEVector loc, float volume, float radius)
        {
            // (double) widening of (float)(A.x - B.x): PromoteR64->round is a no-op.
            X87Ext dx = R(E(loc.x) - E(l.Viewer.x));
            X87Ext dy = R(E(loc.y) - E(l.Viewer.y));
            X87Ext dz = R(E(loc.z) - E(l.Viewer.z));

            // Each square and each partial sum is rounded before the next addition, in x, y, z
            // order.
            X87Ext dot = R(R(R(dx * dx) + R(dy * dy)) + R(dz * dz));
            X87Ext dist = X87Ext.Sqrt64(X87Ext.From(dot.ToDouble()));

            // Priority is (1 - dist/radius) * volume with no clamp, so it goes negative beyond the
            // radius. For example, dist 50, radius 100 and volume 0.8 give 0.4.
            return R(R(X87Ext.From(1.0) - X87Ext.Div64(dist, E(radius))) * E(volume)).ToFloat();
        }

        /// <summary>Arithmetic via the emulated x87 band rather than native double.</summary>
        static X87Ext E(float v) => X87Ext.From(v);
        /// <summary>
        /// Rounds an extended intermediate to double precision, as a store to a double would.
        /// </summary>
        static X87Ext R(X87Ext v) => X87Ext.Round64(v);
        /// <summary>Truncating float-to-int: non-finite or out-of-range values give 0.</summary>
        static int Ftol(X87Ext v)
        {
            // Truncates toward zero, so 3.9 becomes 3 and -3.9 becomes -3. NaN, infinities and
            // values outside the long range give 0.
            if (!v.IsFinite) return 0; if (!(v.TruncateToInteger() >= long.MinValue)) return 0;
            if (!(v.TruncateToInteger() <= long.MaxValue)) return 0; return (int)(long)v.TruncateToInteger();
        }
        /// <summary>
        /// Dot product of the offset with one listener axis, rounded after each product and sum,
        /// returned as float.
        /// </summary>
        static float Axis(X87Ext dx, X87Ext dy, X87Ext dz, UEVector a)
            => R(R(R(dx * E(a.x)) + R(dy * E(a.y))) + R(dz * E(a.z))).ToFloat();

        /// <summary>(priority, volume, pan, Doppler) for one voice's live position —
        /// SetVolumeAndPan's FVector overload; Doppler only for an actor's ambient slot.</summary>
        public static UEGalaxyVoice Update(in UEAudioListener l, UEGalaxyConfig cfg,
                                           UEVector loc, float volume, float radius,
                                           bool stereoSound, bool ambientSlot, bool hasActor, UEVector velocity)
        {
            if (!l.Valid) throw new InvalidOperationException("Galaxy voice: frame listener not set");
            float priority = Priority(in l, loc, volume, radius);

            // SetVolumeAndPan(const FVector&): DstDist = (p - Coords.Origin) * Coords axes.
            BrushCoords c = l.Coords;
            X87Ext dox = R(E(loc.x) - E(c.Origin.x));
            X87Ext doy = R(E(loc.y) - E(c.Origin.y));
            X87Ext doz = R(E(loc.z) - E(c.Origin.z));
            // dX, dY and dZ are the sound's coordinates in the listener's frame.
            float dX = Axis(dox, doy, doz, c.X), dY = Axis(dox, doy, doz, c.Y), dZ = Axis(dox, doy, doz, c.Z);

            // SetVolumeAndPan(x,y,z): fpatan2(dX, |dZ|).
            X87Ext pz = E(dZ);
            // Bit 1 of Fcom's result marks the first operand as below the second, as the clamps
            // below also use it. Negating here makes pz equal to |dZ|.
            if ((X87Ext.Fcom(pz, E(0)) & 1) != 0) pz = -pz;
            float Angle = UEX87Transcendental.Fpatan(E(dX), pz).ToFloat();
            float range = R(E(radius) * X87Ext.From(NearFraction)).ToFloat();
            // The sum runs in Y, X, Z order and the two products in the inner sum are not rounded
            // separately. Both differ from Priority and are kept as written.
            X87Ext distD = R(R(E(dY) * E(dY) + E(dX) * E(dX)) + E(dZ) * E(dZ));
            float dist = distD.ToFloat();
            X87Ext distRoot = X87Ext.Sqrt64(X87Ext.From(distD.ToDouble()));

            // SetVolumeAndPan(x,y,z,r): slot = (int)(angle (scaled inside the near range) * PanScale + PanCenter).
            X87Ext angF = (X87Ext.Fcom(E(range) * E(range), E(dist)) & 65) == 0
                ? R(X87Ext.Div64(distRoot, E(range)) * E(Angle))
                : E(Angle);
            // If range² exceeds dist, the sound is inside the near range and the angle is scaled
            // by distRoot/range. For example, radius 1000 gives range 100, so a sound 50 away has
            // its angle halved. The slot is then trunc(angle * PanScale + 16383) clamped to
            // 0..32767, and a zero angle gives 16383.
            int slot = Clamp15(Ftol(R(R(angF * E(PanScale)) + E(PanCenter))));

            // SetVolumeAndPan(x,y,z,r,attenuate): volume = (1 - dist/r)*volume*32767.
            X87Ext vD = R(X87Ext.From(1.0) - X87Ext.Div64(distRoot, E(radius)));
            // Clamps to [0, 1], so a sound beyond the radius has volume 0.
            if ((X87Ext.Fcom(vD, X87Ext.From(0.0)) & 1) != 0) vD = X87Ext.From(0.0);
            else if ((X87Ext.Fcom(vD, X87Ext.From(1.0)) & 1) == 0) vD = X87Ext.From(1.0);
            // For example, distance 25, radius 100 and volume 1 give 0.75 * 32767 = 24575.25,
            // truncated to 24575.
            int vol = Clamp15(Ftol(R(R(vD * E(volume)) * E(Full))));

            // SetVolumeAndPan(bool, FVector&) tail.
            if (stereoSound) slot = 16384;                                    // D16_MAX/2
            // Order matters here. A stereo sound's 16384 reverses to 16383, and the rear-speaker
            // override that follows wins over both stereo and reversal.
            if (cfg.ReverseStereo) slot = 32767 - slot;                            // s16_MAX - sSlot
            // Negative-z path with surround: one shared pan for the rear speakers.
            if (dZ < 0f && cfg.UseSurround) slot = 49152;                          // D16_MAX + D16_MAX/2

            // Voices that are not an actor's ambient slot keep a ratio of 1.
            float doppler = 1f;
            if (hasActor && ambientSlot)
                doppler = Doppler(loc, l.Viewer, velocity, cfg.DopplerSpeed);

            return new UEGalaxyVoice(priority, vol, slot, doppler);
        }

        // FTOL then (value < 32767 ? value : 32767) then (value >= 0 ? ... : 0).
        static int Clamp15(int v) => v < 0 ? 0 : (v <= 32766 ? v : 32767);

        /// <summary>
        /// Projects the velocity onto the unit direction from viewer to actor and returns 1 -
        /// dot/speed, clamped to [0.5, 2]. For example, speed 1000 and a projected velocity of 500
        /// give 0.5.
        /// </summary>
        static float Doppler(UEVector actor, UEVector viewer, UEVector vel, float speed)
        {
            float dx = actor.x - viewer.x, dy = actor.y - viewer.y, dz = actor.z - viewer.z;
            double n2 = (double)dx * dx + (double)dy * dy + (double)dz * dz;
            float lx = 0f, ly = 0f, lz = 0f;   // direction stays zero below the (float)1e-8 threshold
            if (!(n2 < 1.0e-8f)) { double rl = 1.0 / System.Math.Sqrt(n2); lx = (float)(rl * dx); ly = (float)(rl * dy); lz = (float)(rl * dz); }
            double dot = (double)lz * vel.z + (double)ly * vel.y + (double)lx * vel.x;
            double ratio = 1.0 - dot / speed;
            // A NaN ratio, such as from speed 0 with dot 0, fails both tests and becomes 2.
            if (ratio < 0.5) ratio = 0.5; else if (!(ratio < 2.0)) ratio = 2.0;
            return (float)ratio;
        }

        /// <summary>Integer square root of i * 32767^2 scaled by the exact double 1/32767,
        /// built once for all 32768 entries.</summary>
        public static int PanTable(int i)
        {
            // Built once, and later calls index the stored table. An index outside 0..32767
            // throws.
            if (_panTable == null)
            {
                // Splits the double into its integer mantissa, with the implicit bit restored, and
                // the shift that scales it back. Multiplying and shifting then reproduces exact
                // floor multiplication by that double.
                long bits = BitConverter.DoubleToInt64Bits(3.051850947599719e-05);
                long mantissa = (bits & 0xFFFFFFFFFFFFFL) | 0x10000000000000L;
                int shift = 1075 - (int)((bits >> 52) & 0x7FF);
                ushort[] table = new ushort[32768];
                for (int k = 0; k < table.Length; k++)
                {
                    // BigInteger is needed because k * 32767² * mantissa exceeds 64 bits. The
                    // right shift floors the product, so k = 1 gives about 32767 and a root of
                    // 181.
                    long scaled = (long)((System.Numerics.BigInteger)k * 32767 * 32767 * mantissa >> shift);
                    // Math.Sqrt only estimates the root. The two loops correct it to the exact
                    // integer floor root, which double rounding can miss by one for large values.
                    long root = (long)System.Math.Sqrt(scaled);
                    while ((root + 1) * (root + 1) <= scaled) root++;
                    while (root * root > scaled) root--;
                    // Roots stay near 32767 at most, so they fit in a ushort.
                    table[k] = (ushort)root;
                }
                _panTable = table;
            }
            return _panTable[i];
        }

        /// <summary>
        /// The product is formed in double before truncation, for example 22050 * 1 * 1 gives
        /// 22050.
        /// </summary>
        public static int Frequency(int sampleRate, float pitch, float doppler)
            => UELevelRuntime.Ftol((double)sampleRate * (double)pitch * doppler);

        /// <summary>
        /// Uses the same base as AmbientVolume, without its doubling or light modulation.
        /// </summary>
        public static float AmbientStartVolume(UEObject a, UEGalaxyConfig cfg) => AmbientBase(a, cfg).ToFloat();

        // SoundVolume * AmbientFactor / 255.
        static X87Ext AmbientBase(UEObject a, UEGalaxyConfig cfg)
            => R(R(X87Ext.From((int)UEValue.AsByte(a.GetProp(PK.SoundVolume))) * E(cfg.AmbientFactor)) * X87Ext.From(InvByte));

        /// <summary>
        /// Byte 0 gives 25 and byte 255 gives 6400.
        /// </summary>
        public static float AmbientRadius(UEObject a) => (UEValue.AsByte(a.GetProp(PK.SoundRadius)) + 1) * 25f;

        /// <summary>
        /// Compares squared distance, summed in z, y, x order, with the squared radius.
        /// </summary>
        public static bool AmbientInRange(UEVector loc, UEVector at, float radius)
        {
            X87Ext dx = R(E(loc.x) - E(at.x));
            X87Ext dy = R(E(loc.y) - E(at.y));
            X87Ext dz = R(E(loc.z) - E(at.z));
            X87Ext dot = R(R(R(dz * dz) + R(dy * dy)) + R(dx * dx));
            X87Ext r = E(radius);
            // Bit 1 clear means r² is not below the squared distance, so a sound exactly on the
            // boundary counts as in range.
            return (X87Ext.Fcom(R(r * r), dot) & 1) == 0;
        }

        /// <summary>
        /// The byte is divided by 64, so a byte of 64 gives pitch 1.0.
        /// </summary>
        public static float AmbientPitch(UEObject a) => (float)(UEValue.AsByte(a.GetProp(PK.SoundPitch)) * 0.015625);

        /// <summary>Ambient volume, modulated by the actor's light brightness and light
        /// animation when it has a light type; clamped to [0, 1] then.</summary>
        public static float AmbientVolume(UEObject a, UEGalaxyConfig cfg, bool realtime, float[] randomBase)
        {
            X87Ext baseVolume = AmbientBase(a, cfg);
            float doubled = R(baseVolume + baseVolume).ToFloat();
            int lightType = UEValue.AsByte(a.GetProp(PK.LightType));
            // With no light type, the doubled base is returned without the [0, 1] clamp.
            if (lightType == 0) return doubled;
            float lit = R(R(X87Ext.From((int)UEValue.AsByte(a.GetProp(PK.LightBrightness))) * E(doubled)) * X87Ext.From(InvByte)).ToFloat();
            // Outside realtime, effect 1 is used in place of the light type. Effects of 10 and
            // above skip modulation and keep the brightness-scaled value.
            int effect = realtime ? lightType : 1;
            if (effect < 10)
                lit = WorldFrameProjector.LightAnim.ModulatePc64(effect, UEValue.AsByte(a.GetProp(PK.LightPeriod)),
                    UEValue.AsByte(a.GetProp(PK.LightPhase)), a.ObjectId, lit,
                    UEValue.AsFloat((a.GetProp(PK.Level) as UEObject)?.GetProp(PK.TimeSeconds)), randomBase, a);
            // A NaN value fails the first test and becomes 0.
            if (!(lit >= 0f)) lit = 0f;
            else if (!(lit < 1f)) lit = 1f;
            return lit;
        }
    }
}
