/*
 * Holds level-drawing helpers: conversion of a big-integer mantissa and binary exponent to float,
 * mesh detail selection from screen bounds, face lists remapped through wedge collapse chains, and
 * a 32-slot corona table. UECoronas.Step runs once per frame and first fades every slot by elapsed
 * time. It then admits the lights listed for the viewer's BSP leaf through Candidate, and emits
 * one CoronaInstance per occupied slot with its projected square and tinted brightness. Slot
 * contents and the last timestamp persist between Steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Linq;
using UELib;
using UELib.Branch;
using UELib.Core;
using UELib.Engine;
using ZALMERA.Core;
using static ZALMERA.UEScript.UEValue;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    private enum WalkGateResult
    {
        Continue,
        Return,
    }

    private struct WalkState
    {
        public float FullDt;
        public float Remaining;
        public int Iteration;
        public UEVector FloorNormal;
        public UEVector MoveVel;
        public UEVector PreSubstepLoc;
        public float Sub;
        public bool MayFallCalled;
        public UEVector AccelDir;
        public float GravSign;
        public bool WillFall;
        public UEVector Intended;
        public UEVector Extent;
        public MoveCheck Hit;
    }

    public enum AutoJumpExit
    {
        Continue,
        Stationary,
        Jump,
    }

    public struct AutoJumpResult
    {
        public AutoJumpExit Exit;
        public UEVector MoveDelta;
        public float Remaining;
    }

    public delegate System.ValueTuple<float, UEVector, UEObject> WalkSweepDelegate(
        UEInterpreter interp, UEObject pawn, UEVector delta);

    public struct BoneWorld
    {
        public UEVector Origin, X, Y, Z;
    }

    public struct BonePlace
    {
        public float QX, QY, QZ, QW; public UEVector Pos;
    }

    private enum LoadMapFadeState { None, Check, Fading, Final, Done }

    public delegate LineCheckHit LineTraceDelegate(UEInterpreter interp, UEObject actor, UEVector start, UEVector end, UEVector extent, int traceFlags);

    public delegate bool? FindSpotDelegate(UEVector extent, ref UEVector spot, bool tryCurrent);

    private struct SlerpThetaMemo
    {
        public ulong Key;
        public bool Set;
        public float ThetaF;
        public float Inv;
    }

    public struct TrajectoryHit
    {
        public UEVector Location;
        public UEVector Normal;
        public float Time;
    }

    /// <summary>
    /// Each tag's byte follows declaration order from 0, so reordering or inserting members changes
    /// the byte of every later tag.
    /// </summary>
    private enum SaveValueTag : byte
    {
        Null,
        Bool,
        Byte,
        Int,
        Float,
        String,
        Name,
        Vector,
        Rotator,
        Plane,
        ObjRef,
        Struct,
        List,
        Resource,
        Class,
        PackageObject,
        Double,
        Long,
        ObjArray,
        StringList,
        ModelRef,
        ClassIn,
    }

    private readonly partial struct Ext80
    {
        /// <summary>Rounds the magnitude to 24 significant bits, half to even.</summary>
        public float ToFloat()
        {
            // The value is _m · 2^_e, and its sign is applied after the magnitude is rounded.
            if (_m.IsZero) return 0f;
            var mag = System.Numerics.BigInteger.Abs(_m);
            int exp = _e;
            // The magnitude is cut to its top 24 bits, and the cut bits decide the rounding. For a
            // 26-bit magnitude, shift is 2 and half is binary 10: low bits 11 round up, 10 rounds
            // up only when the kept part is odd, and 00 or 01 truncate.
            int shift = (int)BitLen(mag) - 24;
            if (shift > 0)
            {
                var half = System.Numerics.BigInteger.One << (shift - 1);
                var rest = mag & ((System.Numerics.BigInteger.One << shift) - 1);
                mag >>= shift;
                exp += shift;
                // Rounding up can carry to exactly 2^24, which a float still holds exactly.
                if (rest > half || (rest == half && !mag.IsEven)) mag += 1;
            }
            float value = (float)((double)mag * Math.Pow(2d, exp));
            return _m.Sign >= 0 ? value : -value;
        }
    }
}

public static class UEMeshLod
{
    public const float GlobalShapeLOD = 1f;
    public const float GlobalShapeLODAdjust = 1f;
    public const float ShapeLODFix = 1f;
    public const int ShapeLODMode = 1;
    private const float AreaScale = 0.04f;
    private const double SizeScale = 4d;

    /// <summary>Returns -1 for none.</summary>
    public static int VertsRequested(
        Hp1MeshLod lod, int modelVerts, int specialVerts, bool skeletal, float lodBias,
        int x1, int y1, int x2, int y2, float frameFX,
        float globalShapeLOD = GlobalShapeLOD,
        float adjust = GlobalShapeLODAdjust, int mode = ShapeLODMode,
        float fix = ShapeLODFix)
    {
        // -1 means use the full mesh; it is also returned whenever the budget reaches modelVerts.
        if (lod.Strength == 0 || lod.CollapsePointCount == 0) return -1;
        float num = lodBias / (adjust * globalShapeLOD * lod.Strength);
        // Example with lodBias 0.5, Strength 1 and the other defaults at 1, a box 0..99 by 0..99
        // (area 10000), 500 verts, MinVerts 100 and frameFX 320: numA = 0.8, numB = 1.25, num2 =
        // 0.625, value = 400 · 0.625 + 100 = 350.
        int area = (y2 - y1 + 1) * (x2 - x1 + 1);
        float modelVertices = modelVerts;
        float numA = area * AreaScale / modelVertices;
        float numB = (float)((double)MathF.Sqrt(area) / frameFX * SizeScale);
        float num2 = (numA >= numB ? numA : numB) * num;
        float value = (modelVerts - lod.MinVerts) * num2 + lod.MinVerts;
        // Mode 0 ignores screen size and uses the full count, times fix when fix is nonzero, so it
        // returns -1 whenever that product is at least modelVerts.
        if (mode == 0) value = fix == 0 ? modelVertices : modelVertices * fix;
        int numVertices = Fistp(value);
        if (numVertices > modelVerts) numVertices = modelVerts;
        if (numVertices >= modelVerts) return -1;
        // Both cases are capped at lod.FrameVerts. Non-skeletal example: 10 special, budget 350,
        // FrameVerts 300 gives min(360, 300) − 10 = 290.
        numVertices = skeletal
            ? Math.Min(numVertices, lod.FrameVerts)
            // Non-skeletal: the special prefix comes out of the budget.
            : Math.Min(specialVerts + numVertices, lod.FrameVerts) - specialVerts;
        return numVertices;
    }

    /// <summary>
    /// Half-even rounding; NaN, infinities and results outside int give int.MinValue.
    /// </summary>
    private static int Fistp(float v)
    {
        double r = Math.Round((double)v, MidpointRounding.ToEven);
        return r is >= int.MinValue and <= int.MaxValue ? (int)r : int.MinValue;
    }

    /// <summary>
    /// Keeps every face whose FaceLevel is at most n and appends its index to kept, which is not
    /// cleared first. Returns three wedge indices per kept face, in face order.
    /// </summary>
    public static int[] CollapsedFaces(
        Hp1MeshLod lod, int[] faceWedges, int[] wedgePoint, int n, List<int> kept)
    {
        var outVerts = new List<int>(faceWedges.Length);
        for (int i = 0; i < lod.FaceLevel.Length; i++)
        {
            if (lod.FaceLevel[i] > n) continue;
            kept.Add(i);
            for (int k = 0; k < 3; k++)
            {
                int w = faceWedges[i * 3 + k];
                int guard = 0;
                // Each wedge follows CollapseWedge until it names a point below n; a chain of more
                // than wedgePoint.Length steps throws rather than loop.
                while (wedgePoint[w] >= n)
                {
                    if (guard > wedgePoint.Length)
                        throw new InvalidOperationException(
                            $"DrawLodMesh collapse: wedge chain from {faceWedges[i * 3 + k]} does not reach a point below {n}");
                    w = lod.CollapseWedge[w];
                    guard++;
                }
                outVerts.Add(w);
            }
        }
        return outVerts.ToArray();
    }
}

public sealed class UECoronas
{
    public const int Slots = 32;

    /// <summary>
    /// Index is the actor's position in the level actor list when inserted, and Step rechecks it
    /// before drawing.
    /// </summary>
    private struct Slot { public UEObject Actor; public int Index; public float Brightness; }
    private readonly Slot[] _table = new Slot[Slots];
    /// <summary>
    /// _prev holds the previous Step's time, and _seeded makes the first run use zero elapsed time.
    /// </summary>
    private bool _seeded;
    private double _prev;
    /// <summary>
    /// Rebuilt by each Step; left as it was when Step returns early for recursion.
    /// </summary>
    public readonly List<CoronaInstance> Draws = new();

    // Verification counters
    public int Runs, Gated, RecursionSkipped, Inserted, Brightened, Dropped, Rejected, Blocked, Cleared, StaleIndex, Behind;

    public UEObject SlotActor(int i) => _table[i].Actor;
    public float SlotBrightness(int i) => _table[i].Brightness;
    public int SlotIndex(int i) => _table[i].Index;

    /// <summary>
    /// Centres a square of side X·drawScale·0.8 on the projected point; X 640 and drawScale 1 give
    /// 512 pixels. Depth of 1 or less, or NaN, fails and leaves all outputs 0.
    /// </summary>
    public static bool Project(UESceneNode f, UEVector p, float drawScale, out float x0, out float y0, out float x1, out float y1)
    {
        x0 = y0 = x1 = y1 = 0;
        var c = f.Coords;
        var v = p - c.Origin;
        float z = UEVector.Dot(v, c.Z);
        if (!(z > 1f)) return false;
        float rz = f.ProjZ / z;
        float sx = UEVector.Dot(v, c.X) * rz + f.FX2, sy = UEVector.Dot(v, c.Y) * rz + f.FY2;
        float h = f.X * drawScale * 0.8f;
        x0 = sx - h * 0.5f; y0 = sy - h * 0.5f; x1 = x0 + h; y1 = y0 + h;
        return true;
    }

    /// <summary>
    /// next is shared by all candidates in one Step, so the free-slot scan resumes where it
    /// stopped. A light already in the table is brightened even when the table is full.
    /// </summary>
    private void Candidate(UESceneNode frame, UEObject a, IList<UEObject> levelActors, ref int next, float dec, Func<UEVector, UEVector, bool> lineClear)
    {
        if (!ToBool(a.GetProp(PK.bCorona)) || a.GetProp(PK.Skin) is null || a.Destroyed)
        {
            Rejected++;
            return;
        }
        if (!lineClear(frame.Coords.Origin, AsVector3(a.GetProp(PK.Location))))
        {
            Blocked++;
            return;
        }

        for (int i = 0; i < Slots; i++)
        {
            if (_table[i].Actor == a)
            {
                // Gaining 2·dec after Step's fade of dec gives a visible light a net gain of dec
                // per frame, capped at 1.
                float bf = dec + dec + _table[i].Brightness;
                _table[i].Brightness = 1f > bf ? bf : 1f;
                Brightened++;
                return;
            }
        }
        while (next < Slots && _table[next].Actor != null) next++;
        if (next >= Slots)
        {
            Dropped++;
            return;
        }
        // The stored index is the actor's position now; Step later skips the slot if that position
        // holds another actor.
        int idx = levelActors.IndexOf(a);
        if (idx < 0) throw new InvalidOperationException($"ULevel::GetActorIndex: actor {a.GetProp(PK.Name)} not found");
        float b = dec + dec;
        _table[next] = new Slot { Actor = a, Index = idx, Brightness = 1f > b ? b : 1f };
        Inserted++;
    }

    /// <summary>
    /// Hue 0..255 runs red→green→blue→red in three bands, and sat blends each channel toward 1. Hue
    /// 0 gives (1,0,0), hue 85 gives (0,1,0), and sat 255 gives white for any hue.
    /// </summary>
    public static (float, float, float) HueSat(int hue, int sat)
    {
        float r, g, b;
        if (hue < 86) { r = (85 - hue) * 0.011764706f; g = hue * 0.011764706f; b = 0; }
        else if (hue < 171) { r = 0; g = (170 - hue) * 0.011764706f; b = (hue - 85) * 0.011764706f; }
        else { r = (hue - 170) * 0.011764706f; g = 0; b = (255 - hue) * 0.011904762f; }
        float x = sat * 0.003921569f;
        return ((1 - r) * x + r, (1 - g) * x + g, (1 - b) * x + b);
    }

    public void Step(UESceneNode frame, UEObject viewer, IList<UEObject> levelActors,
                     bool deviceCoronas, StaticGeometry level,
                     IReadOnlyDictionary<int, UEObject> byExport, double now,
                     Func<UEVector, UEVector, bool> lineClear)
    {
        // A nonzero Recursion leaves the table, the clock and Draws untouched.
        if (frame.Recursion != 0) { RecursionSkipped++; return; }
        Draws.Clear();
        var region = viewer?.GetProp(PK.Region) as UEObject;
        var leafIdx = region is null ? -1 : ToInt(region.GetProp(PK.iLeaf));
        // Draws is already cleared, so a gated frame draws no coronas; the clock is not advanced.
        if (leafIdx == -1 || region!.GetProp(PK.Zone) is null || !deviceCoronas)
        {
            Gated++;
            return;
        }
        Runs++;
        // The first run seeds the clock, so dec is 0 and no slot fades or gains.
        if (!_seeded) { _seeded = true; _prev = now; }
        // dec is 3 per second of elapsed time. At 1/60 s it is 0.05: an admitted light nets +0.05
        // per frame and reaches 1 in about 20 frames, and one not admitted loses 0.05 per frame
        // until it drops below 0 and its slot is freed.
        float dec = (float)(now - _prev) * 3f;
        _prev = now;
        for (int i = 0; i < Slots; i++)
        {
            if (_table[i].Actor == null) continue;
            float v = _table[i].Brightness - dec;
            _table[i].Brightness = v;
            if (v < 0) { _table[i].Actor = null; Cleared++; }
        }
        if (level?.LeafPermeating is null || level.LightExports is null)
            throw new InvalidOperationException("DrawFrame coronas: level model leaf light lists are missing");
        if ((uint)leafIdx >= level.LeafPermeating.Length)
            throw new InvalidOperationException($"DrawFrame coronas: viewer iLeaf {leafIdx} outside Model->Leaves ({level.LeafPermeating.Length})");
        int next = 0;
        // LeafPermeating gives where the viewer leaf's run starts in LightExports, or -1 for none.
        // The run ends at a 0 export, and each export must map to a level actor or the call
        // throws.
        int head = level.LeafPermeating[leafIdx];
        if (head != -1)
        {
            for (int idx = head; level.LightExports[idx] != 0; idx++)
            {
                int exp = level.LightExports[idx];
                if (!byExport.TryGetValue(exp, out var lightActor))
                    throw new InvalidOperationException($"DrawFrame coronas: Model->Lights export {exp} is not a level actor");
                Candidate(frame, lightActor, levelActors, ref next, dec, lineClear);
            }
        }

        // Every occupied slot is drawn, including slots not refreshed this frame while they fade
        // out.
        for (int s = 0; s < Slots; s++)
        {
            var a = _table[s].Actor;
            if (a is null) continue;
            int idx = _table[s].Index;
            // Only indices past the level's actor count are rejected; list[count] is slack.
            if (idx > levelActors.Count) { StaleIndex++; continue; }
            if (idx == levelActors.Count)
                throw new NotSupportedException($"DrawFrame coronas: slot index {idx} == Actors.Num — shipped reads the TArray slack Actors.Data[Num], not ported");
            if (!ReferenceEquals(levelActors[idx], a)) { StaleIndex++; continue; }
            var (r, g, b) = HueSat(ToInt(a.GetProp(PK.LightHue)), ToInt(a.GetProp(PK.LightSaturation)));
            float bri = _table[s].Brightness;
            var loc = AsVector3(a.GetProp(PK.Location));
            float ds = AsFloat(a.GetProp(PK.DrawScale));
            // A failed projection still adds a draw, marked not ok with a zero rectangle. The
            // colour is the hue tint scaled by the slot's brightness.
            bool ok = Project(frame, loc, ds, out float x0, out float y0, out float x1, out float y1);
            if (!ok) Behind++;
            Draws.Add(new CoronaInstance(a.ObjectId, WorldFrameProjector.AssetPath(a.GetProp(PK.Skin)), loc, ds, bri * r, bri * g, bri * b, ok, x0, y0, x1, y1, frame.X));
        }
    }

    public UECoronas() { }
}
