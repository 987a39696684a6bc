/*
 * Builds the frame shown between two simulation frames from a fraction t in 0..1. The camera, each
 * view's matrix, the particles and the drawn sets are tweened or merged, and everything else is
 * taken from the later frame. Frame is the entry point. It decides once, through CameraLerps,
 * whether the camera tweens, and only then tweens views and merges drawn sets and texture lists. A
 * camera cut therefore makes the whole view side snap to the later frame. The distance and
 * curvature tests are public and are also used by PoseHistory. Detach copies a frame's actor list
 * into a caller-owned buffer.
 */
namespace HPEngine;

using ZALMERA.UEScript;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Between two simulation frames, the pose an animation shows: the earlier one,
/// partway towards the later.</summary>
public static class Interp
{
  /// <summary>A position step longer than this (Unreal units) is a cut: it is not tweened.</summary>
  public const float CutDistance = 256f;

  /// <summary>A rotation step of more than this on any axis (Unreal units, 8192 = 45°) is a cut.</summary>
  public const int CutAngle = 8192;

  /// <summary>A position triple whose second difference stays within this magnitude is straight enough to tween.</summary>
  public const float CutJerk = 32f;

  /// <summary>Whether three successive positions curve by more than <see cref="CutJerk"/>.</summary>
  public static bool IsJerk(UEVector a0, UEVector a1, UEVector a2)
  {
    // This is the second difference a2 − 2·a1 + a0, which is zero for evenly spaced points on a
    // line. For example, x = 0, 10, 20 gives 0, while x = 0, 10, 60 gives 40, whose square 1600
    // exceeds 32² = 1024, so that triple counts as a curve.
    float JX = a2.x - 2 * a1.x + a0.x;
    float JY = a2.y - 2 * a1.y + a0.y;
    float JZ = a2.z - 2 * a1.z + a0.z;
    // Squared lengths are compared, so no square root is taken.
    return JX * JX + JY * JY + JZ * JZ > CutJerk * CutJerk;
  }

  /// <summary>Linear interpolation a→b by t.</summary>
  public static float Lerp(float a, float b, float t) => a + (b - a) * t;

  /// <summary>
  /// Works component by component through the float overload. t is not clamped, so values outside
  /// 0..1 extrapolate.
  /// </summary>
  public static UEVector Lerp(UEVector a, UEVector b, float t)
  {
    return new UEVector (Lerp (a.x, b.x, t), Lerp (a.y, b.y, t), Lerp (a.z, b.z, t));
  }

  /// <summary>The signed Unreal angle from a to b (16-bit, −32768:32767).</summary>
  public static int AngleDelta(int a, int b) => (short)(unchecked((uint) (b - a) & 0xFFFF));

  /// <summary>The angle at fraction t from a to b, the shortest way round.</summary>
  public static int LerpAngle(int a, int b, float t) => a + (int) MathF.Round(AngleDelta(a, b) * t);

  public static UERotator Lerp(UERotator a, UERotator b, float t)
  {
    // Each axis moves along the wrapped 16-bit delta, and the sum is not wrapped back. For
    // example, a = 65000, b = 100 and t = 1 gives 65000 + 636 = 65636, which is the same angle as
    // 100 modulo 65536.
    return new UERotator (LerpAngle (a.Pitch, b.Pitch, t), LerpAngle (a.Yaw, b.Yaw, t), LerpAngle (a.Roll, b.Roll, t));
  }

  /// <summary>A step longer than <see cref="CutDistance"/> is a cut.</summary>
  public static bool IsCut(UEVector a, UEVector b)
  {
    // The squared step is compared with 256² = 65536, so a step of exactly 256 units still tweens.
    float DX = b.x - a.x;
    float DY = b.y - a.y;
    float DZ = b.z - a.z;
    return DX * DX + DY * DY + DZ * DZ > CutDistance * CutDistance;
  }

  /// <summary>A turn of more than <c>CutAngle</c> on any axis is a cut.</summary>
  private static bool IsCut(UERotator a, UERotator b)
  {
    // Each axis uses the wrapped delta, so a yaw going from 65000 to 100 counts as 636 and is not
    // a cut. A turn of exactly 8192 still tweens.
    return Math.Abs (AngleDelta (a.Pitch, b.Pitch)) > CutAngle
        || Math.Abs (AngleDelta (a.Yaw, b.Yaw)) > CutAngle
        || Math.Abs (AngleDelta (a.Roll, b.Roll)) > CutAngle;
  }

  /// <summary>Whether the camera tweens: t short of 1, both snapshots valid, the same view actor, and no cut.</summary>
  private static bool CameraLerps(in CameraSnapshot a, in CameraSnapshot b, float t)
  {
    // Any failed condition makes the camera snap to b. A change of view actor counts as a cut even
    // when the two positions are close.
    return !(t >= 1f) && a.Valid && b.Valid && a.ViewActorId == b.ViewActorId && !IsCut (a.Location, b.Location) && !IsCut (a.Rotation, b.Rotation);
  }

  /// <summary>The shown camera if it is valid, else the last one.</summary>
  public static CameraSnapshot Follow(in CameraSnapshot last, in CameraSnapshot shown)
  {
    return shown.Valid ? shown : last;
  }

  /// <summary>The camera between two simulation frames; where it does not tween it snaps to the later one.</summary>
  public static CameraSnapshot Lerp(in CameraSnapshot a, in CameraSnapshot b, float t)
  {
    // When the camera does not tween, b is returned whole, including when b is invalid.
    if (!CameraLerps (in a, in b, t))
    {
      return b;
    }
    // Validity, view actor and the behind-view flag come from b; only location, rotation and field
    // of view are blended.
    return new CameraSnapshot (b.Valid, b.ViewActorId, Lerp (a.Location, b.Location, t), Lerp (a.Rotation, b.Rotation, t), Lerp (a.FovAngle, b.FovAngle, t), b.BehindView);
  }

  /// <summary>The particle set between two simulation frames: each one stepped back by its own
  /// velocity (and its spin by its spin rate) over the rest of the step.</summary>
  public static IReadOnlyList<ParticleInstance> Particles(IReadOnlyList<ParticleInstance> cur, float t, float dt)
  {
    // At t ≥ 1, or with no particles, the same list is returned without copying.
    if (t >= 1 || cur == null || cur.Count == 0)
    {
      return cur;
    }
    // Particles are held at their end-of-step position, so each one is moved back along its
    // velocity for the part of dt still ahead. For example, t = 0.25 and dt = 0.1 gives Back =
    // 0.075, so a particle at x = 10 moving at 40 is shown at 10 − 3 = 7. The input list is left
    // unchanged.
    float Back = (1 - t) * dt;
    ParticleInstance[] Out = new ParticleInstance[cur.Count];
    for (int K = 0; K < cur.Count; K++)
    {
      ParticleInstance P = cur [K];
      UEVector Pos = new UEVector (P.Pos.x - (P.Vel.x * Back), P.Pos.y - (P.Vel.y * Back), P.Pos.z - (P.Vel.z * Back));
      Out [K] = new ParticleInstance (P.EmitterId, Pos, P.Width, P.Length, P.Alpha, P.Color, P.SpinPos - (P.SpinRate * Back), P.TexturePath, P.Vel, P.DripTimer, P.SpinRate, P.View);
    }
    return Out;
  }

  /// <summary>The views between two simulation frames: each view whose camera carries over is tweened
  /// (matrix, coordinates and clip plane); any other takes the later frame's view whole.</summary>
  public static IReadOnlyList<ViewFrame> Views(IReadOnlyList<ViewFrame> prev, IReadOnlyList<ViewFrame> cur, float t)
  {
    // Views are paired by index, so the two lists must have equal length, otherwise cur is shown
    // untouched. cur is read before any null test, so it must be non-null.
    if (t >= 1 || cur.Count == 0 || prev == null || prev.Count != cur.Count)
    {
      return cur;
    }
    ViewFrame[] O = new ViewFrame[cur.Count];
    for (int K = 0; K < O.Length; K++)
    {
      ViewFrame P = prev [K];
      ViewFrame C = cur [K];
      // A view whose camera differs is copied from cur, and a mismatch at one index does not stop
      // the other views from tweening.
      if (!SameCamera (in P, in C))
      {
        O [K] = C;
        continue;
      }
      // Matrix entries are blended one by one rather than as a rotation, so the in-between
      // matrices need not stay orthonormal.
      Affine M = new Affine ()
      {
        M00 = Lerp (P.M.M00, C.M.M00, t), M01 = Lerp (P.M.M01, C.M.M01, t), M02 = Lerp (P.M.M02, C.M.M02, t), M03 = Lerp (P.M.M03, C.M.M03, t),
        M10 = Lerp (P.M.M10, C.M.M10, t), M11 = Lerp (P.M.M11, C.M.M11, t), M12 = Lerp (P.M.M12, C.M.M12, t), M13 = Lerp (P.M.M13, C.M.M13, t),
        M20 = Lerp (P.M.M20, C.M.M20, t), M21 = Lerp (P.M.M21, C.M.M21, t), M22 = Lerp (P.M.M22, C.M.M22, t), M23 = Lerp (P.M.M23, C.M.M23, t)
      };
      BrushCoords B = new BrushCoords () { Origin = Lerp (P.Coords.Origin, C.Coords.Origin, t), X = Lerp (P.Coords.X, C.Coords.X, t), Y = Lerp (P.Coords.Y, C.Coords.Y, t), Z = Lerp (P.Coords.Z, C.Coords.Z, t) };
      // Parent, kind, recursion, flip, sources and zone come from cur; only the matrix, the clip
      // plane (ClipN, ClipD) and the coordinates are blended.
      O [K] = new ViewFrame (C.Parent, C.Kind, C.Recursion, in M, Lerp (P.ClipN, C.ClipN, t), Lerp (P.ClipD, C.ClipD, t), C.Flip, C.Sources, in B, C.Zone);
    }
    return O;
  }

  /// <summary>Whether two views share a camera: a local view matches a local view of the same parent,
  /// zone and mirror parity; any other is compared by <see cref="SameView"/>.</summary>
  private static bool SameCamera(in ViewFrame a, in ViewFrame b)
  {
    // Local views ignore their sources, so a local view keeps tweening when its surfaces change.
    // Other kinds need the exact source match in SameView.
    return a.Kind == ViewKind.Local ? b.Kind == ViewKind.Local && a.Parent == b.Parent && a.Zone == b.Zone && a.Flip == b.Flip : SameView (in a, in b);
  }

  /// <summary>Whether two views are built alike: the same parent, kind, mirror parity and sources
  /// (surface, mover and mover polygon each).</summary>
  private static bool SameView(in ViewFrame a, in ViewFrame b)
  {
    // Checking the lengths first keeps the index loop below in range for both arrays.
    if (a.Parent != b.Parent || a.Kind != b.Kind || a.Flip != b.Flip || a.Sources.Length != b.Sources.Length)
    {
      return false;
    }
    for (int K = 0; K < a.Sources.Length; K++)
    {
      if (a.Sources [K].Surf != b.Sources [K].Surf || a.Sources [K].MoverId != b.Sources [K].MoverId || a.Sources [K].MoverPoly != b.Sources [K].MoverPoly)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>The drawn sets between two frames: the first one, and every one while the view tree
  /// stands, is the union of both frames' sets; the rest are the later frame's.</summary>
  public static IReadOnlyList<DrawnWorld> Drawn(IReadOnlyList<DrawnWorld> prev, IReadOnlyList<DrawnWorld> cur, bool sameTree)
  {
    if (prev == null || cur == null)
    {
      return cur;
    }
    DrawnWorld[] O = new DrawnWorld[cur.Count];
    for (int K = 0; K < O.Length; K++)
    {
      // Index 0 is merged whenever prev has it; later indices are merged only while the view tree
      // is unchanged. Entries beyond prev's length take cur's set alone.
      O [K] = (K == 0 || sameTree) && K < prev.Count ? Union (prev [K], cur [K]) : cur [K];
    }
    return O;
  }

  private static DrawnWorld Union(DrawnWorld a, DrawnWorld b)
  {
    // Each union keeps b's items first and then appends a's items that are not already present.
    // Back nodes drop any node that b draws as a normal node. A reflag entry from a is kept only
    // if its node (Item1 ≥ 0), or otherwise its mover (Item2), is not drawn in b.
    return new DrawnWorld (b.Nodes.Union (a.Nodes).ToArray (), b.Movers.Union (a.Movers).ToArray (), b.SkyWindows.Union (a.SkyWindows).ToArray (), b.BackNodes.Union (a.BackNodes.Except (b.Nodes)).ToArray (), b.Reflagged.Concat (a.Reflagged.Where (r => r.Item1 >= 0 ? !b.Nodes.Contains (r.Item1) : !b.Movers.Contains (r.Item2))).ToArray ());
  }

  /// <summary>The frame an animation shows between two simulation frames: the camera, the views,
  /// the particles and the drawn sets tweened or merged off the fraction t; all else is the later frame's.</summary>
  public static WorldFrame Frame(WorldFrame prev, WorldFrame cur, float t, float dt)
  {
    // With t at or past 1, or a missing frame, cur itself is returned.
    if (t >= 1 || prev == null || cur == null)
    {
      return cur;
    }
    // This single camera test gates the views, the drawn sets and the texture list, so a camera
    // cut shows cur's versions of all three unmerged.
    bool Casts = CameraLerps (in prev.Camera, in cur.Camera, t);
    IReadOnlyList<ViewFrame> Views = Casts ? Interp.Views (prev.Views, cur.Views, t) : cur.Views;
    // A same-tree result also requires a tweening camera, so Drawn merges past index 0 only when
    // the camera carries over.
    bool Same = Casts && SameTree (prev.Views, cur.Views);
    int NTick = cur.Tick;
    string NLabel = cur.Label;
    IReadOnlyList<ActorSnapshot> NActors = cur.Actors;
    // Lerp repeats the CameraLerps test and returns cur.Camera when it fails.
    CameraSnapshot NCamera = Lerp (in prev.Camera, in cur.Camera, t);
    IReadOnlyList<AudioCommand> NAudio = cur.Audio;
    MusicState NMusic = cur.Music;
    IReadOnlyList<HudCommand> NHud = cur.Hud;
    // Particles are stepped back even across a camera cut, because only t and dt decide this.
    IReadOnlyList<ParticleInstance> NParticles = Particles (cur.Particles, t, dt);
    int NLocal = cur.LocalPlayerId;
    LevelAmbientState NAmbient = cur.LevelAmbient;
    bool NHigh = cur.HighDetailActors;
    IReadOnlyList<DecalInstance> NDecals = cur.Decals;
    bool NPaused = cur.Paused;
    ViewFlashState NFlash = cur.ViewFlash;
    bool NDraw = cur.DrawWorld;
    ReverbState NReverb = cur.Reverb;
    IReadOnlyList<ViewFrame> NViews = Views;
    IReadOnlyList<MeshPose> NPoses = cur.MeshPoses;
    IReadOnlyList<int> NSprites = cur.SpriteActors;
    IReadOnlyList<UEGalaxyAudio.Playback> NChannels = cur.AudioChannels;
    int NResume = cur.AudioResumeSerial;
    ActorViewSets NActorViews = cur.ActorViews;
    IReadOnlyList<CoronaInstance> NCoronas = cur.Coronas;
    bool NEnhanced = cur.EnhancedVisuals;
    IReadOnlyList<DrawnWorld> NDrawn = Casts ? Drawn (prev.Drawn, cur.Drawn, Same) : cur.Drawn;
    // Texture names are merged without regard to case, with cur's names first.
    IReadOnlyList<string> NTextures = Casts ? cur.DrawnTextures.Union (prev.DrawnTextures, StringComparer.OrdinalIgnoreCase).ToArray () : cur.DrawnTextures;
    return new WorldFrame (NTick, NLabel, NActors, NCamera, NAudio, NMusic, NHud, NParticles, NLocal, NAmbient, NHigh, NDecals, NPaused, NFlash, NDraw, NReverb, NViews, NPoses, NSprites, NChannels, NResume, NActorViews, NCoronas, NEnhanced, NDrawn, NTextures, cur.AudioCallStops, cur.AudioMixDt, cur.DrawOrder, cur.CanvasScale);
  }

  /// <summary>A simulation frame with its actor list copied into a list the caller owns, so a later
  /// rebuild of the original list cannot change the frame while it is drawn. The buffer is reused.</summary>
  public static WorldFrame Detach(WorldFrame f, List<ActorSnapshot> into)
  {
    if (f == null)
    {
      return null;
    }
    // The buffer is cleared and refilled, so a frame detached earlier into the same buffer sees
    // its actors replaced. Only the latest detached frame per buffer keeps its own actors.
    into.Clear ();
    into.AddRange (f.Actors);
    return new WorldFrame (f.Tick, f.Label, into, f.Camera, f.Audio, f.Music, f.Hud, f.Particles, f.LocalPlayerId, f.LevelAmbient, f.HighDetailActors, f.Decals, f.Paused, f.ViewFlash, f.DrawWorld, f.Reverb, f.Views, f.MeshPoses, f.SpriteActors, f.AudioChannels, f.AudioResumeSerial, f.ActorViews, f.Coronas, f.EnhancedVisuals, f.Drawn, f.DrawnTextures, f.AudioCallStops, f.AudioMixDt, f.DrawOrder, f.CanvasScale);
  }

  /// <summary>Whether the two frames' view lists match one for one by <see cref="SameView"/>.</summary>
  private static bool SameTree(IReadOnlyList<ViewFrame> prev, IReadOnlyList<ViewFrame> cur)
  {
    // Every index is checked with SameView, local views included, so this test is stricter than
    // SameCamera.
    if (prev == null || cur == null || prev.Count != cur.Count)
    {
      return false;
    }
    for (int K = 0; K < cur.Count; K++)
    {
      ViewFrame A = prev [K];
      ViewFrame B = cur [K];
      if (!SameView (in A, in B))
      {
        return false;
      }
    }
    return true;
  }
}
