/*
 * Tests sharing between simulated devices over Photon: joining a room, the HUD texts, when the
 * place and transmit buttons show, sending the ARKit world map in chunks, loading it into the
 * receiving session, and rejecting bad transfers. Start records every device so that Dispose can
 * quit each device's engine. Tests wait with Device.Play on a condition over the listed devices.
 * They run code on one device with Do. Calls on PhotonNetwork are made inside a device's Do, so
 * they read that device's own network state.
 */
using System;
using System.Collections.Generic;
using UnityEngine.XR.iOS;
using Xunit;

public class SharingTests : IDisposable
{
    private readonly List<Device> devices = new List<Device>();

    public void Dispose()
    {
        foreach (var device in devices)
        {
            device.engine.Quit();
        }
    }

    private Device Start(string name, bool maps = false)
    {
        // In these tests, only the master is started with maps set.
        var device = new Device(name, maps);
        devices.Add(device);
        return device;
    }

    // The master, which maps the room, and the client, both in the room.
    private Device[] Pair()
    {
        // The master starts first, which is why the first test finds it to be the master client.
        Device master = Start("master", true), client = Start("client");
        // Waiting until the client counts two players ensures that both devices are in the room
        // before any test acts.
        Device.Play(() => client.Text("networkCountText") == "2 players", master, client);
        return new[] { master, client };
    }

    // The master maps the room until its transmit button shows, and presses it.
    private static void MapAndTransmit(params Device[] devices)
    {
        // devices[0] must be the mapping master. Every listed device is stepped, so the others
        // keep receiving while it maps.
        Device.Play(() => devices[0].Shown("transmitButton"), devices);
        devices[0].Do(devices[0].manager.TransmitSerializedARWorldMap);
    }

    // The master calls an RPC on the client, as its own code does.
    private static void Rpc(Device[] devices, string method, params object[] args)
    {
        PhotonPlayer client = null;
        // The client's PhotonPlayer is read inside the client's Do, so the RPC targets that player
        // and not the master.
        devices[1].Do(() => client = PhotonNetwork.player);
        devices[0].Do(() => devices[0].manager.photonView.RPC(method, client, args));
    }

    private static byte[] LastMap(Device device)
    {
        // The private field holds the bytes that the master last serialized. It is the reference
        // copy that each receiver must match.
        return Scenes.Get<byte[]>(device.manager, "lastWorldMapBytes");
    }

    [Fact]
    public void BothDevicesJoinTheRoomTheFirstAsMaster()
    {
        var devices = Pair();
        devices[0].Do(() => Assert.True(PhotonNetwork.isMasterClient));
        devices[1].Do(() => Assert.False(PhotonNetwork.isMasterClient));
        devices[1].Do(() => Assert.Equal("theRoom", PhotonNetwork.room.Name));
    }

    [Fact]
    public void TheNetworkHudShowsStateCountAndRole()
    {
        var master = Start("master");
        Device.Play(() => master.Text("networkRoleText") == "master", master);
        Assert.Equal("1 player", master.Text("networkCountText"));
        Assert.Equal("Connected", master.Text("networkStatusText"));

        var client = Start("client");
        Device.Play(() => master.Text("networkCountText") == "2 players", master, client);
        Assert.Equal("2 players", client.Text("networkCountText"));
        Assert.Equal("client", client.Text("networkRoleText"));
    }

    [Fact]
    public void ThePlaceButtonFollowsTrackingAndOnlyTheClientShowsTrackingTexts()
    {
        var devices = Pair();
        Device master = devices[0], client = devices[1];
        // The master's text is taken before any camera change, to prove later that only the
        // client's tracking texts follow the camera.
        var masterTracking = master.Text("trackingStatusText");
        client.Camera(ARTrackingState.ARTrackingStateNotAvailable, ARWorldMappingStatus.ARWorldMappingStatusNotAvailable);
        Assert.False(client.Shown("placeButton"));
        foreach (var device in devices)
        {
            device.Camera(ARTrackingState.ARTrackingStateNormal, ARWorldMappingStatus.ARWorldMappingStatusNotAvailable);
        }
        Assert.True(client.Shown("placeButton"));
        Assert.Equal("ARTrackingStateNormal", client.Text("trackingStatusText"));
        Assert.Equal("ARTrackingStateReasonNone", client.Text("trackingReasonText"));
        Assert.Equal(masterTracking, master.Text("trackingStatusText"));
    }

    [Fact]
    public void TheTransmitButtonShowsOnlyOnTheMasterOnceMappedAndCalibrated()
    {
        var devices = Pair();
        var master = devices[0];
        Device.Play(() => master.Text("worldmapStatusText") == "ARWorldMappingStatusExtending", devices);
        Assert.False(master.Shown("transmitButton"));
        Device.Play(() => master.Text("worldmapStatusText") == "ARWorldMappingStatusMapped", devices);
        Assert.True(master.Shown("transmitButton"));
        Assert.False(devices[1].Shown("transmitButton"));
        Assert.Equal("waitingForRemote", devices[1].Text("worldmapStatusText"));
    }

    [Fact]
    public void AMapMappedBeforeTrackingWasEverNormalShowsTheTransmitButtonOnceItIs()
    {
        var master = Start("master", true);
        Device.Play(() => master.Text("networkRoleText") == "master", master);
        // A Mapped status under Limited tracking keeps the button hidden. Normal tracking alone
        // then shows it, with no further mapping.
        master.Camera(ARTrackingState.ARTrackingStateLimited, ARWorldMappingStatus.ARWorldMappingStatusMapped);
        Assert.False(master.Shown("transmitButton"));
        master.Camera(ARTrackingState.ARTrackingStateNormal, ARWorldMappingStatus.ARWorldMappingStatusMapped);
        Assert.True(master.Shown("transmitButton"));
    }

    [Fact]
    public void TheMapArrivesWholeInChunksAndTheClientsSessionRunsWithIt()
    {
        var devices = Pair();
        Device master = devices[0], client = devices[1];
        MapAndTransmit(devices);
        var halfway = false;
        Device.Play(() =>
        {
            // The flag is ORed in, so a single frame showing the transfer half filled keeps it
            // true after the text moves on.
            halfway |= master.Text("transmitStatus").StartsWith("transmitting (") && master.Hud().Contains("fill 0.50");
            return client.Text("worldmapStatusText") == "remote";
        }, devices);

        Assert.True(halfway);
        // A map this large cannot be sent in one chunk, which makes the test cover reassembly.
        Assert.True(LastMap(master).Length > 100000);
        Assert.Equal(LastMap(master), client.session.configuration.worldMap.SerializeToByteArray());
        Assert.Equal(UnityARSessionRunOption.ARSessionRunOptionResetTracking | UnityARSessionRunOption.ARSessionRunOptionRemoveExistingAnchors, client.session.runOptions);
    }

    [Fact]
    public void ASecondPressWithinFiveSecondsSendsNothing()
    {
        var devices = Pair();
        var master = devices[0];
        MapAndTransmit(devices);
        // The second press waits until the first transfer has fully ended on both sides.
        Device.Play(() => devices[1].Text("worldmapStatusText") == "remote" && master.Text("transmitStatus") == string.Empty, devices);

        master.Do(master.manager.TransmitSerializedARWorldMap);
        var sent = false;
        var frames = 0;
        // sent latches any frame with a status. The play stops after ten frames, or earlier as
        // soon as something is sent.
        Device.Play(() => (sent |= master.Text("transmitStatus") != string.Empty) || ++frames == 10, devices);
        Assert.False(sent);
    }

    [Fact]
    public void APlayerWhoJoinsLaterGetsTheLastMap()
    {
        var master = Start("master", true);
        // The map is sent while the master is alone, so the late player can only get it from the
        // stored last map when it joins.
        MapAndTransmit(master);
        var late = Start("late");
        Device.Play(() => late.Text("worldmapStatusText") == "remote", master, late);
        Assert.Equal(LastMap(master), late.session.configuration.worldMap.SerializeToByteArray());
    }

    // Transfer errors

    [Fact]
    public void AStartWithAWrongChunkSizeIsRejected()
    {
        var devices = Pair();
        // The third argument is the chunk size. The later test shows that 100000 is accepted,
        // while 500 is rejected here.
        Rpc(devices, "StartBytesTransmission", 7, 1000, 500);
        // Two client steps let the RPC arrive and be handled. A rejected start leaves a single
        // space instead of a receiving status.
        devices[1].Step();
        devices[1].Step();
        Assert.Equal(" ", devices[1].Text("transmitStatus"));
    }

    [Fact]
    public void ATransferWhoseSenderStopsIsDroppedAfterFiveSecondsWithoutLoading()
    {
        var devices = Pair();
        var client = devices[1];
        Rpc(devices, "StartBytesTransmission", 7, 150000, 100000);
        var frames = 0;
        // frames keeps counting across both plays, so the five-second drop falls between frame 145
        // and frame 160 of the client.
        Device.Play(() => ++frames == 145, client);
        Assert.Equal("receiving (150000)...", client.Text("transmitStatus"));
        Device.Play(() => ++frames == 160, client);
        Assert.Equal(string.Empty, client.Text("transmitStatus"));
        Assert.Equal("waitingForRemote", client.Text("worldmapStatusText"));
        Assert.Null(client.session.configuration);
    }

    [Fact]
    public void BytesThatAreNoMapAreNotLoaded()
    {
        var devices = Pair();
        // The byte[] is not an object[], so params wraps it as the RPC's single argument.
        Rpc(devices, "HandleSerializedWorldMapping", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
        devices[1].Step();
        Assert.Equal("waitingForRemote", devices[1].Text("worldmapStatusText"));
        Assert.Null(devices[1].session.configuration);
    }
}
