// Stand-in for UnityEngine.ScriptableObject: a plain engine object (settings assets derive from it).
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
