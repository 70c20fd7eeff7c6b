/*
 * Keeps a list of subscriber objects and delivers each published message to those that implement
 * IHandle of that message's runtime type, calling Handle by reflection.
 */
using System.Collections.Generic;
using System.Linq;

namespace Check.R.Shared
{
    public class EventAggregator
    {
        private readonly List<object> _subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            lock (_subscribers)
            {
                // Subscribing the same object twice is ignored, so it gets each message once.
                if (!_subscribers.Contains(subscriber))
                    _subscribers.Add(subscriber);
            }
        }

        /// <summary>
        /// Calls Handle on every subscriber that implements IHandle of the message's own type,
        /// on the publishing thread.
        /// </summary>
        public void Publish(object message)
        {
            var handlerType = typeof(IHandle<>).MakeGenericType(message.GetType());
            var handle = handlerType.GetMethod("Handle");
            object[] subscribers;

            lock (_subscribers)
            {
                // The matching subscribers are copied under the lock, so the lock is not held
                // while handlers run, and an object added meanwhile gets only later messages.
                subscribers = _subscribers.Where(handlerType.IsInstanceOfType).ToArray();
            }

            foreach (var subscriber in subscribers)
                handle.Invoke(subscriber, new[] { message });
        }
    }
}
