/*
 * Tests NavMeshHandler against the scene from Scenes.Nav, which has two rooms joined by a
 * corridor: the area mask of each navigation group, position sampling, path finding and an agent
 * that follows a target. Each test advances the shared engine in frames of one thirtieth of a
 * second. Dispose quits the engine after each test. The navmesh can be queried only after the
 * first frame, so every query test steps once before it starts.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// Engine.current and the cloud are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NavTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh scene. Fields
    /// initialise in declaration order, so the engine is read after the scene is built.
    /// </summary>
    private readonly NavTest navTest = Scenes.Nav();
    private readonly Engine engine = Engine.current;
    /// <summary>
    /// All three points lie at z = 5, and the corridor sits between the two rooms along x.
    /// </summary>
    private readonly Vector3 roomA = new Vector3(5, 0, 5), corridor = new Vector3(15, 0, 5), roomB = new Vector3(25, 0, 5);

    public void Dispose()
    {
        engine.Quit();
    }

    [Fact]
    public void EachGroupWalksItsAreasFromTheProjectSettings()
    {
        // Each group's mask is its own bit ORed with the bits of every group listed after it, so
        // HUMAN walks all four areas and LARGE walks only its own.
        int human = 1 << 3, small = 1 << 4, medium = 1 << 5, large = 1 << 6;
        Assert.Equal(human | small | medium | large, NavMeshHandler.AreaMask(E_NAV_GROUP.HUMAN));
        Assert.Equal(small | medium | large, NavMeshHandler.AreaMask(E_NAV_GROUP.SMALL));
        Assert.Equal(medium | large, NavMeshHandler.AreaMask(E_NAV_GROUP.MEDIUM));
        Assert.Equal(large, NavMeshHandler.AreaMask(E_NAV_GROUP.LARGE));
    }

    [Fact]
    public void TheBakedNavMeshIsRegisteredWhenTheSceneStarts()
    {
        NavMeshHit hit;
        // Sampling fails until a frame has run, even right on a room.
        Assert.False(NavMeshHandler.SamplePosition(roomA, out hit, 1, E_NAV_GROUP.HUMAN));
        engine.Frame(1f / 30);
        Assert.True(NavMeshHandler.SamplePosition(roomA, out hit, 1, E_NAV_GROUP.HUMAN));
    }

    [Fact]
    public void SamplePositionFindsTheNearestPointOfTheGroupsAreasWithinMaxDistance()
    {
        engine.Frame(1f / 30);
        NavMeshHit hit;
        Assert.True(NavMeshHandler.SamplePosition(corridor, out hit, 3, E_NAV_GROUP.SMALL));
        Assert.Equal(corridor, hit.position);

        // The corridor is no LARGE area, and the nearest LARGE point is 5 units away at (10,0,5).
        // A radius of 3 therefore misses it and a radius of 6 finds it.
        Assert.False(NavMeshHandler.SamplePosition(corridor, out hit, 3, E_NAV_GROUP.LARGE));
        Assert.True(NavMeshHandler.SamplePosition(corridor, out hit, 6, E_NAV_GROUP.LARGE));
        Assert.Equal(new Vector3(10, 0, 5), hit.position);
        Assert.Equal(5, hit.distance);
    }

    [Fact]
    public void OnlyGroupsThatMayUseTheCorridorGetAPathFromRoomToRoom()
    {
        engine.Frame(1f / 30);
        var path = new NavMeshPath();
        Assert.True(NavMeshHandler.CalculatePath(roomA, roomB, E_NAV_GROUP.SMALL, path));
        Assert.Equal(roomA, path.corners[0]);
        Assert.Contains(corridor, path.corners);
        Assert.Equal(roomB, path.corners[path.corners.Length - 1]);

        // The path object reused from the SMALL query ends up invalid once MEDIUM finds no route
        // through the corridor.
        Assert.False(NavMeshHandler.CalculatePath(roomA, roomB, E_NAV_GROUP.MEDIUM, path));
        Assert.Equal(NavMeshPathStatus.PathInvalid, path.status);
    }

    [Fact]
    public void TheAgentChasesItsTargetEveryFrame()
    {
        engine.Frame(1f / 30);
        var target = Scenes.Get<Transform>(navTest, "target");
        target.position = new Vector3(8, 0, 8);
        // Ninety frames of 1/30 s give the agent three seconds of play to reach the moved target.
        for (int frame = 0; frame < 90; frame++)
        {
            engine.Frame(1f / 30);
        }
        Assert.Equal(target.position, navTest.transform.position);
    }
}
