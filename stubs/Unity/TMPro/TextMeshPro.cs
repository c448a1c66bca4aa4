// Stand-in for TMPro: src only imports the namespace, so this is the one type it needs.
namespace TMPro
{
    public class TextMeshPro : UnityEngine.MonoBehaviour
    {
    }
}
