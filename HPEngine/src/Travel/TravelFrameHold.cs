using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZALMERA.UEScript;
using HPEngine.Hud;

namespace HPEngine.Travel;

/// <summary>
/// The travel freeze of the shipped renderer made a presentation boundary, and the loading
/// screen the shipped engine paints while the map comes in.
///
/// Shipped, between the end of one map and the first frame of the next, the UTGLR Render thread
/// blocks inside <c>LoadMap</c>'s <c>ClearZ</c> keeping the LAST FRAME OF THE OLD WORLD on
/// screen, and <c>DrawLevelInfo.DrawLevelAction</c> paints the Act title card over it. Port: the
/// worker requests a capture and the graphics thread presents the captured colour instead of
/// the new world's first frame until the new world proves it has drawn one (the frame's Camera
/// snapshot turns valid) — and while the screen is up the scene builders see no world either,
/// because the shipped renderer's control flow never reaches scene emission on that frame
/// (UTGLR.cpp:1139-1141).
/// </summary>
public sealed class TravelFrameHold
{
    // ---- worker side ----
    public int Armed;                 // travel boundaries seen
    /// <summary>
    /// Released counts only real releases, because Release returns early when nothing is held.
    /// </summary>
    public int Released;              // holds released by the new world's first frame
    public int GateReleased;          // boundary gates released
    public Action<string> Log;

    private readonly Func<double> _clock;

    public TravelFrameHold(WorldFrame presented, Func<double> clock = null)
    {
        // The default clock gives seconds: a timestamp of 3 × Frequency reads as 3.0. It is used
        // only for the hold length in the release log.
        _clock = clock ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        // When presented is null, the first non-null frame that has a valid camera or draws no
        // world opens the gate.
        CloseGate(presented);
    }

    // ---- graphics side ----
    private bool _held, _captureRequested;
    private IReadOnlyList<HudCommand> _screen;
    private bool _payloadTaken;          // the worker drained this payload into the loop
    private WorldFrame _frameAtPayload;  // the frame already presented when it did
    private double _armedAt;

    // ---- boundary gate: the new world is not presented until it draws its first view ----
    // The travel frame freezes the OLD world, but smooth-mesh material frames are stamped at
    // publish time with the mover's NOW pose while their camera/batches carry the scene-start
    // pose — presenting such a pair pops the mover one frame early and back a split second
    // later. The shipped renderer shows neither frame, so holding the old world until the new
    // one applies is faithful, and the freshly published pair then carries mutually consistent
    // poses from its first presented frame.
    // At startup the gate is already closed and nothing is released, so the first valid frame
    // is never held back; it arrives in the same cycle the world data arrives, its wait is
    // microseconds.
    private bool _gate;
    private WorldFrame _gateFrame;

    /// <summary>
    /// True for either a captured frame or a loading screen. The gate alone does not count as
    /// holding.
    /// </summary>
    public bool Holding       => _held || _screen != null;
    public bool GateClosed    => _gate;
    public bool PayloadTaken  => _payloadTaken;
    public bool CaptureRequested => _captureRequested;
    public IReadOnlyList<HudCommand> Screen => _screen;

    /// <summary>
    /// A new world's first payload was accepted. The gate closes on the frame CURRENTLY
    /// presented: everything through it is the old world, nothing beyond it is eligible.
    /// </summary>
    public void SceneChanged(WorldFrame presented) => CloseGate(presented);

    private void CloseGate(WorldFrame presented)
    {
        _gate = true;
        _gateFrame = presented;
    }

    /// <summary>
    /// Arms a loading screen held until the first frame of the new world; without a screen
    /// payload this is a plain capture request (<see cref="Arm"/>).
    /// </summary>
    public void ArmScreen(IReadOnlyList<HudCommand> screen)
    {
        // A null screen falls back to a capture request and leaves no screen armed.
        if (screen == null) { Arm(); return; }
        // Any earlier hold is released first, so Armed and Released stay paired per boundary.
        Release("repeated Arm before the previous hold was released");
        // Resets drain tracking, so the release again waits for the worker to take the new
        // payload.
        _payloadTaken = false;
        _frameAtPayload = null;
        _armedAt = _clock();
        _screen = screen;
        Armed++;
        Log?.Invoke($"[Travel] loading screen (Console.DrawLevelInfo, commands {screen.Count}) " +
                    "held until the first frame of the new world");
    }

    // Without a loading screen the last frame of the old world is captured and held.
    public void Arm()
    {
        Release("repeated Arm before the previous hold was released");
        _payloadTaken = false;
        _frameAtPayload = null;
        _armedAt = _clock();
        _captureRequested = true;
        Armed++;
    }

    /// <summary>The graphics thread presenting the final frame of the outgoing world captured it.</summary>
    public void Captured(int width, int height)
    {
        // Captured must follow Arm exactly once. The flag is cleared here, so a second call
        // throws.
        if (!_captureRequested) throw new InvalidOperationException("Travel: Captured without a capture request (Arm)");
        _captureRequested = false;
        _held = true;
        Log?.Invoke($"[Travel] the last frame of the old world is held ({width}x{height}) " +
                    $"until the first frame of the new world — like the shipped one blocked in LoadMap");
    }

    /// <summary>
    /// Called per graphics frame with the currently presented frame and whether a newer payload
    /// waits in the control slot. Releases the hold only on a frame PAST the one still running,
    /// and only once the worker has drained the travel payload into its loop.
    /// </summary>
    public void Update(WorldFrame presented, bool payloadPending)
    {
        // The boundary gate first: once the worker has handed over a new map's payload, the
        // world draws no further than the frame that was current at that moment, until the
        // new map's first frame APPLIES.
        if (_gate && presented is not null && !ReferenceEquals(presented, _gateFrame)
            && (presented.Camera.Valid || !presented.DrawWorld))
        {
            // The gate opens on the first frame that is not the gate frame (compared by reference)
            // and has either a valid camera or no world to draw.
            _gate = false;
            GateReleased++;
        }

        // The gate is handled above whether or not a hold exists. Without a hold there is nothing
        // more to do.
        if (!_held && _screen == null) return;
        if (!_payloadTaken)
        {
            // Until the payload is consumed the loop holds its own last frame identically, so
            // whatever is presented is what a real hold shows either way.
            if (payloadPending) return;
            // The first Update that sees no pending payload marks the drain and remembers the
            // frame presented at that moment. A release needs a different frame object afterwards.
            _payloadTaken = true;
            _frameAtPayload = presented;
            return;
        }
        // Wait for any frame whose payload was applied after the drain, with a valid camera.
        if (presented is null || ReferenceEquals(presented, _frameAtPayload) || !presented.Camera.Valid)
            return;
        // Reached only on a frame object other than _frameAtPayload with a valid camera, so at
        // least one Update lies between the drain and the release.
        Release($"the first frame of the new world applied (tick {presented.Tick}), " +
                $"the hold lasted {(_clock() - _armedAt):F2} s");
    }

    private void Release(string why)
    {
        // A no-op when nothing is held, which lets Arm call it unconditionally.
        if (!_held && _screen == null) return;
        _held = false;
        _screen = null;
        Released++;
        Log?.Invoke("[Travel] held frame released: " + why);
    }

    // ---- what the graphics loop shows ----

    public TravelView View =>
        _gate && _screen == null && !_held ? TravelView.GateBlack
        : _screen != null ? TravelView.LoadingScreen
        : _held ? TravelView.HeldFrame
        : TravelView.World;

    /// <summary>The optional loading-screen commands, drawn on a black backdrop.</summary>
    public IReadOnlyList<HudQuad> ScreenQuads(HudBatcher hud, int screenW, int screenH, int canvasScale)
    {
        // Valid only in the LoadingScreen state.
        if (_screen == null) throw new InvalidOperationException($"Travel: loading screen quads requested in state {View}");
        return hud.BuildLevelInfoScreen(_screen, screenW, screenH, canvasScale);
    }
}
