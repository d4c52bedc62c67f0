// Stand-ins for the engine's UI library (UnityEngine.UI) and TextMesh Pro (TMPro): the text component
// the key hints are made of, and the layout group base that the plug-in looks for on a hint group.
using UnityEngine;

namespace UnityEngine.UI
{
    // Arranges its children itself; no object in the stand-in game carries one.
    public abstract class LayoutGroup : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public float fontSize = 18f;
        public bool enableWordWrapping = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }
}
