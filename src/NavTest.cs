/*
 * Every frame, steers this object's NavMeshAgent toward the target transform's current position.
 */
using UnityEngine;
using UnityEngine.AI;

public class NavTest : MonoBehaviour
{
    [SerializeField]
    private Transform target;
    
    private NavMeshAgent agent;

    private void Start()
    {
        agent = GetComponent<NavMeshAgent>();

    }

    private void Update()
    {
        agent.SetDestination(target.position);
    }
}
