/*
 * Sends BoneLib popup notifications with a light-blue title and a white message. Nothing is sent
 * while the ShowNotifications setting is off. A failed send is logged as a warning instead of
 * being thrown, so callers never need their own handling.
 */
using BoneLib.Notifications;
using MelonLoader;
using System;
using UnityEngine;

namespace InvisibleHolsters
{
    public static class NotificationHelper
    {
        public static void Show(string title, string message, NotificationType type = NotificationType.Information, float duration = 2f)
        {
            // Checked before anything is built. This depends on ModConfig.Initialize having run,
            // or the entry is null and throws.
            if (!ModConfig.ShowNotifications.Value) return;

            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText(title, new Color(0.2f, 0.7f, 1f), false),
                    Message = new NotificationText(message, Color.white, false),
                    Type = type,
                    PopupLength = duration,
                    ShowTitleOnPopup = true
                });
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not send BoneLib notification: " + ex.Message);
            }
        }

        /// <summary>
        /// A shorthand that only changes the notification type to Success and keeps the same toggle
        /// check and the same two-second default.
        /// </summary>
        public static void ShowSuccess(string title, string message, float duration = 2f)
        {
            Show(title, message, NotificationType.Success, duration);
        }
    }
}
