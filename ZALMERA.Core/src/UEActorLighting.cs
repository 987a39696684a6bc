/*
 * Picks, for each actor drawn in each view, a small set of nearby lights, then turns those lights
 * into per-vertex colours. UEActorLights.Update calls BeginFrame once per frame, which rebuilds
 * the light pool from the actor snapshots. It then calls Gather through Add for every (actor,
 * view) pair. Gather tries candidates in this order: the actor's cached lights, the leaf chain,
 * then the dispatched ids. It scores them by distance and brightness, sorts them, and applies a
 * threshold, a cap and line of sight. It fades per-light counters and caches the survivors per
 * actor. LightPoints and VertexLight later turn the exported lights into RGB values.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Per-actor light gathering and per-vertex light evaluation.
/// </summary>
public sealed class UEActorLighting {
    /// <summary>
    /// Length of every Set.Lights array and upper bound on the lights one Gather writes.
    /// </summary>
    public const int ExportCap = 256;
    /// <summary>
    /// Most lights remembered per actor from one frame to the next.
    /// </summary>
    public const int CacheCap = 16;

    /// <summary>
    /// Incremented by each BeginFrame; invalidates the index in CandidateOrder and staggers the
    /// line-of-sight traces.
    /// </summary>
    private int _lightFrame;
    /// <summary>
    /// Amount a fade counter moves per frame, kept in 1..255 by BeginFrame.
    /// </summary>
    private int _fadeRate;
    private bool _fadeSeeded;
    private double _lastViewportSeconds;

    /// <summary>
    /// Diagnostic counters; this class only ever increments them.
    /// </summary>
    public int LosCalls;
    public int LosBlocked;
    public int Attached;
    public int RejectedCap;
    public int RejectedThreshold;
    public int RejectedLos;
    public int LeafUnknown;
    public int RejectedSpecial;
    public int Gated;
    public int MovableNoLos;

    public IReadOnlyList<Source> Lights => _lights;
    public ValueTuple<float, float, float> LevelAmbient { get; private set; }
    public bool ViewLitFrame => _viewLit;
    public int FadeRate => _fadeRate;

    /// <summary>
    /// Binds the BSP leaf chain and the light exports it indexes; resets the leaf cache and
    /// rebuilds the light pool.
    /// </summary>
    public void SetLeafChain(int[] leafPermeating, int[] lightExports) {
        _leafPermeating = leafPermeating;
        _lightExports = lightExports;
        // The leaf cache is invalidated through this sentinel, so the next EnsureLeaf rebuilds it
        // whatever leaf it gets.
        _leafFor = int.MinValue;
        _leafLights.Clear();
        _leafChain.Clear();
        _pool = null;
        // With no exports, _pool stays null, CandidateOrder returns null and Gather scans every
        // light in pool order.
        if (lightExports == null) {
            return;
        }
        _pool = new HashSet<int>();
        foreach (int e in lightExports) {
            // Zero ends a chain, so it is never a light.
            if (e != 0) {
                _pool.Add(e);
            }
        }
    }

    private int _leafFor = int.MinValue;

    /// <summary>Light exports listed in the current leaf's chain.</summary>
    private readonly HashSet<int> _leafLights = new();

    /// <summary>The same exports in chain order.</summary>
    private readonly List<int> _leafChain = new();

    /// <summary>
    /// Rebuilds the leaf sets only when the leaf changes; unbound tables or an out-of-range leaf
    /// leave them empty. Example: _leafPermeating[3] = 10 and _lightExports[10..12] = {7, 9, 0}
    /// give the chain [7, 9].
    /// </summary>
    private void EnsureLeaf(int leaf) {
        if (leaf == _leafFor) {
            return;
        }
        _leafFor = leaf;
        _leafLights.Clear();
        _leafChain.Clear();
        if (_leafPermeating == null || _lightExports == null || leaf < 0 || leaf >= _leafPermeating.Length) {
            return;
        }
        int at = _leafPermeating[leaf];
        // A negative start means the leaf lists no lights.
        if (at < 0) {
            return;
        }
        // 0-terminated.
        for (int i = at; i < _lightExports.Length && _lightExports[i] != 0; i++) {
            _leafLights.Add(_lightExports[i]);
            _leafChain.Add(_lightExports[i]);
        }
    }

    private int[] _leafPermeating, _lightExports;

    /// <summary>
    /// Reused by every call; CandidateOrder returns this list itself, so callers must finish with
    /// it before the next call.
    /// </summary>
    private readonly List<(int Index, int Pass)> _order = new();
    private readonly Dictionary<int, int> _indexByObject = new();
    private readonly Dictionary<int, List<int>> _byExport = new();
    /// <summary>
    /// The _lightFrame for which _indexByObject and _byExport were last built.
    /// </summary>
    private int _indexedFrame = -1;

    /// <summary>
    /// The order candidates are tested in: the actor's cached lights, then the lights of the
    /// leaf's chain, then the dispatched lights. Null when no light pool is bound.
    /// </summary>
    private List<(int Index, int Pass)> CandidateOrder(List<(int ObjectId, int Counter)> cached, int[] dispatched) {
        if (_pool == null) {
            return null;
        }
        // The maps are rebuilt once per frame because _lights only changes in BeginFrame. Lists
        // are cleared rather than removed so their storage is reused, and stale exports keep empty
        // lists.
        if (_indexedFrame != _lightFrame) {
            _indexedFrame = _lightFrame;
            foreach (List<int> list in _byExport.Values) {
                list.Clear();
            }
            _indexByObject.Clear();
            for (int i = 0; i < _lights.Count; i++) {
                _indexByObject[_lights[i].ObjectId] = i;
                int export = _lights[i].ExportIndex;
                if (!_byExport.TryGetValue(export, out List<int> list)) {
                    _byExport[export] = list = new List<int>();
                }
                list.Add(i);
            }
        }
        _order.Clear();
        // One light can appear in several passes; Gather keeps only its first entry through
        // _taken, so the cached pass wins.
        foreach ((int objectId, _) in cached) {
            if (_indexByObject.TryGetValue(objectId, out int index)) {
                _order.Add((index, 0));
            }
        }
        // Every light carrying a chained export is added, so one export can yield several entries.
        foreach (int export in _leafChain) {
            if (_byExport.TryGetValue(export, out List<int> list)) {
                foreach (int index in list) {
                    _order.Add((index, 1));
                }
            }
        }
        if (dispatched != null) {
            foreach (int objectId in dispatched) {
                if (_indexByObject.TryGetValue(objectId, out int index)) {
                    _order.Add((index, 2));
                }
            }
        }
        return _order;
    }

    /// <summary>
    /// Iterative quicksort using an explicit stack. The middle element is swapped to lo and serves
    /// as the pivot. The larger side is pushed and the smaller side continues in the loop. Ranges
    /// of eight or fewer are finished by selection, each pass moving the lowest remaining score to
    /// the end. Equal scores end in no guaranteed order.
    /// </summary>
    private static void SortScoresDescending(List<Cand> list) {
        // Never returns 0: a tie counts as x ranking after y.
        static int Cmp(Cand x, Cand y) => x.Score <= y.Score ? 1 : -1;

        void Swap(int m, int n) {
            (list[m], list[n]) = (list[n], list[m]);
        }

        int count = list.Count;
        if (count < 2) {
            return;
        }
        Stack<(int Lo, int Hi)> ranges = new();
        ranges.Push((0, count - 1));
        while (ranges.Count > 0) {
            (int lo, int hi) = ranges.Pop();
            while (true) {
                int size = hi - lo + 1;
                if (size <= 8) {
                    while (hi > lo) {
                        int pick = lo;
                        for (int k = lo + 1; k <= hi; k++) {
                            if (Cmp(list[k], list[pick]) > 0) {
                                pick = k;
                            }
                        }
                        Swap(pick, hi--);
                    }
                    break;
                }
                Swap(lo + size / 2, lo);
                int left = lo;
                int right = hi + 1;
                while (true) {
                    // The left index skips elements scoring above the pivot; the right index then
                    // retreats past those scoring at or below it.
                    if (++left <= hi && Cmp(list[left], list[lo]) <= 0) {
                        continue;
                    }
                    do {
                        right--;
                    } while (right > lo && Cmp(list[right], list[lo]) >= 0);
                    if (left > right) {
                        break;
                    }
                    Swap(left, right);
                }
                // The pivot lands at right, so [lo, right-1] holds higher scores and [left, hi]
                // holds lower or equal ones.
                Swap(lo, right);
                if (right - 1 - lo >= hi - left) {
                    if (lo + 1 < right) {
                        ranges.Push((lo, right - 1));
                    }
                    if (hi <= left) {
                        break;
                    }
                    lo = left;
                } else {
                    if (hi > left) {
                        ranges.Push((left, hi));
                    }
                    if (lo + 1 >= right) {
                        break;
                    }
                    hi = right - 1;
                }
            }
        }
    }

    /// <summary>
    /// Export index and score of each candidate of the last gather, in sorted order.
    /// </summary>
    public IEnumerable<(int Export, int Score)> LastCandidates {
        // Includes rejected candidates too. It reads _lights by index, so it only matches the pool
        // until the next BeginFrame.
        get {
            foreach (Cand c in _cand) {
                yield return (_lights[c.Index].ExportIndex, c.Score);
            }
        }
    }

    /// <summary>
    /// Returns how many lights were written to into. It depends on BeginFrame having run for this
    /// frame, which sets the pool, _viewLit and _fadeRate. Between calls it keeps the actor's
    /// cached lights and counters.
    /// </summary>
    public int Gather(int actorId, UEVector location, int leaf, bool specialLit, bool unlit,
        Func<UEVector, UEVector, bool> lineClear, Exported[] into, int[] dispatched = null) {
        // This is counted before the gate, so a gated actor with a negative leaf still counts
        // here.
        if (_pool != null && leaf < 0) {
            LeafUnknown++;
        }
        // A gated actor returns 0 without touching its cache. Leaves below -1 are not gated;
        // EnsureLeaf just gives them an empty chain.
        if (unlit || leaf == -1 || (_leafPermeating != null && _leafPermeating.Length == 0) || !_viewLit) {
            Gated++;
            return 0;
        }
        EnsureLeaf(leaf);
        // A cold actor has no cache entry yet. Every line of sight is traced for it, and any light
        // it keeps starts fully faded in.
        bool cold = !_cache.TryGetValue(actorId, out List<(int ObjectId, int Counter)> cached);
        if (cold) {
            _cache[actorId] = cached = new List<(int ObjectId, int Counter)>();
        }
        _counter.Clear();
        foreach ((int objectId, int counter) in cached) {
            _counter[objectId] = counter;
        }
        _cand.Clear();
        List<(int Index, int Pass)> order = CandidateOrder(cached, dispatched);
        _taken.Clear();
        // Without a pool, every light is scanned with pass -1.
        int total = order?.Count ?? _lights.Count;
        for (int i = 0; i < total; i++) {
            int index = order != null ? order[i].Index : i;
            int pass = order != null ? order[i].Pass : -1;
            // After 120 candidates the loop stops at the next leaf-chain or dispatched entry.
            // Cached entries come first, so all of them are always tried.
            if (pass > 0 && _cand.Count >= 120) {
                break;
            }
            Source light = _lights[index];
            if (_taken.Contains(light.ObjectId)) {
                continue;
            }
            if (light.SpecialLit != specialLit) {
                RejectedSpecial++;
                continue;
            }
            float dx = light.Position.x - location.x;
            float dy = light.Position.y - location.y;
            float dz = light.Position.z - location.z;
            float distSq = dz * dz + dy * dy + dx * dx;
            // The negated comparison also rejects NaN. A light exactly at its radius is out of
            // range.
            if (!(light.Radius * light.Radius > distSq)) {
                continue;
            }
            float dist = FogMap.FastSqrt(distSq);
            _taken.Add(light.ObjectId);
            // A new leaf-chain light starts at 0 and fades in, while a dispatched one starts at
            // 255. With no pool, an uncached light starts at 0 if its export is in the current
            // leaf chain and at 255 otherwise. Example score: dist = half the radius and
            // Brightness 64 give (1 - 0.5) * 64 * 1024 = 32768.
            if (pass == 1) {
                _counter[light.ObjectId] = 0;
            } else if (pass == 2) {
                _counter[light.ObjectId] = 255;
            } else if (pass < 0 && !_counter.ContainsKey(light.ObjectId)) {
                _counter[light.ObjectId] = _leafLights.Contains(light.ExportIndex) ? 0 : 255;
            }
            _cand.Add(new Cand {
                Index = index,
                Score = (int)MathF.Round((1f - dist / light.Radius) * light.Brightness * 1024f, MidpointRounding.ToEven)
            });
        }
        // Later loops rely on descending order: the threshold comes from the first light kept, and
        // the cache favours the strongest lights.
        SortScoresDescending(_cand);
        // The scratch array only grows, never shrinks.
        if (_keep.Length < _cand.Count) {
            _keep = new bool[_cand.Count];
        }
        int attached = 0;
        int attachedStatic = 0;
        // Stays -1 until a light is kept, then becomes one eighth of that light's score. Example:
        // the first kept score is 32768, so the threshold is 4096 and a later score of 4000 is
        // rejected.
        int threshold = -1;
        for (int i = 0; i < _cand.Count; i++) {
            Source light = _lights[_cand[i].Index];
            int counter = _counter[light.ObjectId];
            int score = _cand[i].Score;
            // A non-static light is refused once three lights of any kind are kept. A static light
            // is refused only once three static lights are kept.
            int used = light.Static ? attachedStatic : attached;
            bool keep;
            if (score < threshold) {
                keep = false;
                RejectedThreshold++;
            } else if (used > 2) {
                keep = false;
                RejectedCap++;
            } else if (!light.Static && light.Movable) {
                keep = true;
                Attached++;
                MovableNoLos++;
            } else if (!LineOfSight(in light, cold, counter, location, lineClear)) {
                keep = false;
                RejectedLos++;
            } else {
                keep = true;
                Attached++;
                if (cold) {
                    counter = 255;
                }
            }
            if (keep) {
                // The low bit records visibility for LineOfSight's skipped frames. Example with a
                // fade rate of 64: a kept counter of 100 becomes 164 | 1 = 165, and a rejected one
                // becomes 36 & ~1 = 36.
                counter = Math.Min(counter + _fadeRate, 255) | 1;
                if (threshold == -1) {
                    threshold = score / 8;
                }
                attached++;
                if (light.Static) {
                    attachedStatic++;
                }
            } else {
                counter = Math.Max(counter - _fadeRate, 0) & ~1;
            }
            _counter[light.ObjectId] = counter;
            // A rejected light is still exported while its counter is above zero, so it fades out
            // instead of vanishing.
            _keep[i] = keep || counter > 0;
        }
        // The cache is rebuilt in score order from this gather's in-range candidates with counters
        // above 1. Lights that fell out of range drop out of it.
        cached.Clear();
        for (int i = 0; i < _cand.Count && cached.Count < CacheCap; i++) {
            int objectId = _lights[_cand[i].Index].ObjectId;
            if (_counter[objectId] > 1) {
                cached.Add((objectId, _counter[objectId]));
            }
        }
        int count = 0;
        for (int i = 0; i < _cand.Count && count < ExportCap && count < into.Length; i++) {
            if (!_keep[i]) {
                continue;
            }
            Source light = _lights[_cand[i].Index];
            // The actor's own light is not exported, but it has already used up a cap slot and may
            // have set the threshold.
            if (light.ObjectId == actorId) {
                continue;
            }
            // The factor is close to 1/255, so a counter of 255 gives full colour and 128 gives
            // about 0.502.
            float fade = _counter[light.ObjectId] * 0.003921569f;
            into[count++] = new Exported {
                Position = light.Position,
                Radius = light.Ambient ? -light.Radius : light.Radius,
                RadiusInner = light.RadiusInner,
                R = light.R * fade,
                G = light.G * fade,
                B = light.B * fade,
                ExportIndex = light.ExportIndex,
                ObjectId = light.ObjectId,
                Dark = light.Dark
            };
        }
        return count;
    }

    /// <summary>
    /// Starts a light frame: advances the frame counter that staggers the visibility traces, reads
    /// the view's lighting gate, sets the fade step from the viewport time since the last frame
    /// (a full step on the first), the level ambient from zone 0, and rebuilds the light pool from
    /// the frame's live actors with a light type. A light's colour is its HSV colour times the
    /// level brightness and its per-frame type multiplier, negated for a dark light; its inner
    /// radius is RadiusInner/256 of its world radius.
    /// </summary>
    public void BeginFrame(UELevelRuntime rt, IReadOnlyList<ActorSnapshot> actors, double viewportSeconds,
        float levelBrightness) {
        _lightFrame++;
        _viewLit = ViewLit(rt);
        if (!_fadeSeeded) {
            _fadeRate = 255;
            _fadeSeeded = true;
        } else {
            // A light fades fully in or out over a quarter of a second.
            double step = (viewportSeconds - _lastViewportSeconds) * 4.0 * 255.0;
            // Example: a 1/60 s frame gives 0.01667 * 1020 = 17. A gap of a quarter second or more
            // gives 255, and a gap at or below 1, including NaN, gives 1.
            _fadeRate = step >= 255.0 ? 255 : step <= 1.0 || double.IsNaN(step) ? 1 : (int)step;
        }
        _lastViewportSeconds = viewportSeconds;
        (int h, int s, int b) = rt.ZoneAmbientHSB(0);
        LevelAmbient = FGetHSV(h, s, b);
        _lights.Clear();
        if (actors == null) {
            return;
        }
        foreach (ActorSnapshot a in actors) {
            LightState l = a.Light;
            if (a.Destroyed || l.Type == 0) {
                continue;
            }
            UEVector c = SurfLightmap.FGetHSV(l.Hue, l.Saturation, l.Brightness);
            // The sign flip makes a dark light subtract in VertexLight.
            float k = levelBrightness * l.Scale * (l.Dark ? -1f : 1f);
            _lights.Add(new Source {
                Position = a.Location,
                Radius = l.WorldRadius,
                RadiusInner = l.WorldRadius * l.RadiusInner * (1f / 256f),
                R = c.x * k,
                G = c.y * k,
                B = c.z * k,
                ObjectId = a.ObjectId,
                ExportIndex = a.ExportIndex,
                Brightness = l.Brightness,
                Ambient = l.Source == 2,
                NonIncidence = l.Effect == 13,
                Static = l.Static,
                NoDelete = l.NoDelete,
                DynamicLight = l.DynamicLight,
                SpecialLit = l.SpecialLit,
                Movable = l.Movable,
                Dark = l.Dark
            });
        }
    }

    /// <summary>
    /// Wraps SingleLineCheck, passing its arguments as they stand, into a predicate that is true
    /// when the trace is not blocked.
    /// </summary>
    public static Func<UEVector, UEVector, bool> BspLineClear(UELevelRuntime rt, UEInterpreter interp) {
        return (from, to) => !rt.SingleLineCheck(interp, null, null, from, to, default(UEVector), 4).Blocked;
    }

    /// <summary>
    /// For a warm actor, a light is traced only on frames where the low four bits of key XOR
    /// _lightFrame are zero, about one frame in sixteen. Otherwise the low bit of its counter from
    /// the last gather is reused. Example: key 0x25 with frame 0x35 gives 0x10 &amp; 15 = 0, so it
    /// traces. Cold actors always trace.
    /// </summary>
    private bool LineOfSight(in Source light, bool cold, int counter, UEVector location,
        Func<UEVector, UEVector, bool> lineClear) {
        int key = light.ExportIndex != 0 ? light.ExportIndex : light.ObjectId;
        if (!cold && ((key ^ _lightFrame) & 15) != 0) {
            return (counter & 1) != 0;
        }
        LosCalls++;
        float dx = location.x - light.Position.x;
        float dy = location.y - light.Position.y;
        float dz = location.z - light.Position.z;
        // A point within 1e-12 squared distance of the light counts as clear without a trace.
        bool clear = dx * dx + dy * dy + dz * dz <= 1e-12f || lineClear(light.Position, location);
        if (!clear) {
            LosBlocked++;
        }
        return clear;
    }

    /// <summary>
    /// Starts from the zone ambient times 2 * scaleGlow, plus glow. It then adds falloff *
    /// incidence * colour for each of the first count lights and saturates each channel. An ambient
    /// light (negative radius) gets incidence 1 and a direction along the normal scaled by its
    /// distance.
    /// </summary>
    public static ValueTuple<float, float, float> VertexLight(UEVector p, UEVector n, UEVector eye,
        Exported[] lights, int count, ValueTuple<float, float, float> zoneAmbient, float scaleGlow,
        float glow, float specK, float specC, bool glossy) {
        float scale = 2f * scaleGlow;
        float r = zoneAmbient.Item1 * scale + glow;
        float g = zoneAmbient.Item2 * scale + glow;
        float b = zoneAmbient.Item3 * scale + glow;
        float ex = p.x - eye.x;
        float ey = p.y - eye.y;
        float ez = p.z - eye.z;
        float eyeDistSq = ex * ex + ey * ey + ez * ez;
        for (int i = 0; i < count; i++) {
            Exported light = lights[i];
            float lx = light.Position.x - p.x;
            float ly = light.Position.y - p.y;
            float lz = light.Position.z - p.z;
            float distSq = lx * lx + ly * ly + lz * lz;
            float dist = FogMap.FastSqrt(distSq);
            float dirX, dirY, dirZ, incidence;
            if (light.Radius < 0f) {
                incidence = 1f;
                dirX = dist * n.x;
                dirY = dist * n.y;
                dirZ = dist * n.z;
            } else {
                dirX = lx;
                dirY = ly;
                dirZ = lz;
                incidence = (ly * n.y + lz * n.z + lx * n.x) / dist;
            }
            if (glossy) {
                // Reshapes incidence: 1 becomes 2.5, 0.5 becomes 0.75, and 0 becomes -0.5, which
                // the next clamp turns into 0.
                incidence = (incidence + 1f) * (incidence + 1f) - 1.5f;
            }
            incidence = scale * incidence;
            if (incidence < 0f) {
                incidence = 0f;
            }
            if (specK > 0f) {
                // Reflects the light direction about the normal (d - 2(d·n)n) and compares it with
                // the eye-to-point vector. For a unit normal, spec is the squared cosine between
                // them minus specC, and it is added only when positive.
                float dot = dirY * n.y + dirZ * n.z + dirX * n.x;
                dot += dot;
                float rx = dirX - n.x * dot;
                float ry = dirY - n.y * dot;
                float rz = dirZ - n.z * dot;
                float reflectDotEye = rx * ex + rz * ez + ry * ey;
                if (reflectDotEye > 0f) {
                    float spec = reflectDotEye / (distSq * eyeDistSq) * reflectDotEye - specC;
                    if (spec > 0f) {
                        incidence = specK * spec + incidence;
                    }
                }
            }
            if (incidence > 0f) {
                float radius = Math.Abs(light.Radius);
                // Falloff is (radius - dist) / max(span, 1), capped at 1, so points inside
                // RadiusInner get full weight. Example: radius 1000, inner 250, dist 400 gives 600
                // / 750 = 0.8.
                float span = radius - light.RadiusInner;
                float invSpan = 1f / (span > 1f ? span : 1f);
                float falloff = (radius - dist) * invSpan;
                if (!(1f > falloff)) {
                    falloff = 1f;
                }
                float weight = falloff * incidence;
                r = weight * light.R + r;
                g = weight * light.G + g;
                b = weight * light.B + b;
                // After a dark light subtracts, the running sums are clamped at zero.
                if (light.Dark) {
                    if (r < 0f) {
                        r = 0f;
                    }
                    if (g < 0f) {
                        g = 0f;
                    }
                    if (b < 0f) {
                        b = 0f;
                    }
                }
            }
        }
        return (Saturate(r), Saturate(g), Saturate(b));
    }

    private static float Saturate(float v) {
        // Compares raw bit patterns, so any value with the sign bit set, any value at or above 1,
        // and NaN all return 1. Only +0 up to just below 1 pass through.
        if (BitConverter.SingleToUInt32Bits(v) >= 0x3F800000u) {
            return 1f;
        }
        return v;
    }

    public static ValueTuple<float, float> SpecularCoefficients(float scaleGlow, float specularGlow, int specularWidth) {
        // The factor is about 1/170. Example: width 85 gives c = 0.5² = 0.25 and K = specularGlow
        // * 2 / 0.5625. When 2 * scaleGlow equals 1.4f exactly, K is fixed at 6.
        float c = 1f - specularWidth * 0.005882353f;
        c *= c;
        return (scaleGlow * 2f == 1.4f ? 6f : specularGlow * 2f / ((1f - c) * (1f - c)), c);
    }

    private static ValueTuple<float, float, float> FGetHSV(int h, int s, int b) {
        UEVector v = SurfLightmap.FGetHSV(h, s, b);
        return (v.x, v.y, v.z);
    }

    /// <summary>
    /// Computes 0.25 plus 0.2 times Fsin of eight times the viewport seconds, passing each
    /// intermediate through X87Ext.Round24.
    /// </summary>
    internal static float Glow255(double viewportSeconds) {
        static X87Ext R(X87Ext v) => X87Ext.Round24(v);
        return R(R(UEX87Transcendental.Fsin(R(X87Ext.From(viewportSeconds * 8d))) * X87Ext.From(0.20000000298023224))
            + X87Ext.From(0.25)).ToFloat();
    }

    /// <summary>
    /// AmbientGlow 255 pulses with time, and other values scale by about 1/255. An unlit actor
    /// keeps K = C = 0 and Glossy false, so VertexLight adds no specular.
    /// </summary>
    public static ActorInputs Inputs(in ActorSnapshot a, ValueTuple<int, int, int> zoneAmbientHsb, double viewportSeconds) {
        ActorInputs inputs = new() {
            Amb = FGetHSV(zoneAmbientHsb.Item1, zoneAmbientHsb.Item2, zoneAmbientHsb.Item3),
            Glow = a.AmbientGlow == 255 ? Glow255(viewportSeconds) : a.AmbientGlow * 0.003921569f
        };
        if (!a.Unlit) {
            (inputs.K, inputs.C) = SpecularCoefficients(a.ScaleGlow, a.SpecularGlow, a.SpecularWidth);
            inputs.Glossy = a.ScaleGlow == 0.7f;
        }
        return inputs;
    }

    /// <summary>
    /// Sums the unnormalised cross product of each triangle into its three points, so larger
    /// triangles weigh more and the winding sets the direction. It then normalises each sum, adding
    /// 0.001 under the root so a zero sum stays finite. Only the first np entries are cleared, so
    /// every referenced point must lie below np.
    /// </summary>
    public static void PointNormals(UERawSkeletalMesh raw, UEVector[] pts, int np, UEVector[] N) {
        Array.Clear(N, 0, np);
        for (int t = 0; t < raw.numTris; t++) {
            int i0 = raw.wedgeVertex[raw.triWedge[t * 3]];
            int i1 = raw.wedgeVertex[raw.triWedge[t * 3 + 1]];
            int i2 = raw.wedgeVertex[raw.triWedge[t * 3 + 2]];
            UEVector p0 = pts[i0];
            UEVector p1 = pts[i1];
            UEVector p2 = pts[i2];
            float ax = p1.x - p0.x;
            float ay = p1.y - p0.y;
            float az = p1.z - p0.z;
            float bx = p2.x - p0.x;
            float by = p2.y - p0.y;
            float bz = p2.z - p0.z;
            float nx = ay * bz - az * by;
            float ny = az * bx - ax * bz;
            float nz = ax * by - ay * bx;
            N[i0] = new UEVector(N[i0].x + nx, N[i0].y + ny, N[i0].z + nz);
            N[i1] = new UEVector(N[i1].x + nx, N[i1].y + ny, N[i1].z + nz);
            N[i2] = new UEVector(N[i2].x + nx, N[i2].y + ny, N[i2].z + nz);
        }
        for (int i = 0; i < np; i++) {
            UEVector v = N[i];
            float inv = SurfLightmap.GMathRsqrt(v.z * v.z + v.y * v.y + v.x * v.x + 0.001f);
            N[i] = new UEVector(inv * v.x, inv * v.y, inv * v.z);
        }
    }

    public static bool UnlitFlag(in ActorSnapshot a, bool viewLit) {
        // Zone 0 counts as unlit.
        return a.Unlit || a.ZoneNumber == 0 || !viewLit;
    }

    public static float UnlitColor(in ActorSnapshot a) {
        // The factor is 1/256. Example: ScaleGlow 1 and AmbientGlow 64 give 0.5 + 0.25 = 0.75, and
        // the result is clamped to [0, 1].
        float c = a.ScaleGlow * 0.5f + a.AmbientGlow * 0.00390625f;
        if (c < 0f) {
            return 0f;
        }
        if (c > 1f) {
            return 1f;
        }
        return c;
    }

    /// <summary>
    /// Writes RGB triples to L, which therefore needs at least 3 * np entries. Unlit actors get one
    /// grey for every point.
    /// </summary>
    public static void LightPoints(in ActorSnapshot a, in ActorInputs inputs, UEVector[] pts, UEVector[] N, int np,
        Exported[] lights, int count, UEVector eye, float[] L, bool unlit) {
        ValueTuple<float, float, float> amb = inputs.Amb;
        if (unlit) {
            float c = UnlitColor(in a);
            for (int i = 0; i < np; i++) {
                L[i * 3] = c;
                L[i * 3 + 1] = c;
                L[i * 3 + 2] = c;
            }
            return;
        }
        for (int i = 0; i < np; i++) {
            (float r, float g, float b) = VertexLight(pts[i], N[i], eye, lights, count, amb, a.ScaleGlow,
                inputs.Glow, inputs.K, inputs.C, inputs.Glossy);
            L[i * 3] = r;
            L[i * 3 + 1] = g;
            L[i * 3 + 2] = b;
        }
    }

    public static bool ViewLit(UELevelRuntime rt) {
        // Throws when there is no local player. The view is lit only when RendMap is 5 and client
        // lighting is not switched off.
        UEObject player = rt.LocalPlayer ?? throw new InvalidOperationException(
            "actor light: no Viewport->Actor (LocalPlayer) — nothing to read the RendMap gate from");
        return UEValue.ToInt(player.GetProp(PK.RendMap)) == 5 && !UEViewportStartup.ClientNoLighting(rt.Config);
    }

    private readonly List<Source> _lights = new();

    /// <summary>
    /// Cached lights and counters per actor id, kept across frames. Nothing in this class removes
    /// an actor's entry.
    /// </summary>
    private readonly Dictionary<int, List<(int ObjectId, int Counter)>> _cache = new();

    /// <summary>
    /// Per-light fade counter of the current gather, keyed by object id.
    /// </summary>
    private readonly Dictionary<int, int> _counter = new();

    /// <summary>
    /// Light exports of the level; null when no light exports were bound.
    /// </summary>
    private HashSet<int> _pool;

    private bool _viewLit = true;

    /// <summary>
    /// Scratch state for Gather, reused on every call.
    /// </summary>
    private readonly List<Cand> _cand = new();
    private readonly HashSet<int> _taken = new();
    private bool[] _keep = new bool[64];

    public struct ActorInputs {
        public ValueTuple<float, float, float> Amb;
        public float Glow;
        public float K;
        public float C;
        public bool Glossy;
    }

    private struct Cand {
        public int Index;
        public int Score;
    }

    /// <summary>
    /// A negative Radius marks an ambient light.
    /// </summary>
    public struct Exported {
        public UEVector Position;
        public float Radius;
        public float RadiusInner;
        public float R;
        public float G;
        public float B;
        public int ExportIndex;
        public int ObjectId;
        public bool Dark;
    }

    /// <summary>
    /// R, G and B already include the level brightness, the type scale and the dark sign.
    /// </summary>
    public struct Source {
        public UEVector Position;
        public float Radius;
        public float RadiusInner;
        public float R;
        public float G;
        public float B;
        public int ObjectId;
        public int ExportIndex;
        public int Brightness;
        public bool Ambient;
        public bool NonIncidence;
        public bool Static;
        public bool NoDelete;
        public bool DynamicLight;
        public bool SpecialLit;
        public bool Movable;
        public bool Dark;
    }
}

/// <summary>Per-actor, per-view light sets for rendering.</summary>
public sealed class UEActorLights {
    /// <summary>
    /// Pooled and reused across frames; Lights always holds ExportCap entries, of which Count are
    /// valid.
    /// </summary>
    public sealed class Set {
        public readonly UEActorLighting.Exported[] Lights = new UEActorLighting.Exported[UEActorLighting.ExportCap];
        public int Count;
        public UEActorLighting.ActorInputs In;
    }

    /// <summary>Drops all sets and recycles the pool.</summary>
    public void Clear() {
        // Resetting _used recycles the pooled sets, so Add overwrites last frame's data in place.
        _sets.Clear();
        _used = 0;
    }

    /// <summary>Triangle order for translucent or modulated actors; null when the actor needs none.</summary>
    public int[] TriangleOrder(in ActorSnapshot a, int view, int[] triWedge, int[] wedgeVertex,
        int[] triMaterial, int[] materialFlags, UEVector[] points) {
        // Returns null unless the style flags hit mask 0x10000004. View v reads frame v + 1. It
        // throws when the view lies outside the tree or the actor is not live. The last argument
        // is true when the local viewer owns the actor.
        int noZ = MeshTriangleOrder.ActorPolyFlags(a.Style, a.Opacity);
        if ((noZ & 0x10000004) == 0) {
            return null;
        }
        if (view + 1 < 0 || view + 1 >= _frames.Count) {
            throw new InvalidOperationException(
                $"TriangleOrder: frame {view} outside the tick's tree ({_frames.Count} frames)");
        }
        UEObject live = _rt?.FindActorById(a.ObjectId)
            ?? throw new InvalidOperationException($"TriangleOrder: actor {a.ObjectId} is not live");
        bool twoSided = UEValue.ToBool(live.GetProp("bTwoSidedBias"));
        float head = UEValue.AsFloat(live.GetProp(PK.CollisionHeight));
        return MeshTriangleOrder.Order(_frames[view + 1], triWedge, wedgeVertex, triMaterial,
            materialFlags, points, noZ, twoSided, head, _viewerId != 0 && a.OwnerId == _viewerId);
    }

    /// <summary>The light set gathered for the actor in the given view.</summary>
    public bool TryGet(int objectId, int view, out Set s) {
        UECoreOwner.Check("UEActorLights.TryGet");
        return _sets.TryGetValue((objectId, view), out s);
    }

    /// <summary>Makes one view reuse another view's set for the actor.</summary>
    public void ShareForTest(int objectId, int from, int to) {
        // Both keys then point to the same Set object.
        _sets[(objectId, to)] = _sets[(objectId, from)];
    }

    private int _used;
    private Func<UEVector, UEVector, bool> _lineClear;
    private UELevelRuntime _rt;
    private int _viewerId;

    public readonly UEActorLighting Lighting = new();

    /// <summary>Light sets keyed by (actor id, view).</summary>
    private readonly Dictionary<(int Id, int View), Set> _sets = new();

    private readonly List<Set> _pool = new();
    private readonly List<UESceneNode> _frames = new();

    private void Add(UELevelRuntime rt, in ActorSnapshot a, int view, UESceneNode node,
        double viewportSeconds) {
        // Takes the next pooled set, or grows the pool when all are in use.
        Set s = _used < _pool.Count ? _pool[_used] : null;
        if (s == null) {
            s = new Set();
            _pool.Add(s);
        }
        _used++;
        s.In = UEActorLighting.Inputs(in a, rt.ZoneAmbientHSB(a.ZoneNumber), viewportSeconds);
        int[] unlisted = Array.Empty<int>();
        // A weapon-pawn mapping redirects the sprite lookup. That sprite's LeafLights become
        // Gather's dispatched ids, and the list is empty when no sprite matches.
        int flare = rt.FrameProducer is { } p && p.WeaponPawns.TryGetValue(a.ObjectId, out int wp) ? wp : a.ObjectId;
        foreach (UESprite sp in node.Sprites) {
            if (sp.Actor?.ObjectId == flare) {
                unlisted = sp.LeafLights;
                break;
            }
        }
        s.Count = Lighting.Gather(a.ObjectId, a.Location, a.Leaf, a.Light.SpecialLit, a.Unlit,
            _lineClear, s.Lights, unlisted);
        _sets[(a.ObjectId, view)] = s;
    }

    /// <summary>
    /// Pre-order, so list index v + 1 matches view v, and the master, view -1, is index 0.
    /// </summary>
    private void CollectFrames(UESceneNode node) {
        _frames.Add(node);
        foreach (UESceneNode child in node.Children) {
            CollectFrames(child);
        }
    }

    /// <summary>
    /// Children are added before their parent.
    /// </summary>
    private static void CollectPostOrder(UESceneNode node, List<UESceneNode> post) {
        foreach (UESceneNode child in node.Children) {
            CollectPostOrder(child, post);
        }
        post.Add(node);
    }

    /// <summary>
    /// Gathers, for every actor the frame draws and every view it is drawn in, the lights that
    /// reach it: starts the light frame and the fog frame, collects the view tree in pre-order
    /// (view v is node v + 1, the master -1), and builds one set per (actor, view).
    /// </summary>
    public void Update(UELevelRuntime rt, UEInterpreter interp, WorldFrame frame, UESceneNode master,
        double viewportSeconds, float levelBrightness) {
        UECoreOwner.Check("UEActorLights.Update");
        // Clearing first means an early return leaves no sets from the previous frame.
        Clear();
        _frames.Clear();
        _rt = rt;
        if (frame == null || master == null) {
            return;
        }
        _viewerId = frame.LocalPlayerId;
        _lineClear = UEActorLighting.BspLineClear(rt, interp);
        // BeginFrame must precede every Add, because Gather reads the pool, the fade rate and the
        // lit flag it sets.
        Lighting.BeginFrame(rt, frame.Actors, viewportSeconds, levelBrightness);
        Fog.Begin(master, frame.Actors, levelBrightness);
        CollectFrames(master);
        foreach (ActorSnapshot a in frame.Actors) {
            if (a.Destroyed || !frame.ActorViews.SetOf.TryGetValue(a.ObjectId, out int set)) {
                continue;
            }
            foreach (int view in frame.ActorViews.Sets[set]) {
                int at = view + 1;
                // Unlike TriangleOrder, a view outside the tree is skipped silently here.
                if (at < 0 || at >= _frames.Count) {
                    continue;
                }
                Add(rt, in a, view, _frames[at], viewportSeconds);
            }
        }
    }

    public UEActorLights(StaticGeometry g, HashSet<int> fogZones) {
        // The leaf chain is bound once here and kept for the object's lifetime.
        Lighting.SetLeafChain(g.LeafPermeating, g.LightExports);
        Fog.Bind(fogZones, g);
    }

    public readonly ActorFogFrame Fog = new();

    /// <summary>Whether the current frame is lit.</summary>
    public bool ViewLit { get { UECoreOwner.Check("UEActorLights.ViewLit"); return Lighting.ViewLitFrame; } }
}
