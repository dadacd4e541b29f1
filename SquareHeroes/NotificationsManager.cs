using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Velrovia.Util;
using Velrovia;
using SquareHeroes.Menu;


namespace SquareHeroes
{
    // Displays notifications - in particular, notifications about profile save success (and failure)
    public class NotificationsManager
    {
        const float NOTICATION_DISPLAY_TIME = 2.5f;
        private NotificationScreen notificationScreen;
        private float currentNotificationDisplayTime;
        private Queue<string> notifications;

        public NotificationsManager(NotificationScreen notificationScreen)
        {
            this.notificationScreen = notificationScreen;
            this.notifications = new Queue<string>();
        }

        /// <summary>
        /// Shows the next queued message and restarts its timer; with an empty queue the screen is
        /// cleared and hidden.
        /// </summary>
        private void Next()
        {
            if (notifications.Count > 0)
            {
                notificationScreen.TextValue = notifications.Dequeue();
                currentNotificationDisplayTime = NOTICATION_DISPLAY_TIME;
                if (!notificationScreen.IsActivated)
                {
                    notificationScreen.Activate();
                    notificationScreen.BringToFront();
                }
            }
            else
            {
                notificationScreen.TextValue = string.Empty;
                notificationScreen.Deactivate();
            }
        }

        public void Notify(string txt)
        {
            notifications.Enqueue(txt);
            // A screen that is not yet initialized is not activated here; Update shows the queued
            // message later.
            if (notificationScreen.IsInitialized && !notificationScreen.IsActivated)
                Next();
        }
        public void Update(float dt)
        {
            if (notificationScreen.IsActivated)
            {
                // While more messages are waiting, time runs twice as fast, so each one shows for
                // 1.25 s instead of 2.5 s.
                if (notifications.Count > 0)
                    currentNotificationDisplayTime -= dt * 2;
                else
                    currentNotificationDisplayTime -= dt;

                if (currentNotificationDisplayTime <= 0)
                    Next();
            }
            else
            {
                // Picks up messages that were queued before the screen could be shown.
                if (notifications.Count > 0)
                    Next();
            }

        }



    }
}
