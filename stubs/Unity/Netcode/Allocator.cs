// Stand-in for Unity.Collections.Allocator: only names a lifetime; the stand-in buffers are managed arrays.
namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}
