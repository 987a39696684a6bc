/*
 * Runs the test game's script packages through the engine's class registry and interpreter. The
 * tests check class defaults and config values, native index lookup, a function with an out
 * parameter and a switch, an actor iterator, state code that sleeps and changes state, and an
 * unknown native. Tests that only read reuse the shared boot. Tests that change an actor's state
 * boot fresh.
 */
using ZALMERA.UEScript;

namespace ZALMERA.Core.Tests;

/// <summary>The class registry and the interpreter on the test game's packages, as the booted engine has them.</summary>
public class ScriptTests
{
    /// <summary>
    /// The ?. steps over null slots in the actor list.
    /// </summary>
    static UEObject Tester(UEGameEngine e) => e.Runtime.Actors.First(a => a?.Class?.Name?.ToString() == "TestActor");

    [Fact]
    public void RegistryHoldsTheTestClassesDefaultsAndNatives()
    {
        Game.Boot();
        var reg = ZALMERA.Core.UEClassRegistry.Shared;
        var cls = reg.Find("TestActor");
        Assert.True(reg.ClassIsA(cls, "Actor"));
        // The registry maps native indices to functions: 146 and 256 must resolve to these names.
        Assert.Equal("Add_IntInt", reg.FindByNativeIndex(146)?.Name?.ToString());
        Assert.Equal("Sleep", reg.FindByNativeIndex(256)?.Name?.ToString());
        var o = new UEObject { Class = cls };
        o.LoadDefaults();
        Assert.Equal(1, UEInterpreter.ToInt(o.GetProp("Marker")));
        Assert.Equal(22f, UEInterpreter.AsFloat(o.GetProp("CollisionRadius")));
        // A config property takes its value from the class's ini section.
        Assert.Equal(7, UEInterpreter.ToInt(o.GetProp("ConfigValue")));
    }

    [Theory]
    [InlineData(3, 106, 7)]   // the case 3 branch
    [InlineData(5, 1010, 11)] // the default branch
    public void FunctionComputesCallsLoopsSwitchesAndWritesOut(int a, int outB, int result)
    {
        var e = Game.Boot();
        var t = Tester(e);
        // The second slot receives the out parameter: Invoke writes it back into args[1].
        var args = new object[] { a, 0 };
        Assert.Equal(result, UEInterpreter.ToInt(e.Interp.Invoke(t, e.Interp.FindGlobalFunction(t, "Calc"), args)));
        Assert.Equal(outB, UEInterpreter.ToInt(args[1]));
    }

    [Fact]
    public void IteratorVisitsEveryLiveActor()
    {
        var e = Game.Boot();
        var t = Tester(e);
        int live = e.Runtime.Actors.Count(a => a != null && !a.Destroyed);
        Assert.Equal(live, UEInterpreter.ToInt(e.Interp.Invoke(t, e.Interp.FindGlobalFunction(t, "CountActors"))));
    }

    [Fact]
    public void StateSleepsThenGoesToTheNextState()
    {
        var e = Game.Boot(fresh: true);
        var t = Tester(e);
        // GotoStateCore only enters the state. Its code then runs during the ticks that follow.
        Assert.Equal(UEInterpreter.GotoStateResult.Success, e.Interp.GotoStateCore(t, "Waiting"));
        e.Tick(2, 0.1f);
        Assert.Equal(2, UEInterpreter.ToInt(t.GetProp("Marker")));
        e.Tick(10, 0.1f);
        Assert.Equal("Done", t.CurrentStateName);
        Assert.Equal(4, UEInterpreter.ToInt(t.GetProp("Marker")));
    }

    [Fact]
    public void UnknownNativeFailsLoudly()
    {
        var e = Game.Boot();
        var t = Tester(e);
        // The exception message must contain 1999.
        var ex = Assert.Throws<NotSupportedException>(() => e.Interp.Invoke(t, e.Interp.FindGlobalFunction(t, "CallUnknown")));
        Assert.Contains("1999", ex.Message);
    }
}
