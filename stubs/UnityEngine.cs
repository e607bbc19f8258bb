// Stand-in for the Unity engine (UnityEngine.dll), which KSP runs on: only the members that the
// plugin, the example and the tests use. It does the engine's part in a component's lifecycle and
// writes log messages to standard output; it renders nothing.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static void Destroy(Object obj)
        {
            CallMessage(obj, "OnDisable");
            CallMessage(obj, "OnDestroy");
        }

        // Unity calls lifecycle methods by name, private ones included.
        internal static void CallMessage(Object obj, string methodName)
        {
            MethodInfo method = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(obj, null);
            }
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            CallMessage(component, "Awake");
            CallMessage(component, "OnEnable");
            CallMessage(component, "Start");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[LOG] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[WRN] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[ERR] " + message);
        }
    }

    public class Camera : Component
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
    }

    public class Light : Component
    {
        public float intensity;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
