/*
 * Boots the generated test game and checks the running engine: the player pawn spawns and
 * TestActor ticks, a falling actor comes to rest on the room's floor, and a map placing an actor
 * from an absent package fails to load. The two tests that tick boot fresh, so changes made by
 * earlier tests don't carry over.
 */
using ZALMERA.UEScript;

namespace ZALMERA.Core.Tests;

public class EngineTests
{
    [Fact]
    public void BootsTheTestMapSpawnsThePlayerAndTicks()
    {
        var engine = Game.Boot(fresh: true);
        Assert.NotNull(engine.Runtime.PlayerPawn);
        engine.Tick(5, 1f / 30);
        Assert.Contains(engine.Runtime.Actors, a => a.Class?.Name?.ToString() == "TestActor");
    }

    [Fact]
    public void FallingActorLandsOnTheRoomsFloor()
    {
        var engine = Game.Boot(fresh: true);
        var tester = engine.Runtime.Actors.First(a => a?.Class?.Name?.ToString() == "TestActor");
        // The cast to byte is needed because Props holds boxed values and Physics is read back as
        // a byte.
        tester.Props["Physics"] = (byte)2; // PHYS_Falling
        engine.Tick(30, 1f / 30);
        // The floor is at z -256 and the actor 22 high: it rests just above -234 and stops falling.
        Assert.InRange(UEInterpreter.AsVector3(tester.GetProp("Location")).z, -234f, -230f);
        Assert.Equal(0, UEInterpreter.ToInt(tester.GetProp("Physics")));
    }

    [Fact]
    public void MapWithAnActorOfAMissingPackageFailsToLoad()
    {
        // Boots the "Broken" map directly, so the shared engine in Game is left untouched.
        var ex = Assert.Throws<InvalidDataException>(() => UEGameEngine.Boot(Game.Root, "Broken"));
        Assert.Contains("HPMissing.Stray", ex.Message);
    }
}
