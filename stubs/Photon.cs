// Stand-in for PUN classic and the Photon cloud: every device is an Engine in this process, and its messages
// wait in its inbox until its PhotonHandler delivers them on its frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum CloudRegionCode { usw }
public enum ConnectionState { Disconnected, Connecting, Connected, InitializingApplication }
public enum PhotonTargets { MasterClient }
public enum LobbyType { Default }

public class PunRPC : Attribute { }

public class RoomOptions
{
    public bool IsVisible, IsOpen;
    public byte MaxPlayers;
}

public class TypedLobby
{
    public TypedLobby(string name, LobbyType type) { }
}

public class Room(string name)
{
    internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();

    public string Name { get { return name; } }

    // The first player in; when the master leaves, the next.
    internal PhotonPlayer master { get { return players[0]; } }
}

public class PhotonPlayer
{
    internal PhotonClient client;
}

// One device's connection, kept in its engine.
internal class PhotonClient
{
    internal static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    internal readonly Queue<Action> inbox = new Queue<Action>();
    internal ConnectionState state = ConnectionState.Disconnected;
    internal Room room;
    internal readonly PhotonPlayer player;

    public PhotonClient()
    {
        player = new PhotonPlayer { client = this };
    }

    internal static void Callback(Action<Photon.PunBehaviour> callback)
    {
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<Photon.PunBehaviour>())
        {
            callback(behaviour);
        }
    }
}

public class PhotonHandler : MonoBehaviour
{
    private void Update()
    {
        var inbox = PhotonNetwork.client.inbox;
        for (int count = inbox.Count; count > 0; count--)
        {
            inbox.Dequeue()();
        }
    }

    // The app quits: its player leaves, and an empty room is dropped.
    private void OnDestroy()
    {
        var client = PhotonNetwork.client;
        if (client.room != null)
        {
            client.room.players.Remove(client.player);
            if (client.room.players.Count == 0)
            {
                PhotonClient.rooms.Remove(client.room.Name);
            }
            client.room = null;
        }
        client.state = ConnectionState.Disconnected;
    }
}

public static class PhotonNetwork
{
    internal static PhotonClient client { get { return Engine.current.Get<PhotonClient>(); } }

    public static ConnectionState connectionState { get { return client.state; } }
    public static bool inRoom { get { return client.room != null; } }
    public static PhotonPlayer[] playerList { get { return inRoom ? client.room.players.ToArray() : new PhotonPlayer[0]; } }
    public static PhotonPlayer player { get { return client.player; } }
    public static Room room { get { return client.room; } }
    public static bool isMasterClient { get { return inRoom && client.room.master == client.player; } }

    /// <summary>
    /// region and gameVersion are ignored here, so every device meets every other, unlike PUN,
    /// where clients of different game versions are kept apart.
    /// </summary>
    public static bool ConnectToRegion(CloudRegionCode region, string gameVersion)
    {
        var me = client;
        me.state = ConnectionState.Connecting;
        new GameObject("PhotonMono").AddComponent<PhotonHandler>();
        me.inbox.Enqueue(() =>
        {
            me.state = ConnectionState.Connected;
            PhotonClient.Callback(b => b.OnJoinedLobby());
        });
        return true;
    }

    /// <summary>
    /// roomOptions and typedLobby are ignored here, so MaxPlayers never turns a join away and
    /// closed rooms still take players, unlike PUN, where joining a full or closed room fails.
    /// </summary>
    public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        var me = client;
        me.inbox.Enqueue(() =>
        {
            Room joined;
            if (!PhotonClient.rooms.TryGetValue(roomName, out joined))
            {
                PhotonClient.rooms[roomName] = joined = new Room(roomName);
            }
            foreach (var other in joined.players)
            {
                other.client.inbox.Enqueue(() => PhotonClient.Callback(b => b.OnPhotonPlayerConnected(me.player)));
            }
            joined.players.Add(me.player);
            me.room = joined;
            PhotonClient.Callback(b => b.OnJoinedRoom());
        });
        return true;
    }
}

public class PhotonView : Component
{
    public int viewID;

    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        RPC(methodName, PhotonNetwork.room.master, parameters);
    }

    // Calls the [PunRPC] method of that name on the object of the view with this viewID on the target's device.
    public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
    {
        int id = viewID;
        targetPlayer.client.inbox.Enqueue(() =>
        {
            var view = FindObjectsOfType<PhotonView>().First(v => v.viewID == id);
            foreach (var component in view.gameObject.components)
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.IsDefined(typeof(PunRPC)))
                {
                    method.Invoke(component, parameters);
                }
            }
        });
    }
}

namespace Photon
{
    public class PunBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView { get { return GetComponent<PhotonView>(); } }

        public virtual void OnJoinedLobby() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }
    }
}
