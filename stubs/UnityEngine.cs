// Stand-in for the Unity engine, which can't be had here: only the members that the plugin and its
// host call. A host runs a frame with GameObject.SendMessage("Update") and destroys a component with
// SendMessage("OnDestroy"); AddComponent runs Awake at once on an active GameObject, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        public static implicit operator bool(Object obj) => obj is not null;
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly List<Component> _notAwake = new List<Component>();
        private bool _active = true;

        public GameObject(string name = "") { this.name = name; }

        /// <summary>The first component of type T, interfaces included, or null.</summary>
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            _components.Add(component);
            if (_active) Call(component, "Awake");
            else _notAwake.Add(component);
            return component;
        }

        /// <summary>An inactive GameObject holds back its components' Awake until it is activated.</summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (!value) return;
            foreach (Component component in _notAwake.ToArray()) Call(component, "Awake");
            _notAwake.Clear();
        }

        /// <summary>Calls the named method, public or not, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in _components.ToArray()) Call(component, methodName);
        }

        private static void Call(Component component, string methodName) =>
            component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, null);
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        /// <summary>Seconds of the current frame; the host sets it.</summary>
        public static float deltaTime = 0.02f;
    }

    public enum KeyCode { None = 0, E = 101, Q = 113 }
}
