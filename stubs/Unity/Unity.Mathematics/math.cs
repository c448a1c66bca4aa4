// Stand-in for the Unity.Mathematics package: src only imports the namespace, so one empty type makes it exist.
namespace Unity.Mathematics
{
#pragma warning disable CS8981 // The package's own name is lower-case.
    public static class math
    {
    }
}
