/*
 * Stand-in for the Unity engine's UI objects: RectTransform, Canvas, Camera and
 * RectTransformUtility, the EventSystem's selection (namespace UnityEngine.EventSystems) and the
 * TextMeshPro input field (namespace TMPro). Nothing is laid out: a RectTransform's position is
 * its centre in screen pixels, y up, as on an overlay canvas.
 */
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        /// <summary>Fills bottom-left, top-left, top-right, bottom-right, from centre, size and scale.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 c = position, s = lossyScale;
            float hx = sizeDelta.x * s.x * 0.5f, hy = sizeDelta.y * s.y * 0.5f;
            corners[0] = new Vector3(c.x - hx, c.y - hy, c.z);
            corners[1] = new Vector3(c.x - hx, c.y + hy, c.z);
            corners[2] = new Vector3(c.x + hx, c.y + hy, c.z);
            corners[3] = new Vector3(c.x + hx, c.y - hy, c.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The topmost Canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// UI positions are already screen pixels here, so any camera gives the point's x and y.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Keeps which object has focus; the newest one to wake is current.</summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void Awake() { current = this; }

        private void OnDestroy()
        {
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }
}
