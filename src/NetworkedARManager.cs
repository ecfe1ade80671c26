/*
 * Shares an ARKit world map among players in a Photon room and shows network, tracking and mapping
 * status in UI text. Once its map is mapped and the calibration guide is done, the master client
 * can fetch the current world map, serialize it and push it to every other player through a
 * pull-based chunk protocol. The sender registers a BytesWrapper and announces it; the receiver
 * asks for chunk 0 and then for each next missing chunk until all arrive, then restarts its AR
 * session with the rebuilt map. Players who join later get the cached bytes in a single RPC. Both
 * sides drop a transfer after five seconds without activity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.iOS; 

public class NetworkedARManager : Photon.PunBehaviour
{
    [SerializeField]
    private UnityARCameraManager m_ARCameraManager;

    [SerializeField]
    private ARCalibrationGuide calibrationGuide;

    [Header("UI")]
    [SerializeField]
    private TMP_Text networkRoleText;
    [SerializeField]
    private TMP_Text networkStatusText;
    [SerializeField]
    private TMP_Text networkCountText;
    [SerializeField]
    private TMP_Text trackingStatusText;
    [SerializeField]
    private TMP_Text trackingReasonText;
    [SerializeField]
    private TMP_Text worldmapStatusText;

    [SerializeField]
    private TMP_Text transmitStatus;
    [SerializeField]
    private GameObject transmitButton;
    [SerializeField]
    private GameObject placeButton;

    [SerializeField]
    private Image transmitFill;

    private serializableARWorldMap serializedWorldMap;

    /// <summary>
    /// _isMaster, _connectionState and _playerCount cache the last values shown, so Update rewrites
    /// UI text only when network state changes; -1 forces the first player count to be written.
    /// </summary>
    private bool _isMaster = false;
    private bool _transmitting = false;
    /// <summary>
    /// Latches true on the master once mapping is complete and calibration is done; nothing shown
    /// sets it back to false.
    /// </summary>
    private bool _hasMapping;
    private ConnectionState _connectionState = ConnectionState.InitializingApplication;
    private int _playerCount = -1;

    /// <summary>
    /// Starts as Extending rather than the NotAvailable status that Start displays, so the first
    /// frame whose status differs from Extending refreshes the UI.
    /// </summary>
    private ARWorldMappingStatus _worldMappingStatus = ARWorldMappingStatus.ARWorldMappingStatusExtending;
    private ARTrackingState _trackingState;
    private ARTrackingStateReason _trackingStateReason;

    /// <summary>
    /// Tracking reason last logged by OnFrameUpdate.
    /// </summary>
    private ARTrackingStateReason m_LastReason;

    private bool _loadedWorldMapFromRemote = false;
    /// <summary>
    /// Most recent map bytes, either built on the master or received from it. The master sends them
    /// whole to players who join later, and a failed load clears them.
    /// </summary>
    private byte[] lastWorldMapBytes = null;
    /// <summary>
    /// Earliest Time.time at which TransmitSerializedARWorldMap may fetch again.
    /// </summary>
    private float nextMapTransmissionTime = 0;

    /// <summary>
    /// Bytes per chunk. The receiver rejects announcements with any other chunk size, and
    /// ApplyChunk rejects chunks of another length, so both ends must use the same value. Example:
    /// a 250000-byte map travels as 3 chunks, and the last one holds 50000 real bytes padded with
    /// zeros.
    /// </summary>
    private const int TransmissionChunkSize = 100000;

    /// <summary>
    /// Active outgoing transfers on the master and incoming transfers on clients, keyed by the
    /// random transmission id that both sides share.
    /// </summary>
    private Dictionary<int, BytesWrapper> transmittingBytesWrappers = new Dictionary<int, BytesWrapper>();
    private Dictionary<int, BytesWrapper> receivingBytesWrappers = new Dictionary<int, BytesWrapper>();

    private byte[] sentBytes_debug;
    private byte[] receivedBytes_debug;

    /// <summary>
    /// Resets every status label before any network or AR event arrives; the role shows client
    /// until Update sees master status.
    /// </summary>
    private void Awake()
    {
        networkRoleText.text = "client";
        networkStatusText.text = " ";
        networkCountText.text = " ";
        trackingStatusText.text = " ";
        trackingReasonText.text = " ";
        worldmapStatusText.text = " ";
        transmitStatus.text = " ";
    }

    /// <summary>
    /// Subscribes to the AR session events that OnDestroy later removes, then connects to a fixed
    /// Photon region with a fixed game version string; joining a room continues in OnJoinedLobby.
    /// The initial NotAvailable call sets up the transmit button and map label for the current
    /// role.
    /// </summary>
    private void Start()
    {
        UnityARSessionNativeInterface.ARFrameUpdatedEvent += OnFrameUpdate;
        UnityARSessionNativeInterface.ARFrameUpdatedEvent += CheckWorldMapStatus;
        UnityARSessionNativeInterface.ARSessionTrackingChangedEvent += OnTrackingChanged;

        PhotonNetwork.ConnectToRegion(CloudRegionCode.usw, "artest1");

        UpdateWorldMapDebugUI(ARWorldMappingStatus.ARWorldMappingStatusNotAvailable);
    }

    /// <summary>
    /// Polls Photon state each frame and rewrites a label only when its cached value differs.
    /// </summary>
    void Update()
    {
        if (PhotonNetwork.connectionState != _connectionState)
        {
            networkStatusText.text = PhotonNetwork.connectionState.ToString();
            _connectionState = PhotonNetwork.connectionState;
        }

        if (PhotonNetwork.inRoom && PhotonNetwork.playerList.Length != _playerCount)
        {
            networkCountText.text = string.Format("{0} {1}", PhotonNetwork.playerList.Length, (PhotonNetwork.playerList.Length == 1) ? "player" : "players");
            _playerCount = PhotonNetwork.playerList.Length;
        }

        if (PhotonNetwork.isMasterClient != _isMaster)
        {
            networkRoleText.text = PhotonNetwork.isMasterClient ? "master" : "client";
            _isMaster = PhotonNetwork.isMasterClient;
        }

        UpdateTransmissionStatus();
    }

    /// <summary>
    /// Shows the average progress and summed size over all transfers in this role's dictionary:
    /// outgoing ones on the master, incoming ones elsewhere. Example: two outgoing transfers at 0.5
    /// and 1.0 fill the bar to 0.75. _transmitting lets the label and bar be cleared once, on the
    /// first frame after the dictionary empties, instead of every frame.
    /// </summary>
    private void UpdateTransmissionStatus()
    {
        if (PhotonNetwork.isMasterClient)
        {
            if (transmittingBytesWrappers.Count > 0)
            {
                float transmittingProgress = 0;
                int totalBytes = 0;
                foreach (var wrapper in transmittingBytesWrappers.Values)
                {
                    transmittingProgress += wrapper.Progress();
                    totalBytes += wrapper.totalBytes;
                }
                transmitStatus.text = string.Format("transmitting ({0})...", totalBytes);
                transmittingProgress /= transmittingBytesWrappers.Count;
                transmitFill.fillAmount = transmittingProgress;

                _transmitting = true;
            }
            else if (_transmitting)
            {
                transmitStatus.text = string.Empty;
                transmitFill.fillAmount = 0;
                _transmitting = false;
            }
        }
        else
        {
            if (receivingBytesWrappers.Count > 0)
            {
                float receivingProgress = 0;
                int totalBytes = 0;
                foreach (var wrapper in receivingBytesWrappers.Values)
                {
                    receivingProgress += wrapper.Progress();
                    totalBytes += wrapper.totalBytes;
                }
                transmitStatus.text = string.Format("receiving ({0})...", totalBytes);
                receivingProgress /= receivingBytesWrappers.Count;
                transmitFill.fillAmount = receivingProgress;

                _transmitting = true;
            }
            else if (_transmitting)
            {
                transmitStatus.text = string.Empty;
                transmitFill.fillAmount = 0;
                _transmitting = false;
            }
        }
    }

    /// <summary>
    /// Removes the handlers added in Start from the static native session events, so they stop
    /// calling into this destroyed component.
    /// </summary>
    void OnDestroy()
    {
        UnityARSessionNativeInterface.ARFrameUpdatedEvent -= CheckWorldMapStatus;
        UnityARSessionNativeInterface.ARFrameUpdatedEvent -= OnFrameUpdate;
        UnityARSessionNativeInterface.ARSessionTrackingChangedEvent -= OnTrackingChanged;
    }

    /// <summary>
    /// On the master, shows the mapping status and shows the transmit button only after the map
    /// reaches Mapped while the calibration guide reports done. Once set, _hasMapping keeps the
    /// button shown even if the status later drops. Other players never see the button; they see
    /// whether a remote map has been loaded instead.
    /// </summary>
    private void UpdateWorldMapDebugUI(ARWorldMappingStatus status)
    {
        if (PhotonNetwork.isMasterClient)
        {
            worldmapStatusText.text = status.ToString();

            if (!_hasMapping && status == ARWorldMappingStatus.ARWorldMappingStatusMapped && calibrationGuide.IsDone())
            {
                _hasMapping = true;
            }
            if (_hasMapping != transmitButton.activeSelf)
            {
                transmitButton.SetActive(_hasMapping);
            }
        }
        else
        {
            if (transmitButton.activeSelf)
            {
                transmitButton.SetActive(false);
            }
            if (_loadedWorldMapFromRemote)
            {
                worldmapStatusText.text = "loadedFromRemote";
            }
            else
            {
                worldmapStatusText.text = "waitingForRemote";
            }
        }
    }

    /// <summary>
    /// The place button follows tracking availability for every role, while the tracking text is
    /// written only on non-master clients.
    /// </summary>
    private void UpdateTrackingStateDebugUI(ARTrackingState state, ARTrackingStateReason reason)
    {
        placeButton.SetActive(state != ARTrackingState.ARTrackingStateNotAvailable);

        if (PhotonNetwork.isMasterClient)
        {
            return;
        }
        trackingStatusText.text = state.ToString();
        trackingReasonText.text = reason.ToString();
    }

    /// <summary>
    /// Caches the tracking state and reason from the session event and refreshes the UI.
    /// </summary>
    private void OnTrackingChanged(UnityARCamera cam)
    {
        _trackingState = cam.trackingState;
        _trackingStateReason = cam.trackingReason;
        UpdateTrackingStateDebugUI(_trackingState, _trackingStateReason);
    }

    /// <summary>
    /// Runs every AR frame. Besides reacting to status changes, it keeps calling
    /// UpdateWorldMapDebugUI while the master sits at Mapped without _hasMapping. That way the
    /// button appears on the first frame after the calibration guide finishes, even though the
    /// status hasn't changed.
    /// </summary>
    private void CheckWorldMapStatus(UnityARCamera cam)
    {
        if (cam.worldMappingStatus != _worldMappingStatus || (!_hasMapping && PhotonNetwork.isMasterClient && cam.worldMappingStatus == ARWorldMappingStatus.ARWorldMappingStatusMapped))
        {
            UpdateWorldMapDebugUI(cam.worldMappingStatus);
            _worldMappingStatus = cam.worldMappingStatus;
        }
    }

    /// <summary>
    /// Looked up on every access rather than cached.
    /// </summary>
    private static UnityARSessionNativeInterface session { get { return UnityARSessionNativeInterface.GetARSessionNativeInterface(); } }

    /// <summary>
    /// Logs camera position and tracking details only when the tracking reason changes, not every
    /// frame; stack traces for plain log messages are turned off globally first.
    /// </summary>
    private void OnFrameUpdate(UnityARCamera arCamera)
    {
        if (arCamera.trackingReason != m_LastReason)
        {
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Debug.LogFormat("worldTransform: {0}", arCamera.worldTransform.column3);
            Debug.LogFormat("trackingState: {0} {1}", arCamera.trackingState, arCamera.trackingReason);
            m_LastReason = arCamera.trackingReason;
        }
    }

    /// <summary>
    /// Converts the serialized map to an ARWorldMap. If that succeeds, it reruns the AR session
    /// with the map, resetting tracking and removing existing anchors so the device relocalizes
    /// into the shared map. When the conversion yields null, the cached bytes are dropped so they
    /// aren't forwarded to players who join later.
    /// </summary>
    public void LoadSerialized(serializableARWorldMap serializedWorldMap)
    {
        Debug.Log("Loading ARWorldMap from serialized data");
        ARWorldMap worldMap = serializedWorldMap;

        if (worldMap != null)
        {
            Debug.LogFormat("Map loaded. Center: {0} Extent: {1}", worldMap.center, worldMap.extent);

            UnityARSessionNativeInterface.ARSessionShouldAttemptRelocalization = true;

            ARKitWorldTrackingSessionConfiguration config = m_ARCameraManager.sessionConfiguration;
            config.worldMap = worldMap;

            UnityARSessionRunOption runOption = UnityARSessionRunOption.ARSessionRunOptionResetTracking | UnityARSessionRunOption.ARSessionRunOptionRemoveExistingAnchors;

            Debug.Log("Restarting session with worldMap");
            session.RunWithConfigAndOptions(config, runOption);

            _loadedWorldMapFromRemote = true;
            worldmapStatusText.text = "remote";
        }
        else
        {
            lastWorldMapBytes = null;
        }
        transmitStatus.text = string.Empty;
    }

    /// <summary>
    /// Every client joins or creates the same named room in a fixed lobby, so the first to arrive
    /// creates it and becomes master; the room holds at most 10 players.
    /// </summary>
    public override void OnJoinedLobby()
    {
        base.OnJoinedLobby();
        RoomOptions roomOptions = new RoomOptions() { IsVisible = true, IsOpen = true, MaxPlayers = 10 };
        TypedLobby typedLobby = new TypedLobby("testLobby", LobbyType.Default);
        PhotonNetwork.JoinOrCreateRoom("theRoom", roomOptions, typedLobby);
    }

    public override void OnJoinedRoom()
    {
        base.OnJoinedRoom();
        Debug.LogFormat("Joined room {0}", PhotonNetwork.room.Name);
    }

    /// <summary>
    /// When another player joins, the master sends the whole cached map in one RPC rather than
    /// through the chunk protocol; nothing is sent until a map exists.
    /// </summary>
    public override void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        base.OnPhotonPlayerConnected(newPlayer);
        if (PhotonNetwork.isMasterClient && newPlayer != PhotonNetwork.player && lastWorldMapBytes != null && lastWorldMapBytes.Length > 0)
        {
            photonView.RPC("HandleSerializedWorldMapping", newPlayer, new object[] {lastWorldMapBytes});
        }
    }

    /// <summary>
    /// A call within five seconds of the last one returns without fetching. The deadline is set
    /// before the async request and pushed back again once a map arrives, so the five seconds also
    /// count from the completed fetch. Each other player gets its own transfer with its own id, all
    /// built from the same cached byte array.
    /// </summary>
    public void TransmitSerializedARWorldMap()
    {
        Debug.LogFormat("Performing async fetch of ARWorldMap...");

        if (Time.time < nextMapTransmissionTime)
        {
            return;
        }
        nextMapTransmissionTime = Time.time + 5;

        session.GetCurrentWorldMapAsync((ARWorldMap worldMap) =>
        {
            Debug.LogFormat("Retrieved ARWorldMap");
            // Only the master acts on the fetched map.
            if (!PhotonNetwork.isMasterClient)
            {
                return;
            }
            if (worldMap != null)
            {
                lastWorldMapBytes = worldMap.SerializeToByteArray();

                foreach (var player in PhotonNetwork.playerList)
                {
                    if (player != PhotonNetwork.player)
                    {
                        StartCoroutine(TransmitBytes(player, lastWorldMapBytes));
                    }
                }
                nextMapTransmissionTime = Time.time + 5;
            }
        });
    }

    /// <summary>
    /// Sender side of one transfer. After splitting the bytes into a wrapper and waiting a frame,
    /// it reassembles them with GetBytes and logs any length or byte mismatch against the input.
    /// The wrapper is registered before StartBytesTransmission is sent, because the receiver's
    /// chunk requests look it up by id. The coroutine then waits until every chunk has been handed
    /// out, or until five seconds pass without a request, and unregisters the wrapper.
    /// </summary>
    private IEnumerator TransmitBytes(PhotonPlayer target, byte[] bytes)
    {
        Debug.LogFormat("Transmit {0} bytes", bytes.Length);
        // The random id lets the receiver tell concurrent transfers apart and ignore a repeated
        // announcement.
        var wrapper = new BytesWrapper(UnityEngine.Random.Range(0, Int32.MaxValue), bytes, TransmissionChunkSize, target);
        yield return null;

        var wrappedBytes = wrapper.GetBytes();
        if (bytes.Length != wrappedBytes.Length)
        {
            Debug.LogErrorFormat("BYTES LENGTH MISMATCH: {0} != {1}", bytes.Length, wrappedBytes.Length);
        }
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] != wrappedBytes[i])
            {
                Debug.LogErrorFormat("BYTES ENTRY MISMATCH: bytes[{0}] != wrappedBytes[{0}]", i);
            }
        }
        sentBytes_debug = wrappedBytes;

        transmittingBytesWrappers.Add(wrapper.id, wrapper);
        Debug.LogFormat("Transmitting {0} bytes in {1} chunks of size {2}", wrapper.totalBytes, wrapper.chunkArray.Length, wrapper.chunkSize);
        photonView.RPC("StartBytesTransmission", target, new object[] { wrapper.id, wrapper.totalBytes, wrapper.chunkSize });

        while (wrapper.Progress() < 1f && !wrapper.TimedOut())
        {
            yield return null;
        }
        if (wrapper.Progress() != 1f && wrapper.TimedOut())
        {
            Debug.LogErrorFormat("Bytes transmission '{0}' timed out", wrapper.id);
        }
        transmittingBytesWrappers.Remove(wrapper.id);
    }

    /// <summary>
    /// Receiver entry point. A non-positive size, or a chunk size that differs from
    /// TransmissionChunkSize, rejects the transfer. An id already being received is ignored, so a
    /// duplicate announcement starts no second download.
    /// </summary>
    [PunRPC]
    private void StartBytesTransmission(int transmissionId, int numBytes, int chunkSize)
    {
        if (numBytes <= 0 || chunkSize != TransmissionChunkSize)
        {
            Debug.LogErrorFormat("Bytes transmission '{0}' rejected: {1} bytes in chunks of size {2}", transmissionId, numBytes, chunkSize);
            return;
        }
        if (receivingBytesWrappers.ContainsKey(transmissionId))
        {
            return;
        }
        var wrapper = new BytesWrapper(transmissionId, numBytes, chunkSize);
        StartCoroutine(ReceiveBytes(wrapper));
    }

    /// <summary>
    /// Receiver side of one transfer: registers the wrapper, pulls chunk 0 from the master and lets
    /// SendBytesChunk drive the remaining requests. When all chunks have arrived, the reassembled
    /// bytes are loaded through HandleSerializedWorldMapping. After five seconds with no chunk, the
    /// transfer is dropped and nothing is loaded.
    /// </summary>
    private IEnumerator ReceiveBytes(BytesWrapper wrapper)
    {
        receivingBytesWrappers.Add(wrapper.id, wrapper);
        Debug.LogFormat("Requesting chunk {0}:{1}", "", 0);
        photonView.RPC("RequestBytesChunk", PhotonTargets.MasterClient, new object[] { wrapper.id, 0 });

        while (wrapper.Progress() < 1f && !wrapper.TimedOut())
        {
            yield return null;
        }
        if (wrapper.Progress() != 1f && wrapper.TimedOut())
        {
            Debug.LogErrorFormat("Bytes receive '{0}' timed out", wrapper.id);
        }
        receivingBytesWrappers.Remove(wrapper.id);
        if (wrapper.Progress() == 1f)
        {
            HandleSerializedWorldMapping(wrapper.GetBytes());
        }
    }

    /// <summary>
    /// Runs on the master. Each requested chunk is marked done on the sender's wrapper as it is
    /// sent, so sender progress counts chunks handed out. Requests for unknown ids or out-of-range
    /// chunks are ignored.
    /// </summary>
    [PunRPC]
    private void RequestBytesChunk(int transmissionId, int chunkId)
    {
        BytesWrapper wrapper;
        byte[] chunk;
        if (transmittingBytesWrappers.TryGetValue(transmissionId, out wrapper) && wrapper.GetChunk(chunkId, out chunk))
        {
            wrapper.MarkChunkSent(chunkId);
            Debug.LogFormat("Sending chunk {0}:{1}", "", chunkId);
            photonView.RPC("SendBytesChunk", wrapper.target, new object[] { transmissionId, chunkId, chunk });
        }
    }

    /// <summary>
    /// Runs on the receiver. After applying a chunk, it asks for the lowest chunk still missing, so
    /// chunks normally arrive in order with one request in flight. A chunk that ApplyChunk rejects
    /// stays missing and is requested again.
    /// </summary>
    [PunRPC]
    private void SendBytesChunk(int transmissionId, int chunkId, byte[] chunk)
    {
        Debug.LogFormat("Receiving chunk {0}:{1}", "", chunkId);
        BytesWrapper wrapper;
        if (receivingBytesWrappers.TryGetValue(transmissionId, out wrapper))
        {
            wrapper.ApplyChunk(chunkId, chunk);
            Debug.LogFormat("Applied chunk for progress {0}", wrapper.Progress());
            if (wrapper.Progress() != 1f)
            {
                int nextId = wrapper.GetNextEmptyChunkId();
                if (nextId >= 0)
                {
                    Debug.LogFormat("Requesting chunk {0}:{1}", "", nextId);
                    photonView.RPC("RequestBytesChunk", PhotonTargets.MasterClient, new object[] { wrapper.id, nextId });
                }
            }
        }
    }

    /// <summary>
    /// Coroutine helper that runs the action after two seconds.
    /// </summary>
    private IEnumerator WaitThenDo(Action action)
    {
        yield return new WaitForSeconds(2);
        action();
    }

    /// <summary>
    /// Called both as an RPC, for late joiners who get the whole map at once, and locally when a
    /// chunked transfer completes. Null or empty arrays are ignored; otherwise the bytes are cached
    /// so this client holds the latest map.
    /// </summary>
    [PunRPC]
    private void HandleSerializedWorldMapping(byte[] byteArray)
    {
        if (byteArray != null && byteArray.Length > 0)
        {
            lastWorldMapBytes = byteArray;
            serializableARWorldMap serializedWorldMap = new serializableARWorldMap(byteArray);
            if (serializedWorldMap != null)
            {
                LoadSerialized(serializedWorldMap);
            }
        }
    }

    /// <summary>
    /// Holds one transfer split into fixed-size chunks, plus a done flag per chunk. On the sender,
    /// done means handed out; on the receiver, done means arrived. lastAction feeds the five-second
    /// timeout.
    /// </summary>
    public class BytesWrapper
    {
        public int id;
        public int totalBytes;
        public int chunkSize;
        public byte[][] chunkArray;
        public bool[] doneArray;
        public float lastAction;
        public PhotonPlayer target;

        /// <summary>
        /// Sender constructor: copies the bytes into ceil(totalBytes / chunkSize) chunks, each a
        /// full chunkSize long so receivers accept it, with the tail of the last chunk left as
        /// zeros. Example: 250000 bytes at 100000 gives 3 chunks, and chunk 2 copies bytes 200000
        /// to 249999.
        /// </summary>
        public BytesWrapper(int id, byte[] bytes, int chunkSize, PhotonPlayer target)
        {
            this.id = id;
            this.totalBytes = bytes.Length;
            this.chunkSize = chunkSize;
            this.target = target;

            int numChunks = Mathf.CeilToInt((float)totalBytes / chunkSize);

            chunkArray = new byte[numChunks][];
            for (int i = 0; i < chunkArray.Length; i++)
            {
                chunkArray[i] = new byte[chunkSize];
                int start = i * chunkSize;
                int stop = start + chunkSize;
                if (stop > bytes.Length)
                {
                    stop = bytes.Length;
                }
                for (int j = 0; j < stop - start; j++)
                {
                    chunkArray[i][j] = bytes[start + j];
                }
            }
            doneArray = new bool[chunkArray.Length];
            lastAction = Time.time;
        }

        /// <summary>
        /// Receiver constructor: sizes the chunk and flag arrays the same way, but leaves every
        /// chunk null until ApplyChunk fills it.
        /// </summary>
        public BytesWrapper(int id, int numBytes, int chunkSize)
        {
            this.id = id;
            this.totalBytes = numBytes;
            this.chunkSize = chunkSize;

            int numChunks = Mathf.CeilToInt((float)totalBytes / chunkSize);

            chunkArray = new byte[numChunks][];
            doneArray = new bool[chunkArray.Length];
            lastAction = Time.time;
        }

        /// <summary>
        /// Out-of-range indices and chunks whose length isn't exactly chunkSize are dropped without
        /// changing any state or resetting the timeout.
        /// </summary>
        public void ApplyChunk(int index, byte[] chunk)
        {
            if (index < 0 || index >= chunkArray.Length)
            {
                return;
            }
            if (chunk == null || chunk.Length != chunkSize)
            {
                return;
            }
            chunkArray[index] = chunk;
            doneArray[index] = true;
            lastAction = Time.time;
        }

        /// <summary>
        /// Reading a chunk resets the sender's timeout; an out-of-range index returns false with an
        /// empty array.
        /// </summary>
        public bool GetChunk(int index, out byte[] chunk)
        {
            if (index >= 0 && index < chunkArray.Length)
            {
                chunk = chunkArray[index];
                lastAction = Time.time;
                return true;
            }
            chunk = new byte[0];
            return false;
        }

        public void MarkChunkSent(int index)
        {
            if (index >= 0 && index < doneArray.Length)
            {
                doneArray[index] = true;
            }
        }

        /// <summary>
        /// Returns the lowest index not yet done, or -1 when all are done.
        /// </summary>
        public int GetNextEmptyChunkId()
        {
            for (int i = 0; i < doneArray.Length; i++)
            {
                if (!doneArray[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reassembles the chunks into a totalBytes array: byte j of chunk i lands at i * chunkSize
        /// + j, padding past totalBytes is dropped, and missing chunks leave zeros.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] bytes = new byte[totalBytes];
            for (int i = 0; i < chunkArray.Length; i++)
            {
                if (chunkArray[i] == null)
                {
                    continue;
                }
                for (int j = 0; j < chunkArray[i].Length; j++)
                {
                    int index = i * chunkSize + j;
                    if (index < bytes.Length)
                    {
                        bytes[index] = chunkArray[i][j];
                    }
                }
            }
            return bytes;
        }

        /// <summary>
        /// Fraction of chunks done. Once every flag is set it returns exactly 1f rather than the
        /// summed steps, because callers compare against 1f with == and !=, and a float sum such as
        /// three steps of 1/3 need not equal 1 exactly. Example: 2 of 3 chunks gives about 0.667.
        /// </summary>
        public float Progress()
        {
            float progress = 0;
            float step = 1f / doneArray.Length;

            bool done = true;
            foreach (var isDone in doneArray)
            {
                done &= isDone;
                if (isDone)
                {
                    progress += step;
                }
            }
            if (done)
            {
                return 1f;
            }
            return progress;
        }

        /// <summary>
        /// True once more than five seconds have passed since the last applied or read chunk.
        /// </summary>
        public bool TimedOut()
        {
            return Time.time > lastAction + 5f;
        }
    }
}
