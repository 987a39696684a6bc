/*
 * Builds immutable per-frame snapshots from live script actors. ProjectWorld walks the actor list
 * and skips null, destroyed and repeated actors using a per-call stamp. For each remaining actor
 * it either reuses a memoized ActorSnapshot whose recorded inputs still match, or calls Project
 * and captures a fresh memo. Project reads the actor's properties and delegates light, mover,
 * ambient-sound, emitter and multi-skin sub-states to helpers, which turn resource references into
 * paths through weak-keyed caches. LightAnim keeps static per-frame time, strobe and random-table
 * state, so ProjectWorld calls LightAnim.Begin before projecting any actor. Separate public
 * helpers project the camera, music, reverb, view flash and level ambient.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript;

// Live objects → immutable per-frame snapshots.
public static class WorldFrameProjector
{
    /// <summary>
    /// Incremented atomically once per ProjectWorld call. An actor whose FrameProjStamp already
    /// equals the current value was projected earlier in the same call.
    /// </summary>
    static int _projectStamp;

    /// <summary>
    /// Each distinct LatentRunState is turned into a string once, so repeated frames do not call
    /// ToString again for every actor.
    /// </summary>
    static readonly Dictionary<LatentRunState, string> _latentNames = new();
    // Shared immutable empty for actors without touching actors.
    static readonly string[] _noTouch = Array.Empty<string>();
    // Shared immutable empty for missing skin/texture lists.
    static readonly string[] _noSkins = Array.Empty<string>();

    // Resolved asset paths per resource reference; weak keys keep no reference alive.
    static readonly ConditionalWeakTable<object, string> _assetPaths = new();
    /// <summary>
    /// Gives null for a null reference and for anything that is neither a UEResourceRef nor a
    /// UObject. A resource ref yields its ObjectPath, or its Name when ObjectPath is null or empty.
    /// After the first lookup, the path is returned from the cache for that same object and is not
    /// re-read, so later edits to the ref's fields are not seen.
    /// </summary>
    public static string AssetPath(object refVal)
    {
        if (refVal == null) return null;
        if (_assetPaths.TryGetValue(refVal, out var cached)) return cached;

        string path = null;
        if (refVal is UEResourceRef res)
            path = string.IsNullOrEmpty(res.ObjectPath) ? res.Name : res.ObjectPath;
        else if (refVal is UELib.Core.UObject uobj)
            path = uobj.GetPath();
        else
            return null;

        _assetPaths.AddOrUpdate(refVal, path);
        return path;
    }

    /// <summary>
    /// Precomputed key for the zone and level EnvironmentMap reads in Capture and MemoValid, so
    /// each check avoids a string lookup.
    /// </summary>
    static readonly int EnvironmentMapKey = UEPropKeys.Id("EnvironmentMap");
    /// <summary>
    /// Properties that hold sub-objects whose contents the projection reads; Range reads
    /// ParticlesPerSec and Lifetime this way. Capture records each referenced object and its
    /// version. The count must match the four-slot Bags and BagVersions arrays in ProjMemo.
    /// </summary>
    static readonly int[] BagKeys =
    [
        UEPropKeys.Id("ParticlesPerSec"), UEPropKeys.Id("Lifetime"),
        UEPropKeys.Id("MainScale"), UEPropKeys.Id("PostScale"),
    ];

    // Memo of one actor's projection together with everything it was read from.
    sealed class ProjMemo
    {
        public ActorSnapshot Snap;          // the memoized projection itself
        /// <summary>
        /// The actor's Props.Version at capture time; any difference makes the memo stale.
        /// </summary>
        public int Version;
        public UClass Class;
        /// <summary>
        /// The state frame is compared by reference, and its function and latent state by value,
        /// because Project reads the state name and the latent name from it.
        /// </summary>
        public UEFrame State;
        public UStruct Func;
        public LatentRunState Latent;
        public float TimerRate, TimerCounter;
        /// <summary>
        /// The region is a separate object, so its own property version is recorded; the actor's
        /// version would not change when only the region does.
        /// </summary>
        public UEObject Region;
        public int RegionVersion;
        public UEObject Zone;
        /// <summary>
        /// The zone's and level's EnvironmentMap values at capture, compared by reference later,
        /// because the snapshot stores paths derived from them.
        /// </summary>
        public object ZoneEnv;
        public UEObject Level;
        public object LevelEnv;
        /// <summary>
        /// The raw Name values of base and owner, kept because the snapshot embeds those names and
        /// renaming them does not bump the actor's version.
        /// </summary>
        public UEObject Base, Owner; public object BaseName, OwnerName;
        /// <summary>
        /// The array TouchList returned is kept alongside copies of its elements, so MemoValid can
        /// detect in-place writes to that array.
        /// </summary>
        public UEObject[] Touch;   // the touching array itself
        public UEObject[] TouchElems; public object[] TouchNames; public bool[] TouchDead;
        /// <summary>
        /// Aux, skin and texture lists are held by reference, with element copies for change
        /// detection; AuxDead records which aux entries were destroyed.
        /// </summary>
        public IList Aux; public object[] AuxElems; public bool[] AuxDead;
        public IList Skins, Tex; public object[] SkinElems, TexElems;
        /// <summary>
        /// Objects referenced through BagKeys and their versions, one slot per key.
        /// </summary>
        public readonly UEObject[] Bags = new UEObject[4];
        public readonly int[] BagVersions = new int[4];
    }

    /// <summary>
    /// Supplies three rotating snapshot lists. A list handed to one WorldFrame is not cleared until
    /// two later ProjectWorld calls with the same scratch have passed.
    /// </summary>
    public sealed class ProjectScratch
    {
        internal int Index;
        internal readonly List<ActorSnapshot>[] Buffers =
            { new List<ActorSnapshot>(), new List<ActorSnapshot>(), new List<ActorSnapshot>() };
    }

    /// <summary>
    /// Returns default for a null actor, otherwise the hue, saturation and brightness bytes.
    /// ProjectWorld passes the first live actor of its list here.
    /// </summary>
    public static LevelAmbientState ProjectLevelAmbient(UEObject levelActor)
    {
        if (levelActor == null) return default;
        return new LevelAmbientState(
            UEValue.AsByte(levelActor.GetProp(PK.AmbientHue)),
            UEValue.AsByte(levelActor.GetProp(PK.AmbientSaturation)),
            UEValue.AsByte(levelActor.GetProp(PK.AmbientBrightness)));
    }

    /// <summary>
    /// Gives "-" when the value is not an object or has no Name.
    /// </summary>
    static string NameOf(object o) => (o as UEObject)?.GetProp(PK.Name)?.ToString() ?? "-";

    /// <summary>
    /// Collects the ObjectIds of live objects in the list and returns null instead of an empty
    /// list. For example, a list of two entries with one destroyed yields one id, and an
    /// all-destroyed list yields null.
    /// </summary>
    static IReadOnlyList<int> AuxAnimIds(object auxAnims)
    {
        if (auxAnims is not IList list || list.Count == 0) return null;
        var ids = new List<int>(list.Count);
        foreach (var item in list)
            if (item is UEObject o && !o.Destroyed) ids.Add(o.ObjectId);
        return ids.Count != 0 ? ids : null;
    }

    static string LatentName(LatentRunState st)
    {
        if (!_latentNames.TryGetValue(st, out var name))
            _latentNames[st] = name = st.ToString();
        return name;
    }

    /// <summary>
    /// Uses -1 for anything that is not an object; ProjectWorld uses 0 for a missing player
    /// instead.
    /// </summary>
    static int IdOf(object o) => (o as UEObject)?.ObjectId ?? -1;

    /// <summary>
    /// Reads every field straight from the actor without consulting the memo. It is used on memo
    /// misses, for unlit actors, and to check memo hits when verification is on. outsideFrame only
    /// affects flicker brightness in ProjectLight; unlit forces the unlit flag on regardless of
    /// bUnlit.
    /// </summary>
    public static ActorSnapshot Project(UEObject actor, bool outsideFrame = false, bool unlit = false)
    {
        // The region sub-object supplies the zone number, leaf and zone environment map; a missing
        // region gives default values and a null path.
        var region = actor.GetDeclared("Actor", "Region") as UEObject;

        List<string> touch = null;
        // Only live touchers are named. The list is allocated lazily, so actors with no live
        // touchers share the empty _noTouch array.
        foreach (var t in actor.TouchList())
        {
            if (t == null || t.Destroyed) continue;
            (touch ??= new List<string>()).Add(t.GetProp(PK.Name)?.ToString());
        }

        // ExportIndex is passed as an int further down, while a separate argument records only
        // whether the property exists at all.
        int exportIndex = UEValue.ToInt(actor.GetProp(PK.ExportIndex));
        var stateFuncName = actor.StateFrame?.Func?.Name;
        var state = actor.StateFrame;

        return new ActorSnapshot(
            actor.ObjectId,
            IdOf(actor.GetProp(PK.Base)),
            IdOf(actor.GetProp(PK.Owner)),
            actor.GetProp(PK.Name)?.ToString(),
            (string)actor.Class?.Name,
            actor.GetProp(PK.ExportIndex) != null,
            UEValue.AsVector3(actor.GetProp(PK.Location)),
            UEValue.AsRotator(actor.GetProp(PK.Rotation)),
            UEValue.AsVector3(actor.GetProp(PK.Velocity)),
            UEValue.AsVector3(actor.GetProp(PK.Acceleration)),
            UEValue.ToInt(actor.GetProp(PK.Physics)),
            UEValue.ToInt(region?.GetProp(PK.ZoneNumber)),
            UEValue.ToInt(region?.GetProp(PK.iLeaf)),
            NameOf(actor.GetProp(PK.Base)),
            NameOf(actor.GetProp(PK.Owner)),
            stateFuncName is not null ? (string)stateFuncName : "-",
            state != null ? LatentName(state.LatentState) : "-",
            UEValue.AsFloat(actor.GetProp(PK.MoveTimer)),
            actor.GetProp(PK.AnimSequence)?.ToString() ?? "-",
            UEValue.AsFloat(actor.GetProp(PK.AnimFrame)),
            UEValue.AsFloat(actor.GetProp(PK.AnimRate)),
            UEValue.AsFloat(actor.GetProp(PK.TweenRate)),
            // Animating only with authority (role 4), bAnimMove and a mesh.
            UEValue.ToInt(actor.GetProp(PK.Role)) == 4
                && UEValue.ToBool(actor.GetProp(PK.bAnimMove))
                && actor.GetProp(PK.Mesh) != null,
            UEValue.AsFloat(actor.GetProp(PK.TweenAlpha)),
            actor.TimerRate,
            actor.TimerCounter,
            UEValue.AsFloat(actor.GetProp(PK.LifeSpan)),
            touch ?? (IReadOnlyList<string>)_noTouch,
            actor.Destroyed,
            UEValue.ToInt(actor.GetProp(PK.DrawType)),
            AssetPath(actor.GetProp(PK.Mesh)),
            AssetPath(actor.GetProp(PK.Texture)),
            actor.GetProp(PK.DrawScale) is { } drawScale ? UEValue.AsFloat(drawScale) : 1f,
            UEValue.ToInt(actor.GetProp(PK.Style)),
            UEValue.ToBool(actor.GetProp(PK.bHidden)),
            unlit || UEValue.ToBool(actor.GetProp(PK.bUnlit)),
            UEValue.ToBool(actor.GetProp(PK.bMeshEnviroMap)),
            UEValue.ToInt(actor.GetProp(PK.AmbientGlow)),
            actor.GetProp(PK.ScaleGlow) is { } glow ? UEValue.AsFloat(glow) : 1f,
            AssetPath(actor.GetProp(PK.Skin)),
            ProjectMultiSkins(actor.GetProp(PK.MultiSkins)),
            ProjectLight(actor, outsideFrame),
            ProjectMover(actor),
            ProjectAmbient(actor),
            ProjectEmitter(actor),
            exportIndex,
            UEValue.ToBool(actor.GetProp(PK.bFogZone)),
            UEValue.ToInt(actor.GetProp(PK.AnimBone)),
            AuxAnimIds(actor.GetProp(PK.AuxAnims)),
            UEValue.AsFloat(actor.GetProp(PK.TexUPanSpeed)),
            UEValue.AsFloat(actor.GetProp(PK.TexVPanSpeed)),
            actor.GetProp(PK.Fatness) is { } fatness ? UEValue.ToInt(fatness) : 128,
            actor.GetProp(PK.Opacity) is { } opacity ? UEValue.AsFloat(opacity) : 1f,
            actor.GetProp(PK.SpecularGlow) is { } specGlow ? UEValue.AsFloat(specGlow) : 1f,
            actor.GetProp(PK.SpecularWidth) is { } specWidth ? UEValue.ToInt(specWidth) : 170,
            actor.GetProp(PK.SpriteProjForward) is { } projForward ? UEValue.AsFloat(projForward) : 32f,
            UEValue.ToBool(actor.GetProp(PK.bNoSmooth)),
            AssetPath((region?.GetProp(PK.Zone) as UEObject)?.GetProp("EnvironmentMap")),
            AssetPath((actor.GetProp(PK.Level) as UEObject)?.GetProp("EnvironmentMap")),
            UESpriteSort.Pass(actor) == 2);
    }

    // Light types whose brightness changes with time: pulse, blink, flicker, strobe, subtle pulse.
    static bool TimeDependentLight(int type) =>
        type is 2 or 3 or 4 or 5 or 7;

    // Bit-exact field comparison — 0 vs -0 and NaN count as changes.
    static bool SameBits(float x, float y) => BitConverter.SingleToInt32Bits(x) == BitConverter.SingleToInt32Bits(y);

    /// <summary>
    /// The raw Name object, compared by reference in MemoValid, which detects a rename without
    /// converting the name to a string.
    /// </summary>
    static object NameRaw(UEObject o) => o?.GetProp(PK.Name);

    /// <summary>
    /// Copies the list into reuse when the lengths match, so a stable-length list allocates
    /// nothing; otherwise it makes a new array. Returns null for a null list.
    /// </summary>
    static object[] Elems(IList l, object[] reuse)
    {
        if (l == null) return null;
        var arr = reuse != null && reuse.Length == l.Count ? reuse : new object[l.Count];
        for (int i = 0; i < arr.Length; i++) arr[i] = l[i];
        return arr;
    }

    /// <summary>
    /// Elements are compared as object with !=, which is reference equality. A null list matches
    /// only a null copy, and a length change is a mismatch.
    /// </summary>
    static bool SameElems(IList l, object[] e)
    {
        if (l == null) return e == null;
        if (e == null || l.Count != e.Length) return false;
        for (int i = 0; i < e.Length; i++) if (l[i] != e[i]) return false;
        return true;
    }

    /// <summary>
    /// On a valid memo the stored snapshot is added unchanged. With verification enabled, the actor
    /// is also re-projected and diffed against the stored snapshot. On a miss the actor is
    /// projected and a memo is captured, reusing the old ProjMemo so its arrays can be recycled.
    /// </summary>
    static void ProjectMemoInto(UEObject a, List<ActorSnapshot> list)
    {
        if (a.FrameProjMemo is ProjMemo m && MemoValid(a, m))
        {
            if (FrameCacheVerify.Enabled)
                FrameCacheVerify.Hit("projection", FrameCacheVerify.Diff(Project(a), m.Snap, m.Snap.Name));
            list.Add(m.Snap);
        }
        else
        {
            if (FrameCacheVerify.Enabled)
                FrameCacheVerify.Miss("projection");
            list.Add(Project(a));
            // Refers directly to the element just added, so Capture receives it by in without
            // another struct copy; the list must not grow before Capture has run.
            ref var slot = ref CollectionsMarshal.AsSpan(list)[list.Count - 1];
            // Time-dependent lights change every frame and are never memoized.
            a.FrameProjMemo = TimeDependentLight(slot.Light.Type)
                ? null
                : Capture(a, in slot, a.FrameProjMemo as ProjMemo ?? new ProjMemo());
        }
    }

    /// <summary>
    /// Stores the snapshot together with every input Project draws from other objects or from state
    /// outside the actor's property version. MemoValid checks only what is recorded here, so an
    /// input Project reads that is not captured here will not invalidate the memo.
    /// </summary>
    static ProjMemo Capture(UEObject a, in ActorSnapshot snap, ProjMemo m)
    {
        m.Snap = snap; m.Version = a.Props.Version;
        m.Class = a.Class; m.State = a.StateFrame; m.Func = a.StateFrame?.Func;
        m.Latent = a.StateFrame?.LatentState ?? default(LatentRunState);
        m.TimerRate = a.TimerRate; m.TimerCounter = a.TimerCounter;
        m.Region = a.GetDeclared("Actor", "Region") as UEObject;
        m.RegionVersion = m.Region?.Props.Version ?? 0;
        m.Zone = m.Region?.GetProp(PK.Zone) as UEObject;
        m.ZoneEnv = m.Zone?.GetProp(EnvironmentMapKey);
        m.Level = a.GetProp(PK.Level) as UEObject;
        m.LevelEnv = m.Level?.GetProp(EnvironmentMapKey);
        m.Base = a.GetProp(PK.Base) as UEObject; m.BaseName = NameRaw(m.Base);
        m.Owner = a.GetProp(PK.Owner) as UEObject; m.OwnerName = NameRaw(m.Owner);

        // Element arrays are reallocated only when the touch count changes; each slot records the
        // toucher, its raw name and whether it was destroyed.
        m.Touch = a.TouchList();
        int tl = m.Touch.Length;
        if (m.TouchElems == null || m.TouchElems.Length != tl)
        {
            m.TouchElems = new UEObject[tl]; m.TouchNames = new object[tl]; m.TouchDead = new bool[tl];
        }
        for (int i = 0; i < tl; i++)
        {
            var t = m.Touch[i];
            m.TouchElems[i] = t; m.TouchNames[i] = NameRaw(t); m.TouchDead[i] = t != null && t.Destroyed;
        }

        // Aux entries that are destroyed at capture are flagged, because AuxAnimIds drops them and
        // a later destruction must invalidate the memo.
        m.Aux = a.GetProp(PK.AuxAnims) as IList; m.AuxElems = Elems(m.Aux, m.AuxElems);
        if (m.AuxElems != null)
        {
            if (m.AuxDead == null || m.AuxDead.Length != m.AuxElems.Length) m.AuxDead = new bool[m.AuxElems.Length];
            for (int i = 0; i < m.AuxElems.Length; i++) m.AuxDead[i] = m.AuxElems[i] is UEObject o && o.Destroyed;
        }
        m.Skins = a.GetProp(PK.MultiSkins) as IList; m.SkinElems = Elems(m.Skins, m.SkinElems);
        m.Tex = a.GetProp(PK.Textures) as IList; m.TexElems = Elems(m.Tex, m.TexElems);
        // For each BagKeys entry, the referenced sub-object and its version are recorded; a
        // missing object stores version 0 and is not checked later.
        for (int i = 0; i < BagKeys.Length; i++)
        {
            m.Bags[i] = a.GetProp(BagKeys[i]) as UEObject;
            m.BagVersions[i] = m.Bags[i]?.Props.Version ?? 0;
        }
        return m;
    }

    /// <summary>
    /// Returns false at the first recorded input that differs from its live value, and true only
    /// when every check passes. The cheap version and reference checks come first.
    /// </summary>
    static bool MemoValid(UEObject a, ProjMemo m)
    {
        if (m.Version != a.Props.Version) return false;
        if (!ReferenceEquals(m.Class, a.Class)) return false;
        var st = a.StateFrame;
        // A changed state frame, or the same frame with a new function or latent state,
        // invalidates the memo.
        if (!ReferenceEquals(m.State, st) || (st != null && (!ReferenceEquals(m.Func, st.Func) || m.Latent != st.LatentState))) return false;
        // Timers are compared bit for bit, so a change from 0 to -0 or to a NaN with other bits
        // counts as a change.
        if (!SameBits(m.TimerRate, a.TimerRate) || !SameBits(m.TimerCounter, a.TimerCounter)) return false;
        if (m.Region != null && m.Region.Props.Version != m.RegionVersion) return false;
        if (m.Zone != null && m.ZoneEnv != m.Zone.GetProp(EnvironmentMapKey)) return false;
        if (m.Level != null && m.LevelEnv != m.Level.GetProp(EnvironmentMapKey)) return false;
        if (m.BaseName != NameRaw(m.Base) || m.OwnerName != NameRaw(m.Owner)) return false;
        // Walks the captured touch array as it is now and compares each slot with its copy; it
        // also compares the destroyed flag and the raw name of each non-null toucher.
        for (int i = 0; i < m.TouchElems.Length; i++)
        {
            var t = m.Touch[i];
            if (!ReferenceEquals(t, m.TouchElems[i])) return false;
            if (t != null && (t.Destroyed != m.TouchDead[i] || NameRaw(t) != m.TouchNames[i])) return false;
        }
        if (!SameElems(m.Aux, m.AuxElems)) return false;
        if (m.AuxElems != null)
            for (int i = 0; i < m.AuxElems.Length; i++)
                if (((m.AuxElems[i] as UEObject)?.Destroyed ?? false) != m.AuxDead[i]) return false;
        if (!SameElems(m.Skins, m.SkinElems) || !SameElems(m.Tex, m.TexElems)) return false;
        // Only bags that existed at capture are version-checked.
        for (int i = 0; i < m.Bags.Length; i++)
            if (m.Bags[i] != null && m.Bags[i].Props.Version != m.BagVersions[i]) return false;
        return true;
    }

    /// <summary>
    /// Returns a default FloatRange when the property is not an object; otherwise reads its Base
    /// and Rand fields as floats.
    /// </summary>
    static FloatRange Range(UEObject a, string prop)
    {
        var s = a.GetProp(prop) as UEObject;
        return s == null ? default : new FloatRange(UEValue.AsFloat(s.GetProp(PK.Base)), UEValue.AsFloat(s.GetProp(PK.Rand)));
    }

    /// <summary>
    /// Non-ParticleFX actors get the default, inactive state. Each texture is resolved to a path,
    /// and an empty or missing list shares _noSkins.
    /// </summary>
    static ParticleState ProjectEmitter(UEObject a)
    {
        if (!UEInterpreter.ClassIsA(a.Class, "ParticleFX")) return default;
        string[] paths = null;
        if (a.GetProp(PK.Textures) is IList texs && texs.Count > 0)
        {
            paths = new string[texs.Count];
            for (int i = 0; i < paths.Length; i++) paths[i] = AssetPath(texs[i]);
        }
        return new ParticleState(
            true,
            Range(a, "ParticlesPerSec"),
            Range(a, "Lifetime"),
            UEValue.ToInt(a.GetProp(PK.RenderPrimitive)),
            paths ?? _noSkins);
    }

    /// <summary>
    /// Passes the SoundRadius byte and a second radius from UEGalaxyVoiceMix.AmbientRadius,
    /// together with the sound path, volume and pitch.
    /// </summary>
    static AmbientState ProjectAmbient(UEObject a)
    {
        int radius = UEValue.AsByte(a.GetProp(PK.SoundRadius));
        return new AmbientState(
            AssetPath(a.GetProp(PK.AmbientSound)),
            radius,
            UEGalaxyVoiceMix.AmbientRadius(a),
            UEValue.AsByte(a.GetProp(PK.SoundVolume)),
            UEValue.AsByte(a.GetProp(PK.SoundPitch)));
    }

    /// <summary>
    /// Returns default for a null player; otherwise the song path and the music bytes, with the
    /// leading true marking the state as present.
    /// </summary>
    public static MusicState ProjectMusic(UEObject player)
    {
        if (player == null) return default;
        return new MusicState(
            true,
            AssetPath(player.GetProp(PK.Song)),
            UEValue.AsByte(player.GetProp(PK.SongSection)),
            UEValue.AsByte(player.GetProp(PK.CdTrack)),
            UEValue.AsByte(player.GetProp(PK.Transition)),
            UEValue.ToBool(player.GetProp(PK.bDontLoopSong)),
            UEValue.AsByte(player.GetProp(PK.PercentMusicVolume)));
    }

    /// <summary>
    /// Brightness comes from LightAnim using the light period, the phase and the ObjectId as the
    /// random-table key. The result therefore depends on the state set by LightAnim.Begin for the
    /// current frame.
    /// </summary>
    static LightState ProjectLight(UEObject a, bool outsideFrame = false)
    {
        int radius = UEValue.AsByte(a.GetProp(PK.LightRadius));
        int typ = UEValue.AsByte(a.GetProp(PK.LightType));
        // Flicker outside a frame without a random table has no defined brightness.
        float brightness01 = outsideFrame && typ == 4 && !LightAnim.HasFrameRandoms
            ? float.NaN
            : LightAnim.ScaleFor(typ, UEValue.AsByte(a.GetProp(PK.LightPeriod)),
                UEValue.AsByte(a.GetProp(PK.LightPhase)), a.ObjectId, a);
        // The rotation is ViewRotation for Pawn subclasses and Rotation for every other class.
        return new LightState(
            UEValue.AsByte(a.GetProp(PK.LightType)),
            UEValue.AsByte(a.GetProp(PK.LightEffect)),
            UEValue.AsByte(a.GetProp(PK.LightBrightness)),
            UEValue.AsByte(a.GetProp(PK.LightHue)),
            UEValue.AsByte(a.GetProp(PK.LightSaturation)),
            radius,
            WorldLightRadius(a, radius),
            UEValue.AsByte(a.GetProp(PK.LightRadiusInner)),
            UEValue.AsByte(a.GetProp(PK.LightCone)),
            UEValue.AsByte(a.GetProp(PK.LightPhase)),
            UEValue.AsByte(a.GetProp(PK.LightPeriod)),
            UEValue.AsByte(a.GetProp(PK.VolumeBrightness)),
            UEValue.ToBool(a.GetProp(PK.bCorona)),
            UEValue.ToBool(a.GetProp(PK.bDynamicLight)),
            UEValue.ToBool(a.GetProp(PK.bSpecialLit)),
            UEValue.AsByte(a.GetProp(PK.LightSource)),
            UEValue.ToBool(a.GetProp(PK.bStatic)),
            UEValue.ToBool(a.GetProp(PK.bDarkLight)),
            UEValue.ToBool(a.GetProp(PK.bNoDelete)),
            brightness01,
            UEValue.AsByte(a.GetProp(PK.VolumeRadius)),
            UEValue.AsByte(a.GetProp(PK.VolumeFog)),
            UEValue.ToBool(a.GetProp(PK.bMovable)),
            // Pawns use their view rotation.
            UEValue.AsRotator(a.GetProp(UEInterpreter.ClassIsA(a.Class, "Pawn") ? PK.ViewRotation : PK.Rotation)));
    }

    // World-space light radius: (LightRadius + 1) * 25, scaled by a DrawScale of at least 1.
    static float WorldLightRadius(UEObject a, int radius) =>
        WorldLightRadius(a.GetProp(PK.DrawScale) is { } drawScale ? UEValue.AsFloat(drawScale) : 1f, radius);
    /// <summary>
    /// DrawScale is clamped up to 1. For example, radius 10 with DrawScale 0.5 gives 1 * 11 * 25 =
    /// 275, and with DrawScale 2 gives 550.
    /// </summary>
    public static float WorldLightRadius(float drawScale, int radius) =>
        (drawScale >= 1f ? drawScale : 1f) * (radius + 1) * 25f;

    /// <summary>
    /// World coordinates are computed only when Brush holds a model ref. Without one, the export
    /// index is -1, the name is null and the coordinates are default.
    /// </summary>
    static MoverState ProjectMover(UEObject a)
    {
        var brush = a.GetProp(PK.Brush) as UEModelRef;
        byte keyNum = UEValue.AsByte(a.GetProp(PK.KeyNum));
        byte prevKeyNum = UEValue.AsByte(a.GetProp(PK.PrevKeyNum));
        byte numKeys = UEValue.AsByte(a.GetProp(PK.NumKeys));
        float phys = UEValue.AsFloat(a.GetProp(PK.PhysAlpha));
        bool interpolating = UEValue.ToBool(a.GetProp(PK.bInterpolating));
        var coords = brush != null ? UELevelRuntime.BrushToWorld(a) : default;
        return new MoverState(keyNum, prevKeyNum, numKeys, phys, interpolating,
            brush?.ExportIndex ?? -1, brush?.Name, coords,
            UEValue.ToBool(a.GetProp("bDynamicLightMover")));
    }

    // Skin paths per skin list, reused while the list elements stay the same.
    sealed class SkinCache
    {
        /// <summary>
        /// Element references at the time Paths was built; Paths is reused only while every element
        /// is still the same reference.
        /// </summary>
        public object[] Elems;
        public IReadOnlyList<string> Paths;
    }
    /// <summary>
    /// Keyed weakly by the list instance, so a collected list drops its cache entry.
    /// </summary>
    static readonly ConditionalWeakTable<IList, SkinCache> _skinCache = new();
    /// <summary>
    /// An empty or missing list returns the shared empty array. When the same list still holds the
    /// same elements, the earlier paths array is returned as is. Otherwise new arrays are built
    /// rather than filled in place, because snapshots already produced may still hold the previous
    /// paths array.
    /// </summary>
    static IReadOnlyList<string> ProjectMultiSkins(object v)
    {
        if (v is not IList skins || skins.Count == 0) return _noSkins;
        int count = skins.Count;

        var cache = _skinCache.GetValue(skins, _ => new SkinCache());
        if (cache.Paths != null && cache.Elems.Length == count)
        {
            bool stable = true;
            for (int i = 0; i < count; i++) if (cache.Elems[i] != skins[i]) { stable = false; break; }
            if (stable) return cache.Paths;
        }

        object[] elems = new object[count];
        string[] paths = new string[count];
        for (int i = 0; i < count; i++)
        {
            elems[i] = skins[i];
            paths[i] = AssetPath(elems[i]);
        }
        cache.Elems = elems;
        cache.Paths = paths;
        return paths;
    }

    /// <summary>
    /// Snapshots go into a scratch buffer when one is given, or into a new list. LightAnim.Begin
    /// must run before the first actor is projected. Null audio, HUD and particle lists become
    /// shared empty arrays. The first live actor supplies level ambient and the pause flag.
    /// </summary>
    public static WorldFrame ProjectWorld(int tick, string label, IEnumerable<UEObject> actors,
        CameraSnapshot camera, UEObject player, MusicState music,
        IReadOnlyList<AudioCommand> audio = null, IReadOnlyList<HudCommand> hud = null, IReadOnlyList<ParticleInstance> particles = null, bool highDetailActors = true,
        IReadOnlyList<DecalInstance> decals = null,
        ProjectScratch scratch = null, float[] randomBase = null, bool drawWorld = true,
        IReadOnlyList<MeshPose> meshPoses = null, IReadOnlyList<ViewFrame> views = null,
        IReadOnlyList<int> spriteActors = null,
        IReadOnlyList<UEGalaxyAudio.Playback> audioChannels = null,
        int audioResumeSerial = 0,
        ActorViewSets actorViews = null,
        IReadOnlyList<CoronaInstance> coronas = null, bool enhancedVisuals = true,
        IReadOnlyList<DrawnWorld> drawn = null, IReadOnlyList<string> drawnTextures = null,
        IReadOnlyList<int> audioCallStops = null, float audioMixDt = 0f,
        IReadOnlyList<int[]> drawOrder = null,
        int canvasScale = 1, ISet<int> unlitActors = null)
    {
        // Presizes only when the actor sequence reports a count; other sequences start at zero
        // capacity.
        int capacity = actors is ICollection<UEObject> c ? c.Count : 0;
        List<ActorSnapshot> snaps;
        if (scratch == null)
            snaps = new List<ActorSnapshot>(capacity);
        else
        {
            // Advances to the next of three buffers and clears it. For example, with index 2 the
            // next call uses buffer 0.
            scratch.Index = (scratch.Index + 1) % scratch.Buffers.Length;
            snaps = scratch.Buffers[scratch.Index];
            snaps.Clear();
            if (snaps.Capacity < capacity) snaps.Capacity = capacity;
        }

        int stamp = Interlocked.Increment(ref _projectStamp);
        // Light time is the level's TimeSeconds read through the player's Level, and the random
        // table applies to flicker lights.
        LightAnim.Begin(UEValue.AsFloat((player?.GetProp(PK.Level) as UEObject)?.GetProp(PK.TimeSeconds)), randomBase);
        UEObject levelProps = null;
        foreach (var a in actors)
        {
            if (a == null || a.Destroyed) continue;
            // Remembers the first live actor seen; it is later used for level ambient and for the
            // Pauser check.
            levelProps ??= a;
            // An actor listed twice is projected only once per frame.
            if (a.FrameProjStamp == stamp) continue;
            a.FrameProjStamp = stamp;
            // An actor Canvas.DrawActor drew with lighting off is projected unlit, past the memo.
            if (unlitActors != null && unlitActors.Contains(a.ObjectId)) snaps.Add(Project(a, unlit: true));
            else ProjectMemoInto(a, snaps);
        }

        // The pause flag is set when the first live actor's Pauser is non-empty, and the player id
        // is 0 when there is no live player.
        return new WorldFrame(tick, label, snaps, camera,
            audio ?? _noAudio, music, hud ?? _noHud, particles ?? _noParticles,
            player != null && !player.Destroyed ? player.ObjectId : 0, ProjectLevelAmbient(levelProps),
            highDetailActors, decals, !string.IsNullOrEmpty(levelProps?.GetProp(PK.Pauser)?.ToString()), ProjectViewFlash(player),
            drawWorld, ProjectReverb(player), views, meshPoses, spriteActors, audioChannels, audioResumeSerial,
            actorViews, coronas,
            enhancedVisuals, drawn, drawnTextures, audioCallStops, audioMixDt,
            drawOrder, canvasScale);
    }

    // Reverb of the zone the view target (or the viewport actor itself) is in.
    public static ReverbState ProjectReverb(UEObject viewportActor)
    {
        // Uses the view target's region when ViewTarget is an object, otherwise the actor's own
        // region; returns default when there is no zone.
        if (viewportActor == null) return default;
        return ProjectZoneReverb(((viewportActor.GetProp(PK.ViewTarget) as UEObject ?? viewportActor)
            .GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone) as UEObject);
    }

    /// <summary>
    /// Returns default unless the zone is a reverb zone. A reverb zone must have six Delay and six
    /// Gain entries plus MasterGain and CutoffHz, or it throws.
    /// </summary>
    public static ReverbState ProjectZoneReverb(UEObject zone)
    {
        if (zone == null || !UEValue.ToBool(zone.GetDeclared("ZoneInfo", "bReverbZone"))) return default;
        if (zone.GetDeclared("ZoneInfo", "Delay") is not IList delays || delays.Count != 6)
            throw new InvalidOperationException(
                $"zone reverb {zone.GetProp(PK.Name)}: bReverbZone, but MasterGain/CutoffHz/Delay[6]/Gain[6] are not loaded (UpdateReverb +0x300..+0x313)");
        if (zone.GetDeclared("ZoneInfo", "Gain") is not IList gains || gains.Count != 6
            || zone.GetDeclared("ZoneInfo", "MasterGain") is not { } || zone.GetDeclared("ZoneInfo", "CutoffHz") is not { })
            throw new InvalidOperationException(
                $"zone reverb {zone.GetProp(PK.Name)}: bReverbZone, but MasterGain/CutoffHz/Delay[6]/Gain[6] are not loaded (UpdateReverb +0x300..+0x313)");
        // Each delay and gain entry is narrowed to a byte into stack buffers before the state is
        // built from them.
        Span<byte> d = stackalloc byte[6], g = stackalloc byte[6];
        for (int i = 0; i < 6; i++)
        {
            d[i] = UEValue.AsByte(delays[i]);
            g[i] = UEValue.AsByte(gains[i]);
        }
        return ReverbState.FromZoneBytes(UEValue.AsByte(zone.GetDeclared("ZoneInfo", "MasterGain")),
            UEValue.ToInt(zone.GetDeclared("ZoneInfo", "CutoffHz")), d, g);
    }

    public static ViewFlashState ProjectViewFlash(UEObject player)
    {
        // Returns default for a missing or destroyed player; otherwise the four FlashFog plane
        // components.
        if (player == null || player.Destroyed) return default;
        var f = UEValue.AsPlane(player.GetProp(PK.FlashFog));
        return new ViewFlashState(f.X, f.Y, f.Z, f.W);
    }

    // Camera from the player's PlayerCalcView event, falling back to the player's own location and rotation.
    public static CameraSnapshot ProjectCamera(UEInterpreter interp, UEObject player)
    {
        if (player == null)
            return default;

        // The actor, location and rotation start from the player's own values and are boxed as
        // objects, so the event call can replace them.
        object actorV = player;
        object locV = UEValue.AsVector3(player.GetProp(PK.Location));
        object rotV = UEValue.AsRotator(player.GetProp(PK.Rotation));
        float fov = UEValue.AsFloat(player.GetProp(PK.FOVAngle));
        var fn = interp?.FindEventFunction(player, "PlayerCalcView");
        if (fn != null)
        {
            var args = new object[] { actorV, locV, rotV };
            // The event writes its results back into the args array, and those slots are read
            // after the call. FOV is read before the call and is not changed by it.
            interp.Invoke(player, fn, args);
            actorV = args[0]; locV = args[1]; rotV = args[2];
        }
        // The camera actor id is -1 when the event leaves a non-object in the first slot.
        return new CameraSnapshot(true, IdOf(actorV), UEValue.AsVector3(locV), UEValue.AsRotator(rotV), fov,
            UEValue.ToBool(player.GetProp(PK.bBehindView)));
    }

    static readonly AudioCommand[] _noAudio = Array.Empty<AudioCommand>();
    static readonly HudCommand[] _noHud = Array.Empty<HudCommand>();
    static readonly ParticleInstance[] _noParticles = Array.Empty<ParticleInstance>();

    /// <summary>
    /// Per-frame light animation state, shared by every light projected after Begin until the next
    /// Begin.
    /// </summary>
    internal static class LightAnim
    {
        static float _time;
        static bool _strobeOn;
        static float[] _rand;   // the frame's random table for flickering lights
        /// <summary>
        /// Ensures the texture-palette warning is logged once per process, not once per light.
        /// </summary>
        static bool _paletteNoted;
        public static bool HasFrameRandoms => _rand != null;

        /// <summary>
        /// Also advances the strobe toggle, so strobe lights flip once per new level time.
        /// </summary>
        public static void Begin(float levelTime, float[] randomBase)
        {
            _time = levelTime;
            StrobeAt(levelTime);
            _rand = randomBase;
        }

        // Strobe toggles once per distinct level time.
        static bool StrobeAt(float levelTime)
        {
            // _strobeLast starts as NaN, and NaN compares unequal to every time, so the first call
            // always toggles. Repeated calls with the same time leave the toggle unchanged.
            if (levelTime != _strobeLast)
            {
                _strobeOn = !_strobeOn;
                _strobeLast = levelTime;
            }
            return _strobeOn;
        }

        /// <summary>
        /// Rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4; values outside the int range
        /// give int.MinValue.
        /// </summary>
        static int RoundToInt(float v)
        {
            double r = Math.Round(v, MidpointRounding.ToEven);
            return r is >= int.MaxValue or <= int.MinValue ? int.MinValue : (int)r;
        }

        static float Sin(int angle) => BrushCoords.SinAngle(angle);

        /// <summary>
        /// The type selects the brightness shape. Pulse maps a sine value s to s * 0.39 + 0.6.
        /// Blink gives 1 or 0 by the parity of the rounded phase value. Flicker reads the frame
        /// table at ObjectId &amp; 255, so id 300 reads slot 44, and a value below 0.5 becomes 0.
        /// Strobe gives 0 while the toggle is on. Subtle pulse maps s to s * 0.09 + 0.9.
        /// </summary>
        public static float ScaleFor(int type, int period, int phase, int actorKey, UEObject a)
        {
            switch (type)
            {
                case 2: // pulse
                    // Period 0 is treated as 1 here, while blink divides by period + 1. Phase is
                    // shifted left by 8, so phase 3 adds 768.
                    return Sin(RoundToInt(_time * 2293760f / (period == 0 ? 1 : period) + (phase << 8))) * 0.39f + 0.6f;
                case 3: // blink
                    return (RoundToInt(_time * 2293760f / (period + 1) + (phase << 8)) & 1) == 0 ? 1f : 0f;
                case 4: // flicker
                {
                    if (_rand == null)
                        throw new InvalidOperationException("Flicker: the frame has no FGlobalRandoms table (frame built without Render->PreRender)");
                    float r = _rand[actorKey & 255];
                    return r < 0.5f ? 0f : r;
                }
                case 5: // strobe
                    return _strobeOn ? 0f : 1f;
                case 7: // subtle pulse
                    return Sin((int)UEGlobalRandoms.FtolLow(_time * 2293760f / (period < 1 ? 1 : period) + (phase << 8))) * 0.09f + 0.9f;
                // Types 8 and 9 log a single warning and then use a multiplier of 1.
                case 8:
                case 9: // texture palette
                    if (!_paletteNoted)
                    {
                        _paletteNoted = true;
                        UETrace.Warn($"LightType {type} (TexturePalette*) on {a.GetProp(PK.Name)}: texture palette as light color is not ported — multiplier 1");
                    }
                    return 1f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Uses the same shapes as ScaleFor, but multiplies them by br and takes the time and
        /// random table as arguments instead of the frame state. Strobe still advances the shared
        /// toggle through StrobeAt. Type 0 gives 0, unknown types return br unchanged, types 8 and
        /// 9 throw, and a missing table throws for flicker.
        /// </summary>
        internal static float ModulatePc64(int type, int period, int phase, int actorKey, float br, float time, float[] randomBase, UEObject a)
        {
            switch (type)
            {
                case 0:
                    return 0f;
                case 2:
                    return (float)(((double)Sin(RoundToInt((float)(time * 2293760.0 / (period < 1 ? 1 : period) + (phase << 8)))) * 0.39f + 0.6f) * br);
                case 3:
                    return (RoundToInt((float)(time * 2293760.0 / (period + 1) + (phase << 8))) & 1) == 0 ? br : 0f;
                case 4:
                {
                    if (randomBase == null)
                        throw new InvalidOperationException("Flicker: no FGlobalRandoms table (no Render->PreRender before this Update)");
                    float r = randomBase[actorKey & 255];
                    return r < 0.5f ? 0f : (float)((double)r * br);
                }
                case 5:
                    return StrobeAt(time) ? 0f : br;
                case 7:
                    return (float)(((double)Sin(UELevelRuntime.Ftol(time * 2293760.0 / (period < 1 ? 1 : period) + (phase << 8))) * 0.09f + 0.9f) * br);
                case 8:
                case 9:
                    throw new InvalidOperationException(
                        $"{a?.GetProp(PK.Name)}: LightType {type} (TexturePalette, 0x10b06590/0x10b066d0) " +
                        $"changes brightness by the texture palette — not ported; ambient volume is not computed from it");
                default:
                    return br;
            }
        }

        /// <summary>
        /// NaN, so the first StrobeAt call counts as a new time.
        /// </summary>
        static float _strobeLast = float.NaN;
    }
}
