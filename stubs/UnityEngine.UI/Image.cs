// Stand-in for the Unity engine's UI module, which these machines don't have: an image that keeps
// what it is given and draws nothing.
namespace UnityEngine.UI;

// A behaviour, as the engine's UI images are, so that GetComponent<Behaviour>() finds it.
public class Image : MonoBehaviour
{
    public Sprite sprite { get; set; }

    public Color color { get; set; } = new(1f, 1f, 1f, 1f);

    public bool raycastTarget { get; set; } = true;
}
