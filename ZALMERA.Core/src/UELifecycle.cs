/*
 * Dispatches script events to actors and keeps their touch lists. Each event overload checks the
 * level gate and opens a scope that fires EventProbe at once and EventDone on dispose. It then
 * logs watched touch-style events that involve a player. Last, it runs the found event function,
 * but only if the actor is probing that name and is not destroyed. BeginTouch, TouchTo and
 * EndTouch keep four-slot touch lists on both actors and raise Touch and UnTouch through the same
 * dispatch path.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
namespace ZALMERA.UEScript {
/// <summary>Native actor lifecycle: event dispatch gated on Level.bBegunPlay, event logging for the playthrough log, and touch bookkeeping.</summary>
public static class UELifecycle
{
    /// <summary>
    /// The default guard calls the body with no catching, so an exception from an event handler
    /// reaches the caller. Replacing it changes error handling for every dispatch overload except
    /// CallEventResult.
    /// </summary>
    public static Action<Action,string> Guard = delegate(Action body, string what) { body(); };  // launchers swap the catch-keeping guard in
    private static readonly object[] NoArgs = new object[0];
    /// <summary>
    /// Disposing fires EventDone. The using blocks therefore report the end of an event on every
    /// early return inside them, and when the body throws.
    /// </summary>
    private readonly struct EventEnd : IDisposable
    {
        private readonly UEObject _a;
        private readonly string _n;
        public EventEnd(UEObject a, string n) { _a = a; _n = n; }
        public void Dispose() { EventDone?.Invoke(_a, _n); }
    }

    /// <summary>
    /// EventProbe fires for each event that passes the level gate, before the probing and destroyed
    /// checks. It therefore also sees events for which no handler runs.
    /// </summary>
    public static Action<UEObject,string,object[]> EventProbe;
    public static Action<UEObject,string> EventDone;
    private static EventEnd EventScope(UEObject actor, string name, object[] args)
    {
        EventProbe?.Invoke(actor, name, args);
        return new EventEnd(actor, name);
    }

    private static readonly string[] Watched = { "Touch","UnTouch","Bump","HitWall","PostTouch","EncroachedBy" };
    private static bool IsPlayer(UEObject a) { return a != null && UEInterpreter.ToBool(a.GetProp(PK.bIsPlayer)); }
    /// <summary>
    /// Logs only while the playthrough log is enabled and only for names in Watched, compared
    /// case-insensitively. The other object is the first argument. If neither it nor the actor is a
    /// player, the event is only counted as filtered. Example: Touch on actor named T1 with player
    /// P gives key "Touch:T1:P".
    /// </summary>
    private static void NoteEvent(UEObject actor, string name, object[] args)
    {
        if (!UEPlaythroughLog.Enabled) return;
        bool watched=false; foreach (var w in Watched) if (string.Equals(w,name,StringComparison.OrdinalIgnoreCase)) { watched=true; break; }
        if (!watched) return;
        var other = args != null && args.Length > 0 ? args[0] as UEObject : null;
        if (!IsPlayer(actor) && !IsPlayer(other)) { UEPlaythroughLog.CountFiltered(); return; }
        var an = actor != null ? (actor.GetProp(PK.Name)?.ToString() ?? "?") : "?";
        var ac = actor?.Class?.Name?.ToString() ?? "?";
        var on = other != null ? (other.GetProp(PK.Name)?.ToString() ?? other.Class?.Name?.ToString() ?? "?") : "-";
        UEPlaythroughLog.Note("event", name + ":" + an + ":" + on, name + " actor=" + an + "(" + ac + ") other=" + on);
        UEPlaythroughLog.MarkIfCheckpoint(an, name);
    }
    /// <summary>
    /// An object with no Level, or one whose class is not an Actor, is never blocked. Only an Actor
    /// whose level has not set bBegunPlay is refused.
    /// </summary>
    public static bool ActorEventsBlocked(UEObject obj)
    {
        var level = obj?.GetProp(PK.Level) as UEObject;
        // actors receive no events until their level has begun play
        return level != null
            && UEInterpreter.ClassIsA(obj.Class, "Actor")
            && !UEInterpreter.ToBool(level.GetProp(PK.bBegunPlay));
    }
    public static void CallEvent(UEInterpreter interp, UEObject actor, string name)
    {
        if (ActorEventsBlocked(actor)) return;
        using (EventScope(actor, name, NoArgs))
        {
            NoteEvent(actor, name, NoArgs);
            if (!UEInterpreter.IsProbing(actor,name)) return;
            if (actor.Destroyed) return;
            var fn = interp.FindEventFunction(actor, name);
            if (fn != null) Guard(() => interp.Invoke(actor, fn, Array.Empty<object>()), name);
        }
    }
    public static void CallEvent(UEInterpreter interp, UEObject actor, string name, object arg)
    {
        if (ActorEventsBlocked(actor)) return;
        using (EventScope(actor, name, new object[] { arg }))
        {
            NoteEvent(actor, name, new object[]{arg});
            if (!UEInterpreter.IsProbing(actor,name)) return;
            if (actor.Destroyed) return;
            var fn = interp.FindEventFunction(actor, name);
            if (fn != null) Guard(() => interp.Invoke(actor, fn, new object[] { arg }), name);
        }
    }
    public static void CallEvent(UEInterpreter interp, UEObject actor, string name, object a, object b)
    {
        if (ActorEventsBlocked(actor)) return;
        using (EventScope(actor, name, new object[] { a, b }))
        {
            NoteEvent(actor, name, new object[]{a,b});
            if (!UEInterpreter.IsProbing(actor,name)) return;
            if (actor.Destroyed) return;
            var fn = interp.FindEventFunction(actor, name);
            if (fn != null) Guard(() => interp.Invoke(actor, fn, new object[] { a, b }), name);
        }
    }
    /// <summary>Event whose value the caller consumes (PlayerCanSeeMe): null without dispatch when
    /// the event is absent — callers default their own way.</summary>
    public static object CallEventResult(UEInterpreter interp, UEObject actor, string name, params object[] args)
    {
        if (ActorEventsBlocked(actor)) return null;
        using (EventScope(actor, name, args))
        {
            NoteEvent(actor, name, args);
            if (!UEInterpreter.IsProbing(actor,name)) return null;
            if (actor.Destroyed) return null;
            var fn = interp.FindEventFunction(actor, name);
            // The handler runs without Guard, so its exceptions reach the caller even when a
            // catching guard is installed. Null also comes back when the event is gated, not
            // probed, or the actor is destroyed.
            return fn == null ? null : interp.Invoke(actor, fn, args);
        }
    }
    public static void CallEventArgs(UEInterpreter interp, UEObject actor, string name, params object[] args)
    {
        if (ActorEventsBlocked(actor)) return;
        using (EventScope(actor, name, args))
        {
            NoteEvent(actor, name, args);
            if (!UEInterpreter.IsProbing(actor,name)) return;
            if (actor.Destroyed) return;
            var fn = interp.FindEventFunction(actor, name);
            if (fn != null) Guard(() => interp.Invoke(actor, fn, args), name);
        }
    }

    /// <summary>Touch bookkeeping: takes a touch slot on the actor and notifies Touch, then does the same the other way
    /// unless the first Touch handler changed the slot.</summary>
    public static void BeginTouch(UEInterpreter interp, UEObject actor, UEObject other)
    {
        // The reverse touch runs only when TouchTo returns true. That means the first actor's
        // Touch handler did not overwrite the slot it was given, or no slot was taken.
        if (TouchTo(interp,actor,other)) TouchTo(interp,other,actor);
    }
    /// <summary>
    /// Returns false only when the Touch handler replaced the slot it was just given. Already
    /// touching, no slot to take, and a normal Touch all return true.
    /// </summary>
    public static bool TouchTo(UEInterpreter interp, UEObject actor, UEObject other)
    {
        if (actor == null) throw new InvalidOperationException("TouchTo: Actor is null");
        if (other == null) throw new InvalidOperationException("TouchTo: Other is null");
        if (actor == other) throw new InvalidOperationException("TouchTo: Actor == Other");
        var touch = actor.TouchList();
        int slot = -1;
        // The scan keeps the last empty index and returns at once if other is already listed, so
        // no duplicate entry forms.
        for (int i = 0; i < 4; i++)
        {
            if (touch[i] == null) { slot = i; continue; }
            if (touch[i] == other) return true; // already touching
        }
        if (slot == -1)
        {
            for (int i = 0; i < 4; i++)
                if (UEInterpreter.ToInt(touch[i].GetProp(PK.Physics)) == 0) { EndTouch(interp,actor,touch[i],false); slot = i; } // occupants without physics are evicted
            if (slot == -1 && UEInterpreter.ClassIsA(other.Class, "Pawn"))
            {
                for (int i = 0; i < 4; i++) // a pawn evicts a non-Pawn first...
                    if (!UEInterpreter.ClassIsA(touch[i].Class, "Pawn")) { EndTouch(interp,actor,touch[i],false); slot = i; break; }
                if (slot == -1)
                {
                    if (!UEInterpreter.ToBool(other.GetProp(PK.bIsPlayer))) return true; // non-player pawn with nobody evictable: no Touch
                    for (int i = 0; i < 4; i++) // ...then a player evicts any non-player
                        if (!UEInterpreter.ClassIsA(touch[i].Class, "Pawn") || !UEInterpreter.ToBool(touch[i].GetProp(PK.bIsPlayer))) { EndTouch(interp,actor,touch[i],false); slot = i; break; }
                }
            }
        }
        if (slot >= 0)
        {
            touch[slot] = other; // set before notifying
            CallEvent(interp, actor, "Touch", other);
            if (touch[slot] != other) return false; // the Touch handler changed the slot
        }
        return true;
    }
    /// <summary>
    /// Clears the pair from both lists, only the first match in each. noNotifySelf suppresses only
    /// the actor's UnTouch. The other side gets UnTouch whenever its list held the actor.
    /// </summary>
    public static void EndTouch(UEInterpreter interp, UEObject actor, UEObject other, bool noNotifySelf)
    {
        if (other == actor) throw new InvalidOperationException("EndTouch: Other == this");
        var touch = actor.TouchList();
        for (int i = 0; i < 4; i++) if (touch[i] == other)
        {
            touch[i] = null;
            if (!noNotifySelf) CallEvent(interp, actor, "UnTouch", other);
            break;
        }
        var touch2 = other.TouchList();
        for (int i = 0; i < 4; i++) if (touch2[i] == actor) { touch2[i] = null; CallEvent(interp, other, "UnTouch", actor); break; }
    }
}
}
