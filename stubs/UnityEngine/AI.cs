/*
 * Stand-in for the Unity engine's navigation: NavMeshAgent and NavMesh. A stand-in only: there is
 * no path finding. The nav mesh is one box that the game's nav mesh build sets, and an agent
 * stands at its nav position, its object raised by the base offset times its scale.
 */
namespace UnityEngine.AI
{
    /// <summary>Stand-in only: the nav mesh as built, a flag and the x,z area it covers.</summary>
    public static class NavMesh
    {
        public static bool built;
        public static Bounds area;
    }

    public class NavMeshAgent : Behaviour
    {
        public float baseOffset { get; set; }

        /// <summary>
        /// Stand-in only: where the agent stands on the nav mesh; taken from the object's
        /// position when the agent awakes, until set.
        /// </summary>
        public Vector3 navPosition { get; set; }

        /// <summary>Enabled, the nav mesh built, and the nav position's x,z inside its area.</summary>
        public bool isOnNavMesh
        {
            get
            {
                var lo = NavMesh.area.min;
                var hi = NavMesh.area.max;
                return enabled && NavMesh.built && navPosition.x >= lo.x && navPosition.x <= hi.x && navPosition.z >= lo.z && navPosition.z <= hi.z;
            }
        }

        private void Awake()
        {
            navPosition = transform.position - Vector3.up * (baseOffset * transform.lossyScale.y);
        }

        private void Update()
        {
            transform.position = navPosition + Vector3.up * (baseOffset * transform.lossyScale.y);
        }
    }
}
