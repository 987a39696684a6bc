// Lays out a small test game: System/Default.ini, DefUser.ini, the script packages, a texture, a sound
// and a music package, the splash, and Maps/<map>.unr with a small lit BSP room in a fog zone.
namespace TestGame;

public static class GameWriter
{
    public const string Map = "TestRoom";
    /// <summary>The package that holds the test script class (TestActor).</summary>
    public const string TestPackage = "HPBase";

    /// <summary>Writes the whole test game under root; returns root.</summary>
    public static string Write(string root)
    {
        string sys = Path.Combine(root, "System"), maps = Path.Combine(root, "Maps");
        Directory.CreateDirectory(sys);
        Directory.CreateDirectory(maps);
        Directory.CreateDirectory(Path.Combine(root, "Textures"));
        Directory.CreateDirectory(Path.Combine(root, "Sounds"));
        Directory.CreateDirectory(Path.Combine(root, "Music"));
        Directory.CreateDirectory(Path.Combine(root, "Help"));
        // The splash the windowed game shows at its start (language int).
        File.WriteAllBytes(Path.Combine(root, "Help", "Splashint.bmp"), Bmp(64, 48));
        File.WriteAllText(Path.Combine(sys, "Default.ini"), DefaultIni);
        File.WriteAllText(Path.Combine(sys, "DefUser.ini"), DefUserIni);
        // The game's localisation: the window title.
        File.WriteAllText(Path.Combine(sys, "HP.int"), "[General]\nProduct=Test Game\n");
        // Any bytes: the installer and the install root check that they exist.
        File.WriteAllBytes(Path.Combine(sys, "Engine.dll"), new byte[64]);
        File.WriteAllBytes(Path.Combine(sys, "Render.dll"), new byte[64]);
        File.WriteAllBytes(Path.Combine(sys, "Core.u"), CorePackage().Build());
        File.WriteAllBytes(Path.Combine(sys, "Engine.u"), EnginePackage().Build());
        File.WriteAllBytes(Path.Combine(sys, TestPackage + ".u"), TestScripts().Build());
        File.WriteAllBytes(Path.Combine(sys, "TestMesh.u"), MeshPackage());
        File.WriteAllBytes(Path.Combine(root, "Textures", "TestTex.utx"), TexturePackage());
        File.WriteAllBytes(Path.Combine(root, "Sounds", "TestSnd.uax"), SoundPackage());
        File.WriteAllBytes(Path.Combine(root, "Music", "TestMusic.umx"), MusicPackage());
        File.WriteAllBytes(Path.Combine(maps, Map + ".unr"), Level(Map));
        File.WriteAllBytes(Path.Combine(maps, "Entry.unr"), Level("Entry"));
        File.WriteAllBytes(Path.Combine(maps, "Broken.unr"), Level("Broken"));
        return root;
    }

    public const string DefaultIni = """
[URL]
Protocol=unreal
Name=Player
Map=TestRoom.unr
LocalMap=TestRoom.unr
Host=
Portal=
MapExt=unr
SaveExt=usa
Port=7777
Class=Engine.PlayerPawn

[Engine.Engine]
GameRenderDevice=SoftDrv.SoftwareRenderDevice
AudioDevice=Galaxy.GalaxyAudioSubsystem
Console=Engine.Console
DefaultGame=Engine.GameInfo
DefaultServerGame=Engine.GameInfo
ViewportManager=WinDrv.WindowsClient
Render=Render.Render
Input=Engine.Input
Canvas=Engine.Canvas
Language=int

[Core.System]
PurgeCacheDays=30
SavePath=../Save
CachePath=../Cache
CacheExt=.uxx
Paths=../System/*.u
Paths=../Maps/*.unr
Paths=../Textures/*.utx
Paths=../Sounds/*.uax
Paths=../Music/*.umx

[SoftDrv.SoftwareRenderDevice]
HighDetailActors=True
Coronas=True
VolumetricLighting=True

[D3DDrv.D3DRenderDevice]
HighDetailActors=True
Coronas=True
VolumetricLighting=True

[WinDrv.WindowsClient]
WindowedViewportX=640
WindowedViewportY=480
Brightness=0.5

[Galaxy.GalaxyAudioSubsystem]
MusicVolume=160
SoundVolume=200
UseSurround=False
ReverseStereo=False
AmbientFactor=0.7
DopplerSpeed=9000.0
Latency=40
OutputRate=22050Hz

[HPBase.TestActor]
ConfigValue=7
""";

    public const string DefUserIni = """
[DefaultPlayer]
Name=Harry
Class=Engine.PlayerPawn

[Engine.Input]
Aliases[0]=(Command="Axis aBaseY Speed=300",Alias=MoveForward)
Aliases[1]=(Command="Button bFire",Alias=Fire)
Aliases[2]=(Command="Button bAltFire",Alias=AltFire)
W=MoveForward
S=MoveBackward
Space=Jump
Escape=ShowMenu
LeftMouse=Fire
RightMouse=AltFire
MouseX=Axis aMouseX Speed=6.0
MouseY=Axis aMouseY Speed=6.0
""";

    // ---- Core.u ----
    static ScriptPackage CorePackage()
    {
        var s = new ScriptPackage("Core");
        int obj = s.Class("Object", 0);
        // native(146) static final operator int + (int A, int B); native(113) final function GotoState(optional name NewState, optional name Label)
        int add = s.Function(obj, "Add_IntInt", 0x1000 | 0x2000 | 0x400 | 0x1, 146);
        s.Prop(add, "Int", "A", ScriptPackage.Parm); s.Prop(add, "Int", "B", ScriptPackage.Parm);
        s.Prop(add, "Int", "ReturnValue", ScriptPackage.Parm | ScriptPackage.OutParm | ScriptPackage.ReturnParm);
        int gs = s.Function(obj, "GotoState", 0x400 | 0x1, 113);
        s.Prop(gs, "Name", "NewState", ScriptPackage.Parm | ScriptPackage.OptionalParm);
        s.Prop(gs, "Name", "Label", ScriptPackage.Parm | ScriptPackage.OptionalParm);
        StructWith(s, obj, "Vector", ("Float", "X"), ("Float", "Y"), ("Float", "Z"));
        StructWith(s, obj, "Rotator", ("Int", "Pitch"), ("Int", "Yaw"), ("Int", "Roll"));
        StructWith(s, obj, "Color", ("Byte", "R"), ("Byte", "G"), ("Byte", "B"), ("Byte", "A"));
        StructWith(s, obj, "Plane", ("Float", "X"), ("Float", "Y"), ("Float", "Z"), ("Float", "W"));
        return s;
    }

    static int StructWith(ScriptPackage s, int owner, string name, params (string type, string name)[] fields)
    {
        int st = s.Struct(owner, name);
        foreach (var (t, n) in fields) s.Prop(st, t, n, ScriptPackage.Edit);
        return st;
    }

    // ---- Engine.u ----
    static ScriptPackage EnginePackage()
    {
        var s = new ScriptPackage("Engine");
        int obj = s.P.ImportClass("Core", "Object");
        int vec = s.P.Import("Core", "Struct", obj, "Vector");
        int actor = s.Class("Actor", obj, defaults: d => d.PBool("bMovable", true).PFloat("CollisionRadius", 22).PFloat("CollisionHeight", 22)
            .PByte("Role", 4).PByte("RemoteRole", 1).PFloat("DrawScale", 1).PByte("DrawType", 1));
        s.Prop(actor, "Struct", "Location", ScriptPackage.Edit, vec);
        s.Prop(actor, "Name", "Tag", ScriptPackage.Edit);
        // The key names the bindings are looked up by (UE1 numbering: IK_A = 0x41).
        s.Enum(actor, "EInputKey", Enumerable.Range(0, 256).Select(k => "IK_" + (k switch
        {
            0 => "None", 1 => "LeftMouse", 2 => "RightMouse", 0x1B => "Escape", 0x20 => "Space", 0xE4 => "MouseX", 0xE5 => "MouseY",
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)k).ToString(),
            _ => "Unknown" + k.ToString("X2"),
        })));
        // native(256) final latent function Sleep(float Seconds)
        s.Prop(s.Function(actor, "Sleep", 0x400 | 0x8 | 0x1, 256), "Float", "Seconds", ScriptPackage.Parm);
        int info = s.Class("Info", actor);
        int zone = s.Class("ZoneInfo", info, defaults: d => d.PVector("ZoneGravity", 0, 0, -950).PFloat("ZoneTerminalVelocity", 2500).PFloat("ZoneGroundFriction", 8).PFloat("ZoneFluidFriction", 1.2f));
        int li = s.Class("LevelInfo", zone, defaults: d => d.PFloat("TimeDilation", 1));
        // event ServerTravel(string URL, bool bItems) { NextURL = URL; NextSwitchCountdown = 0; }
        int nextUrl = s.Prop(li, "Str", "NextURL"), countdown = s.Prop(li, "Float", "NextSwitchCountdown");
        int travel = Fn(s, li, "ServerTravel", Event, ("Str", "URL", P, 0), ("Bool", "bItems", P, 0));
        s.Code(travel).Let().Inst(nextUrl).Local(travel + 1).Let().Inst(countdown).Float(0).Return().Nothing();
        int game = s.Class("GameInfo", info);
        int pcls = s.P.ImportClass("Core", "Class");
        s.Code(Fn(s, game, "InitGame", Event, ("Str", "Options", P, 0), ("Str", "Error", P | O, 0))).Return().Nothing();
        // event PlayerPawn Login(string Portal, string Options, out string Error, class<PlayerPawn> SpawnClass)
        // { return Spawn(SpawnClass,,, vect(0,0,-150)); }
        int login = Fn(s, game, "Login", Event, ("Str", "Portal", P, 0), ("Str", "Options", P, 0), ("Str", "Error", P | O, 0),
            ("Class", "SpawnClass", P, pcls), ("Object", "ReturnValue", P | O | ScriptPackage.ReturnParm, actor));
        int spawnClass = login + 4; // the fourth parameter's export
        s.Code(login).Return().Native(278).Local(spawnClass).Nothing().Nothing().Vector(0, 0, -150).End().Return().Nothing();
        int pawn = s.Class("Pawn", actor, defaults: d => d.PFloat("GroundSpeed", 320).PFloat("Health", 100).PFloat("AccelRate", 500).PFloat("MaxStepHeight", 25).PBool("bCollideWorld", true));
        s.Prop(pawn, "Object", "Weapon", 0, actor);
        s.Class("Weapon", s.Class("Inventory", actor));
        int pp = s.Class("PlayerPawn", pawn, defaults: d => d.PFloat("FovAngle", 90).PFloat("DesiredFOV", 90).PFloat("DefaultFOV", 90)
            .PFloat("BaseEyeHeight", 40).PFloat("EyeHeight", 40).PByte("Physics", 1).PBool("bCanJump", true).PPlane("FlashFog", 0, 0, 0, 1)
            .PObj("Song", s.P.Import("Engine", "Music", s.P.ImportPackage("TestMusic"), "Theme")).PByte("Transition", 1).PByte("PercentMusicVolume", 100));
        // The song the player asks for at the start (Transition 1: a request).
        s.Prop(pp, "Object", "Song");
        foreach (var n in new[] { "Transition", "PercentMusicVolume" }) s.Prop(pp, "Byte", n);
        // The screen flash: W scales the scene (1 shows it as drawn).
        s.Prop(pp, "Struct", "FlashFog", 0, s.P.Import("Core", "Struct", obj, "Plane"));
        // The progress lines a failed load writes to.
        s.Prop(pp, "Str", "ProgressMessage", 0, 0, 8);
        s.Prop(pp, "Struct", "ProgressColor", 0, s.P.Import("Core", "Struct", obj, "Color"), 8);
        s.Prop(pp, "Float", "ProgressTimeOut");
        // The input properties the bindings drive.
        int aBaseY = s.Prop(pp, "Float", "aBaseY", 0x4);
        s.Prop(pp, "Byte", "bFire", 0x4);
        s.Prop(pp, "Byte", "bAltFire", 0x4);
        foreach (var n in new[] { "aMouseX", "aMouseY" }) s.Prop(pp, "Float", n, 0x4);
        foreach (var n in new[] { "SmoothMouseX", "SmoothMouseY" }) s.Prop(pp, "Float", n);
        // The player walks (PHYS_Walking); a held key adds its Speed * DeltaTime to its axis:
        // event PlayerTick(float DeltaTime) { Acceleration = Vector(Rotation) * (aBaseY / DeltaTime); }
        int rotation = s.Prop(actor, "Struct", "Rotation", ScriptPackage.Edit, s.P.Import("Core", "Struct", obj, "Rotator"));
        int acceleration = s.Prop(actor, "Struct", "Acceleration", 0, vec);
        int playerTick = Fn(s, pp, "PlayerTick", Event, ("Float", "DeltaTime", P, 0));
        s.Code(playerTick).Let().Inst(acceleration).Native(212).Op(0x39).Inst(rotation).Native(172).Inst(aBaseY).Local(playerTick + 1).End().End()
            .Return().Nothing();
        int mover = s.Class("Mover", s.Class("Brush", actor), defaults: d => d.PByte("DrawType", 3));
        s.Prop(mover, "Struct", "KeyPos", 0, vec, 8);
        s.Prop(mover, "Struct", "KeyRot", 0, s.P.Import("Core", "Struct", obj, "Rotator"), 8);
        s.Class("Light", actor, defaults: d => d.PByte("LightBrightness", 200).PByte("LightRadius", 32).PByte("LightType", 1)
            .PByte("LightSaturation", 255).PBool("bStatic", true).PBool("bNoDelete", true));
        int nav = s.Class("NavigationPoint", actor);
        s.Class("PlayerStart", nav);
        int player = s.Class("Player", obj);
        s.Class("Viewport", player);
        // A level change fades out over FadeoutTime once the console has drawn the world.
        int console = s.Class("Console", obj, defaults: d => d.PFloat("FadeoutTime", 0.25f).PBool("bDrewWorld", true));
        s.Prop(console, "Float", "FadeoutTime");
        s.Prop(console, "Bool", "bDrewWorld");
        s.Code(Fn(s, console, "SetupLanguage", Event)).Return().Nothing();
        s.Code(Fn(s, console, "NotifyLevelChange", Event)).Return().Nothing();
        s.Code(Fn(s, console, "Message", Event, ("Object", "PRI", P, 0), ("Str", "Msg", P, 0), ("Name", "N", P, 0))).Return().Nothing();
        foreach (var c in new[] { "Level", "Model", "Polys", "Palette", "Sound", "Music", "SkeletalMesh" })
            s.Class(c, obj);
        // Texture: its bools in the PolyFlags bit order, then the fields the texture readers use.
        int tex = s.Class("Texture", obj);
        foreach (var b in new[] { "bInvisible", "bMasked", "bTransparent", "bNotSolid", "bEnvironment", "bSemisolid", "bModulate",
            "bFakeBackdrop", "bTwoSided", "bAutoUPan", "bAutoVPan", "bNoSmooth", "bBigWavy", "bSmallWavy", "bWaterWavy",
            "bLowShadowDetail", "bNoMerge", "bCloudWavy", "bDirtyShadows", "bHighLedge", "bSpecialLit", "bGouraud", "bUnlit" })
            s.Prop(tex, "Bool", b, ScriptPackage.Edit);
        s.Prop(tex, "Byte", "FootstepSound", ScriptPackage.Edit);
        s.Prop(tex, "Object", "Palette", ScriptPackage.Edit);
        foreach (var n in new[] { "USize", "VSize", "UClamp", "VClamp" }) s.Prop(tex, "Int", n, ScriptPackage.Edit);
        foreach (var n in new[] { "Format", "UBits", "VBits" }) s.Prop(tex, "Byte", n, ScriptPackage.Edit);
        // The procedural texture classes the engine's start looks up (none is used in the map).
        int fractal = s.Class("FractalTexture", tex);
        s.Class("FireTexture", fractal);
        s.Class("IceTexture", fractal);
        s.Class("WetTexture", s.Class("WaterTexture", fractal));
        // An emitter: its particles show one of its Textures.
        s.Prop(s.Class("ParticleFX", actor), "Object", "Textures", ScriptPackage.Edit, tex, 5);
        PlayerHud(s, obj, pp, tex);
        return s;
    }

    // ---- the HUD: the Canvas class, and the player's PostRender drawing a line of text and a tile ----
    static void PlayerHud(ScriptPackage s, int obj, int pp, int tex)
    {
        int font = s.Class("Font", obj), canvas = s.Class("Canvas", obj, defaults: d => d.PColor("DrawColor", 255, 255, 0));
        s.Prop(canvas, "Struct", "DrawColor", 0, s.P.Import("Core", "Struct", obj, "Color"));
        int cFont = s.Prop(canvas, "Object", "Font", 0, font), curX = s.Prop(canvas, "Float", "CurX"), curY = s.Prop(canvas, "Float", "CurY");
        // native final function Font CreateNativeFont(string FaceName, int Height)
        int create = Fn(s, canvas, "CreateNativeFont", 0x400 | 0x1, ("Str", "FaceName", P, 0), ("Int", "Height", P, 0),
            ("Object", "ReturnValue", P | O | ScriptPackage.ReturnParm, font));
        // native(465) final function DrawText(string Text, optional bool CR)
        int text = s.Function(canvas, "DrawText", 0x400 | 0x1, 465);
        s.Prop(text, "Str", "Text", P); s.Prop(text, "Bool", "CR", P | ScriptPackage.OptionalParm);
        // native(466) final function DrawTile(Texture Tex, float XL, float YL, float U, float V, float UL, float VL)
        int tile = s.Function(canvas, "DrawTile", 0x400 | 0x1, 466);
        s.Prop(tile, "Object", "Tex", P, tex);
        foreach (var n in new[] { "XL", "YL", "U", "V", "UL", "VL" }) s.Prop(tile, "Float", n, P);
        // event PostRender(Canvas Canvas)
        // { Canvas.Font = Canvas.CreateNativeFont("MS Sans Serif", 24); Canvas.CurX = 16; Canvas.CurY = 16; Canvas.DrawText("HUD text", false);
        //   Canvas.CurX = 16; Canvas.CurY = 48; Canvas.DrawTile(Texture'TestTex.Wall', 64, 64, 0, 0, 8, 8); }
        int post = Fn(s, pp, "PostRender", Event, ("Object", "Canvas", P, canvas)), c = post + 1;
        var code = s.Code(post);
        // Canvas.<member>: the member's in-memory size to skip, and the size of its value.
        Code On(byte size, Action<Code> member)
        {
            int hole = code.Context().Local(c).Hole(), at = code.Op(size).Mem;
            member(code);
            return code.Fix(hole, code.Mem - at);
        }
        code.Let(); On(4, m => m.Inst(cFont)); On(4, m => m.Final(create).Str("MS Sans Serif").Int(24).End());
        foreach (var (y, draw) in new (float, Action<Code>)[] { (16, m => m.Native(465).Str("HUD text").False().End()),
            (48, m => m.Native(466).Op(0x20).O(s.P.Import("Engine", "Texture", s.P.ImportPackage("TestTex"), "Wall")).Float(64).Float(64).Float(0).Float(0).Float(8).Float(8).End()) })
        {
            code.Let(); On(4, m => m.Inst(curX)); code.Float(16);
            code.Let(); On(4, m => m.Inst(curY)); code.Float(y);
            On(0, draw);
        }
        code.Return().Nothing();
    }

    const uint Event = 0x800, P = ScriptPackage.Parm, O = ScriptPackage.OutParm;

    /// <summary>A function with its parameters (type, name, flags, class or struct).</summary>
    static int Fn(ScriptPackage s, int owner, string name, uint flags, params (string type, string name, uint flags, int extra)[] parms)
    {
        int f = s.Function(owner, name, flags);
        foreach (var (t, n, fl, x) in parms) s.Prop(f, t, n, fl, x);
        return f;
    }

    // ---- the test scripts ----
    static ScriptPackage TestScripts()
    {
        var s = new ScriptPackage(TestPackage);
        int actor = s.P.ImportClass("Engine", "Actor");
        int t = s.Class("TestActor", actor, 0x4 /* CLASS_Config */, "System", d => d.PInt("Marker", 1).PBool("bCollideWorld", true));
        int marker = s.Prop(t, "Int", "Marker", ScriptPackage.Edit);
        s.Prop(t, "Int", "ConfigValue", ScriptPackage.Config);

        // function int Helper(int X) { return X + 1; }
        int helper = s.Function(t, "Helper");
        int hx = s.Prop(helper, "Int", "X", ScriptPackage.Parm);
        s.Prop(helper, "Int", "ReturnValue", ScriptPackage.Parm | ScriptPackage.OutParm | ScriptPackage.ReturnParm);
        s.Code(helper).Return().Native(146).Local(hx).Int(1).End().Return().Nothing();

        // function int Calc(int A, out int B)
        // { local int I; B = A * 2; I = 0; while (I < A) I = I + 1;
        //   switch (A) { case 3: B = B + 100; break; default: B = B + 1000; }
        //   return Helper(I) + A; }
        int calc = s.Function(t, "Calc");
        int a = s.Prop(calc, "Int", "A", ScriptPackage.Parm);
        int b = s.Prop(calc, "Int", "B", ScriptPackage.Parm | ScriptPackage.OutParm);
        s.Prop(calc, "Int", "ReturnValue", ScriptPackage.Parm | ScriptPackage.OutParm | ScriptPackage.ReturnParm);
        int i = s.Prop(calc, "Int", "I");
        var c = s.Code(calc);
        c.Let().Local(b).Native(144).Local(a).Int(2).End();
        c.Let().Local(i).Int(0);
        int top = c.Mem;
        int exit = c.JumpIfNot(); c.Native(150).Local(i).Local(a).End();
        c.Let().Local(i).Native(146).Local(i).Int(1).End();
        c.Jump(top);
        c.Fix(exit);
        c.Op(0x05).Op(4).Local(a);
        c.Op(0x0A); int next = c.Hole(); c.Int(3);
        c.Let().Local(b).Native(146).Local(b).Int(100).End();
        c.Op(0x06); int brk = c.Hole();
        c.Fix(next);
        c.Op(0x0A).W(0xFFFF);
        c.Let().Local(b).Native(146).Local(b).Int(1000).End();
        c.Fix(brk);
        c.Return().Native(146).Final(helper).Local(i).End().Local(a).End();
        c.Return().Nothing();

        // function int CountActors() { local Actor A; local int N; foreach AllActors(class'Actor', A) N = N + 1; return N; }
        int count = s.Function(t, "CountActors");
        s.Prop(count, "Int", "ReturnValue", ScriptPackage.Parm | ScriptPackage.OutParm | ScriptPackage.ReturnParm);
        int la = s.Prop(count, "Object", "A", 0, actor);
        int n = s.Prop(count, "Int", "N");
        c = s.Code(count);
        c.Op(0x2F).Native(304).Op(0x20).O(actor).Local(la).Nothing().End(); int end = c.Hole();
        c.Let().Local(n).Native(146).Local(n).Int(1).End();
        c.IterNext();
        c.Fix(end);
        c.IterPop();
        c.Return().Local(n);
        c.Return().Nothing();

        // function CallUnknown() { native 1999, which no table has; }
        s.Code(s.Function(t, "CallUnknown")).Native(1999).End().Return().Nothing();

        // state Waiting { Begin: Marker = 2; Sleep(0.5); Marker = 3; GotoState('Done'); }
        int waiting = s.State(t, "Waiting");
        c = s.Code(waiting);
        c.Let().Inst(marker).Int(2);
        c.Native(256).Float(0.5f).End();
        c.Let().Inst(marker).Int(3);
        c.Native(113).NameC("Done").Nothing().End();
        c.Stop();
        c.Labels(("Begin", 0));
        // state Done { Begin: Marker = 4; }
        int done = s.State(t, "Done");
        c = s.Code(done);
        c.Let().Inst(marker).Int(4);
        c.Stop();
        c.Labels(("Begin", 0));
        return s;
    }

    // ---- a texture with its palette ----
    static byte[] TexturePackage()
    {
        var p = new PackageWriter();
        int texClass = p.ImportClass("Engine", "Texture"), palClass = p.ImportClass("Engine", "Palette");
        int pal = p.Export(palClass, "Palette0");
        var pd = p.NewData().None().Idx(256);
        for (int i = 0; i < 256; i++) pd.B((byte)i, (byte)(255 - i), (byte)(i / 2), 255);
        p.SetData(pal, pd);
        int tex = p.Export(texClass, "Wall");
        // Ice (an IceTexture) shows Wall through Wall as its glass.
        int ice = p.Export(p.ImportClass("Engine", "IceTexture"), "Ice");
        foreach (int t in new[] { tex, ice })
        {
            var td = p.NewData().PObj("Palette", pal).PByte("Format", 0).PInt("USize", 8).PInt("VSize", 8)
                .PByte("UBits", 3).PByte("VBits", 3).PInt("UClamp", 8).PInt("VClamp", 8);
            if (t == ice) td.PObj("SourceTexture", tex).PObj("GlassTexture", tex);
            td.None().Idx(2);
            foreach (int size in new[] { 8, 4 })
            {
                var px = new byte[size * size];
                for (int k = 0; k < px.Length; k++) px[k] = (byte)(k * 7);
                td.I32(0).Idx(px.Length).B(px).I32(size).I32(size).B((byte)Math.Log2(size)).B((byte)Math.Log2(size));
            }
            p.SetData(t, td);
        }
        // The bulk arrays' skip offsets are left 0: the reader does not follow them.
        return p.Build();
    }

    // ---- a skeletal mesh: a pyramid of 4 points, its base on bone Root, its apex on bone Tip ----
    static byte[] MeshPackage()
    {
        var p = new PackageWriter();
        // The first export: its data starts at HeaderSize, so the lazy arrays' end offsets (in the file) are known.
        int mesh = p.Export(p.ImportClass("Engine", "SkeletalMesh"), "Pyramid");
        var d = p.NewData().None();
        void Lazy() => d.I32(p.HeaderSize + d.Length + 5).Idx(0); // an empty lazy array: the offset past its end, no items
        void Bounds() => d.Vec(-16, -16, 0).Vec(16, 16, 40).B(1).Vec(0, 0, 20).F(32);
        Bounds(); Lazy(); Lazy(); d.Idx(0); Lazy(); // verts, tris, no sequences, connects
        Bounds(); Lazy(); d.Idx(1).Obj(p.Import("Engine", "Texture", p.ImportPackage("TestTex"), "Wall")); // links, the texture
        // No bounding boxes or spheres; 4 frame verts, 1 frame, flags; scale, origin, rotation; cur poly/vertex;
        // no texture LODs, collapse points or face levels.
        d.Idx(0).Idx(0).I32(4).I32(1).I32(0).I32(0).Vec(1, 1, 1).Vec(0, 0, 0).I32(0).I32(0).I32(0).I32(0).I32(0).Idx(0).Idx(0).Idx(0);
        int[][] faces = [[0, 2, 1], [0, 1, 3], [1, 2, 3], [2, 0, 3]];
        d.Idx(faces.Length);
        foreach (var f in faces) d.U16(f[0]).U16(f[1]).U16(f[2]).U16(0);
        d.Idx(0).Idx(4); // no collapse wedges; a wedge per point
        for (int w = 0; w < 4; w++) d.U16(w).B((byte)(w * 64), (byte)(w * 32));
        d.Idx(1).U32(0).I32(0).Idx(0).I32(4).I32(0); // one material (texture 0); no special faces; model/special verts
        d.F(1).F(0).F(0).I32(4).F(0).F(0).Idx(0).I32(0).Idx(0); // LOD fields, no remap, old frame verts, no extended wedges
        float[][] points = [[-16, -16, 0], [16, -16, 0], [0, 16, 0], [0, 0, 40]];
        d.Idx(4);
        foreach (var v in points) d.Vec(v[0], v[1], v[2]);
        // Bones: name, flags, orientation (x y z w), position, length, scale, children, parent.
        d.Idx(2).Name("Root").U32(0).F(0).F(0).F(0).F(1).Vec(0, 0, 0).F(0).Vec(1, 1, 1).U32(1).U32(0);
        d.Name("Tip").U32(0).F(0).F(0).F(0).F(1).Vec(0, 0, 32).F(8).Vec(1, 1, 1).U32(0).U32(0);
        d.Idx(2).U16(0).U16(3).I32(0).U16(3).U16(1).I32(0); // influences: Root weights 0-2, Tip weight 3
        d.Idx(4);
        for (int w = 0; w < 4; w++) d.U16(w).U16(65535);
        d.Idx(4); // local points: each in its bone's frame
        foreach (var v in points) d.Vec(v[0], v[1], v[2] - (v[2] > 0 ? 32 : 0));
        d.U32(0).Idx(0).U32(0xFFFFFFFF).Vec(0, 0, 0).Vec(1, 0, 0).Vec(0, 1, 0).Vec(0, 0, 1); // no animation, no weapon bone
        p.SetData(mesh, d);
        return p.Build();
    }

    // ---- a sound (a tiny WAV) ----
    static byte[] SoundPackage()
    {
        var p = new PackageWriter();
        int cls = p.ImportClass("Engine", "Sound");
        int snd = p.Export(cls, "Beep");
        var wav = Wav(22050, 2205);
        p.SetData(snd, p.NewData().None().Name("WAV").I32(0).Idx(wav.Length).B(wav));
        return p.Build();
    }

    // ---- music: an mp2 stream in a version 75 package (with the uncompressed length after the data) ----
    public const int MusicEndBytes = 20000;

    static byte[] MusicPackage()
    {
        var p = new PackageWriter(75);
        int music = p.Export(p.ImportClass("Engine", "Music"), "Theme");
        var mp2 = Mp2Tone(10);
        p.SetData(music, p.NewData().None().Name("mp2").I32(0).Idx(mp2.Length).B(mp2).B(new byte[12]).I32(MusicEndBytes));
        return p.Build();
    }

    /// <summary>MPEG-1 Layer II, 48 kHz mono, 64 kbit/s (192-byte frames): subband 0 holds the sequence
    /// +a, 0, -a, 0 (15 levels, scale factor 0.5, a = 14/15 of it), which plays as a 375 Hz tone of amplitude a.</summary>
    public static byte[] Mp2Tone(int frames)
    {
        var all = new List<byte>();
        for (int f = 0; f < frames; f++)
        {
            var frame = new byte[192];
            int bit = 0;
            void Put(int v, int n) { for (int i = n - 1; i >= 0; i--, bit++) if ((v >> i & 1) != 0) frame[bit >> 3] |= (byte)(0x80 >> (bit & 7)); }
            Put(0xFFFD, 16); // sync, MPEG-1, layer II, no CRC
            Put(4, 4); Put(1, 2); Put(0, 2); // 64 kbit/s, 48 kHz, no padding, private
            Put(3, 2); Put(0, 2); Put(0, 4); // mono, mode extension, copyright/original/emphasis
            // Allocations of table B.2a (27 subbands): subband 0 gets 3 (15 levels), the rest 0.
            Put(3, 4); Put(0, 4 * 2 + 4 * 8 + 3 * 12 + 2 * 4);
            Put(2, 2); Put(6, 6); // one scale factor for the three parts: 2 * 2^-2
            for (int g = 0; g < 36; g++) Put(new[] { 14, 7, 0, 7 }[g % 4], 4);
            all.AddRange(frame);
        }
        return all.ToArray();
    }

    /// <summary>A 24-bit BMP, a blue-to-red gradient.</summary>
    public static byte[] Bmp(int w, int h)
    {
        int row = (w * 3 + 3) & ~3;
        var d = new Data(new PackageWriter());
        d.B("BM"u8.ToArray()).I32(54 + row * h).I32(0).I32(54).I32(40).I32(w).I32(h).U16(1).U16(24).I32(0).I32(row * h).I32(2835).I32(2835).I32(0).I32(0);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++) d.B((byte)(255 - x * 255 / w), 64, (byte)(x * 255 / w));
            d.B(new byte[row - w * 3]);
        }
        return d.ToArray();
    }

    public static byte[] Wav(int rate, int samples)
    {
        var d = new Data(new PackageWriter());
        d.B("RIFF"u8.ToArray()).I32(36 + samples * 2).B("WAVEfmt "u8.ToArray()).I32(16).U16(1).U16(1).I32(rate).I32(rate * 2).U16(2).U16(16)
            .B("data"u8.ToArray()).I32(samples * 2);
        for (int i = 0; i < samples; i++) d.U16((ushort)(short)(Math.Sin(i * 0.2) * 8000));
        return d.ToArray();
    }

    // ---- the level: a 512-unit room of six inward faces ----
    static byte[] Level(string name)
    {
        var p = new PackageWriter();
        int levelClass = p.ImportClass("Engine", "Level"), modelClass = p.ImportClass("Engine", "Model");
        int texRef = p.Import("Engine", "Texture", p.ImportPackage("TestTex"), "Wall");
        int level = p.Export(levelClass, "MyLevel");
        int model = p.Export(modelClass, "Model0", level);
        var actors = new List<int>();
        int Actor(string cls, string n, Action<Data> props)
        {
            int e = p.Export(p.ImportClass("Engine", cls), n, level);
            var d = p.NewData();
            props?.Invoke(d);
            p.SetData(e, d.None());
            actors.Add(e);
            return e;
        }
        Actor("LevelInfo", "LevelInfo0", d => d.PStr("Title", "Test Room"));
        Actor("Brush", "Brush0", d => d.PVector("Location", 0, 0, 0));
        Actor("PlayerStart", "PlayerStart0", d => d.PVector("Location", 0, 0, -150).PRotator("Rotation", 0, 16384, 0));
        int light = Actor("Light", "Light0", d => d.PVector("Location", 0, 0, 200).PByte("VolumeRadius", 16).PByte("VolumeBrightness", 64));
        // The room's zone (1) is a fog zone, lit volumetrically by Light0.
        int zoneInfo = Actor("ZoneInfo", "ZoneInfo0", d => d.PBool("bFogZone", true));
        if (name != "Entry")
        {
            // A pawn holding a weapon, beside the player.
            int weapon = Actor("Weapon", "Weapon0", d => d.PVector("Location", 0, 100, -150));
            Actor("Pawn", "Pawn0", d => d.PVector("Location", 0, 100, -150).PObj("Weapon", weapon));
            int ta = p.Export(p.ImportClass(TestPackage, "TestActor"), "TestActor0", level);
            // It plays TestSnd.Beep as its ambient sound, heard across the room.
            p.SetData(ta, p.NewData().PVector("Location", 100, 0, -100).PName("Tag", "Tester")
                .PObj("AmbientSound", p.Import("Engine", "Sound", p.ImportPackage("TestSnd"), "Beep")).PByte("SoundRadius", 64)
                .PByte("SoundVolume", 255).PByte("SoundPitch", 64).None());
            actors.Add(ta);
            // A mover: a box on the floor beside the player, its brush a Model of its own with UPolys; one key, where it stands.
            int brush = p.Export(modelClass, "Model1", level), polys = p.Export(p.ImportClass("Engine", "Polys"), "Polys0", level);
            Actor("Mover", "Mover0", d => d.PVector("Location", 128, 0, -224).PVector("BasePos", 128, 0, -224).PObj("Brush", brush).PByte("NumKeys", 1));
            var (bm, bp) = MoverBrush(p, texRef, light, polys);
            p.SetData(brush, bm);
            p.SetData(polys, bp);
            // An emitter in front of the player, right of its view: particles of the room's texture rising from the floor.
            Actor("ParticleFX", "ParticleFX0", d => d.PVector("Location", -80, 200, -240).PRotator("Rotation", 16384, 0, 0).PFloatParams("ParticlesPerSec", 20)
                .PFloatParams("Lifetime", 2).PFloatParams("Speed", 60).PFloatParams("AngularSpreadHeight", 40).PFloatParams("SizeWidth", 24).PFloatParams("SizeLength", 24).PColor("ColorStart", 128, 64, 0).PObj("Textures", texRef));
        }
        if (name == "Broken")
        {
            // An actor of a package the game does not have: the map cannot load.
            int stray = p.Export(p.ImportClass("HPMissing", "Stray"), "Stray0", level);
            p.SetData(stray, p.NewData().None());
            actors.Add(stray);
        }
        var ld = p.NewData().None().I32(actors.Count).I32(actors.Count);
        foreach (int a in actors) ld.Obj(a);
        ld.Str("unreal").Str("").Str(name).Str("").Idx(0).I32(7777).I32(1).Obj(model);
        // No reach specs; the time, the first deleted actor, 16 text blocks, no travel info.
        ld.Idx(0).F(0).Idx(0);
        for (int k = 0; k < 16; k++) ld.Idx(0);
        ld.Idx(0);
        p.SetData(level, ld);
        p.SetData(model, Room(p, texRef, light, zoneInfo));
        return p.Build();
    }

    /// <summary>The six faces of a box from -h to h: the inward normal, the four corners (counter-clockwise seen from inside).</summary>
    static (float[] n, float[][] v)[] BoxFaces(float H) =>
    [
        ([0, 0, 1], [[-H, -H, -H], [H, -H, -H], [H, H, -H], [-H, H, -H]]),
        ([0, 0, -1], [[-H, -H, H], [-H, H, H], [H, H, H], [H, -H, H]]),
        ([1, 0, 0], [[-H, -H, -H], [-H, H, -H], [-H, H, H], [-H, -H, H]]),
        ([-1, 0, 0], [[H, -H, -H], [H, -H, H], [H, H, H], [H, H, -H]]),
        ([0, 1, 0], [[-H, -H, -H], [-H, -H, H], [H, -H, H], [H, -H, -H]]),
        ([0, -1, 0], [[-H, H, -H], [H, H, -H], [H, H, H], [-H, H, H]]),
    ];

    /// <summary>A face's texture U and V and its base corner: the one where U and V are least, so its lightmap covers the face.</summary>
    static (float[] u, float[] v, int b) Basis(float[] n, float[][] vs)
    {
        float[] u = Math.Abs(n[2]) > 0.5f ? [1, 0, 0] : [n[1], -n[0], 0], v = Math.Abs(n[2]) > 0.5f ? [0, 1, 0] : [0, 0, -1];
        return (u, v, Array.IndexOf(vs, vs.MinBy(c => c[0] * (u[0] + v[0]) + c[1] * (u[1] + v[1]) + c[2] * (u[2] + v[2]))));
    }

    /// <summary>A mover's brush: a 64-unit box of six outward UPolys, each with its 3x3 lightmap (32 units a texel, the
    /// poly's iBrushPoly) lit by Light0 with no shadow; no BSP of its own. Returns the Model's data and the UPolys'.</summary>
    static (Data model, Data polys) MoverBrush(PackageWriter p, int texRef, int light, int polysRef)
    {
        const float H = 32;
        var faces = BoxFaces(H).Select(f => (n: f.n.Select(c => -c).ToArray(), v: f.v.Reverse().ToArray())).ToArray();
        var polys = p.NewData().None().I32(faces.Length).I32(faces.Length);
        var d = p.NewData().None().Vec(-H, -H, -H).Vec(H, H, H).B(1).Vec(0, 0, 0).F(H * 1.7321f);
        // No vectors, points, nodes, surfaces, verts, shared sides or zones; the polys; the light maps.
        d.Idx(0).Idx(0).Idx(0).Idx(0).Idx(0).I32(0).I32(0).Obj(polysRef).Idx(faces.Length);
        for (int f = 0; f < faces.Length; f++)
        {
            var (n, vs) = faces[f];
            var (u, v, b) = Basis(n, vs);
            polys.Idx(vs.Length).Vec(vs[b][0], vs[b][1], vs[b][2]).Vec(n[0], n[1], n[2]).Vec(u[0], u[1], u[2]).Vec(v[0], v[1], v[2]);
            foreach (var c in vs) polys.Vec(c[0], c[1], c[2]);
            // Flags, actor, texture, item name, iLink, iBrushPoly, pan.
            polys.I32(0).Obj(0).Obj(texRef).Name("None").Idx(-1).Idx(f).U16(0).U16(0);
            d.I32(f * 3).Vec(0, 0, 0).Idx(3).Idx(3).F(32).F(32).I32(0);
        }
        d.Idx(faces.Length * 3).B(Enumerable.Repeat((byte)0xFF, faces.Length * 3).ToArray()); // light bits: all lit
        d.Idx(0).Idx(0).Idx(0).Idx(2).Obj(light).Obj(0).I32(0).I32(0); // no bounds, hulls, leaves; Light0
        return (d, polys);
    }

    /// <summary>A convex room from -256 to 256 on each axis, its faces pointing in, each face with a
    /// 17x17 lightmap (32 units a texel) lit by Light0 with no shadow; zone 1 is ZoneInfo0's.</summary>
    static Data Room(PackageWriter p, int texRef, int light, int zoneInfo)
    {
        const float H = 256;
        var d = p.NewData().None();
        d.Vec(-H, -H, -H).Vec(H, H, H).B(1).Vec(0, 0, 0).F(H * 1.7321f);
        // Faces: the inward normal, the four corners (counter-clockwise seen from inside), U, V.
        var faces = BoxFaces(H);
        // Vectors: per face normal, U, V.
        d.Idx(faces.Length * 3);
        var pBase = new int[faces.Length];
        for (int f = 0; f < faces.Length; f++)
        {
            var (n, vs) = faces[f];
            var (u, v, b) = Basis(n, vs);
            d.Vec(n[0], n[1], n[2]).Vec(u[0], u[1], u[2]).Vec(v[0], v[1], v[2]);
            pBase[f] = f * 4 + b;
        }
        // Points: 4 per face.
        d.Idx(faces.Length * 4);
        foreach (var (_, vs) in faces) foreach (var v in vs) d.Vec(v[0], v[1], v[2]);
        // Leaf hulls: the solid behind face f is the back of f and the front of the faces before it
        // (flipped, bit 0x40000000), then -1 and its box (min xyz, max xyz as float bits).
        var hulls = new List<int>();
        var hullOf = new int[faces.Length];
        for (int f = 0; f < faces.Length; f++)
        {
            hullOf[f] = hulls.Count;
            float[] lo = { -65536, -65536, -65536 }, hi = { 65536, 65536, 65536 };
            for (int k = 0; k <= f; k++)
            {
                var (n, vs) = faces[k];
                int axis = Array.FindIndex(n, c => c != 0);
                float at = vs[0][axis], sign = n[axis] * (k == f ? 1 : -1);
                if (sign > 0) hi[axis] = Math.Min(hi[axis], at); else lo[axis] = Math.Max(lo[axis], at);
                hulls.Add(k == f ? k : k | 0x40000000);
            }
            hulls.Add(-1);
            foreach (float b in lo.Concat(hi)) hulls.Add(BitConverter.SingleToInt32Bits(b));
        }
        // Nodes: a chain, each face's front the next face, back solid (-1) with its hull.
        d.Idx(faces.Length);
        for (int f = 0; f < faces.Length; f++)
        {
            var (n, vs) = faces[f];
            float w = n[0] * vs[0][0] + n[1] * vs[0][1] + n[2] * vs[0][2];
            d.F(n[0]).F(n[1]).F(n[2]).F(w).U64(1UL << 1 | 1);
            d.B(0).Idx(f * 4).Idx(f).Idx(-1).Idx(f + 1 < faces.Length ? f + 1 : -1).Idx(-1).Idx(hullOf[f]).Idx(-1);
            d.B(1).B(1).B(4).I32(-1).I32(f + 1 < faces.Length ? -1 : 0);
        }
        // Surfaces: the ceiling (face 1) is a mirror (PF_Mirrored).
        d.Idx(faces.Length);
        for (int f = 0; f < faces.Length; f++)
            d.Obj(texRef).I32(f == 1 ? 0x08000000 : 0).Idx(pBase[f]).Idx(f * 3).Idx(f * 3 + 1).Idx(f * 3 + 2).Idx(f).Idx(0).B(0, 0, 0, 0).Obj(0);
        // Verts.
        d.Idx(faces.Length * 4);
        for (int k = 0; k < faces.Length * 4; k++) d.Idx(k).Idx(-1);
        d.I32(0);
        // Zones: the zone 0 (the level) and zone 1, connected to each other.
        d.I32(2);
        d.Obj(0).U64(3).U64(3).Obj(zoneInfo).U64(3).U64(3);
        d.Obj(0); // polys
        const int Texels = 17, MaskBytes = Texels * ((Texels + 7) >> 3);
        d.Idx(faces.Length); // light maps: the shadow mask offset, pan, size, scale, the light list's start
        for (int f = 0; f < faces.Length; f++)
            d.I32(f * MaskBytes).Vec(0, 0, 0).Idx(Texels).Idx(Texels).F(32).F(32).I32(0);
        d.Idx(faces.Length * MaskBytes); // light bits: all lit
        for (int k = 0; k < faces.Length * MaskBytes; k++) d.B(0xFF);
        d.Idx(0); // bounds
        d.Idx(hulls.Count); // leaf hulls
        foreach (int h in hulls) d.I32(h);
        d.Idx(1).Idx(1).Idx(-1).Idx(0).U64(3); // leaves: the room (zone 1), its volumetric lights from Lights[0]
        d.Idx(2).Obj(light).Obj(0); // lights: Light0, then the list's end
        d.I32(1).I32(0); // the root's outside is empty space (the front of every face), not linked
        return d;
    }
}
