using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using UnityEngine.XR.iOS;

// The host's part: builds the scenes in code and sets their [SerializeField] fields by reflection, as Unity's loader does.
public static class Scenes
{
    private static FieldInfo Field(object target, string field)
    {
        return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public static void Set(object target, string field, object value)
    {
        Field(target, field).SetValue(target, value);
    }

    public static T Get<T>(object target, string field)
    {
        return (T)Field(target, field).GetValue(target);
    }

    // Two LARGE rooms joined only by a SMALL corridor, a MEDIUM alcove off the second room,
    // and an agent in the first room chasing a target.
    public static NavTest Nav()
    {
        new Engine("nav");
        var navMeshData = new NavMeshData();
        navMeshData.AddBox(new Vector3(0, 0, 0), new Vector3(10, 0, 10), NavMesh.GetAreaFromName("LARGE"));
        navMeshData.AddBox(new Vector3(10, 0, 4), new Vector3(20, 0, 6), NavMesh.GetAreaFromName("SMALL"));
        navMeshData.AddBox(new Vector3(20, 0, 0), new Vector3(30, 0, 10), NavMesh.GetAreaFromName("LARGE"));
        navMeshData.AddBox(new Vector3(30, 0, 2), new Vector3(34, 0, 8), NavMesh.GetAreaFromName("MEDIUM"));
        Set(new GameObject("NavMesh").AddComponent<NavMeshHandler>(), "navMeshData", navMeshData);

        var target = new GameObject("Target");
        target.transform.position = new Vector3(5, 0, 5);
        var agent = new GameObject("Agent");
        agent.transform.position = new Vector3(1, 0, 1);
        agent.AddComponent<NavMeshAgent>();
        var navTest = agent.AddComponent<NavTest>();
        Set(navTest, "target", target.transform);
        return navTest;
    }
}

// One phone running the AR scene: NetworkedARManager with its PhotonView, camera manager, calibration guide and HUD.
public class Device
{
    public const int MappedAt = 8500;
    public static readonly string[] Texts = { "networkRoleText", "networkStatusText", "networkCountText", "trackingStatusText", "trackingReasonText", "worldmapStatusText", "transmitStatus" };

    public readonly Engine engine;
    public readonly NetworkedARManager manager;
    private readonly bool maps;
    private int frame;
    private string hud;

    public Device(string name, bool maps)
    {
        engine = new Engine(name);
        this.maps = maps;
        var root = new GameObject("NetworkedARManager");
        root.AddComponent<PhotonView>().viewID = 1;
        manager = root.AddComponent<NetworkedARManager>();
        Scenes.Set(manager, "m_ARCameraManager", new GameObject("ARCameraManager").AddComponent<UnityARCameraManager>());
        Scenes.Set(manager, "calibrationGuide", new GameObject("ARCalibrationGuide").AddComponent<ARCalibrationGuide>());
        foreach (var text in Texts)
        {
            Scenes.Set(manager, text, new GameObject(text).AddComponent<TMP_Text>());
        }
        foreach (var button in new[] { "transmitButton", "placeButton" })
        {
            var gameObject = new GameObject(button);
            gameObject.SetActive(false);
            Scenes.Set(manager, button, gameObject);
        }
        Scenes.Set(manager, "transmitFill", new GameObject("transmitFill").AddComponent<Image>());
    }

    public UnityARSessionNativeInterface session { get { return engine.Get<UnityARSessionNativeInterface>(); } }

    public string Text(string field)
    {
        return Scenes.Get<TMP_Text>(manager, field).text;
    }

    public bool Shown(string button)
    {
        return Scenes.Get<GameObject>(manager, button).activeSelf;
    }

    public string Hud()
    {
        return string.Join(" | ", Texts.Select(Text)) + string.Format(" | fill {0:F2} | transmit button {1} | place button {2}",
            Scenes.Get<Image>(manager, "transmitFill").fillAmount, Shown("transmitButton") ? "shown" : "hidden", Shown("placeButton") ? "shown" : "hidden");
    }

    // Runs what the device does, a button press say, with its engine current.
    public void Do(Action action)
    {
        Engine.current = engine;
        action();
    }

    // A camera frame; tracking that is not normal is still initializing.
    public void Camera(ARTrackingState state, ARWorldMappingStatus mapping, Vector3 position = new Vector3())
    {
        var reason = state == ARTrackingState.ARTrackingStateNormal ? ARTrackingStateReason.ARTrackingStateReasonNone : ARTrackingStateReason.ARTrackingStateReasonInitializing;
        var camera = new UnityARCamera { trackingState = state, trackingReason = reason, worldMappingStatus = mapping };
        camera.worldTransform.column3 = position;
        Do(() => session.FeedCameraFrame(camera));
    }

    // One frame of the app, then one of its camera: it initializes for a second, then walks once around a circle
    // of 2 m radius, mapping it if this device maps, and prints the HUD when it changed.
    public void Step()
    {
        engine.Frame(1f / 30);
        bool tracking = frame >= 30;
        var mapping = !maps || !tracking ? ARWorldMappingStatus.ARWorldMappingStatusNotAvailable
            : frame < 300 ? ARWorldMappingStatus.ARWorldMappingStatusLimited
            : frame < MappedAt ? ARWorldMappingStatus.ARWorldMappingStatusExtending : ARWorldMappingStatus.ARWorldMappingStatusMapped;
        float angle = frame * 2 * MathF.PI / MappedAt;
        Camera(tracking ? ARTrackingState.ARTrackingStateNormal : ARTrackingState.ARTrackingStateLimited, mapping, new Vector3(2 * MathF.Cos(angle), 1.5f, 2 * MathF.Sin(angle)));
        frame++;
        var now = Hud();
        if (now != hud)
        {
            hud = now;
            Debug.Log("HUD: " + hud);
        }
    }

    // Plays the devices frame by frame until the condition holds, for 20000 frames at most.
    public static void Play(Func<bool> until, params Device[] devices)
    {
        for (int i = 0; i < 20000 && !until(); i++)
        {
            foreach (var device in devices)
            {
                device.Step();
            }
        }
    }
}
