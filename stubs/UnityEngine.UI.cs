// Stand-in for Unity's UI (namespace UnityEngine.UI): not the real thing, only the members that
// src/ calls, as plain values.
namespace UnityEngine.UI {
    public class Text : Component {
        public string text;
    }

    public class RawImage : Component {
        public Texture texture;
    }
}
