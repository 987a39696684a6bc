using System;
using System.Collections.Generic;
using System.Linq;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The engine frame (UGameEngine::Draw): camera, Render->PreRender, DrawFrame over the frame
/// tree, the canvas passes, audio, and the projection of the level's actors into the frame.
/// </summary>
public sealed partial class UEWorldFrameProducer
{
    private const int DT_None = 0, DT_Sprite = 1, DT_Mesh = 2, DT_Brush = 3, DT_SpriteAnimOnce = 7;

    private UEGlobalRandoms _randoms = new();
    private UECoronas _coronas = new();
    private UEOcclusion _occlusion;
    private int _drawWorldCounter;
    private bool _enhanced = true;
    private readonly WorldFrameProjector.ProjectScratch _scratch = new();

    // what one DrawFrame produced
    private sealed class DrawResult
    {
        public readonly List<UESceneNode> Nodes = new();          // 0 master, i + 1 Views[i]
        public readonly List<ViewFrame> Views = new();
        public readonly List<DrawnWorld> Drawn = new();
        public readonly List<string> DrawnTextures = new();
        public readonly List<int> SpriteActors = new();
        public readonly List<int[]> DrawOrder = new();
        public readonly Dictionary<int, List<int>> ActorViews = new();
        public readonly List<(MeshPose Pose, int View)> MeshDraws = new();
        public readonly HashSet<int> UnlitActors = new();         // drawn by Canvas.DrawActor with lighting off
        public IReadOnlyList<CoronaInstance> Coronas;
    }

    /// <summary>
    /// Builds the frame of engine tick <paramref name="tick"/>: runs the player's view, draws the
    /// level through the frame tree, drives the HUD and console canvas passes, moves the audio
    /// device one frame and projects every live actor.
    /// </summary>
    public WorldFrame Build(int tick, string label, IList<UEObject> actors, UEInterpreter interp, UEObject player)
    {
        UECoreOwner.Check("UEWorldFrameProducer.Build");
        if (actors == null) throw new ArgumentNullException(nameof(actors));
        float dt = ViewportDelta;
        ViewportClock += dt;

        UEObject levelInfo = LevelInfoOf(actors);
        float levelTime = levelInfo != null ? UEValue.AsFloat(levelInfo.GetProp(PK.TimeSeconds)) : 0f;

        // Render->PreRender: the global random table the light effects read this frame.
        _randoms.Tick(levelTime, Frand ?? throw new InvalidOperationException("Render->PreRender: the render random stream is not bound (Frand)"));
        var config = AudioRuntime?.Config;
        LightmapFx = new SurfLightmap.FrameFx
        {
            // Copies: a deferred lightmap pass reads this frame's table while the next frame ticks.
            RandomBase = (float[])_randoms.Base.Clone(),
            RandomRand = (float[])_randoms.Rand.Clone(),
            TimeSeconds = levelTime,
            LevelBrightness = levelInfo?.GetProp(PK.Brightness) is { } br ? UEValue.AsFloat(br) : 1f,
            NoDynamicLights = ClientNoDynamicLights(config),
        };

        _enhanced = !(config?.VisualModeIsOriginal ?? false);
        CameraSnapshot camera = CameraOf(interp, player);
        // Render->DrawWorld runs unless the console hides the world (a menu book over it).
        bool drawWorld = !UEValue.ToBool(Console?.GetProp(PK.bNoDrawWorld));

        // The viewport is locked for drawing: the render device's 24-bit FPU window opens here and
        // stays open until the next actors pass closes it.
        FastMathWindow = true;
        DrawResult drawn = null;
        SurfDynamicLights = null;
        if (!drawWorld) SurfDynamicLightsRefusal = "the console hides the world (bNoDrawWorld)";
        else if (player == null || !camera.Valid) SurfDynamicLightsRefusal = "no viewport actor";
        else if (OcclusionWorldFor == null) SurfDynamicLightsRefusal = "no level model bound (OcclusionWorldFor)";
        else
        {
            drawn = DirectRenderStep(interp, player, camera, actors);
            SurfDynamicLightsRefusal = SurfDynamicLights == null ? "span-based device: no per-surface light lists" : null;
        }

        // The canvas passes follow the world: HUD (the viewport actor's PostRender), then console.
        // Canvas.DrawActor adds to the frame tree just drawn.
        _draw = drawn;
        List<HudCommand> hud;
        try { hud = DriveHud(interp, player); }
        finally { _draw = null; }

        bool enhanced = _enhanced;
        ActorViewSets actorViews = null;
        var poses = drawn != null ? MeshDrawParts(drawn, enhanced, out actorViews) : null;

        var particles = ParticleDrawerFade(actors, drawn);
        var decals = DecalSnapshot?.Invoke();

        // The audio device: ambient sounds of the level, then one Galaxy update of the frame.
        var audio = _pendingAudio.Count > 0 ? _pendingAudio.ToArray() : Array.Empty<AudioCommand>();
        _pendingAudio.Clear();
        IReadOnlyList<UEGalaxyAudio.Playback> channels = null;
        int resumeSerial = 0;
        IReadOnlyList<int> callStops = null;
        float mixDt = 0f;
        if (Audio != null && AudioRuntime != null)
        {
            // The listener is the viewport actor at this frame's camera; ambient volumes read the
            // frame's random table.
            var listener = UEGalaxyVoiceMix.Listener(player, camera);
            Audio.Update(AudioRuntime, in listener, dt, LightmapFx.RandomBase);
            channels = Audio.Snapshot();
            resumeSerial = Audio.ResumeSerial;
            callStops = Audio.LastCallStops;
            mixDt = Audio.LastMixDt;
        }

        return WorldFrameProjector.ProjectWorld(tick, label, actors, camera, player,
            WorldFrameProjector.ProjectMusic(player),
            audio, hud, particles, HighDetailActors, decals,
            _scratch, _randoms.Rand, drawWorld,
            poses, drawn?.Views, drawn?.SpriteActors,
            channels, resumeSerial, actorViews, drawn?.Coronas, enhanced,
            drawn?.Drawn, drawn?.DrawnTextures, callStops, mixDt,
            drawn?.DrawOrder, CanvasScale, drawn?.UnlitActors);
    }

    /// <summary>
    /// The loading screen of a level being entered: the console's DrawLevelInfo paints the
    /// level's enter text (<paramref name="text"/>, the frame's label) on a canvas drawn 4:3 at
    /// the canvas centre; the frame carries only those commands and no world. Null when the
    /// console has no DrawLevelInfo, so that no screen is shown.
    /// </summary>
    public WorldFrame BuildLevelInfoFrame(UEInterpreter interp, int frameNumber, string text)
    {
        UECoreOwner.Check("UEWorldFrameProducer.BuildLevelInfoFrame");
        if (Console == null || EventOf(interp, Console, "DrawLevelInfo") is not { } drawLevelInfo) return null;
        var hud = new List<HudCommand>();
        var canvas = BeginCanvas(interp, hud, Region43, CanvasY, LevelInfoOffsetX);
        if (canvas == null) return null;
        try { interp.Invoke(Console, drawLevelInfo, new object[] { canvas }); }
        finally { EndCanvas(); }
        return new WorldFrame(frameNumber, text ?? "", Array.Empty<ActorSnapshot>(), default,
            Array.Empty<AudioCommand>(), default, hud, Array.Empty<ParticleInstance>(), 0,
            drawWorld: false, canvasScale: CanvasScale);
    }

    private static UEObject LevelInfoOf(IList<UEObject> actors)
    {
        // Actors[0] is the level's LevelInfo.
        var first = actors.Count > 0 ? actors[0] : null;
        return first != null && !first.Destroyed && UEInterpreter.ClassIsA(first.Class, "LevelInfo") ? first : null;
    }

    private CameraSnapshot CameraOf(UEInterpreter interp, UEObject player)
    {
        if (player == null || player.Destroyed) return default;
        if (ProbeCamera is { } probe)
            return new CameraSnapshot(true, player.ObjectId, probe.Item1, probe.Item2,
                UEValue.AsFloat(player.GetProp(PK.FOVAngle)), UEValue.ToBool(player.GetProp(PK.bBehindView)));
        return WorldFrameProjector.ProjectCamera(interp, player);
    }

    // Client.NoDynamicLights of the viewport manager; a config without one reads as lights on.
    private static bool ClientNoDynamicLights(UEConfig config)
    {
        string section = config?.ResolveSection("System", "Engine.Engine.ViewportManager");
        string v = section != null ? config.Get("System", section, "NoDynamicLights") : null;
        return v != null && string.Equals(v.Trim(), "True", StringComparison.OrdinalIgnoreCase);
    }

    // ---- DrawFrame ----

    /// <summary>
    /// URender::DrawFrame over the frame tree: each frame sets up its dynamic lights and sprites,
    /// walks the BSP (OccludeBsp, which opens the sky, mirror and warp children), draws its
    /// children first, then its decals and its sprites in sorted order.
    /// </summary>
    private DrawResult DirectRenderStep(UEInterpreter interp, UEObject player, in CameraSnapshot camera, IList<UEObject> actors)
    {
        var w = OcclusionWorldFor(interp, player);
        if (w?.Bsp == null) { SurfDynamicLightsRefusal = "the level has no BSP"; return null; }
        var occ = _occlusion ??= new UEOcclusion();
        occ.DrawWorldCounter = ++_drawWorldCounter;
        occ.LeafVolumetricLighting = RenderDeviceVolumetricLighting;
        WeaponPawns.Clear();

        // Moving brushes that moved are assimilated into the model before anything is drawn (the
        // level's tracker picks its own brushes).
        if (UpdateMovingBrush != null)
            foreach (var a in actors)
                if (a != null && !a.Destroyed && a.GetProp(PK.Brush) != null)
                    UpdateMovingBrush(a);

        var result = new DrawResult();
        var master = UESceneNode.CreateMaster(_viewportX, _viewportY, camera.Location, camera.Rotation,
            camera.FovAngle, UEValue.ToInt(player.GetProp(PK.RendMap)));
        master.Level = w.Level;
        master.Zone = w.Bsp.FindRegion(master.Coords.Origin).ZoneNumber & 255;
        LastMasterFrame = master;
        BeginDecalFrame?.Invoke();

        var viewTarget = player.GetProp(PK.ViewTarget) as UEObject ?? player;
        int next = 0;
        result.Nodes.Add(master);
        result.DrawOrder.Add(null);
        DrawFrame(master, -1, w, occ, actors, viewTarget, camera.BehindView, ref next, result);

        // Coronas are drawn over the master frame once its tree is done.
        if (CoronaLineClear != null && CoronaPawnClear != null && CoronaActorsByExport != null)
        {
            _coronas.Step(master, viewTarget, actors, RenderDeviceCoronas, CoronaLevel, CoronaActorsByExport,
                ViewportClock, (s, e) => CoronaLineClear(s, e) && CoronaPawnClear(s, e));
            result.Coronas = _coronas.Draws.ToArray();
        }
        // Non-span-based devices list the dynamic lights of each drawn surface.
        SurfDynamicLights = w.SpanBased() ? null : new Dictionary<int, int[]>(master.SurfLights);
        ProjectViews(result, w);
        return result;
    }

    private void DrawFrame(UESceneNode f, int view, UEOcclusionWorld w, UEOcclusion occ, IList<UEObject> actors,
        UEObject viewer, bool behindView, ref int next, DrawResult result)
    {
        int nodeCount = w.Bsp.LiveNodeCount;
        // FDynamicSprite setup: the frame's dynamic lights and the actors seen in it.
        foreach (var a in actors)
        {
            if (a == null || a.Destroyed) continue;
            occ.SetupLight(f, a, nodeCount);
            // The viewer's own body is hidden only in the master frame; mirrors and portals show it.
            if (!Drawable(a, viewer, behindView || f.Parent != null)) continue;
            if (!BoundsOf(a, out var box)) continue;
            if (UERenderVisibility.BoundVisible(f, box, null, out var sb))
                occ.CreateSprite(f, a, in sb, nodeCount);
        }
        occ.OccludeBsp(f, w);
        occ.ClearCache();

        // Children are numbered in visit order before each is drawn.
        foreach (var child in f.Children.ToArray())
        {
            int childView = next++;
            result.Nodes.Add(child);
            result.DrawOrder.Add(null);
            DrawFrame(child, childView, w, occ, actors, viewer, behindView, ref next, result);
        }
        DrawDecals?.Invoke(f, view);

        // The sorted sprite array: pass 1, then pass 2.
        var order = UESpriteSort.NonSpanBasedOrder(f.Sprites, s => s.Actor);
        var ids = new List<int>(order.Count);
        foreach (var sprite in order)
        {
            var a = sprite.Actor;
            ids.Add(a.ObjectId);
            NoteView(result, a.ObjectId, view);
            if (!result.SpriteActors.Contains(a.ObjectId)) result.SpriteActors.Add(a.ObjectId);
            if (UEValue.ToInt(a.GetProp(PK.DrawType)) == DT_Mesh && DrawMesh != null)
                DrawActorMesh(a, f, sprite, view, ids, result);
        }
        // The frame's entry sits at its node index: 0 master, i + 1 Views[i].
        result.DrawOrder[view + 1] = ids.ToArray();
    }

    private static void NoteView(DrawResult result, int actorId, int view)
    {
        if (!result.ActorViews.TryGetValue(actorId, out var views)) result.ActorViews[actorId] = views = new List<int>();
        if (!views.Contains(view)) views.Add(view);
    }

    // The mesh branch of DrawActorSprite: the pose (and a third-person weapon) of one draw.
    private void DrawActorMesh(UEObject a, UESceneNode f, UESprite sprite, int view, List<int> ids, DrawResult result)
    {
        var drawn = new List<UEObject>();
        var poses = new List<MeshPose>();
        DrawMesh(a, false, f.Coords, drawn, poses, o => LodRequest(o, f, sprite));
        foreach (var pose in poses) result.MeshDraws.Add((pose, view));
        // A weapon drawn with its pawn joins the frame right after it.
        for (int i = 1; i < drawn.Count; i++)
        {
            var weapon = drawn[i];
            WeaponPawns[weapon.ObjectId] = a.ObjectId;
            ids.Add(weapon.ObjectId);
            NoteView(result, weapon.ObjectId, view);
            if (!result.SpriteActors.Contains(weapon.ObjectId)) result.SpriteActors.Add(weapon.ObjectId);
        }
    }

    // DrawLodMesh's vertex request for the draw: the sprite's screen box against the frame.
    private int LodRequest(UEObject o, UESceneNode f, UESprite sprite)
    {
        // Enhanced visuals draw the full mesh (D-62); the original collapses by screen size.
        if (_enhanced || MeshLodOf == null) return -1;
        var mesh = o.GetProp(PK.Mesh);
        if (mesh == null) return -1;
        var (lod, modelVerts, specialVerts, skeletal) = MeshLodOf(mesh);
        float bias = o.GetProp(PK.LODBias) is { } b ? UEValue.AsFloat(b) : 1f;
        return UEMeshLod.VertsRequested(lod, modelVerts, specialVerts, skeletal, bias,
            sprite.X1, sprite.Y1, sprite.X2, sprite.Y2, f.FX);
    }

    /// <summary>Whether the actor is drawn at all from this viewer: visible, of a drawn type, and
    /// not the viewer's own body or owner-hidden parts in a first-person view.</summary>
    private bool Drawable(UEObject a, UEObject viewer, bool behindView)
    {
        int drawType = UEValue.ToInt(a.GetProp(PK.DrawType));
        // Brushes are drawn through the model (the mover tracker), not as sprites.
        if (drawType == DT_None || drawType == DT_Brush) return false;
        if (UEValue.ToBool(a.GetProp(PK.bHidden))) return false;
        if (!HighDetailActors && UEValue.ToBool(a.GetProp(PK.bHighDetail))) return false;
        var owner = a.GetProp(PK.Owner) as UEObject;
        if (ReferenceEquals(a, viewer) && !behindView) return false;
        if (UEValue.ToBool(a.GetProp(PK.bOwnerNoSee)) && ReferenceEquals(owner, viewer) && !behindView) return false;
        if (UEValue.ToBool(a.GetProp(PK.bOnlyOwnerSee)) && !ReferenceEquals(owner, viewer)) return false;
        return true;
    }

    /// <summary>The box an actor's sprite is set up from: the mesh's render box, a particle
    /// system's extent, or the sprite texture scaled by DrawScale around the location.</summary>
    private bool BoundsOf(UEObject a, out BrushCoords box)
    {
        box = default;
        int drawType = UEValue.ToInt(a.GetProp(PK.DrawType));
        var loc = UEValue.AsVector3(a.GetProp(PK.Location));
        float scale = a.GetProp(PK.DrawScale) is { } ds ? UEValue.AsFloat(ds) : 1f;
        if (drawType == DT_Mesh)
        {
            if (MeshRenderBoundingBox == null || a.GetProp(PK.Mesh) == null) return false;
            box = MeshRenderBoundingBox(a);
            return true;
        }
        if (UEInterpreter.ClassIsA(a.Class, "ParticleFX") && _fxStates.TryGetValue(a, out var fx) && fx.Particles.Count > 0)
        {
            var (min, max) = fx.Bounds(loc);
            box = UERenderVisibility.BoxCoords(min, max);
            return true;
        }
        string tex = WorldFrameProjector.AssetPath(a.GetProp(PK.Texture));
        if (string.IsNullOrEmpty(tex) || tex == "None") return false;
        if (!TextureMetrics.TryGet(tex, out float u, out float v, out _, out _)) return false;
        // The sprite faces the camera: its half extent is the larger texture side at DrawScale.
        float r = Math.Max(u, v) * scale * 0.5f;
        var ext = new UEVector(r, r, r);
        box = UERenderVisibility.BoxCoords(loc - ext, loc + ext);
        return true;
    }

    // ---- frame tree projection ----

    /// <summary>
    /// The child frames as the front end reads them (ViewFrame), what each frame drew (DrawnOf)
    /// and the textures of the drawn surfaces (DrawnTexturesOf).
    /// </summary>
    private static void ProjectViews(DrawResult r, UEOcclusionWorld w)
    {
        var master = r.Nodes[0];
        var index = new Dictionary<UESceneNode, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < r.Nodes.Count; i++) index[r.Nodes[i]] = i - 1;
        bool saved = FastMathWindow;
        // The matrices are taken in double precision, outside the render window.
        FastMathWindow = false;
        try
        {
            for (int i = 1; i < r.Nodes.Count; i++)
            {
                var f = r.Nodes[i];
                var m = ToMaster(master, f);
                UEVector clipN = default;
                float clipD = 0f;
                var n = f.NearClipN;
                float nn = n.x * n.x + n.y * n.y + n.z * n.z;
                if (nn > 0f)
                {
                    // The near clip plane is held in the frame's axes; it moves to the frame's world
                    // through a point on it.
                    clipN = f.Uncoords.TransformVector(n);
                    var onPlane = f.Uncoords.TransformPoint(new UEVector(n.x * f.NearClipW / nn, n.y * f.NearClipW / nn, n.z * f.NearClipW / nn));
                    clipD = -(clipN.x * onPlane.x + clipN.y * onPlane.y + clipN.z * onPlane.z);
                }
                var sources = new ViewSource[f.SourceSurfs.Count];
                for (int k = 0; k < sources.Length; k++)
                    sources[k] = w.SourceOf != null ? w.SourceOf(f.SourceSurfs[k]) : new ViewSource(f.SourceSurfs[k], 0, 0);
                int parent = f.Parent != null && index.TryGetValue(f.Parent, out int p) ? p : -1;
                r.Views.Add(new ViewFrame(parent, f.Kind, f.Recursion, in m, clipN, clipD, f.Mirror == -1f,
                    sources, in f.Coords, f.Zone));
            }
        }
        finally { FastMathWindow = saved; }

        foreach (var f in r.Nodes) r.Drawn.Add(DrawnOf(f, w));
        DrawnTexturesOf(r.Nodes, w, r.DrawnTextures);
    }

    /// <summary>The textures of the surfaces the frames drew, each once, in draw order (a surface
    /// without a texture draws the default texture, which is not updated).</summary>
    private static void DrawnTexturesOf(List<UESceneNode> nodes, UEOcclusionWorld w, List<string> into)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in nodes)
            foreach (var (surf, _, _, _) in f.DrawnPolys)
            {
                var path = w.Bsp.MaterialOfSurf(surf)?.Path;
                if (!string.IsNullOrEmpty(path) && seen.Add(path)) into.Add(path);
            }
    }

    // master Coords⁻¹ ∘ frame Coords as rows: a point of the frame's world to the master's world
    private static Affine ToMaster(UESceneNode master, UESceneNode f)
    {
        UEVector Map(UEVector p) => master.Uncoords.TransformPoint(f.Coords.TransformPoint(p));
        var o = Map(UEVector.zero);
        var x = Map(new UEVector(1, 0, 0)) - o;
        var y = Map(new UEVector(0, 1, 0)) - o;
        var z = Map(new UEVector(0, 0, 1)) - o;
        return new Affine
        {
            M00 = x.x, M01 = y.x, M02 = z.x, M03 = o.x,
            M10 = x.y, M11 = y.y, M12 = z.y, M13 = o.y,
            M20 = x.z, M21 = y.z, M22 = z.z, M23 = o.z,
        };
    }

    /// <summary>What one frame drew: level nodes, mover polygons (once each), back-side nodes,
    /// reflagged polygons and the sky windows that opened its sky child.</summary>
    private static DrawnWorld DrawnOf(UESceneNode f, UEOcclusionWorld w)
    {
        var nodes = new List<int>();
        var movers = new List<ViewSource>();
        var back = new List<int>();
        var moverSeen = new HashSet<(int, int)>();
        foreach (var (surf, node, _, backSide) in f.DrawnPolys)
        {
            if (w.Bsp.SurfIsDynamic(surf))
            {
                var src = w.PolyOf != null ? w.PolyOf(surf, node) : new ViewSource(-1, 0, 0);
                if (moverSeen.Add((src.MoverId, src.MoverPoly))) movers.Add(src);
                continue;
            }
            nodes.Add(node);
            if (backSide) back.Add(node);
        }
        var sky = f.SkyWindows.Select(s => s.Wrap).ToArray();
        var reflagged = new (int, ViewSource, int)[f.Reflagged.Count];
        for (int i = 0; i < reflagged.Length; i++)
        {
            // OccludeBsp records (surface, node, new flags).
            var (surf, node, keep) = f.Reflagged[i];
            var src = w.PolyOf != null ? w.PolyOf(surf, node) : new ViewSource(surf, 0, 0);
            reflagged[i] = (node, src, keep);
        }
        return new DrawnWorld(nodes.ToArray(), movers.ToArray(), sky, back.ToArray(), reflagged);
    }

    /// <summary>
    /// The mesh poses of the frame, one per drawn actor, with a LOD part per distinct level of
    /// its draws (the views of each part as an extra view set). In Enhanced visuals a single pose
    /// drawn at one level needs no parts.
    /// </summary>
    private static IReadOnlyList<MeshPose> MeshDrawParts(DrawResult r, bool enhanced, out ActorViewSets actorViews)
    {
        var byActor = new Dictionary<(int, bool), List<(MeshPose Pose, int View)>>();
        var order = new List<(int, bool)>();
        foreach (var d in r.MeshDraws)
        {
            var key = (d.Pose.ObjectId, d.Pose.Weapon);
            if (!byActor.TryGetValue(key, out var list)) { byActor[key] = list = new(); order.Add(key); }
            list.Add(d);
        }
        var extra = new List<int[]>();
        var pending = new List<(MeshPose First, List<(int Verts, UEVector[] Points, int Extra)> Parts)>();
        foreach (var key in order)
        {
            var draws = byActor[key];
            var first = draws[0].Pose;
            var parts = new List<(int Verts, UEVector[] Points, List<int> Views)>();
            foreach (var (pose, view) in draws)
            {
                int verts = pose.LodParts != null && pose.LodParts.Count > 0 ? pose.LodParts[0].Verts : -1;
                var points = ReferenceEquals(pose.Points, first.Points) || SamePoints(pose.Points, first.Points) ? null : pose.Points;
                int k = parts.FindIndex(p => p.Verts == verts && ReferenceEquals(p.Points, points));
                if (k < 0) { parts.Add((verts, points, new List<int> { view })); continue; }
                if (!parts[k].Views.Contains(view)) parts[k].Views.Add(view);
            }
            var listed = new List<(int, UEVector[], int)>();
            foreach (var p in parts) { listed.Add((p.Verts, p.Points, extra.Count)); extra.Add(p.Views.ToArray()); }
            pending.Add((first, listed));
        }
        actorViews = ActorViewSets.From(r.ActorViews, extra, out int[] extraSet);
        var poses = new List<MeshPose>(pending.Count);
        foreach (var (first, parts) in pending)
        {
            // One full-mesh pose everywhere: the front end draws MeshPose.Points in every view.
            bool single = parts.Count == 1 && parts[0].Points == null && (enhanced || parts[0].Verts < 0);
            var lodParts = single ? null
                : parts.Select(p => new MeshLodPart(enhanced ? -1 : p.Verts, extraSet[p.Extra], p.Points)).ToArray();
            poses.Add(new MeshPose(first.ObjectId, first.Weapon, first.MeshPath, first.Points, lodParts));
        }
        return poses;
    }

    private static bool SamePoints(UEVector[] a, UEVector[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].x != b[i].x || a[i].y != b[i].y || a[i].z != b[i].z) return false;
        return true;
    }

    // ---- audio routing ----

    private readonly List<AudioCommand> _pendingAudio = new();

    /// <summary>
    /// A device call of the level's sound natives (PlaySound, StopSound, ModifySound, ambient
    /// changes): the audio device runs it at once, and the frame carries it.
    /// </summary>
    public void EmitAudio(in AudioCommand cmd)
    {
        if (Audio == null) throw new InvalidOperationException("EmitAudio: no audio device");
        Audio.Execute(AudioRuntime, in cmd);
        _pendingAudio.Add(cmd);
    }
}
