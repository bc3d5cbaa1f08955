// Stand-in for BoneLib: the local player's rig, hands and controllers (the host names the local rig), the
// level-unload hook, crate spawning, BoneMenu pages with their elements, and notifications.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; private set; }
        public static PhysicsRig PhysicsRig => RigManager is null ? null : RigManager.physicsRig;
        public static Transform Head => PhysicsRig?.m_head;
        public static Hand LeftHand => PhysicsRig?.leftHand;
        public static Hand RightHand => PhysicsRig?.rightHand;
        public static BaseController LeftController => LeftHand?.controller;
        public static BaseController RightController => RightHand?.controller;
        public static bool ControllersExist => LeftController is not null && RightController is not null;

        public static GameObject GetObjectInHand(Hand hand) => hand?.m_CurrentAttachedGO;

        /// <summary>
        /// The game's part: the rig that the local player plays; null when there is none.
        /// </summary>
        public static void SetLocalRig(RigManager rig) => RigManager = rig;
    }

    public static class Hooking
    {
        public static event Action OnLevelUnloaded;

        /// <summary>
        /// The game's part: the level unloads.
        /// </summary>
        public static void UnloadLevel() => OnLevelUnloaded?.Invoke();

        internal static void Clear() => OnLevelUnloaded = null;
    }

    public static class HelperMethods
    {
        /// <summary>
        /// No crate assets here: the spawned object is an empty one named by the barcode.
        /// </summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            var spawned = new GameObject(barcode);
            spawned.transform.position = position;
            spawned.transform.rotation = rotation;
            spawned.transform.localScale = scale;
            spawnAction?.Invoke(spawned);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name) { ElementName = name; }

        public string ElementName { get; }
    }

    public sealed class Page : Element
    {
        public Page(string name) : base(name) { }

        public static Page Root { get; private set; } = new Page("Root");

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name);
            if (createLink) Elements.Add(page);
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            var element = new BoolElement(name, startValue, callback);
            Elements.Add(element);
            return element;
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            var element = new FloatElement(name, startValue, callback);
            Elements.Add(element);
            return element;
        }

        internal static void Clear() => Root = new Page("Root");
    }

    /// <summary>
    /// Setting Value is what the player does on the menu: the element takes it and calls back.
    /// </summary>
    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;
        private T _value;

        protected ValueElement(string name, T value, Action<T> callback) : base(name)
        {
            _value = value;
            _callback = callback;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _callback?.Invoke(value);
            }
        }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, bool value, Action<bool> callback) : base(name, value, callback) { }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        public FloatElement(string name, float value, Action<float> callback) : base(name, value, callback) { }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public string Text;
        public Color Color;
    }

    public class Notification
    {
        public NotificationText Title;
        public NotificationText Message;
        public bool ShowTitleOnPopup;
        public float PopupLength;
        public NotificationType Type;
    }

    public static class Notifier
    {
        /// <summary>
        /// Each notification as it is shown.
        /// </summary>
        public static event Action<Notification> Shown;

        public static void Send(Notification notification) => Shown?.Invoke(notification);
    }
}
