/*
 * Stand-in for BoneLib, which can't be had here: the local player's look-ups, set by the game's part,
 * and a BoneMenu that keeps its pages and elements so that a caller standing in for the menu can find
 * an element by name and press it by calling its callback, as BoneMenu does.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        /// <summary>The headset's transform.</summary>
        public static Transform Head { get; set; }
        /// <summary>A component on the avatar's GameObject, beside its Animator.</summary>
        public static Component Avatar { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string Name { get; }
        protected Element(string name, Color color) => Name = name;
    }

    /// <summary>A bool, enum or float element.</summary>
    public class ValueElement<T> : Element
    {
        public T Value { get; set; }
        public Action<T> Callback { get; }
        public ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }
    }

    public class FloatElement : ValueElement<float>
    {
        public float Increment { get; set; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, callback)
        {
            Increment = increment;
            MinValue = min;
            MaxValue = max;
        }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => Callback = callback;
    }

    /// <summary>A page is an element of its parent page.</summary>
    public class Page : Element
    {
        public static Page Root { get; } = new("Root", Color.white);
        public List<Element> Elements { get; } = new();

        public Page(string name, Color color) : base(name, color) { }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public ValueElement<bool> CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new ValueElement<bool>(name, color, startValue, callback));
        public ValueElement<Enum> CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(new ValueElement<Enum>(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, min, max, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}
