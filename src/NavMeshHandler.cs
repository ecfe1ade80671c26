/*
 * Registers a baked NavMeshData asset with the navigation system when the component starts, and
 * offers static helpers that sample positions and calculate paths limited to the areas a
 * navigation group may use. The helpers share a static mask table that is built lazily on first
 * use from the area names, so every later call reuses it. Groups are nested: HUMAN may use HUMAN,
 * SMALL, MEDIUM and LARGE areas, SMALL the last three, MEDIUM the last two, and LARGE only its
 * own.
 */
using UnityEngine;
using UnityEngine.AI;
using System;

[ExecuteInEditMode]
public class NavMeshHandler : MonoBehaviour
{
    [SerializeField]
    private Material meshMaterial;

    [SerializeField]
    private Transform walkableRoot;

    [SerializeField]
    private Transform mapRoot;

    [Serializable]
    public class AreaDefinition
    {
        public string name;
        public float agentRadius;
        public int navArea;
        public float agentHeight = 2.0f;
    }


    [SerializeField]
    private AreaDefinition[] areaDefinitions;

    [SerializeField]
    private float finalAgentRadius = 0.5f;

    [SerializeField]
    private float finalAgentHeight = 2.0f;


    /// <summary>
    /// Baked data added at Start; the instance returned by the navigation system is kept in
    /// navMeshDataInstance.
    /// </summary>
    [SerializeField]
    private NavMeshData navMeshData;
    NavMeshDataInstance navMeshDataInstance;

    static int[] _navGroupMasks;
    /// <summary>
    /// Builds one bit mask per E_NAV_GROUP value on first access, indexed by the value's integer.
    /// Each allowed area index becomes a set bit. For example, if MEDIUM and LARGE were areas 4 and
    /// 5, MEDIUM's mask would be 16 | 32 = 48. A value that matches none of the four cases keeps a
    /// mask of 0.
    /// </summary>
    static int[] navGroupMasks
    {
        get
        {
            if (_navGroupMasks == null)
            {
                _navGroupMasks = new int[Enum.GetValues(typeof(E_NAV_GROUP)).Length];

                for (int i = 0; i < navGroupMasks.Length; i++)
                {
                    switch ((E_NAV_GROUP)i)
                    {
                        case E_NAV_GROUP.HUMAN:
                            _navGroupMasks[i] =
                                (1 << NavMesh.GetAreaFromName("HUMAN")) |
                                (1 << NavMesh.GetAreaFromName("SMALL")) |
                                (1 << NavMesh.GetAreaFromName("MEDIUM")) |
                                (1 << NavMesh.GetAreaFromName("LARGE"));
                            break;
                        case E_NAV_GROUP.SMALL:
                            _navGroupMasks[i] =
                                (1 << NavMesh.GetAreaFromName("SMALL")) |
                                (1 << NavMesh.GetAreaFromName("MEDIUM")) |
                                (1 << NavMesh.GetAreaFromName("LARGE"));
                            break;
                        case E_NAV_GROUP.MEDIUM:
                            _navGroupMasks[i] =
                                (1 << NavMesh.GetAreaFromName("MEDIUM")) |
                                (1 << NavMesh.GetAreaFromName("LARGE"));
                            break;
                        case E_NAV_GROUP.LARGE:
                            _navGroupMasks[i] =
                                (1 << NavMesh.GetAreaFromName("LARGE"));
                            break;
                    }
                }
            }
            return _navGroupMasks;
        }
    }

    /// <summary>
    /// Nothing is registered when no asset is assigned.
    /// </summary>
    void Start()
    {
        if (navMeshData != null)
        {
            navMeshDataInstance = NavMesh.AddNavMeshData(navMeshData);
        }
    }

    /// <summary>
    /// Defaults to the SMALL group, whose mask leaves out HUMAN areas.
    /// </summary>
    public static bool SamplePosition(Vector3 pt, out NavMeshHit hit, float maxDistance, E_NAV_GROUP navGroup = E_NAV_GROUP.SMALL)
    {
        return NavMesh.SamplePosition(pt, out hit, maxDistance, AreaMask(navGroup));
    }

    public static bool CalculatePath(Vector3 source, Vector3 target, E_NAV_GROUP navGroup, NavMeshPath path)
    {
        return NavMesh.CalculatePath(source, target, AreaMask(navGroup), path);
    }

    /// <summary>
    /// Casts the group to an index into the cached table, which builds the table on the first call.
    /// </summary>
    public static int AreaMask(E_NAV_GROUP navGroup)
    {
        return navGroupMasks[(int)navGroup];
    }
}
