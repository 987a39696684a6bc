/*
 * Handles map-load transitions and collision queries for the runtime's world. For map loads it
 * reports failed loads, runs the fade-out, supplies a level's enter text and load screen, and
 * warms caches after a load. For scripts and movement it answers bone and render-extent natives
 * and runs mount, encroachment, brush and actor traces. The load path calls BeginLoadMapFade, then
 * RunLoadMapFade steps LoadMapFadeFrame once per engine frame until the state machine reports
 * Done, and for a client load the viewport audio is then re-targeted. Much of the code shares the
 * viewport player's property bag, the Actors list (Actors[0] is required or used as the LevelInfo)
 * and the _fadeState, _fadeTime and _loadMapClient fields. Collision code builds brush frames from
 * Location, Rotation, PrePivot and the MainScale/PostScale structs, then dispatches on each
 * actor's resolved primitive kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Shows the failure text on the player's progress lines for six seconds of level time and
        /// clears LevelAction. It then sets the player's FlashFog W to 1 and ConstantGlowFog W to 0
        /// with FadeRate 0, keeping each plane's X, Y and Z. With no viewport player, only the log
        /// line runs, since SetProgress also returns early in that case.
        /// </summary>
        private void LoadMapFailed(UEInterpreter interp, string urlMap, string error)
        {
            SetProgress(interp, UELocalization.Localize("Errors", "UrlFailed", "Core", false), error, 6f);
            UEObject player = Viewport?.GetProp(PK.Actor) as UEObject;
            if (player != null)
            {
                UEObject levelInfo = interp.GetLevelInfo();
                if (levelInfo != null) levelInfo.Props["LevelAction"] = (byte)0;
                // A missing or non-plane fog value falls back to a freshly constructed UEPlane, so
                // only the W component is chosen here.
                UEPlane glow = player.GetProp(PK.FlashFog) is UEPlane a ? a : new UEPlane();
                player.Props["FlashFog"] = new UEPlane(glow.X, glow.Y, glow.Z, 1f);
                UEPlane cfog = player.GetProp(PK.ConstantGlowFog) is UEPlane b ? b : new UEPlane();
                player.Props["ConstantGlowFog"] = new UEPlane(cfog.X, cfog.Y, cfog.Z, 0f);
                player.Props["FadeRate"] = 0f;
            }
            Log($"loadmap_failed map={urlMap} error=\"{error}\"");
        }

        /// <summary>
        /// Writes str1 and str2 into the player's ProgressMessage[0] and [1] and sets both
        /// ProgressColor entries to white (R, G, B = 255). It sets ProgressTimeOut to seconds past
        /// the level's TimeSeconds, e.g. seconds 6 at TimeSeconds 120 gives 126. Without a viewport
        /// player it does nothing.
        /// </summary>
        private void SetProgress(UEInterpreter interp, string str1, string str2, float seconds)
        {
            UEObject player = Viewport?.GetProp(PK.Actor) as UEObject;
            if (player == null) return;
            if (seconds == -1f) throw new NotSupportedException("SetProgress(-1): ShowUpgradeMenu branch not ported");

            IList msg = player.GetProp("ProgressMessage") as IList;
            IList col = player.GetProp("ProgressColor") as IList;
            // Both static arrays need at least two slots and both colour slots must be struct
            // objects; otherwise it throws before any progress state is written.
            if (msg == null || msg.Count < 2 || col == null || col.Count < 2 ||
                !(col[0] is UEObject c0) || !(col[1] is UEObject c1))
                throw new InvalidOperationException("SetProgress: player has no ProgressMessage/ProgressColor static arrays");

            msg[0] = str1;
            foreach (string comp in new[] { "R", "G", "B" }) c0.Props[comp] = (byte)255;
            msg[1] = str2;
            foreach (string comp in new[] { "R", "G", "B" }) c1.Props[comp] = (byte)255;

            UEObject level = player.GetProp(PK.Level) as UEObject;
            player.Props["ProgressTimeOut"] = seconds + UEInterpreter.AsFloat(level?.GetProp(PK.TimeSeconds));
        }

        /// <summary>
        /// Prepares the fade state machine. When both a viewport and a LevelInfo exist the load
        /// counts as client-side, and Pauser, the player's bShowMenu and LevelAction are cleared. A
        /// fade is scheduled only if the console exists, its FadeoutTime is positive and bDrewWorld
        /// is true; otherwise the state goes straight to Done and the first LoadMapFadeFrame call
        /// returns false.
        /// </summary>
        public void BeginLoadMapFade(UEInterpreter interp)
        {
            UEObject levelInfo = interp?.GetLevelInfo();
            UEObject player = Viewport?.GetProp(PK.Actor) as UEObject;
            _loadMapClient = Viewport != null && levelInfo != null;
            if (_loadMapClient)
            {
                levelInfo.Props["Pauser"] = "";
                if (player != null) player.Props["bShowMenu"] = false;
                levelInfo.Props["LevelAction"] = (byte)0;
            }
            UEObject console = ViewportConsole;
            _fadeTime = console == null ? 0f : UEInterpreter.AsFloat(console.GetProp(PK.FadeoutTime));
            bool fade = console != null && _fadeTime > 0f && UEInterpreter.ToBool(console.GetProp(PK.bDrewWorld));
            _fadeState = fade ? LoadMapFadeState.Fading : LoadMapFadeState.Done;
            Log($"loadmap_fade begin fade={fade} FadeoutTime={_fadeTime} W={FlashFogW(player)}");
        }

        /// <summary>
        /// Runs the whole fade synchronously and returns the number of engine frames it ran, one
        /// after each LoadMapFadeFrame step that returns true. The first step uses deltaSeconds.
        /// When a presenter callback is attached, later steps use the measured wall time between
        /// iterations, so the fade length follows real display time. RunEngineFrame itself is
        /// always passed the fixed deltaSeconds.
        /// </summary>
        public int RunLoadMapFade(UEInterpreter interp, float deltaSeconds,
            Func<int> frameNumber, Func<double> wallSeconds)
        {
            BeginLoadMapFade(interp);
            int n = 0;
            float delta = deltaSeconds;
            double wallLast = wallSeconds();
            while (LoadMapFadeFrame(delta))
            {
                RunEngineFrame(interp, frameNumber(), "fade", deltaSeconds);
                n++;
                WorldFrame frame = LatestFrame;
                if (frame != null) PresentFadeFrameNow?.Invoke(frame);
                if (PresentFadeFrameNow != null)
                {
                    double now = wallSeconds();
                    delta = (float)(now - wallLast);
                    wallLast = now;
                }
            }
            // Only a client-side load points the audio back at the same viewport and hands a
            // snapshot with its resume serial to the audio presenter.
            if (_loadMapClient)
            {
                UEGalaxyAudio audio = FrameProducer?.Audio;
                if (audio != null)
                {
                    audio.SetViewportSame();
                    Log("loadmap_audio set_viewport channels=" + audio.BusyCount());
                    PresentAudioNow?.Invoke(audio.Snapshot(), audio.ResumeSerial);
                }
            }
            return n;
        }

        /// <summary>
        /// Performs one step of the fade and returns true while another engine frame should run.
        /// Fading lowers FlashFog.W by realDelta / FadeoutTime per call, e.g. W=1, FadeoutTime 0.5
        /// and 0.1 s steps give 0.8, 0.6 and so on until W is no longer positive. Final then pins W
        /// to exactly 0, moves to Done and still returns true, so one more frame renders the
        /// cleared fog. Done or any other state returns false.
        /// </summary>
        public bool LoadMapFadeFrame(float realDelta)
        {
            UEObject player = Viewport?.GetProp(PK.Actor) as UEObject;
            switch (_fadeState)
            {
                case LoadMapFadeState.Check:
                    // Check goes straight to Final when there is no player or W is not positive;
                    // the negated comparison also sends a NaN W to Final.
                    if (player == null || !(FlashFogW(player) > 0f)) { _fadeState = LoadMapFadeState.Final; goto case LoadMapFadeState.Final; }
                    _fadeState = LoadMapFadeState.Fading;
                    return true;
                case LoadMapFadeState.Fading:
                    // Losing the viewport player mid-fade ends the fade through Final instead of
                    // reading fog from a null actor.
                    if (player == null) { _fadeState = LoadMapFadeState.Final; goto case LoadMapFadeState.Final; }
                    // The step is computed in double and narrowed to float, so the fade lasts
                    // roughly FadeoutTime seconds of summed realDelta.
                    float w = (float)(FlashFogW(player) - (double)realDelta / _fadeTime);
                    SetFlashFogW(player, w);
                    if (w > 0f) return true;
                    _fadeState = LoadMapFadeState.Final;
                    goto case LoadMapFadeState.Final;
                case LoadMapFadeState.Final:
                    if (player != null) SetFlashFogW(player, 0f);
                    _fadeState = LoadMapFadeState.Done;
                    Log("loadmap_fade final W=0");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads FlashFog as a plane and returns its W; a null player reads as 0, which the Check
        /// state treats as nothing to fade.
        /// </summary>
        private static float FlashFogW(UEObject player) => player == null ? 0f : UEValue.AsPlane(player.GetProp(PK.FlashFog)).W;

        /// <summary>
        /// Rebuilds the FlashFog plane with a new W and the old X, Y and Z; player must not be
        /// null.
        /// </summary>
        private static void SetFlashFogW(UEObject player, float w)
        {
            UEPlane p = UEValue.AsPlane(player.GetProp(PK.FlashFog));
            player.Props["FlashFog"] = new UEPlane(p.X, p.Y, p.Z, w);
        }

        /// <summary>
        /// Reads the enter text straight from the package file without loading the level. It finds
        /// the export named LevelInfo0 case-insensitively, scans its serialized properties for
        /// element 0 of LevelEnterText, and returns the first non-empty string. Otherwise it
        /// returns urlMap, or an empty string when urlMap is null; a package without LevelInfo0
        /// throws.
        /// </summary>
        public static string LevelEnterTextForLoad(string packagePath, string urlMap)
        {
            var package = new UEPackageReader(packagePath);
            PackageExport levelInfo = null;
            foreach (PackageExport e in package.Exports)
            {
                if (string.Equals(e.Name, "LevelInfo0", StringComparison.OrdinalIgnoreCase))
                {
                    levelInfo = e;
                    break;
                }
            }
            if (levelInfo == null) throw new InvalidOperationException(
                $"LoadMap {packagePath}: no LevelInfo0 (shipped StaticLoadObject LevelInfo0)");

            foreach (UEPackageReader.RawPropertyTag prop in package.ReadInstanceProperties(levelInfo))
            {
                if (prop.ArrayIndex != 0 || !string.Equals(prop.Name, "LevelEnterText", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each tag's value is decoded from its own start, so the read position is reset
                // for every property.
                int pos = 0;
                string text = UEActorGraphLoader.ReadString(prop.Value, ref pos);
                if (text.Length > 0) return text;
            }
            return urlMap ?? "";
        }

        /// <summary>
        /// Requires Actors[0] to be a LevelInfo, or throws. A non-empty LevelEnterText already on
        /// it is kept; otherwise urlMap, or empty for null, is stored and logged.
        /// </summary>
        internal void ApplyLoadMapLevelEnterText(string urlMap)
        {
            UEObject levelInfo = Actors.Count > 0 ? Actors[0] : null;
            if (levelInfo == null || !UEInterpreter.ClassIsA(levelInfo.Class, "LevelInfo"))
                throw new InvalidOperationException("LoadMap LevelEnterText: the world's Actors[0] is not a LevelInfo");
            if (levelInfo.GetProp(PK.LevelEnterText) is string s && s.Length > 0) return;
            levelInfo.Props["LevelEnterText"] = urlMap ?? "";
            Log("loadmap level_enter_text=" + urlMap);
        }

        /// <summary>
        /// Holds the load screen most recently built by BuildLoadMapScreenOfLoadedLevel; it is null
        /// when that build had no frame producer or interpreter.
        /// </summary>
        public WorldFrame LastLoadMapScreen { get; private set; }

        /// <summary>
        /// Builds the load screen from Actors[0].LevelEnterText at the current engine frame count,
        /// treating a missing or non-string value as empty. The screen is pushed to the presenter
        /// only if a frame was built and a callback is attached.
        /// </summary>
        internal void BuildLoadMapScreenOfLoadedLevel(UEInterpreter interp)
        {
            string text = Actors.Count > 0 ? Actors[0].GetProp(PK.LevelEnterText) as string : null;
            text = text ?? "";
            LastLoadMapScreen = BuildLevelInfoScreen(interp, EngineFrameCount, text);
            if (LastLoadMapScreen != null) PresentLoadMapScreenNow?.Invoke(LastLoadMapScreen);
        }

        /// <summary>
        /// Returns null without a frame producer or interpreter. The producer's Console is set
        /// first so the frame is built against the current viewport console. The log reports -1 HUD
        /// entries when no frame comes back.
        /// </summary>
        public WorldFrame BuildLevelInfoScreen(UEInterpreter interp, int frameNumber, string text)
        {
            if (FrameProducer == null || interp == null) return null;
            FrameProducer.Console = ViewportConsole;
            WorldFrame frame = FrameProducer.BuildLevelInfoFrame(interp, frameNumber, text);
            Log($"loadmap_levelinfo text={text} hud={(frame != null ? frame.Hud.Count : -1)}");
            return frame;
        }

        /// <summary>
        /// Touches lazily built caches right after a load. Covered are the music index, a property
        /// lookup per actor class, skeletal and LOD meshes referenced by actors, sprite bitmaps at
        /// the producer's sprite size, and the producer's presentation caches. Each step runs
        /// inside an asset-phase trace with its label. Nothing runs unless WarmCachesOnLoad is set
        /// and LoadWarmDisabled is not.
        /// </summary>
        private void WarmFirstUseCaches()
        {
            if (!WarmCachesOnLoad || LoadWarmDisabled) return;
            Hp1Trace.AssetPhase(UEMusicCatalog.Shared.WarmIndex, "warm.musicIndex");

            Vector2i? spriteSize = FrameProducer?.SpriteTextureSize;
            UEClassRegistry reg = UEClassRegistry.Shared;
            // The set uses reference equality, so each class is probed once however many actors
            // share it. Superclasses are added without a probe of their own, so a later actor
            // whose class is one of them is not probed either.
            var classes = new HashSet<UClass>(UERefComparer<UClass>.Instance);
            var functions = new List<UFunction>();
            foreach (UEObject actor in Actors)
            {
                if (actor == null) continue;
                UClass actorClass = actor.Class;
                if (actorClass != null && classes.Add(actorClass))
                {
                    // A lookup of the Tag property is the warm-up probe run for each newly seen
                    // class.
                    Hp1Trace.AssetPhase(() => reg.FindProperty(actorClass, "Tag"), "warm.class." + actorClass.Name);
                    UClass step = reg.CanonicalSuper(actorClass);
                    while (step != null)
                    {
                        classes.Add(step);
                        step = reg.CanonicalSuper(step);
                    }
                }

                if (MeshCatalog != null)
                {
                    object meshProp = actor.GetProp(PK.Mesh);
                    if (meshProp is UEResourceRef meshRef)
                    {
                        // Only SkeletalMesh and LodMesh references are warmed, each through its
                        // own catalog call; other mesh classes are skipped.
                        if (meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                            Hp1Trace.AssetPhase(() => MeshCatalog.Get(meshRef), "warm.m3d");
                        else if (meshRef.Class.Equals("LodMesh", StringComparison.OrdinalIgnoreCase))
                            Hp1Trace.AssetPhase(() => MeshCatalog.GetVertexMesh(meshRef.Name, meshRef.ObjectPath), "warm.lod");
                    }
                }

                if (spriteSize != null)
                {
                    string tex = WorldFrameProjector.AssetPath(actor.GetProp(PK.Texture));
                    // Empty texture paths and the literal None are skipped because they name no
                    // texture to load.
                    if (!string.IsNullOrEmpty(tex) && tex != "None")
                        Hp1Trace.AssetPhase(() => FrameProducer.SpriteBitmaps(tex, spriteSize.Value.X, spriteSize.Value.Y), "warm.sprite");
                }
            }
            if (FrameProducer != null)
                Hp1Trace.AssetPhase(FrameProducer.WarmPresentationCaches, "warm.presSelectors");
        }

        /// <summary>
        /// Returns the skeletal mesh for an actor whose Mesh is a SkeletalMesh reference, and null
        /// for an absent or other kind of mesh. It throws if such a mesh is queried before the mesh
        /// catalog has been loaded.
        /// </summary>
        private Hp1SkeletalMesh SkeletalMeshOf(UEObject actor)
        {
            if (!(actor?.GetProp(PK.Mesh) is UEResourceRef m) ||
                !m.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase)) return null;
            if (MeshCatalog == null) throw new InvalidOperationException(
                $"skeletal query before LoadMeshCatalogFromInstall " +
                $"actor={actor.GetProp(PK.Name)} mesh={m.ObjectPath}");
            return MeshCatalog.Get(m);
        }

        /// <summary>
        /// Looks up a bone index by name on the calling actor, which is Context if set, else the
        /// frame's Object; actors without a skeletal mesh answer 0.
        /// </summary>
        public object BoneNumberNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            UEObject actor = frame.Context ?? frame.Object;
            Hp1SkeletalMesh mesh = SkeletalMeshOf(actor);
            return mesh == null ? 0 : mesh.FindBone(BoneNameArg(args, 0));
        }

        /// <summary>
        /// Returns the bone name at the given index as a name value. It returns None when there is
        /// no skeletal mesh or the index is outside 0..Bones.Length-1; a missing argument means
        /// index 0.
        /// </summary>
        public object BoneNameNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            UEObject actor = frame.Context ?? frame.Object;
            Hp1SkeletalMesh mesh = SkeletalMeshOf(actor);
            int index = args.Length == 0 ? 0 : UEInterpreter.ToInt(args[0]);
            return new UEName(mesh != null && index >= 0 && index < mesh.Bones.Length
                ? mesh.Bones[index].Name : "None");
        }

        /// <summary>
        /// Accepts a name value directly or any other object through ToString; a missing or null
        /// argument yields null.
        /// </summary>
        private static string BoneNameArg(object[] args, int index)
        {
            if (args.Length <= index || args[index] == null) return null;
            if (args[index] is UEName name) return name.Value;
            return args[index].ToString();
        }

        /// <summary>
        /// Returns the actor's local render size, taking the first case that applies. These are a
        /// skeletal mesh's own extent, a zero vector for no actor, the scaled bounds of any other
        /// mesh, a brush's box size from its precomputed bounds, and finally the size implied by
        /// the collision primitive.
        /// </summary>
        public object GetRenderExtentNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            UEObject actor = frame.Context ?? frame.Object;
            Hp1SkeletalMesh skeletal = SkeletalMeshOf(actor);
            if (skeletal != null) return skeletal.RenderExtent;
            if (actor == null) return UEVector.zero;
            if (actor.GetProp(PK.Mesh) is UEResourceRef meshRef)
                return MeshLocalRenderExtent(MeshHashFieldsOf(meshRef, actor), UEInterpreter.AsFloat(actor.GetProp(PK.DrawScale)));
            if (actor.GetProp(PK.Brush) is UEModelRef)
            {
                BrushBounds bb = BrushBoundsOf(actor);
                return bb.BoxMax - bb.BoxMin;
            }
            return PrimitiveLocalRenderExtent(UEPrimitive.Resolve(actor),
                UEInterpreter.AsFloat(actor.GetProp(PK.CollisionRadius)),
                UEInterpreter.AsFloat(actor.GetProp(PK.CollisionWidth)),
                UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight)));
        }

        /// <summary>
        /// Scales the mesh bounds about its origin by DrawScale times the per-axis mesh scale and
        /// returns the full size hi - lo. For BoundMin.x=-10, BoundMax.x=30, Origin.x=10,
        /// Scale.x=0.5 and DrawScale 2, lo.x is -20, hi.x is 20 and the size is 40.
        /// </summary>
        public static UEVector MeshLocalRenderExtent(Hp1MeshHashFields f, float drawScale)
        {
            float halfX = drawScale * f.Scale.x, halfY = drawScale * f.Scale.y;
            UEVector lo = new UEVector((f.BoundMin.x - f.Origin.x) * halfX, (f.BoundMin.y - f.Origin.y) * halfY,
                (f.BoundMin.z - f.Origin.z) * drawScale * f.Scale.z);
            UEVector hi = new UEVector((f.BoundMax.x - f.Origin.x) * halfX, (f.BoundMax.y - f.Origin.y) * halfY,
                (f.BoundMax.z - f.Origin.z) * drawScale * f.Scale.z);
            return hi - lo;
        }

        /// <summary>
        /// Gives the full size of a collision primitive. Boxes and oriented cylinders span 2r,
        /// 2×halfY and 2h, where a box uses its width for Y when that width is non-zero. Other
        /// kinds span 2r on X and Y and 2h on Z, since w + h - (w - h) equals 2h. A box with r=10,
        /// w=0, h=20 gives (20, 20, 40).
        /// </summary>
        public static UEVector PrimitiveLocalRenderExtent(UEPrimitiveKind kind, float r, float w, float h)
        {
            float boxHalfY = kind == UEPrimitiveKind.Box && w != 0f ? w : r;
            if (kind == UEPrimitiveKind.Box || kind == UEPrimitiveKind.OrientedCylinder)
                return new UEVector(r - -r, boxHalfY - -boxHalfY, h - -h);
            return new UEVector(r - -r, r - -r, w + h - (w - h));
        }

        /// <summary>
        /// Overload that tests the hit stored in the pawn's own move-check properties.
        /// </summary>
        public bool TryMount(UEInterpreter interp, UEObject pawn, UEVector up)
            => TryMount(interp, pawn, up, MoveCheck.FromActorProps(pawn));

        /// <summary>
        /// Tries to climb the pawn onto a ledge it has run into; every failed gate records its
        /// reason in LastMountReject and returns false. The gates are MaxMountHeight positive with
        /// a wall normal Z between -0.1 and 0.7, the pawn facing into the wall, and a hit on the
        /// level BSP or a brush/mover model. The hit surface must carry PfSpecialPoly, a downward
        /// probe must find a high enough ledge, and both sweeps up and across must be clear. On
        /// success the wall actor becomes the pawn's base and the Mount event gets the offset to
        /// the ledge.
        /// </summary>
        public bool TryMount(UEInterpreter interp, UEObject pawn, UEVector up, MoveCheck hit)
        {
            LastMountReject = null;
            float maxMountHeight = UEInterpreter.AsFloat(pawn.GetProp(PK.MaxMountHeight));
            UEVector ledgeNormal = hit.Normal;
            if (!(maxMountHeight > 0f && ledgeNormal.z > -0.1f && ledgeNormal.z < 0.7f))
            { LastMountReject = "gate1_band_or_maxmount"; return false; }

            UERotator rot = UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation));
            BrushCoords pawnCoords = BrushCoords.Identity;
            // The pawn's forward axis is X of the identity frame divided by its rotation; a
            // negative dot product with the normal means the pawn faces the wall.
            pawnCoords.DivRotator(rot.Pitch, rot.Yaw, rot.Roll);
            UEVector pawnForward = pawnCoords.X;
            if (!(UEVector.Dot(pawnForward, ledgeNormal) < 0f))
            { LastMountReject = "gate2_not_facing_wall"; return false; }

            float radius = UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionRadius));
            UEVector pawnExtent = GetCylinderExtent(pawn);
            // ExtentSize is the largest absolute component of the pawn's cylinder extent and
            // serves as the probe size for the surface lookup.
            float ExtentSize = Math.Abs(pawnExtent.x);
            if (ExtentSize < Math.Abs(pawnExtent.y)) ExtentSize = Math.Abs(pawnExtent.y);
            if (!(Math.Abs(pawnExtent.z) <= ExtentSize)) ExtentSize = Math.Abs(pawnExtent.z);


            int hitNodeGuess = hit.Item;
            UEVector hitLocationGuess = hit.Location;
            UEObject wallActor = hit.Actor;

            HeadlessBspModel wallModel;
            BrushCoords? wallLocalGuess = null;
            // A hit with no actor or on the LevelInfo is checked against the level BSP in world
            // space, and the LevelInfo becomes the base. Brushes and movers use their own model
            // plus a local frame.
            if (wallActor == null || wallActor == interp.GetLevelInfo())
            {
                wallModel = Bsp;
                wallActor = interp.GetLevelInfo();
            }
            else if (wallActor.GetProp(PK.Brush) != null || UEInterpreter.ClassIsA(wallActor.Class, "Mover"))
            {
                wallModel = BrushModelOf(wallActor);
                wallLocalGuess = BrushToLocalCoords(wallActor);
            }
            else { LastMountReject = "gate3_hit_primitive_not_a_model"; return false; }

            int? surfFlags = wallModel?.HitSurfaceFlags(hitNodeGuess, hitLocationGuess, ledgeNormal, ExtentSize, wallLocalGuess);
            if (!(surfFlags.HasValue && (surfFlags.Value & PfSpecialPoly) != 0))
            { LastMountReject = "gate4_surface_not_special_poly"; return false; }

            // Gives the horizontal direction into the wall, normalised only when its squared
            // length reaches InterpSmallNumber; a near-vertical normal leaves it short and
            // unnormalised.
            UEVector wallDirection = new UEVector(-ledgeNormal.x, -ledgeNormal.y, 0f);
            float wlen2 = wallDirection.x * wallDirection.x + wallDirection.y * wallDirection.y;
            if (wlen2 >= InterpSmallNumber)
                wallDirection = wallDirection * (float)(1.0 / Math.Sqrt((double)wlen2));

            UEVector pawnStart = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));

            // The probe rises MaxMountHeight, moves toward the wall by MaxMountHeight×normal.z
            // plus two radii, then drops by the same height while pulling back the
            // normal-dependent part. With up (0,0,1), height 50, normal (-1,0,0) and radius 20
            // from the origin, top is (0,0,50) and the probe runs from (40,0,50) to (40,0,0).
            UEVector top = pawnStart + up * maxMountHeight;
            UEVector topCheckLocation = top + wallDirection * (maxMountHeight * ledgeNormal.z + radius + radius);
            UEVector downCheckLocation = topCheckLocation - up * maxMountHeight - wallDirection * (maxMountHeight * ledgeNormal.z);

            LineCheckHit down = SingleLineCheck(interp, pawn, pawn, topCheckLocation, downCheckLocation, pawnExtent, 6);
            if (!down.Blocked)
            { LastMountReject = "gate5_no_ledge_under_probe"; return false; }

            // The ledge must rise at least MaxStepHeight above the pawn's start, except when
            // Physics equals 2, where any ledge not below the start is accepted.
            float stepReq = UEInterpreter.ToInt(pawn.GetProp(PK.Physics)) == 2 ? 0f
                : UEInterpreter.AsFloat(pawn.GetProp(PK.MaxStepHeight));
            if (!(stepReq <= down.Location.z - pawnStart.z))
            { LastMountReject = "gate6_ledge_too_low"; return false; }

            // The target point is 2 units above where the downward probe hit.
            UEVector ledgePos = new UEVector(down.Location.x, down.Location.y, down.Location.z + 2f);

            UEVector delta;
            // Both sweeps use the pawn's extent: first straight up from the start to the top, then
            // from the top across to the ledge point.
            LineCheckHit blocked = SingleLineCheck(interp, pawn, pawn, pawnStart, top, pawnExtent, 6);
            if (blocked.Blocked)
            { LastMountReject = "gate7_rise_blocked"; return false; }

            blocked = SingleLineCheck(interp, pawn, pawn, top, ledgePos, pawnExtent, 6);
            if (blocked.Blocked)
            { LastMountReject = "gate8_reach_blocked"; return false; }

            // The base is set before the Mount event, so the script already sees the wall as the
            // pawn's base; the event receives ledgePos minus the start location.
            SetBase(interp, pawn, wallActor, true);
            delta = ledgePos - pawnStart;
            Log($"mount actor={pawn.GetProp(PK.Name)} base={wallActor?.GetProp(PK.Name)} delta={delta} node={hitNodeGuess} surfFlags=0x{surfFlags.Value:x}");
            UELifecycle.CallEvent(interp, pawn, "Mount", delta);
            return true;
        }

        /// <summary>
        /// Lists actors that would overlap this one at testLoc/testRot. The test pose is written
        /// into the actor so the shape helpers read it, and the finally block restores the saved
        /// pose even if a check throws. Candidates come from the collision hash around the actor's
        /// box, skipping the actor itself, destroyed actors, those without bCollideActors and
        /// non-static brushes. The collision hash must already be initialised.
        /// </summary>
        public List<UEObject> ActorEncroachmentOverlaps(UEObject actor, UEVector testLoc, UERotator testRot)
        {
            if (CollisionHash == null) throw new InvalidOperationException("encroachment before InitCollisionHash");
            var hits = new List<UEObject>();
            UEVector savedLoc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            UERotator savedRot = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
            actor.Props["Location"] = testLoc; actor.Props["Rotation"] = testRot;
            try
            {
                UEPrimitiveKind selfKind = UEPrimitive.Resolve(actor);
                bool selfBrush = selfKind == UEPrimitiveKind.Brush;
                HeadlessBspModel selfModel = selfBrush ? BrushModelOf(actor) : null;
                BrushCoords? selfCoords = selfBrush ? BrushToWorldCoords(actor) : null;
                float selfRadius = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionRadius));
                float selfHeight = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight));
                float selfWidth = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionWidth));
                // The hash box is taken after the test pose is written, so candidates are gathered
                // around testLoc.
                var (boxCenter, boxExtent) = HashBoxOf(actor);
                foreach (int idx in CollisionHash.EncroachmentCandidates(boxCenter, boxExtent))
                {
                    UEObject other = HashActor(idx);
                    if (other == null || other.Destroyed || other == actor
                        || !UEInterpreter.ToBool(other.GetProp(PK.bCollideActors))) continue;
                    if (UEBlocking.IsBrush(other) && !UEInterpreter.ToBool(other.GetProp(PK.bStatic))) continue;
                    UEVector oLoc = UEInterpreter.AsVector3(other.GetProp(PK.Location));
                    UEVector oExtent = GetCylinderExtent(other);
                    bool hit;
                    // A brush actor checks each candidate's cylinder extent against its own model
                    // placed in world space.
                    if (selfBrush) { hit = selfModel.PointCheck(oLoc, oExtent, selfCoords).Hit; }
                    else if (selfKind == UEPrimitiveKind.Cylinder)
                    {
                        // The cylinder test compares the vertical offset, which includes
                        // selfWidth, with the summed half-heights, and the horizontal distance
                        // with the summed radii. Both are compared squared with strict inequality,
                        // so exactly touching shapes do not count.
                        float dz = selfWidth + testLoc.z - oLoc.z;
                        float rSum = oExtent.z + selfHeight;
                        float dx = testLoc.x - oLoc.x, dy = testLoc.y - oLoc.y;
                        float r2Sum = oExtent.x + selfRadius;
                        hit = rSum * rSum > dz * dz && r2Sum * r2Sum > dx * dx + dy * dy;
                    }
                    else if (selfKind == UEPrimitiveKind.Box || selfKind == UEPrimitiveKind.Mesh)
                    {
                        // Mesh actors use their local mesh box instead of the radius/width/height
                        // box.
                        if (selfKind == UEPrimitiveKind.Mesh)
                        {
                            var (mLo, mHi) = MeshPrimitiveLocalBox(actor);
                            hit = ActorBoxTrace.PointCheck(oLoc, oExtent, testLoc, mLo, mHi, testRot).Item1;
                        }
                        else
                            hit = ActorBoxTrace.PointCheck(oLoc, oExtent, testLoc, selfRadius, selfWidth, selfHeight, testRot).Item1;
                    }
                    else hit = ActorOrientedCylinder.PointCheckHit(oLoc, oExtent, testLoc, selfRadius, selfWidth, selfHeight, testRot);
                    if (hit) hits.Add(other);
                }
            }
            finally
            {
                actor.Props["Location"] = savedLoc; actor.Props["Rotation"] = savedRot;
            }
            return hits;
        }

        /// <summary>
        /// Instance wrapper over the static BrushToWorld.
        /// </summary>
        public BrushCoords BrushToWorldCoords(UEObject brushActor) => BrushToWorld(brushActor);

        /// <summary>
        /// Builds the brush-to-world frame from Location, Rotation, PrePivot and each of the
        /// MainScale and PostScale structs (scale, sheer rate, sheer axis).
        /// </summary>
        public static BrushCoords BrushToWorld(UEObject brushActor)
        {
            UEVector l = UEInterpreter.AsVector3(brushActor.GetProp(PK.Location));
            UERotator r = UEInterpreter.AsRotator(brushActor.GetProp(PK.Rotation));
            UEVector pre = UEInterpreter.AsVector3(brushActor.GetProp(PK.PrePivot));
            return BrushCoords.ToWorld(l, r.Pitch, r.Yaw, r.Roll, pre,
                BrushScaleOf(brushActor, "MainScale"), BrushSheerOf(brushActor, "MainScale"), BrushSheerAxisOf(brushActor, "MainScale"),
                BrushScaleOf(brushActor, "PostScale"), BrushSheerOf(brushActor, "PostScale"), BrushSheerAxisOf(brushActor, "PostScale"));
        }

        /// <summary>
        /// Passes the same inputs as BrushToWorld to BrushCoords.ToLocal; TryMount uses the result
        /// as the frame for a brush wall's surface lookup.
        /// </summary>
        public BrushCoords BrushToLocalCoords(UEObject brushActor)
        {
            UEVector l = UEInterpreter.AsVector3(brushActor.GetProp(PK.Location));
            UERotator r = UEInterpreter.AsRotator(brushActor.GetProp(PK.Rotation));
            UEVector pre = UEInterpreter.AsVector3(brushActor.GetProp(PK.PrePivot));
            return BrushCoords.ToLocal(l, r.Pitch, r.Yaw, r.Roll, pre,
                BrushScaleOf(brushActor, "MainScale"), BrushSheerOf(brushActor, "MainScale"), BrushSheerAxisOf(brushActor, "MainScale"),
                BrushScaleOf(brushActor, "PostScale"), BrushSheerOf(brushActor, "PostScale"), BrushSheerAxisOf(brushActor, "PostScale"));
        }

        /// <summary>
        /// Finds precomputed bounds by the brush model's export index; an actor without a model
        /// reference or without stored bounds throws.
        /// </summary>
        public BrushBounds BrushBoundsOf(UEObject brushActor)
        {
            if (!(brushActor.GetProp(PK.Brush) is UEModelRef bm) || !BrushBoundsByExport.TryGetValue(bm.ExportIndex, out BrushBounds bb))
                throw new NotSupportedException(
                    $"headless brush bounds missing actor={brushActor.GetProp(PK.Name)} class={brushActor.Class?.Name}");
            return bb;
        }

        /// <summary>
        /// Reads the scale from the named struct; a missing struct or an all-zero scale becomes
        /// unit scale, so the brush is never collapsed to a point.
        /// </summary>
        private static UEVector BrushScaleOf(UEObject brushActor, string prop)
        {
            if (!(brushActor.GetProp(prop) is UEObject ss)) return UEVector.one;
            UEVector v = UEInterpreter.AsVector3(ss.GetProp(PK.Scale));
            return v == UEVector.zero ? UEVector.one : v;
        }

        /// <summary>
        /// A missing scale struct means no sheer, with rate 0 here and axis 0 in BrushSheerAxisOf.
        /// </summary>
        private static float BrushSheerOf(UEObject brushActor, string prop)
        {
            if (!(brushActor.GetProp(prop) is UEObject ss)) return 0f;
            return UEInterpreter.AsFloat(ss.GetProp(PK.SheerRate));
        }

        private static int BrushSheerAxisOf(UEObject brushActor, string prop)
        {
            if (!(brushActor.GetProp(prop) is UEObject ss)) return 0;
            return UEInterpreter.ToInt(ss.GetProp(PK.SheerAxis));
        }

        /// <summary>
        /// Traces against a brush actor's model in world space; a non-zero extent on any axis
        /// sweeps a box, otherwise a plain line is traced.
        /// </summary>
        public BspHit TraceBrushActor(UEObject brushActor, UEVector from, UEVector to, UEVector extent)
        {
            HeadlessBspModel model = BrushModelOf(brushActor);
            BrushCoords? bc = BrushToWorldCoords(brushActor);
            return extent.x != 0f || extent.y != 0f || extent.z != 0f
                ? model.TraceWorldBox(from, to, extent, bc) : model.TraceWorldLine(from, to, bc);
        }

        /// <summary>
        /// Traces a segment against one non-brush actor's shape. Meshes use their mesh box, boxes
        /// their r/w/h box, oriented cylinders a rotated cylinder test, and any other kind an
        /// upright cylinder.
        /// </summary>
        public ActorHit TraceNonBrushActor(UEObject candidate, UEVector start, UEVector end, UEVector extent)
        {
            UEVector cp = UEInterpreter.AsVector3(candidate.GetProp(PK.Location));
            float r = UEInterpreter.AsFloat(candidate.GetProp(PK.CollisionRadius));
            float w = UEInterpreter.AsFloat(candidate.GetProp(PK.CollisionWidth));
            float h = UEInterpreter.AsFloat(candidate.GetProp(PK.CollisionHeight));
            UERotator R = UEInterpreter.AsRotator(candidate.GetProp(PK.Rotation));
            UEPrimitiveKind kind = UEPrimitive.Resolve(candidate);
            if (kind == UEPrimitiveKind.Mesh)
            {
                var (lo, hi) = MeshPrimitiveLocalBox(candidate);
                return ActorBoxTrace.LineCheck(start, end, extent, cp, lo, hi, R);
            }
            if (kind == UEPrimitiveKind.Box)
                return ActorBoxTrace.LineCheck(start, end, extent, cp, r, w, h, R);
            if (kind == UEPrimitiveKind.OrientedCylinder)
            {
                // The trace is rotated into the cylinder's frame about its centre. The extent is
                // widened to its absolute projection onto the rotated axes so the swept box still
                // covers the original, then an upright cylinder test runs there.
                var bt = BrushCoords.Identity;
                bt.DivRotator(R.Pitch, R.Yaw, R.Roll);
                UEVector localStart = bt.TransformVector(start - cp);
                UEVector localEnd = bt.TransformVector(end - cp);
                UEVector swS = new UEVector(localStart.x + cp.x, localStart.y + cp.y, localStart.z + cp.z);
                UEVector swE = new UEVector(localEnd.x + cp.x, localEnd.y + cp.y, localEnd.z + cp.z);
                UEVector swExt = new UEVector(
                    Math.Abs(bt.X.x) * extent.x + Math.Abs(bt.X.y) * extent.y + Math.Abs(bt.X.z) * extent.z,
                    Math.Abs(bt.Y.x) * extent.x + Math.Abs(bt.Y.y) * extent.y + Math.Abs(bt.Y.z) * extent.z,
                    Math.Abs(bt.Z.x) * extent.x + Math.Abs(bt.Z.y) * extent.y + Math.Abs(bt.Z.z) * extent.z);
                ActorHit cyl = ActorCylinderTrace.LineCheck(swS, swE, swExt, cp.x, cp.y, cp.z, w, r, h);
                if (!cyl.Blocked) return cyl;
                // bw's axes are the transpose of bt's. They rotate the hit location (after
                // adjusting it by cp and bw.Origin) and the normal back to world space, while the
                // hit time is kept unchanged.
                var bw = new BrushCoords
                {
                    Origin = -bt.TransformVector(cp),
                    X = new UEVector(bt.X.x, bt.Y.x, bt.Z.x),
                    Y = new UEVector(bt.X.y, bt.Y.y, bt.Z.y),
                    Z = new UEVector(bt.X.z, bt.Y.z, bt.Z.z)
                };
                UEVector cyloc = new UEVector(cyl.Location.x - cp.x - bw.Origin.x, cyl.Location.y - cp.y - bw.Origin.y, cyl.Location.z - cp.z - bw.Origin.z);
                return new ActorHit(true, cyl.Time, bw.TransformVector(cyloc), bw.TransformVector(cyl.Normal));
            }
            return ActorCylinderTrace.LineCheck(start, end, extent, cp.x, cp.y, cp.z, w, r, h);
        }

        /// <summary>
        /// Actors[0] is passed to blocking checks as the level's own actor; it is null when the
        /// list is empty.
        /// </summary>
        private UEObject LevelSentinel => Actors.Count > 0 ? Actors[0] : null;

        private bool IsBlockedByActor(UEObject actor, UEObject other) => UEBlocking.IsBlockedBy(actor, other, LevelSentinel);

        /// <summary>
        /// Rotates rel about the vertical axis by the given yaw units through a yaw-only rotator
        /// frame.
        /// </summary>
        private static UEVector OrbitTransform(UEVector rel, int maskedYawDelta)
        {
            BrushCoords coords = BrushCoords.Identity;
            coords.MulRotator(0, maskedYawDelta, 0);
            return coords.TransformVector(rel);
        }

        /// <summary>
        /// Starts a touch between two actors. With event tracing on and either actor a player, it
        /// logs only if one actor now appears in the other's touch list.
        /// </summary>
        public void TouchActor(UEInterpreter interp, UEObject a, UEObject b)
        {
            UELifecycle.BeginTouch(interp, a, b);
            if (TraceEvents && (a.GetProp(PK.Player) != null || b.GetProp(PK.Player) != null) &&
                (Array.IndexOf(a.TouchList(), b) >= 0 || Array.IndexOf(b.TouchList(), a) >= 0))
                Log($"touch_begin a={a.GetProp(PK.Name)} b={b.GetProp(PK.Name)}");
        }

        public void UnTouchActor(UEInterpreter interp, UEObject a, UEObject b)
        {
            // The touch lists are checked before EndTouch runs, so the log reports only touches
            // that existed when the end was requested.
            bool pending = Array.IndexOf(a.TouchList(), b) >= 0
                || Array.IndexOf(b.TouchList(), a) >= 0;
            UELifecycle.EndTouch(interp, a, b, false);
            if (pending && TraceEvents && (a.GetProp(PK.Player) != null || b.GetProp(PK.Player) != null))
                Log($"touch_end a={a.GetProp(PK.Name)} b={b.GetProp(PK.Name)}");
        }

        /// <summary>
        /// Appends every hit from a multi-line check except those on the moving actor itself,
        /// tagging each with whether it blocks the actor. World geometry is included only when
        /// traceWorld is set, by passing the level actor. The hits list is not cleared first.
        /// </summary>
        public void CollectMoveHits(UEObject actor, UEVector from, UEVector to, UEVector extent,
            bool traceWorld, bool traceActors, List<MoveHit> hits)
        {
            UEObject levelSentinel = LevelSentinel;
            foreach (MoveHit candidate in MultiLineCheck(from, to, extent, traceActors,
                traceWorld ? levelSentinel : null))
                if (!ReferenceEquals(candidate.Actor, actor))
                    hits.Add(new MoveHit(candidate.Fraction, candidate.Normal,
                        candidate.Actor, UEBlocking.IsBlockedBy(actor, candidate.Actor, levelSentinel), candidate.Node, candidate.Location));
        }
    }
}
