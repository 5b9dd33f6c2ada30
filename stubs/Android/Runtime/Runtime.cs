// Stand-in for Android.Runtime (the Java peer interface, GeneratedEnum, ResourceIdManager).
namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        // Resource ids of this stand-in are the designer's constants; there is nothing to update.
        public static void UpdateIdValues() { }
    }
}
