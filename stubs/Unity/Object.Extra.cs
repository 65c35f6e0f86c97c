// Stands in for the Unity engine (a host engine that can't be had here): Object.Instantiate, which
// GameSettings calls to copy the render pipeline asset. Kept beside the other stand-in files so that
// they stay as they are; a C# 14 static extension adds the member to the existing Object.
using System.Reflection;

namespace UnityEngine
{
    public static class ObjectExtra
    {
        private static readonly MethodInfo s_clone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        extension(Object)
        {
            /// <summary>A copy named as Unity names one. Shallow: enough for the assets the game
            /// copies, which hold only values.</summary>
            public static T Instantiate<T>(T original) where T : Object
            {
                var copy = (T)s_clone.Invoke(original, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
        }
    }
}
