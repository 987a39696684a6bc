using System;
using System.Collections.Generic;
using System.IO;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The presentation producer: each engine frame it builds the <see cref="WorldFrame"/> the front
/// end draws (views, actor draws, HUD and canvas commands, particles, decals, coronas, audio),
/// serves the Canvas natives and the presentation randoms. The level binds its drawing hooks
/// (UELevelRuntime.FrameProducer, BindFrameProducerHooks); the natives bind the randoms
/// (UENativesCore.BindFrameProducer).
/// </summary>
public sealed partial class UEWorldFrameProducer
{
    /// <summary>A particle's line check against the level: whether the trace stopped on the level
    /// (LevelInfo), and where.</summary>
    public readonly struct ParticleLineHit
    {
        public readonly bool HitLevel;
        public readonly UEVector Location;
        public readonly UEVector Normal;
        public ParticleLineHit(bool hitLevel, UEVector loc, UEVector normal)
        { HitLevel = hitLevel; Location = loc; Normal = normal; }
    }

    // ---- the FPU precision window ----

    [ThreadStatic] private static bool _fastMathWindow;

    /// <summary>
    /// True while the render side runs with the x87 control word at 24-bit precision (the
    /// render device's fast-math window). Math that must match the shipped results reads it to
    /// pick its rounding. The control word is per thread, and so is this flag.
    /// </summary>
    public static bool FastMathWindow
    {
        get => _fastMathWindow;
        set => _fastMathWindow = value;
    }

    // ---- allocation notes ----

    private static readonly bool AllocNotesOn = Environment.GetEnvironmentVariable("ZALMERA_TICK_PROF") == "1";
    private static readonly Dictionary<string, long> _allocByPhase = new(StringComparer.Ordinal);
    [ThreadStatic] private static long _allocMark;

    /// <summary>
    /// Closes an allocation phase: the bytes this thread allocated since the previous note are
    /// added to <paramref name="phase"/>. Does nothing unless tick profiling is on.
    /// </summary>
    public static void AllocNote(string phase)
    {
        if (!AllocNotesOn) return;
        long now = GC.GetAllocatedBytesForCurrentThread();
        // The first note of a thread only sets the mark.
        if (_allocMark != 0)
        {
            lock (_allocByPhase)
                _allocByPhase[phase] = _allocByPhase.GetValueOrDefault(phase) + (now - _allocMark);
        }
        _allocMark = now;
    }

    // ---- construction and devices ----

    private readonly string _systemDir;
    private int _viewportX, _viewportY;

    public UEWorldFrameProducer(string systemDir, int viewportX, int viewportY)
    {
        _systemDir = systemDir ?? throw new ArgumentNullException(nameof(systemDir));
        SetViewport(viewportX, viewportY);
        _fonts = new Hp1FontCatalog(systemDir);
        // The Galaxy settings come from the same ini as the viewport.
        Audio = new UEGalaxyAudio(UEGalaxyConfig.Load(systemDir));
    }

    /// <summary>The viewport's size in pixels: the size of the rendered master frame, and of the
    /// canvas until a screen is set.</summary>
    public void SetViewport(int sizeX, int sizeY)
    {
        if (sizeX <= 0 || sizeY <= 0)
            throw new ArgumentOutOfRangeException(nameof(sizeX), $"viewport {sizeX}x{sizeY}");
        _viewportX = sizeX;
        _viewportY = sizeY;
    }

    /// <summary>The audio device (Galaxy channel manager) the level's sound natives play on.</summary>
    public UEGalaxyAudio Audio;

    /// <summary>The level whose sounds the audio device routes; the world side of Galaxy.</summary>
    public UELevelRuntime AudioRuntime;

    /// <summary>The viewport's console object (Viewport.Console), drawn after the HUD.</summary>
    public UEObject Console;

    /// <summary>UE1 Client.HighDetailActors: actors with bHighDetail are drawn only when set.</summary>
    public bool HighDetailActors = true;

    /// <summary>The render device's Coronas setting.</summary>
    public bool RenderDeviceCoronas;

    /// <summary>The render device's VolumetricLighting setting.</summary>
    public bool RenderDeviceVolumetricLighting;

    /// <summary>The level model the coronas read their leaf light lists from.</summary>
    public StaticGeometry CoronaLevel;

    /// <summary>The level's actors by export index, resolving the model's light references.</summary>
    public IReadOnlyDictionary<int, UEObject> CoronaActorsByExport;

    /// <summary>The mesh catalog of the level's meshes.</summary>
    public Hp1SkeletalMeshCatalog MeshCatalog;

    /// <summary>The master frame of the last DrawFrame (null before the first).</summary>
    public UESceneNode LastMasterFrame { get; private set; }

    /// <summary>Per-frame light effect inputs for the surface lightmaps (null before the first
    /// drawn frame).</summary>
    public SurfLightmap.FrameFx LightmapFx { get; private set; }

    /// <summary>Dynamic lights per drawn surface of the last master frame; null when the frame
    /// did not walk the BSP.</summary>
    public IReadOnlyDictionary<int, int[]> SurfDynamicLights { get; private set; }

    /// <summary>Why <see cref="SurfDynamicLights"/> is missing, or null.</summary>
    public string SurfDynamicLightsRefusal { get; private set; }

    /// <summary>Viewport->CurrentTime: seconds of viewport time, advanced by each frame's delta.</summary>
    public double ViewportClock { get; private set; }

    /// <summary>The real time the coming frame advances the viewport clock by.</summary>
    public float ViewportDelta;

    /// <summary>Third-person weapons drawn with their pawn: weapon ObjectId to pawn ObjectId.</summary>
    public readonly Dictionary<int, int> WeaponPawns = new();

    /// <summary>An explicit camera (probe shots): replaces PlayerCalcView while set.</summary>
    public (UEVector, UERotator)? ProbeCamera;

    // ---- hooks bound by the level and the natives ----

    public Action<UEObject> DestroyActor;
    public Action<UEObject, bool, BrushCoords, List<UEObject>, List<MeshPose>, Func<UEObject, int>> DrawMesh;
    public Func<UEObject, BrushCoords> MeshRenderBoundingBox;
    public Func<object, (Hp1MeshLod, int, int, bool)> MeshLodOf;
    public Func<UEObject, bool> UpdateMovingBrush;
    public Func<int> ParticleDensityNow;
    public Func<UEInterpreter, UEObject, UEOcclusionWorld> OcclusionWorldFor;
    public Func<object, int> TexturePolyFlags;
    public Func<IReadOnlyList<DecalInstance>> DecalSnapshot;
    public Action<UESceneNode, int> DrawDecals;
    public Action BeginDecalFrame;
    public Func<UEObject, UEVector[]> PosePoints;
    public Func<UEVector, UEVector> TotalWind;
    public Func<UEVector, UEVector, bool> ParticleFastLineCheckClear;
    public Func<UEVector, UEVector, ParticleLineHit> ParticleSingleLineCheck;
    public Func<UEVector, UEVector, bool> CoronaLineClear;
    public Func<UEVector, UEVector, bool> CoronaPawnClear;

    // ---- presentation randoms (the render stream) ----

    /// <summary>appFrand of the render stream, in [0, 1).</summary>
    public Func<float> Frand;
    /// <summary>Integer range [min, max) of the render stream.</summary>
    public Func<int, int, int> RandRange;
    /// <summary>Float range of the render stream, at 24-bit precision.</summary>
    public Func<float, float, float> FrandRange;
    /// <summary>appRand of the render stream (15 bits).</summary>
    public Func<int> RandInt;

    private float NextFrand() => (Frand ?? throw new InvalidOperationException("frame producer: the render random stream is not bound (Frand)"))();

    // ---- screen and canvas ----

    private int _screenW, _screenH;
    private int _consoleRegion;
    private bool _wideHud, _wideConsole;

    /// <summary>Canvas units to pixels: the UI scale of the set screen (1 without a screen).</summary>
    public int CanvasScale { get; private set; } = 1;

    /// <summary>The canvas in canvas units: the screen divided by the scale, or the viewport.</summary>
    private int CanvasX => _screenW > 0 ? _screenW / CanvasScale : _viewportX;
    private int CanvasY => _screenH > 0 ? _screenH / CanvasScale : _viewportY;

    /// <summary>The 4:3 width at the canvas height, never wider than the canvas.</summary>
    private int Region43 => Math.Min(CanvasX, CanvasY * 4 / 3);

    /// <summary>Left edge of the console (menu) region in canvas units; 0 when the console draws
    /// over the whole canvas.</summary>
    public int ConsoleRegionOffsetX =>
        _consoleRegion > 0 && _consoleRegion < CanvasX ? (CanvasX - _consoleRegion) / 2 : 0;

    /// <summary>Left edge of the level-information screen, which is drawn 4:3 at the canvas
    /// height, centred.</summary>
    public int LevelInfoOffsetX => (CanvasX - Region43) / 2;

    /// <summary>
    /// The screen in pixels. The canvas scale follows the height and the configured UI scale step
    /// ([HPEngine] UIScaleStep); the canvas is the screen divided by the scale.
    /// </summary>
    public void SetScreen(int pixelW, int pixelH)
    {
        if (pixelW <= 0 || pixelH <= 0) throw new ArgumentOutOfRangeException(nameof(pixelW), $"screen {pixelW}x{pixelH}");
        _screenW = pixelW;
        _screenH = pixelH;
        CanvasScale = UEConfig.UIScaleFor(pixelH, AudioRuntime?.Config?.UIScaleStep ?? 0);
    }

    /// <summary>The width of the console's region in canvas units; 0 for the whole canvas.</summary>
    public void SetConsoleRegion(int width) => _consoleRegion = Math.Max(0, width);

    /// <summary>Whether the HUD and the console draw over the whole canvas width, rather than in
    /// the 4:3 region at its centre.</summary>
    public void SetWideScreen(bool hud, bool console)
    {
        _wideHud = hud;
        _wideConsole = console;
    }

    // ---- level lifetime ----

    /// <summary>Drops everything the producer kept from the previous level.</summary>
    public void ResetForNewLevel()
    {
        LastMasterFrame = null;
        LightmapFx = null;
        SurfDynamicLights = null;
        SurfDynamicLightsRefusal = null;
        WeaponPawns.Clear();
        _coronas = new UECoronas();
        _occlusion = null;
        _randoms = new UEGlobalRandoms();
        _pendingAudio.Clear();
        _fxStates.Clear();
        _spriteTextures.Clear();
        _canvas = null;
        _drawWorldCounter = 0;
    }

    /// <summary>Forgets what is cached for classes whose package was released.</summary>
    public void ForgetReleasedClasses(HashSet<UClass> released)
    {
        if (released == null || released.Count == 0) return;
        // A canvas of a released class is made anew from the class that replaces it.
        if (_canvas?.Class != null && released.Contains(_canvas.Class)) _canvas = null;
    }

    // The event as the object's class and current state resolve it; null when it has none.
    private static UFunction EventOf(UEInterpreter interp, UEObject o, string name) =>
        o?.Class == null || interp == null ? null : interp.FindEventFunction(o, name);

    /// <summary>
    /// Resolves ahead of the first frame what the canvas passes look up: the Canvas object and
    /// the glyph pages of its fonts and of the console's fonts.
    /// </summary>
    public void WarmPresentationCaches()
    {
        var interp = Console?.Interp ?? AudioRuntime?.Actors.Find(a => a?.Interp != null)?.Interp;
        var canvas = CanvasObject(interp);
        if (canvas == null) return;
        foreach (var key in new[] { "SmallFont", "MedFont", "BigFont", "LargeFont" })
            WarmFont(canvas.GetProp(key));
        if (Console != null)
            foreach (var key in new[] { "LocalSmallFont", "LocalMedFont", "LocalBigFont", "LocalLargeFont" })
                WarmFont(Console.GetProp(key));
    }

    private void WarmFont(object font)
    {
        // Native fonts are rasterised when created; only shipped fonts have pages to read.
        if (font == null || UENativeFonts.Of(font) != null) return;
        var path = WorldFrameProjector.AssetPath(font);
        if (string.IsNullOrEmpty(path) || path == "None" || _glyphSources.ContainsKey(path)) return;
        _glyphSources[path] = new PagedFont(_fonts.Get(path), path);
    }

    // ---- sprites ----

    private readonly Dictionary<string, (int W, int H, int Mip)> _spriteTextures = new(StringComparer.OrdinalIgnoreCase);
    private UETextureMetrics _textureMetrics;

    private UETextureMetrics TextureMetrics =>
        _textureMetrics ??= new UETextureMetrics(Path.GetDirectoryName(Path.GetFullPath(_systemDir.TrimEnd('/', '\\'))));

    /// <summary>The size sprites are set up for: the viewport, or null before one exists.</summary>
    public Vector2i? SpriteTextureSize => _viewportX > 0 && _viewportY > 0 ? new Vector2i(_viewportX, _viewportY) : null;

    /// <summary>
    /// The sprite texture's size and the first mip a sprite of that texture draws with in a
    /// viewport of <paramref name="sizeX"/> × <paramref name="sizeY"/>: the largest mip that is no
    /// bigger than the viewport. Cached per texture; a texture the install lacks gives mip -1 (such
    /// a sprite is not drawn).
    /// </summary>
    public (int W, int H, int Mip) SpriteBitmaps(string texture, int sizeX, int sizeY)
    {
        if (string.IsNullOrEmpty(texture)) throw new ArgumentNullException(nameof(texture));
        if (_spriteTextures.TryGetValue(texture, out var known)) return known;
        if (!TextureMetrics.TryGet(texture, out float u, out float v, out _, out _))
            return _spriteTextures[texture] = (0, 0, -1);
        int w = (int)u, h = (int)v, mip = 0;
        // Each mip halves both sides; the first that fits the viewport is drawn.
        while ((w >> mip) > sizeX || (h >> mip) > sizeY)
        {
            if ((w >> mip) <= 1 && (h >> mip) <= 1) break;
            mip++;
        }
        return _spriteTextures[texture] = (w, h, mip);
    }
}
