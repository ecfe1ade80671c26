/*
 * Latches once the AR session reports normal tracking: Start subscribes to its tracking-changed
 * event, OnDestroy unsubscribes, and IsDone returns the flag, which nothing ever clears.
 */
using UnityEngine;
using UnityEngine.XR.iOS;

public class ARCalibrationGuide : MonoBehaviour
{
    private bool _isDone = false;

    private void Start()
    {
        UnityARSessionNativeInterface.ARSessionTrackingChangedEvent += OnTrackingChanged;
    }

    void OnDestroy()
    {
        UnityARSessionNativeInterface.ARSessionTrackingChangedEvent -= OnTrackingChanged;
    }

    private void OnTrackingChanged(UnityARCamera cam)
    {
        if (cam.trackingState == ARTrackingState.ARTrackingStateNormal)
        {
            _isDone = true;
        }
    }

    public bool IsDone()
    {
        return _isDone;
    }
}
