/*
 * Runs two demos and logs their results. Navigation builds the nav scene, asks each navigation
 * group for the navmesh point nearest the corridor and for a room-to-room path, then moves the
 * chase target and steps three seconds of frames. Sharing steps a mapping master and a client
 * until the master's transmit button shows, presses it, and waits for the client's map status. It
 * then adds a late device and logs each session's map.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

// The host's part: loads the scenes and plays the devices, printing what their screens show.
public static class Program
{
    public static void Main()
    {
        Navigation();
        Sharing();
    }

    private static void Navigation()
    {
        var navTest = Scenes.Nav();
        var engine = Engine.current;
        // One frame first, so the new behaviours' Awake and Start run before any query.
        engine.Frame(1f / 30);

        // These lie inside the first LARGE room, the SMALL corridor and the second LARGE room,
        // which join only through the corridor.
        Vector3 roomA = new Vector3(5, 0, 5), corridor = new Vector3(15, 0, 5), roomB = new Vector3(25, 0, 5);
        foreach (E_NAV_GROUP group in Enum.GetValues(typeof(E_NAV_GROUP)))
        {
            NavMeshHit hit;
            var path = new NavMeshPath();
            bool sampled = NavMeshHandler.SamplePosition(corridor, out hit, 3, group);
            bool found = NavMeshHandler.CalculatePath(roomA, roomB, group, path);
            Debug.LogFormat("{0}: mask {1}; nearest to {2} within 3: {3}; path room to room: {4}", group, NavMeshHandler.AreaMask(group), corridor,
                sampled ? hit.position : "none", found ? string.Join(" ", path.corners) : "none");
        }

        var target = Scenes.Get<Transform>(navTest, "target");
        target.position = new Vector3(8, 0, 8);
        Debug.LogFormat("target moves to {0}", target.position);
        for (int frame = 1; frame <= 90; frame++)
        {
            engine.Frame(1f / 30);
            if (frame % 15 == 0)
            {
                Debug.LogFormat("agent at {0}", navTest.transform.position);
            }
        }
        engine.Quit();
    }

    private static void Sharing()
    {
        var master = new Device("master", true);
        var client = new Device("client", false);
        // Play stops after 20000 rounds even if the condition never holds.
        Device.Play(() => master.Shown("transmitButton"), master, client);

        master.Do(() =>
        {
            Debug.Log("the transmit button is pressed");
            master.manager.TransmitSerializedARWorldMap();
        });
        Device.Play(() => client.Text("worldmapStatusText") == "remote" && master.Text("transmitStatus") == string.Empty, master, client);

        var late = new Device("late", false);
        Device.Play(() => late.Text("worldmapStatusText") == "remote", master, client, late);

        foreach (var device in new[] { master, client, late })
        {
            device.Do(() => device.session.GetCurrentWorldMapAsync(map => Debug.LogFormat("session's map: center {0} extent {1}", map.center, map.extent)));
            device.engine.Quit();
        }
    }
}
