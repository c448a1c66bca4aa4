// Stand-in for UnityEngine.SceneManagement: src only imports the namespace, so this is the one type it needs.
namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
    }
}
