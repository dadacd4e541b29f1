using System;
using System.Collections.Generic;

namespace Velrovia.Util
{
    /// <summary>
    /// Actions run once, from Update, when their delay in seconds has passed.
    /// </summary>
    public class DelayedActions
    {
        private readonly List<Action> _actions = new List<Action>();
        /// <summary>
        /// Parallel to _actions: the same index is the same entry.
        /// </summary>
        private readonly List<float> _timeLeft = new List<float>();

        public void AddAction(Action action, float seconds)
        {
            _actions.Add(action);
            _timeLeft.Add(seconds);
        }

        public void Update(float dt)
        {
            // Going backwards means RemoveAt skips nothing. Actions added while running land past
            // i and count down from the next Update.
            for (var i = _actions.Count - 1; i >= 0; i--)
            {
                _timeLeft[i] -= dt;
                if (_timeLeft[i] <= 0f)
                {
                    var action = _actions[i];
                    // Removed before Invoke, so an action that throws is not run again.
                    _actions.RemoveAt(i);
                    _timeLeft.RemoveAt(i);
                    action.Invoke();
                }
            }
        }
    }
}
