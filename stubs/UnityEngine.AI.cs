// Stand-in for Unity's navigation: a baked navmesh is a list of boxes, each marked with an area,
// whose names come from the project's ProjectSettings/NavMeshAreas.asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.AI
{
    public class NavMeshData
    {
        internal readonly List<NavMeshBox> boxes = new List<NavMeshBox>();

        public void AddBox(Vector3 min, Vector3 max, int area) { boxes.Add(new NavMeshBox { min = min, max = max, area = area }); }
    }

    internal class NavMeshBox
    {
        internal Vector3 min, max;
        internal int area;

        internal Vector3 center { get { return (min + max) * 0.5f; } }

        internal Vector3 Nearest(Vector3 point) { return Vector3.Min(Vector3.Max(point, min), max); }
        internal bool Contains(Vector3 point) { return (Nearest(point) - point).magnitude == 0; }

        internal bool Touches(NavMeshBox other)
        {
            return min.x <= other.max.x && other.min.x <= max.x && min.y <= other.max.y && other.min.y <= max.y && min.z <= other.max.z && other.min.z <= max.z;
        }
    }

    public struct NavMeshDataInstance { }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public int mask;
        public bool hit;
    }

    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        private static IEnumerable<NavMeshBox> Boxes(int areaMask)
        {
            return Engine.current.Get<List<NavMeshBox>>().Where(b => (areaMask & (1 << b.area)) != 0);
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            Engine.current.Get<List<NavMeshBox>>().AddRange(navMeshData.boxes);
            return new NavMeshDataInstance();
        }

        public static int GetAreaFromName(string areaName)
        {
            return File.ReadLines(Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "NavMeshAreas.asset"))
                .Select(line => line.Trim()).Where(line => line.StartsWith("- name:"))
                .Select(line => line.Substring(7).Trim()).ToList().IndexOf(areaName);
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            foreach (var box in Boxes(areaMask))
            {
                var point = box.Nearest(sourcePosition);
                var distance = (point - sourcePosition).magnitude;
                if (distance <= maxDistance && (!hit.hit || distance < hit.distance))
                {
                    hit = new NavMeshHit { position = point, distance = distance, mask = 1 << box.area, hit = true };
                }
            }
            return hit.hit;
        }

        // Breadth-first from the boxes under the source, through boxes that touch, to one under the target.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            var boxes = Boxes(areaMask).ToList();
            var cameFrom = new Dictionary<NavMeshBox, NavMeshBox>();
            var queue = new Queue<NavMeshBox>(boxes.Where(b => b.Contains(sourcePosition)));
            foreach (var box in queue)
            {
                cameFrom[box] = null;
            }
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            while (queue.Count > 0)
            {
                var box = queue.Dequeue();
                if (box.Contains(targetPosition))
                {
                    // Corners are the source, the center of each box passed and the target, unlike
                    // Unity, whose corners are the turning points of the path along the navmesh.
                    var corners = new List<Vector3> { targetPosition };
                    for (var passed = box; passed != null; passed = cameFrom[passed])
                    {
                        corners.Insert(0, passed.center);
                    }
                    corners.Insert(0, sourcePosition);
                    path.corners = corners.ToArray();
                    path.status = NavMeshPathStatus.PathComplete;
                    return true;
                }
                foreach (var next in boxes.Where(b => !cameFrom.ContainsKey(b) && b.Touches(box)))
                {
                    cameFrom[next] = box;
                    queue.Enqueue(next);
                }
            }
            return false;
        }
    }

    public class NavMeshAgent : MonoBehaviour
    {
        public float speed = 3.5f;
        private Vector3? destination;

        /// <summary>
        /// Always true here, unlike Unity, which returns false when the destination can't be
        /// requested.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        /// <summary>
        /// The agent moves in a straight line at speed toward the destination, ignoring the navmesh
        /// and any path, unlike Unity's agent, which steers along a navmesh path.
        /// </summary>
        private void Update()
        {
            if (destination.HasValue)
            {
                transform.position = Vector3.MoveTowards(transform.position, destination.Value, speed * Time.deltaTime);
            }
        }
    }
}
