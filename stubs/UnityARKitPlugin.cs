// Stand-in for the Unity ARKit plugin: one AR session per engine, whose camera the host feeds frame by frame.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;

namespace UnityEngine.XR.iOS
{
    public enum ARTrackingState { ARTrackingStateNotAvailable, ARTrackingStateLimited, ARTrackingStateNormal }
    public enum ARTrackingStateReason { ARTrackingStateReasonNone, ARTrackingStateReasonInitializing }
    public enum ARWorldMappingStatus { ARWorldMappingStatusNotAvailable, ARWorldMappingStatusLimited, ARWorldMappingStatusExtending, ARWorldMappingStatusMapped }

    [Flags]
    public enum UnityARSessionRunOption { ARSessionRunOptionResetTracking = 1, ARSessionRunOptionRemoveExistingAnchors = 2 }

    public struct UnityARMatrix4x4
    {
        public Vector3 column3;
    }

    public struct UnityARCamera
    {
        public UnityARMatrix4x4 worldTransform;
        public ARTrackingState trackingState;
        public ARTrackingStateReason trackingReason;
        public ARWorldMappingStatus worldMappingStatus;
    }

    public class ARWorldMap
    {
        internal const int Magic = 0x4D575241;
        internal readonly Vector3[] points;

        internal ARWorldMap(IEnumerable<Vector3> points)
        {
            this.points = points.ToArray();
        }

        public Vector3 center { get { return (points.Aggregate(Vector3.Min) + points.Aggregate(Vector3.Max)) * 0.5f; } }
        public Vector3 extent { get { return points.Aggregate(Vector3.Max) - points.Aggregate(Vector3.Min); } }

        // A mark, then the points' coordinates.
        public byte[] SerializeToByteArray()
        {
            return BitConverter.GetBytes(Magic).Concat(MemoryMarshal.AsBytes(points.AsSpan()).ToArray()).ToArray();
        }
    }

    public class serializableARWorldMap
    {
        private readonly byte[] bytes;

        public serializableARWorldMap(byte[] bytes)
        {
            this.bytes = bytes;
        }

        // null where the bytes are no map
        public static implicit operator ARWorldMap(serializableARWorldMap serialized)
        {
            var bytes = serialized.bytes;
            if (bytes.Length < 16 || (bytes.Length - 4) % 12 != 0 || BitConverter.ToInt32(bytes, 0) != ARWorldMap.Magic)
            {
                return null;
            }
            return new ARWorldMap(MemoryMarshal.Cast<byte, Vector3>(bytes.AsSpan(4)).ToArray());
        }
    }

    public class ARKitWorldTrackingSessionConfiguration
    {
        public ARWorldMap worldMap;
    }

    public class UnityARCameraManager : MonoBehaviour
    {
        public ARKitWorldTrackingSessionConfiguration sessionConfiguration { get { return new ARKitWorldTrackingSessionConfiguration(); } }
    }

    public class UnityARSessionNativeInterface
    {
        public delegate void ARFrameUpdate(UnityARCamera camera);
        public delegate void ARSessionTrackingChanged(UnityARCamera camera);

        // What the session was last run with.
        public ARKitWorldTrackingSessionConfiguration configuration;
        public UnityARSessionRunOption runOptions;

        private readonly List<Vector3> points = new List<Vector3>();
        private UnityARCamera lastCamera;
        private ARFrameUpdate frameUpdated;
        private ARSessionTrackingChanged trackingChanged;

        public static UnityARSessionNativeInterface GetARSessionNativeInterface()
        {
            return Engine.current.Get<UnityARSessionNativeInterface>();
        }

        public static event ARFrameUpdate ARFrameUpdatedEvent
        {
            add { GetARSessionNativeInterface().frameUpdated += value; }
            remove { GetARSessionNativeInterface().frameUpdated -= value; }
        }

        public static event ARSessionTrackingChanged ARSessionTrackingChangedEvent
        {
            add { GetARSessionNativeInterface().trackingChanged += value; }
            remove { GetARSessionNativeInterface().trackingChanged -= value; }
        }

        public static bool ARSessionShouldAttemptRelocalization
        {
            // Setting this does nothing here, unlike the plugin, where it tells ARKit whether to
            // try relocalizing after an interruption.
            set { }
        }

        // The device's camera: one call per camera frame.
        public void FeedCameraFrame(UnityARCamera camera)
        {
            bool changed = camera.trackingState != lastCamera.trackingState || camera.trackingReason != lastCamera.trackingReason;
            lastCamera = camera;
            if (changed && trackingChanged != null)
            {
                trackingChanged(camera);
            }
            if (camera.worldMappingStatus != ARWorldMappingStatus.ARWorldMappingStatusNotAvailable)
            {
                points.Add(camera.worldTransform.column3);
            }
            if (frameUpdated != null)
            {
                frameUpdated(camera);
            }
        }

        /// <summary>
        /// onComplete runs at once, before this returns, unlike the plugin, where ARKit delivers
        /// the map later.
        /// </summary>
        public void GetCurrentWorldMapAsync(Action<ARWorldMap> onComplete)
        {
            onComplete(points.Count > 0 ? new ARWorldMap(points) : null);
        }

        /// <summary>
        /// runOptions are only stored: ResetTracking and RemoveExistingAnchors change nothing here,
        /// unlike ARKit, where they restart tracking and drop anchors; without a worldMap the
        /// mapped points are kept.
        /// </summary>
        public void RunWithConfigAndOptions(ARKitWorldTrackingSessionConfiguration config, UnityARSessionRunOption runOptions)
        {
            configuration = config;
            this.runOptions = runOptions;
            if (config.worldMap != null)
            {
                points.Clear();
                points.AddRange(config.worldMap.points);
            }
        }
    }
}
