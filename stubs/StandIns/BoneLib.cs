/*
 * Stand-in for BoneLib: the game hooks that the mod subscribes to (raised by the stand-in game),
 * the local player, notifications printed to the console as
 * "[Notification] TYPE title: message", and a BoneMenu tree of pages, toggles and buttons.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action<Avatar> OnSwitchAvatarPostfix;
        public static event Action<GameObject, Hand> OnGrabObject;
        public static event Action<Grip, Hand> OnGripAttached;

        internal static void LevelLoaded(LevelInfo level) => OnLevelLoaded?.Invoke(level);
        internal static void AvatarSwitched(Avatar avatar) => OnSwitchAvatarPostfix?.Invoke(avatar);
        internal static void ObjectGrabbed(GameObject obj, Hand hand) => OnGrabObject?.Invoke(obj, hand);
        internal static void GripAttached(Grip grip, Hand hand) => OnGripAttached?.Invoke(grip, hand);
    }

    public static class Player
    {
        /// <summary>The local player's rig, set by the game when it spawns one.</summary>
        public static RigManager RigManager { get; internal set; }
    }

    public class LevelInfo { }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Success }

    public class NotificationText
    {
        /// <summary>
        /// Only the text is kept in this stub; BoneLib's NotificationText also keeps the color and
        /// the rich-text flag it is given.
        /// </summary>
        public NotificationText(string text, Color color, bool richText) => Text = text;

        public string Text { get; }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; }
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            Console.WriteLine($"[Notification] {notification.Type} {notification.Title.Text}: {notification.Message.Text}");
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name) => ElementName = name;

        public string ElementName { get; }
    }

    public class Page : Element
    {
        private Page(string name) : base(name) { }

        public static Page Root { get; } = new Page("Root");

        internal readonly List<Element> Elements = new List<Element>();

        /// <summary>
        /// The color argument is dropped by all three create methods in this stub, while BoneMenu
        /// keeps it as the element's color.
        /// </summary>
        public Page CreatePage(string name, Color color) => Add(new Page(name));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, startValue, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class BoolElement : Element
    {
        internal readonly Action<bool> Callback;

        internal BoolElement(string name, bool value, Action<bool> callback) : base(name)
        {
            Value = value;
            Callback = callback;
        }

        /// <summary>Setting it only changes the shown value; pressing the toggle also calls back.</summary>
        public bool Value { get; set; }
    }

    public class FunctionElement : Element
    {
        internal readonly Action Callback;

        internal FunctionElement(string name, Action callback) : base(name) => Callback = callback;
    }
}
