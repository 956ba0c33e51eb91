// Stand-in for the Unity engine: objects, game objects with components, and the frame loop,
// which calls each live component's Update by name, as the engine does. Nothing is rendered.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public enum HideFlags
{
    HideAndDontSave = 61,
}

public class Object : Il2CppObjectBase
{
    public HideFlags hideFlags { get; set; }

    // No scene is ever unloaded here, so every object already outlives a scene change.
    public static void DontDestroyOnLoad(Object target) { }

    public static void Destroy(Object target)
    {
        if (target is MonoBehaviour behaviour) EngineLoop.Remove(behaviour);
    }
}

public class Component : Object { }

public class MonoBehaviour : Component { }

public sealed class GameObject : Object
{
    public GameObject(string name) { }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
        if (component is MonoBehaviour behaviour) EngineLoop.Live.Add(behaviour);
        return component;
    }
}

/// <summary>The engine's frame: Update on every live behaviour, in the order they were added.</summary>
public static class EngineLoop
{
    internal static readonly List<MonoBehaviour> Live = new();

    public static void RunFrame()
    {
        foreach (MonoBehaviour behaviour in Live.ToArray())
            if (Live.Contains(behaviour)) Call(behaviour, "Update");
    }

    internal static void Remove(MonoBehaviour behaviour)
    {
        if (!Live.Remove(behaviour)) return;
        Call(behaviour, "OnDisable");
        Call(behaviour, "OnDestroy");
    }

    private static void Call(MonoBehaviour behaviour, string message) =>
        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);
}
