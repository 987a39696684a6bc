/*
 * Holds the value records for one tick of world state, along with the level data that is shared
 * across ticks. WorldFrame gathers actor snapshots, camera, audio, music, HUD, particle, decal,
 * view and draw lists into one object, and WorldStatic pairs a map path with its StaticGeometry
 * arrays. Most types are plain holders that their constructors fill with no validation. The
 * exceptions are ReverbState, which quantizes raw zone bytes in FromZoneBytes and compares results
 * bit by bit, and the null-to-empty fallbacks in several constructors. Every field is readonly, so
 * only a constructor can set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZALMERA.UEScript
{
    /// <summary>One live light source.</summary>
    public readonly struct LightState
    {
        /// <summary>
        /// None of these values is checked or clamped by the constructor, so whatever the caller
        /// passes, including negative or out-of-range numbers, reaches readers unchanged.
        /// </summary>
        public readonly int Type;
        public readonly int Effect;
        public readonly int Brightness, Hue, Saturation, Radius;
        /// <summary>
        /// WorldRadius is stored separately from the int Radius, and nothing here derives one from
        /// the other, so the two can disagree if a caller passes mismatched values.
        /// </summary>
        public readonly float WorldRadius;
        public readonly int RadiusInner, Cone, Phase, Period, VolumeBrightness;
        public readonly int VolumeRadius;
        public readonly int VolumeFog;
        /// <summary>
        /// These three flags take the positional bools corona, dynamicLight and specialLit in that
        /// order, directly after volumeBrightness.
        /// </summary>
        public readonly bool Corona, DynamicLight, SpecialLit;
        public readonly int Source;
        /// <summary>
        /// This is filled from the parameter bStatic.
        /// </summary>
        public readonly bool Static;
        public readonly bool NoDelete;
        public readonly bool Dark;
        public readonly bool Movable;
        /// <summary>
        /// default(LightState) skips the constructor, so it has Scale 0 rather than the
        /// constructor's default of 1, and every other field is zero or false.
        /// </summary>
        public readonly float Scale;
        public readonly UERotator ViewRotation;
        /// <summary>
        /// Positional callers must follow the parameter order, in which dark comes before noDelete,
        /// while the fields declare NoDelete before Dark. When omitted, scale is 1, the volume
        /// values are 0, movable is false and the view rotation is the default.
        /// </summary>
        public LightState(int type, int effect, int brightness, int hue, int saturation,
            int radius, float worldRadius, int radiusInner, int cone,
            int phase, int period, int volumeBrightness, bool corona, bool dynamicLight,
            bool specialLit, int source, bool bStatic, bool dark, bool noDelete, float scale = 1f,
            int volumeRadius = 0, int volumeFog = 0, bool movable = false,
            UERotator viewRotation = default)
        {
            // Every field of the struct is assigned exactly once across these lines, so the order
            // in which they are assigned has no effect on the result.
            VolumeRadius = volumeRadius; VolumeFog = volumeFog; Movable = movable; ViewRotation = viewRotation;
            Type = type; Effect = effect; Brightness = brightness; Hue = hue; Saturation = saturation;
            Radius = radius; WorldRadius = worldRadius; RadiusInner = radiusInner; Cone = cone;
            Phase = phase; Period = period; VolumeBrightness = volumeBrightness; Corona = corona;
            DynamicLight = dynamicLight; SpecialLit = specialLit; Source = source; Static = bStatic; Dark = dark; NoDelete = noDelete; Scale = scale;
        }
    }

    /// <summary>Mover interpolation state.</summary>
    public readonly struct MoverState
    {
        /// <summary>
        /// These key counters are stored as passed. Nothing checks that KeyNum or PrevKeyNum lies
        /// below NumKeys.
        /// </summary>
        public readonly int KeyNum, PrevKeyNum, NumKeys;
        public readonly float PhysAlpha;
        public readonly bool Interpolating;
        /// <summary>
        /// BrushExportIndex and BrushName come from separate arguments, and nothing here checks
        /// that they name the same brush.
        /// </summary>
        public readonly int BrushExportIndex;
        public readonly string BrushName;
        /// <summary>
        /// When omitted, ToWorld is the default BrushCoords and DynamicLightMover is false.
        /// </summary>
        public readonly BrushCoords ToWorld;
        public readonly bool DynamicLightMover;
        public MoverState(int keyNum, int prevKeyNum, int numKeys, float physAlpha,
            bool interpolating, int brushExportIndex, string brushName, BrushCoords toWorld = default,
            bool dynamicLightMover = false)
        { KeyNum = keyNum; PrevKeyNum = prevKeyNum; NumKeys = numKeys; PhysAlpha = physAlpha; Interpolating = interpolating; BrushExportIndex = brushExportIndex; BrushName = brushName; ToWorld = toWorld; DynamicLightMover = dynamicLightMover; }
    }

    /// <summary>One map surface.</summary>
    public readonly struct StaticSurface
    {
        /// <summary>
        /// MaterialPath may be null; the constructor stores it without any check.
        /// </summary>
        public readonly string MaterialPath;
        public readonly int PolyFlags;
        /// <summary>
        /// PBase, VNormal, VTextureU and VTextureV are plain ints. Nothing in this struct resolves
        /// them or checks their bounds against the arrays of StaticGeometry.
        /// </summary>
        public readonly int PBase;
        public readonly int VNormal;
        public readonly int VTextureU;
        public readonly int VTextureV;
        /// <summary>
        /// LightMap, BrushPoly and BrushActor are stored exactly as passed, including negative
        /// values.
        /// </summary>
        public readonly int LightMap;
        public readonly int BrushPoly;
        public readonly int PanU, PanV;
        public readonly int BrushActor;
        public StaticSurface(string materialPath, int polyFlags, int pBase, int vNormal,
            int vTextureU, int vTextureV, int lightMap, int brushPoly, int panU, int panV, int brushActor)
        { MaterialPath = materialPath; PolyFlags = polyFlags; PBase = pBase; VNormal = vNormal; VTextureU = vTextureU; VTextureV = vTextureV; LightMap = lightMap; BrushPoly = brushPoly; PanU = panU; PanV = panV; BrushActor = brushActor; }
    }

    /// <summary>One BSP node; VertPool/NumVertices index into StaticGeometry.VertPoolPoints.</summary>
    public readonly struct StaticNode
    {
        /// <summary>
        /// Surf is stored as given and is not checked against StaticGeometry.Surfaces.
        /// </summary>
        public readonly int Surf;
        public readonly int VertPool;
        public readonly int NumVertices;
        public readonly int NodeFlags;
        /// <summary>
        /// The plane normal and distance are kept as passed and are not normalized here.
        /// </summary>
        public readonly UEVector PlaneNormal;
        public readonly float PlaneDist;
        public readonly int Zone0, Zone1;
        /// <summary>
        /// default(StaticNode) has CoplanarNext 0, not -1, because the constructor's default value
        /// applies only when the constructor actually runs.
        /// </summary>
        public readonly int CoplanarNext;
        /// <summary>
        /// When omitted, both zones default to 0 and coplanarNext to -1.
        /// </summary>
        public StaticNode(int surf, int vertPool, int numVertices, int nodeFlags,
            UEVector planeNormal, float planeDist, int zone0 = 0, int zone1 = 0, int coplanarNext = -1)
        { Surf = surf; VertPool = vertPool; NumVertices = numVertices; NodeFlags = nodeFlags; PlaneNormal = planeNormal; PlaneDist = planeDist; Zone0 = zone0; Zone1 = zone1; CoplanarNext = coplanarNext; }
    }

    /// <summary>One light map.</summary>
    public readonly struct StaticLightMap
    {
        /// <summary>
        /// DataOffset is only a number here. This struct holds no data buffer for it to point into.
        /// </summary>
        public readonly int DataOffset;
        public readonly UEVector Pan;
        /// <summary>
        /// The clamp and scale values are stored unchanged; nothing relates them to one another or
        /// to Pan.
        /// </summary>
        public readonly int UClamp, VClamp;
        public readonly float UScale, VScale;
        public readonly int LightActors;
        public StaticLightMap(int dataOffset, UEVector pan, int uClamp, int vClamp, float uScale, float vScale, int lightActors)
        { DataOffset = dataOffset; Pan = pan; UClamp = uClamp; VClamp = vClamp; UScale = uScale; VScale = vScale; LightActors = lightActors; }
    }

    /// <summary>BSP geometry of the level.</summary>
    public sealed class StaticGeometry
    {
        /// <summary>
        /// readonly fixes only which array each field refers to. Elements can still be written
        /// through the reference, and every holder of the same array sees the change.
        /// </summary>
        public readonly StaticSurface[] Surfaces;
        public readonly StaticNode[] Nodes;
        public readonly UEVector[] Points;
        public readonly UEVector[] Vectors;
        public readonly int[] VertPoolPoints;
        public readonly int[] VertPoolSides;
        public readonly StaticLightMap[] LightMaps;
        public readonly int[] LeafPermeating;
        /// <summary>
        /// LightExports is kept as passed and may be null, unlike the two arrays that follow it.
        /// </summary>
        public readonly int[] LightExports;
        /// <summary>
        /// After construction these two arrays are never null, so readers can take their Length
        /// without a null check.
        /// </summary>
        public readonly int[] ZoneActorExports;
        public readonly int[] LeafVolumetric;

        /// <summary>
        /// Only zoneActorExports and leafVolumetric are replaced by empty arrays when null. The
        /// other arrays are stored as passed and may be null.
        /// </summary>
        public StaticGeometry(StaticSurface[] surfaces, StaticNode[] nodes, UEVector[] points,
            UEVector[] vectors, int[] vertPoolPoints, int[] vertPoolSides, StaticLightMap[] lightMaps,
            int[] leafPermeating, int[] lightExports, int[] zoneActorExports = null, int[] leafVolumetric = null)
        { Surfaces = surfaces; Nodes = nodes; Points = points; Vectors = vectors; VertPoolPoints = vertPoolPoints; VertPoolSides = vertPoolSides; LightMaps = lightMaps; LeafPermeating = leafPermeating; LightExports = lightExports; ZoneActorExports = zoneActorExports ?? Array.Empty<int>(); LeafVolumetric = leafVolumetric ?? Array.Empty<int>(); }
    }

    /// <summary>The level, static across snapshots.</summary>
    public sealed class WorldStatic
    {
        /// <summary>
        /// MapPath is stored as given and may be null.
        /// </summary>
        public readonly string MapPath;
        public readonly StaticGeometry Geometry;

        /// <summary>
        /// This overload leaves Geometry null.
        /// </summary>
        public WorldStatic(string mapPath) : this(mapPath, null) { }
        /// <summary>
        /// The one-argument overload forwards here with a null geometry.
        /// </summary>
        public WorldStatic(string mapPath, StaticGeometry geometry)
        {
            MapPath = mapPath; Geometry = geometry;
        }
    }

    /// <summary>
    /// Holds per-actor ambient sound values. SoundRadius and WorldRadius are stored independently,
    /// just as the two radii are in LightState.
    /// </summary>
    public readonly struct AmbientState
    {
        /// <summary>
        /// SoundPath may be null. A default AmbientState has a null path and zeros for every
        /// number.
        /// </summary>
        public readonly string SoundPath;
        public readonly int SoundRadius;
        public readonly float WorldRadius;
        public readonly int SoundVolume;
        public readonly int SoundPitch;
        public AmbientState(string soundPath, int soundRadius, float worldRadius, int soundVolume, int soundPitch)
        { SoundPath = soundPath; SoundRadius = soundRadius; WorldRadius = worldRadius; SoundVolume = soundVolume; SoundPitch = soundPitch; }
    }

    /// <summary>Music state.</summary>
    public readonly struct MusicState
    {
        /// <summary>
        /// default(MusicState) has Valid false, a null SongPath and zero for every number. The flag
        /// is only what the caller passes and is not checked against the other fields.
        /// </summary>
        public readonly bool Valid;
        public readonly string SongPath;
        public readonly int SongSection;
        public readonly int CdTrack;
        public readonly int Transition;
        public readonly bool DontLoop;
        public readonly int PercentVolume;
        public MusicState(bool valid, string songPath, int songSection, int cdTrack, int transition, bool dontLoop, int percentVolume)
        { Valid = valid; SongPath = songPath; SongSection = songSection; CdTrack = cdTrack; Transition = transition; DontLoop = dontLoop; PercentVolume = percentVolume; }
    }

    /// <summary>Zone reverb.</summary>
    public readonly struct ReverbState
    {
        /// <summary>
        /// A default ReverbState has Valid false and every word zero, so readers should check Valid
        /// before they use the values.
        /// </summary>
        public readonly bool Valid;
        public readonly float MasterGain;
        /// <summary>
        /// FromZoneBytes supplies this from an int clamped to [0, 44100]. Every int in that range
        /// converts to float exactly, so the stored value is always a whole number of hertz.
        /// </summary>
        public readonly float CutoffHz;
        /// <summary>
        /// The delays and gains are separate fields rather than arrays, so copying a ReverbState
        /// copies all twelve values and no array storage is shared.
        /// </summary>
        public readonly float Delay0, Delay1, Delay2, Delay3, Delay4, Delay5;
        public readonly float Gain0, Gain1, Gain2, Gain3, Gain4, Gain5;
        /// <summary>
        /// The index runs from 0 to 5. Anything else throws ArgumentOutOfRangeException.
        /// </summary>
        public float Delay(int i)
        {
            // Each index maps to the field with the same digit, so Delay(2) returns Delay2 and
            // Delay(-1) throws.
            switch (i)
            {
                case 0: return Delay0; case 1: return Delay1; case 2: return Delay2;
                case 3: return Delay3; case 4: return Delay4; case 5: return Delay5;
                default: throw new ArgumentOutOfRangeException(nameof(i));
            }
        }

        /// <summary>
        /// This uses the same 0 to 5 range as Delay. Anything else throws.
        /// </summary>
        public float Gain(int i)
        {
            // Gains use the same mapping: Gain(0) returns Gain0 and Gain(6) throws.
            switch (i)
            {
                case 0: return Gain0; case 1: return Gain1; case 2: return Gain2;
                case 3: return Gain3; case 4: return Gain4; case 5: return Gain5;
                default: throw new ArgumentOutOfRangeException(nameof(i));
            }
        }

        /// <summary>
        /// This reads entries 0 to 5 of each array. FromZoneBytes guarantees both arrays have
        /// exactly six.
        /// </summary>
        private ReverbState(float mg, float fc, float[] d, float[] g)
        {
            // Valid is set unconditionally here. Because this constructor is private and the shown
            // code calls it only from FromZoneBytes, every state with Valid true has passed
            // through the byte clamps.
            Valid = true; MasterGain = mg; CutoffHz = fc;
            // The arrays are read and not kept, so the struct holds its own copies. The six-length
            // check in FromZoneBytes keeps indices 0 to 5 in range.
            Delay0 = d[0]; Delay1 = d[1]; Delay2 = d[2]; Delay3 = d[3]; Delay4 = d[4]; Delay5 = d[5];
            Gain0 = g[0]; Gain1 = g[1]; Gain2 = g[2]; Gain3 = g[3]; Gain4 = g[4]; Gain5 = g[5];
        }

        /// <summary>
        /// This is the only way to get Valid set to true. A default ReverbState has Valid false and
        /// every word zero.
        /// </summary>
        public static ReverbState FromZoneBytes(byte masterGain, int cutoffHz,
            ReadOnlySpan<byte> delay, ReadOnlySpan<byte> gain)
        {
            // Both spans must hold exactly six bytes. Any other length throws before anything is
            // computed.
            if (delay.Length != 6 || gain.Length != 6) throw new ArgumentException("zone reverb: exactly 6 delays and 6 gains are required");
            // Fresh six-slot buffers are made on every call. They hold the narrowed floats only
            // until the private constructor copies them into fields.
            var d = new float[6]; var g = new float[6];
            // Each delay byte is scaled by 0.002 in double and clamped to [0.001, 0.34]. Byte 100
            // gives 0.2, byte 255 (0.51) is held at 0.34 and byte 0 is raised to 0.001. Each gain
            // byte is divided by 255 and clamped to [0.001, 0.999], so byte 255 gives 0.999 rather
            // than 1 and byte 0 gives 0.001. The clamp works in double and only its result is
            // narrowed to float, so changing a factor or the order of these steps changes the bit
            // patterns that SameWords compares.
            for (int i = 0; i < 6; i++) { d[i] = Clamp(delay[i] * 0.0020000000949949026, 0.001f, 0.34f); g[i] = Clamp(gain[i] * (double)(1f / 255f), 0.001f, 0.999f); }
            // Master gain is the byte divided by 255 with no clamp, so it stays within [0, 1]: 255
            // gives 1.0 once narrowed to float and 128 gives about 0.502. Cutoff is clamped to [0,
            // 44100], so -5 becomes 0 and 48000 becomes 44100.
            return new ReverbState((float)((double)masterGain * (1.0 / 255.0)), cutoffHz < 0 ? 0 : cutoffHz >= 44100 ? 44100 : cutoffHz, d, g);
        }
        /// <summary>
        /// Values at or above max return max exactly, and values below min return min. Only
        /// in-range values are narrowed from double. With byte inputs, x is never NaN.
        /// </summary>
        private static float Clamp(double x, float min, float max) { return x < min ? min : x >= max ? max : (float)x; }

        /// <summary>Bitwise equality over the clamped words.</summary>
        public bool SameWords(in ReverbState o) { bool Eq(float a, float b) => BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b); return Eq(MasterGain, o.MasterGain) && Eq(CutoffHz, o.CutoffHz) && Eq(Delay0, o.Delay0) && Eq(Delay1, o.Delay1) && Eq(Delay2, o.Delay2) && Eq(Delay3, o.Delay3) && Eq(Delay4, o.Delay4) && Eq(Delay5, o.Delay5) && Eq(Gain0, o.Gain0) && Eq(Gain1, o.Gain1) && Eq(Gain2, o.Gain2) && Eq(Gain3, o.Gain3) && Eq(Gain4, o.Gain4) && Eq(Gain5, o.Gain5); }
    }

    /// <summary>
    /// Holds a base value and a random spread. Nothing here combines Base and Rand or checks their
    /// sign.
    /// </summary>
    public readonly struct FloatRange
    {
        /// <summary>
        /// A default FloatRange has Base 0 and Rand 0.
        /// </summary>
        public readonly float Base;
        public readonly float Rand;
        public FloatRange(float @base, float rand) { Base = @base; Rand = rand; }
    }

    /// <summary>State an emitter renderer reads per frame.</summary>
    public readonly struct ParticleState
    {
        /// <summary>
        /// default(ParticleState) has Valid false, a null TexturePaths and zeroed ranges.
        /// </summary>
        public readonly bool Valid;
        public readonly FloatRange ParticlesPerSec;
        public readonly FloatRange Lifetime;
        public readonly int RenderPrimitive;
        /// <summary>
        /// TexturePaths is kept as passed and may be null, so readers must check it before they
        /// enumerate it.
        /// </summary>
        public readonly IReadOnlyList<string> TexturePaths;
        public ParticleState(bool valid, FloatRange particlesPerSec, FloatRange lifetime, int renderPrimitive, IReadOnlyList<string> texturePaths)
        { Valid = valid; ParticlesPerSec = particlesPerSec; Lifetime = lifetime; RenderPrimitive = renderPrimitive; TexturePaths = texturePaths; }
    }

    /// <summary>
    /// Holds one actor's state at a tick. The constructor copies its arguments in, turns only a
    /// null auxAnims into an empty array, and runs no checks.
    /// </summary>
    public readonly struct ActorSnapshot
    {
        /// <summary>
        /// ObjectId and ExportIndex are separate values. ExportIndex is the constructor's last
        /// required argument and is not derived from ObjectId.
        /// </summary>
        public readonly int ObjectId;
        public readonly int ExportIndex;
        public readonly int BaseId;
        /// <summary>
        /// OwnerId and the Owner string come from separate arguments, as BaseId and Base do, and
        /// nothing here keeps each pair consistent.
        /// </summary>
        public readonly int OwnerId;
        public readonly string Name;
        public readonly string Class;
        public readonly bool Placed;
        public readonly UEVector Location;
        public readonly UERotator Rotation;
        public readonly UEVector Velocity;
        public readonly UEVector Acceleration;
        public readonly int Physics;
        public readonly int ZoneNumber;
        public readonly int Leaf;
        public readonly bool FogZone;
        public readonly float TexUPanSpeed;
        public readonly float TexVPanSpeed;
        /// <summary>
        /// Base, Owner, State and Latent are strings kept as passed and may be null.
        /// </summary>
        public readonly string Base;
        public readonly string Owner;
        public readonly string State;
        public readonly string Latent;
        public readonly float MoveTimer;

        // Mesh animation
        public readonly string AnimSequence;
        /// <summary>
        /// The animation floats are stored unchanged; nothing here clamps AnimFrame or TweenAlpha
        /// to any range.
        /// </summary>
        public readonly float AnimFrame;
        public readonly float AnimRate;
        public readonly float TweenRate;
        public readonly bool RootMotionDriven;
        public readonly float TweenAlpha;
        public readonly int AnimBone;
        /// <summary>
        /// AuxAnims is never null after the constructor runs, because a null argument becomes an
        /// empty array.
        /// </summary>
        public readonly IReadOnlyList<int> AuxAnims;
        public readonly float TimerRate;
        public readonly float TimerCounter;
        public readonly float LifeSpan;

        /// <summary>
        /// Touching may be null, because the constructor does not replace a null argument.
        /// </summary>
        public readonly IReadOnlyList<string> Touching;
        public readonly bool Destroyed;

        // rendering
        public readonly int DrawType;
        /// <summary>
        /// MeshPath, TexturePath and Skin are kept as given and may be null.
        /// </summary>
        public readonly string MeshPath;
        public readonly string TexturePath;
        public readonly float DrawScale;
        public readonly int Style;
        public readonly bool Hidden;
        public readonly bool Unlit;
        public readonly bool NoSmooth;
        public readonly bool MeshEnviroMap;
        public readonly string ZoneEnvironmentMap;
        public readonly string LevelEnvironmentMap;
        public readonly int AmbientGlow;
        public readonly float ScaleGlow;
        /// <summary>
        /// default(ActorSnapshot) skips the constructor, so it has Fatness 0, Opacity 0,
        /// SpecularGlow 0, SpecularWidth 0 and SpriteProjForward 0 rather than the constructor's
        /// defaults.
        /// </summary>
        public readonly int Fatness;
        public readonly float SpriteProjForward;
        public readonly float Opacity;
        public readonly bool LatePass;
        public readonly float SpecularGlow;
        public readonly int SpecularWidth;
        public readonly string Skin;
        /// <summary>
        /// MultiSkins may be null, like Touching.
        /// </summary>
        public readonly IReadOnlyList<string> MultiSkins;

        /// <summary>
        /// The nested Light, Mover, Ambient and Emitter structs are stored by value, so each
        /// snapshot holds its own copy of them.
        /// </summary>
        public readonly LightState Light;
        public readonly MoverState Mover;
        public readonly AmbientState Ambient;
        public readonly ParticleState Emitter;

        /// <summary>
        /// exportIndex comes after emitter. When omitted, the optional arguments after it default
        /// to fatness 128, opacity 1, specularGlow 1, specularWidth 170 and spriteProjForward 32. A
        /// null auxAnims becomes an empty array, but touching and multiSkins are kept as given and
        /// may be null.
        /// </summary>
        public ActorSnapshot(int objectId, int baseId, int ownerId, string name, string @class, bool placed,
            UEVector location, UERotator rotation, UEVector velocity, UEVector acceleration,
            int physics, int zoneNumber, int leaf, string @base, string owner, string state, string latent,
            float moveTimer, string animSequence, float animFrame, float animRate, float tweenRate,
            bool rootMotionDriven, float tweenAlpha, float timerRate, float timerCounter, float lifeSpan,
            IReadOnlyList<string> touching, bool destroyed, int drawType, string meshPath, string texturePath,
            float drawScale, int style, bool hidden, bool unlit, bool meshEnviroMap,
            int ambientGlow, float scaleGlow, string skin, IReadOnlyList<string> multiSkins,
            LightState light, MoverState mover, AmbientState ambient, ParticleState emitter, int exportIndex, bool fogZone = false, int animBone = 0, IReadOnlyList<int> auxAnims = null,
            float texUPanSpeed = 0f, float texVPanSpeed = 0f, int fatness = 128, float opacity = 1f, float specularGlow = 1f,
            int specularWidth = 170, float spriteProjForward = 32f, bool noSmooth = false,
            string zoneEnvironmentMap = null, string levelEnvironmentMap = null, bool latePass = false)
        {
            // The optional arguments are assigned first. Each field is set exactly once, so the
            // order of assignment does not matter.
            ZoneEnvironmentMap = zoneEnvironmentMap; LevelEnvironmentMap = levelEnvironmentMap;
            Fatness = fatness; Opacity = opacity; LatePass = latePass;
            SpriteProjForward = spriteProjForward; NoSmooth = noSmooth;
            SpecularGlow = specularGlow; SpecularWidth = specularWidth;
            // This null check is the only one in the constructor; AuxAnims is the single list the
            // constructor replaces when null.
            FogZone = fogZone; TexUPanSpeed = texUPanSpeed; TexVPanSpeed = texVPanSpeed; AnimBone = animBone; AuxAnims = auxAnims ?? Array.Empty<int>();
            // From here on, each required argument is copied straight into the field with the same
            // name.
            ObjectId = objectId;
            BaseId = baseId;
            OwnerId = ownerId;
            Name = name;
            Class = @class;
            Placed = placed;
            Location = location;
            Rotation = rotation;
            Velocity = velocity;
            Acceleration = acceleration;
            Physics = physics;
            ZoneNumber = zoneNumber;
            Leaf = leaf;
            Base = @base;
            Owner = owner;
            State = state;
            Latent = latent;
            MoveTimer = moveTimer;
            AnimSequence = animSequence;
            AnimFrame = animFrame;
            AnimRate = animRate;
            TweenRate = tweenRate;
            RootMotionDriven = rootMotionDriven;
            TweenAlpha = tweenAlpha;
            TimerRate = timerRate;
            TimerCounter = timerCounter;
            LifeSpan = lifeSpan;
            // The reference is stored as given, so the snapshot shares the caller's list rather
            // than copying it.
            Touching = touching;
            Destroyed = destroyed;
            DrawType = drawType;
            MeshPath = meshPath;
            TexturePath = texturePath;
            DrawScale = drawScale;
            Style = style;
            Hidden = hidden;
            Unlit = unlit;
            MeshEnviroMap = meshEnviroMap;
            AmbientGlow = ambientGlow;
            ScaleGlow = scaleGlow;
            Skin = skin;
            MultiSkins = multiSkins;
            Light = light;
            Mover = mover;
            Ambient = ambient;
            Emitter = emitter;
            // exportIndex comes after emitter in the parameter list, so callers passing arguments
            // by position must place it there.
            ExportIndex = exportIndex;
        }
    }

    /// <summary>
    /// default(CameraSnapshot) has Valid false and a zero FovAngle, so readers should check Valid
    /// before they build a view.
    /// </summary>
    public readonly struct CameraSnapshot
    {
        public readonly bool Valid;
        public readonly int ViewActorId;
        public readonly UEVector Location;
        public readonly UERotator Rotation;
        public readonly float FovAngle;
        public readonly bool BehindView;
        public CameraSnapshot(bool valid, int viewActorId, UEVector location, UERotator rotation, float fovAngle, bool behindView)
        { Valid = valid; ViewActorId = viewActorId; Location = location; Rotation = rotation; FovAngle = fovAngle; BehindView = behindView; }
    }

    /// <summary>
    /// Holds one audio action. The constructor stores every argument as passed, including a null
    /// SoundPath or ActorName.
    /// </summary>
    public readonly struct AudioCommand
    {
        public readonly AudioKind Kind;
        public readonly int ActorId;
        public readonly string ActorName;
        public readonly string SoundPath;
        public readonly int Slot;
        public readonly float Volume;
        public readonly float Radius;
        public readonly float Pitch;
        public readonly bool NoOverride;
        public readonly UEVector Location;
        /// <summary>
        /// When omitted, Param, Looping and StartVolume are 0, false and 0.
        /// </summary>
        public readonly int Param;
        public readonly bool Looping;
        public readonly float StartVolume;
        /// <summary>
        /// Looping and StartVolume are assigned first. Each field is set once, so the order has no
        /// effect.
        /// </summary>
        public AudioCommand(AudioKind kind, int actorId, string actorName, string soundPath, int slot, float volume, float radius, float pitch, bool noOverride, UEVector location, int param = 0, bool looping = false, float startVolume = 0f)
            { Looping = looping; StartVolume = startVolume; Kind = kind; ActorId = actorId; ActorName = actorName; SoundPath = soundPath; Slot = slot; Volume = volume; Radius = radius; Pitch = pitch; NoOverride = noOverride; Location = location; Param = param; }
    }

    /// <summary>
    /// Holds one glyph quad. Nothing here checks that the sizes or texture coordinates are
    /// positive.
    /// </summary>
    public readonly struct HudGlyph
    {
        /// <summary>
        /// Page is stored as given and is not bounds-checked here.
        /// </summary>
        public readonly int Page;
        public readonly float X, Y, XL, YL;
        public readonly float U, V, UL, VL;
        public HudGlyph(int page, float x, float y, float xl, float yl, float u, float v, float ul, float vl)
        { Page = page; X = x; Y = y; XL = xl; YL = yl; U = u; V = v; UL = ul; VL = vl; }
    }

    /// <summary>
    /// Holds one HUD draw call. Every field is stored as passed; only the glyphs and polyFlags
    /// arguments are optional.
    /// </summary>
    public readonly struct HudCommand
    {
        public readonly HudKind Kind;
        public readonly float X, Y, XL, YL;
        public readonly float U, V, UL, VL;
        public readonly string TexturePath;
        public readonly string Text;
        public readonly string FontPath;
        public readonly UEVector Color;
        /// <summary>
        /// Style and PolyFlags are plain ints; nothing here restricts them to known values.
        /// </summary>
        public readonly int Style;
        public readonly bool Smooth;
        public readonly bool Clipped;
        public readonly HudGlyph[] Glyphs;
        /// <summary>
        /// When omitted, PolyFlags is 0.
        /// </summary>
        public readonly int PolyFlags;
        /// <summary>
        /// A null glyphs stays null rather than becoming empty, so readers must check it before
        /// indexing.
        /// </summary>
        public HudCommand(HudKind kind, float x, float y, float xl, float yl, float u, float v, float ul, float vl,
            string texturePath, string text, string fontPath, UEVector color, int style, bool smooth, bool clipped,
            HudGlyph[] glyphs = null, int polyFlags = 0)
        { Kind = kind; X = x; Y = y; XL = xl; YL = yl; U = u; V = v; UL = ul; VL = vl; TexturePath = texturePath; Text = text; FontPath = fontPath; Color = color; Style = style; Smooth = smooth; Clipped = clipped; Glyphs = glyphs; PolyFlags = polyFlags; }
    }

    /// <summary>
    /// Holds one decal on a surface. Its arrays are kept as passed and may be null.
    /// </summary>
    public readonly struct DecalInstance
    {
        public readonly int DecalId;
        public readonly int OwnerId;
        public readonly int Surf;
        public readonly UEVector Normal;
        /// <summary>
        /// Base is filled from the constructor parameter basePoint.
        /// </summary>
        public readonly UEVector Base;
        /// <summary>
        /// The four vectors are stored exactly as given; the constructor computes nothing from
        /// Normal or Base.
        /// </summary>
        public readonly UEVector V0, V1, V2, V3;
        public readonly int[] Nodes;
        /// <summary>
        /// Nodes and Pieces are kept by reference, and nothing checks that their lengths relate to
        /// each other.
        /// </summary>
        public readonly DecalPiece[] Pieces;
        public readonly int SurfPolyFlags;
        /// <summary>
        /// Both poly flag words default to 0 when omitted.
        /// </summary>
        public readonly int SurfTexturePolyFlags;
        public DecalInstance(int decalId, int ownerId, int surf, UEVector normal, UEVector basePoint,
            UEVector v0, UEVector v1, UEVector v2, UEVector v3, int[] nodes, DecalPiece[] pieces,
            int surfPolyFlags = 0, int surfTexturePolyFlags = 0)
        { DecalId = decalId; OwnerId = ownerId; Surf = surf; Normal = normal; Base = basePoint; V0 = v0; V1 = v1; V2 = v2; V3 = v3; Nodes = nodes; Pieces = pieces; SurfPolyFlags = surfPolyFlags; SurfTexturePolyFlags = surfTexturePolyFlags; }
    }

    /// <summary>
    /// Holds one clipped part of a decal. Nothing here checks that Points, U and V have matching
    /// lengths.
    /// </summary>
    public readonly struct DecalPiece
    {
        public readonly int Node;
        /// <summary>
        /// These arrays are stored by reference and may be null.
        /// </summary>
        public readonly UEVector[] Points;
        public readonly float[] U;
        public readonly float[] V;
        public readonly int View;
        public DecalPiece(int node, UEVector[] points, float[] u, float[] v, int view)
        { Node = node; Points = points; U = u; V = v; View = view; }
    }

    /// <summary>
    /// Holds one live particle. All values are stored as given, with no clamp on Alpha or Width.
    /// </summary>
    public readonly struct ParticleInstance
    {
        public readonly int EmitterId;
        public readonly UEVector Pos;
        public readonly float Width;
        public readonly float Length;
        public readonly float Alpha;
        public readonly UEVector Color;
        public readonly float SpinPos;
        /// <summary>
        /// TexturePath may be null; it is kept as passed.
        /// </summary>
        public readonly string TexturePath;
        public readonly UEVector Vel;
        public readonly float DripTimer;
        public readonly float SpinRate;
        /// <summary>
        /// The constructor's default View is -1, but a default(ParticleInstance) has View 0.
        /// </summary>
        public readonly int View;
        /// <summary>
        /// When omitted, view defaults to -1 and spinRate to 0.
        /// </summary>
        public ParticleInstance(int emitterId, UEVector pos, float width, float length, float alpha, UEVector color,
            float spinPos, string texturePath, UEVector vel, float dripTimer, float spinRate = 0f, int view = -1)
        { EmitterId = emitterId; Pos = pos; Width = width; Length = length; Alpha = alpha; Color = color; SpinPos = spinPos; TexturePath = texturePath; Vel = vel; DripTimer = dripTimer; SpinRate = spinRate; View = view; }
    }

    /// <summary>Full world-state snapshot at one tick. Immutable after construction; safe to hand to the renderer.</summary>
    public sealed class WorldFrame
    {
        /// <summary>
        /// Tick and Label are stored as given; Label may be null.
        /// </summary>
        public readonly int Tick;
        public readonly string Label;
        /// <summary>
        /// Actors, Audio, Hud and Particles keep the caller's list reference and may be null.
        /// ActorSpan turns a null Actors into an empty span.
        /// </summary>
        public readonly IReadOnlyList<ActorSnapshot> Actors;
        public readonly CameraSnapshot Camera;
        public readonly IReadOnlyList<AudioCommand> Audio;
        public readonly MusicState Music;
        public readonly IReadOnlyList<HudCommand> Hud;
        public readonly IReadOnlyList<ParticleInstance> Particles;
        public readonly IReadOnlyList<DecalInstance> Decals;
        /// <summary>
        /// LocalPlayerId is stored as passed and is not checked against any ObjectId in Actors.
        /// </summary>
        public readonly int LocalPlayerId;
        public readonly LevelAmbientState LevelAmbient;
        public readonly bool HighDetailActors;
        public readonly bool Paused;
        public readonly ViewFlashState ViewFlash;
        public readonly bool DrawWorld;
        public readonly ReverbState Reverb;
        /// <summary>
        /// Views, MeshPoses, SpriteActors, Coronas and DrawnTextures fall back to shared empty
        /// arrays when null.
        /// </summary>
        public readonly IReadOnlyList<ViewFrame> Views;
        public readonly IReadOnlyList<int> SpriteActors;
        public readonly IReadOnlyList<MeshPose> MeshPoses;
        public readonly ActorViewSets ActorViews;
        /// <summary>
        /// DrawOrder has no fallback, so it stays null when omitted.
        /// </summary>
        public readonly IReadOnlyList<int[]> DrawOrder;
        public readonly int CanvasScale;
        public readonly IReadOnlyList<CoronaInstance> Coronas;
        /// <summary>
        /// Drawn also has no fallback and may be null.
        /// </summary>
        public readonly IReadOnlyList<DrawnWorld> Drawn;
        public readonly IReadOnlyList<string> DrawnTextures;
        public readonly bool EnhancedVisuals;
        /// <summary>
        /// When omitted, this is a shared 16-entry array of default Playback values, not an empty
        /// list.
        /// </summary>
        public readonly IReadOnlyList<UEGalaxyAudio.Playback> AudioChannels;
        public readonly int AudioResumeSerial;
        /// <summary>
        /// When omitted, AudioCallStops is an empty array.
        /// </summary>
        public readonly IReadOnlyList<int> AudioCallStops;
        public readonly float AudioMixDt;

        /// <summary>
        /// This is recomputed on each access, so a source that is neither a List nor an array is
        /// copied on every read. Hold the span in a local when looping over it.
        /// </summary>
        public ReadOnlySpan<ActorSnapshot> ActorSpan => SnapshotSpan(Actors);

        /// <summary>Span over a snapshot list (List/array instances are view-only; anything else materializes once).</summary>
        public static ReadOnlySpan<ActorSnapshot> SnapshotSpan(IReadOnlyList<ActorSnapshot> actors)
        {
            // The span aliases the list's backing array. It shows later writes to existing
            // elements and must not be used after the list grows or shrinks.
            if (actors is List<ActorSnapshot> l) return CollectionsMarshal.AsSpan(l);
            // An array is returned directly as a span, so the span shares its storage and reflects
            // later writes to its elements.
            if (actors is ActorSnapshot[] a) return a;
            // Any other IReadOnlyList is copied on every call, and null yields an empty span.
            return (actors ?? Array.Empty<ActorSnapshot>()).ToArray();
        }

        /// <summary>
        /// Only the first nine arguments are required. Omitted flags default to highDetailActors
        /// true, drawWorld true, enhancedVisuals true and canvasScale 1.
        /// </summary>
        public WorldFrame(int tick, string label, IReadOnlyList<ActorSnapshot> actors,
            CameraSnapshot camera, IReadOnlyList<AudioCommand> audio, MusicState music, IReadOnlyList<HudCommand> hud, IReadOnlyList<ParticleInstance> particles, int localPlayerId,
            LevelAmbientState levelAmbient = default,
            bool highDetailActors = true,
            IReadOnlyList<DecalInstance> decals = null,
            bool paused = false,
            ViewFlashState viewFlash = default,
            bool drawWorld = true,
            ReverbState reverb = default,
            IReadOnlyList<ViewFrame> views = null,
            IReadOnlyList<MeshPose> meshPoses = null,
            IReadOnlyList<int> spriteActors = null,
            IReadOnlyList<UEGalaxyAudio.Playback> audioChannels = null, int audioResumeSerial = 0,
            ActorViewSets actorViews = null,
            IReadOnlyList<CoronaInstance> coronas = null,
            bool enhancedVisuals = true,
            IReadOnlyList<DrawnWorld> drawn = null,
            IReadOnlyList<string> drawnTextures = null,
            IReadOnlyList<int> audioCallStops = null,
            float audioMixDt = 0f,
            IReadOnlyList<int[]> drawOrder = null, int canvasScale = 1)
        {
            // DrawOrder, Drawn, Actors, Audio, Hud, Particles and Label keep whatever is passed,
            // including null. Every other list falls back to a shared empty instance when null.
            DrawOrder = drawOrder; CanvasScale = canvasScale;
            // AudioCallStops uses Array.Empty rather than one of the private static fallbacks
            // below.
            AudioCallStops = audioCallStops ?? Array.Empty<int>(); AudioMixDt = audioMixDt;
            Drawn = drawn; DrawnTextures = drawnTextures ?? _noTextures;
            Coronas = coronas ?? _noCoronas;
            EnhancedVisuals = enhancedVisuals;
            AudioChannels = audioChannels ?? _noChannels; AudioResumeSerial = audioResumeSerial;
            // A null actorViews falls back to ActorViewSets.Empty.
            ActorViews = actorViews ?? ActorViewSets.Empty;
            DrawWorld = drawWorld;
            // When omitted, Reverb is a default ReverbState with Valid false.
            Reverb = reverb;
            Views = views ?? _noViews;
            MeshPoses = meshPoses ?? _noPoses;
            SpriteActors = spriteActors ?? _noSprites;
            // Decals is the only list on this line that gets a fallback; the others keep whatever
            // reference was passed.
            Tick = tick; Label = label; Actors = actors; Camera = camera; Audio = audio; Music = music; Hud = hud; Particles = particles; LocalPlayerId = localPlayerId; LevelAmbient = levelAmbient; HighDetailActors = highDetailActors; Decals = decals ?? _noDecals; Paused = paused; ViewFlash = viewFlash;
        }

        /// <summary>
        /// These fallbacks are static and shared by all frames that omit the matching argument.
        /// </summary>
        private static readonly DecalInstance[] _noDecals = new DecalInstance[0];
        /// <summary>
        /// This holds 16 default entries rather than none, so a frame built without channels still
        /// exposes 16 slots. The same array is shared by every such frame.
        /// </summary>
        private static readonly UEGalaxyAudio.Playback[] _noChannels = new UEGalaxyAudio.Playback[16];
        /// <summary>
        /// Each of these zero-length arrays is shared by every frame that omits the matching
        /// argument. Being empty, none of them can be written.
        /// </summary>
        private static readonly ViewFrame[] _noViews = new ViewFrame[0];
        private static readonly int[] _noSprites = new int[0];
        private static readonly CoronaInstance[] _noCoronas = new CoronaInstance[0];
        private static readonly string[] _noTextures = new string[0];
        private static readonly MeshPose[] _noPoses = new MeshPose[0];
    }

    /// <summary>
    /// Holds one view source. moverId and moverPoly default to 0 when omitted.
    /// </summary>
    public readonly struct ViewSource
    {
        public readonly int Surf;
        public readonly int MoverId;
        public readonly int MoverPoly;
        public ViewSource(int surf, int moverId = 0, int moverPoly = 0)
        { Surf = surf; MoverId = moverId; MoverPoly = moverPoly; }
    }

    public readonly struct ViewFrame
    {
        /// <summary>
        /// These three kinds start at 1, so the default Kind of 0 matches none of them.
        /// </summary>
        public const int KindSky = 1, KindMirror = 2, KindWarp = 3;
        public readonly int Parent;           // -1 = root; else parent view index
        /// <summary>
        /// Kind is a plain int; the constructor does not restrict it to the constants above.
        /// </summary>
        public readonly int Kind;
        public readonly int Recursion;
        public readonly int Zone;
        /// <summary>
        /// M and Coords are passed with in and copied into the fields, so the caller's values are
        /// not referenced after construction.
        /// </summary>
        public readonly Affine M;
        public readonly UEVector ClipN;
        public readonly float ClipD;
        public readonly bool Flip;
        /// <summary>
        /// Sources is kept by reference and may be null.
        /// </summary>
        public readonly ViewSource[] Sources;
        public readonly BrushCoords Coords;
        /// <summary>
        /// When omitted, zone defaults to 0.
        /// </summary>
        public ViewFrame(int parent, int kind, int recursion, in Affine m, UEVector clipN, float clipD, bool flip,
            ViewSource[] sources, in BrushCoords coords, int zone = 0)
        { Parent = parent; Kind = kind; Recursion = recursion; Zone = zone; M = m; ClipN = clipN; ClipD = clipD; Flip = flip; Sources = sources; Coords = coords; }
    }

    /// <summary>
    /// Holds one set of drawn node and mover lists. Its arrays are stored by reference.
    /// </summary>
    public sealed class DrawnWorld
    {
        public readonly int[] Nodes;
        public readonly ViewSource[] Movers;
        public readonly int[] SkyWindows;
        public readonly int[] BackNodes;
        /// <summary>
        /// The element names Node, Src and Keep come from this field's type. The constructor takes
        /// an unnamed tuple array, and the element types match position by position.
        /// </summary>
        public readonly (int Node, ViewSource Src, int Keep)[] Reflagged;
        /// <summary>
        /// A null backNodes or reflagged becomes an empty array. nodes, movers and skyWindows are
        /// kept as given.
        /// </summary>
        public DrawnWorld(int[] nodes, ViewSource[] movers, int[] skyWindows, int[] backNodes = null,
            (int, ViewSource, int)[] reflagged = null)
        { Nodes = nodes; Movers = movers; SkyWindows = skyWindows; BackNodes = backNodes ?? Array.Empty<int>(); Reflagged = reflagged ?? Array.Empty<(int, ViewSource, int)>(); }
        /// <summary>
        /// This single instance is shared by every caller that uses it, and all five of its arrays
        /// are empty.
        /// </summary>
        public static readonly DrawnWorld Empty = new DrawnWorld(Array.Empty<int>(), Array.Empty<ViewSource>(), Array.Empty<int>());
    }
}
