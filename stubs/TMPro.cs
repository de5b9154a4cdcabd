// Stand-in for TextMesh Pro: a UI text that holds its string.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text;
    }
}
