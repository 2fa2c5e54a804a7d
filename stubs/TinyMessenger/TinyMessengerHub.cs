// Stand-in for TinyMessenger: a hub that hands each published message to its type's subscribers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TinyMessenger
{
    public interface ITinyMessage
    {
    }

    public sealed class TinyMessageSubscriptionToken
    {
    }

    public class TinyMessengerHub
    {
        private readonly List<Delegate> subscribers = new List<Delegate>();

        public TinyMessageSubscriptionToken Subscribe<T>(Action<T> deliveryAction) where T : class, ITinyMessage
        {
            lock (subscribers) subscribers.Add(deliveryAction);
            return new TinyMessageSubscriptionToken();
        }

        /// <summary>Calls every subscriber of T at once, on this thread, in subscription order.</summary>
        public void Publish<T>(T message) where T : class, ITinyMessage
        {
            Action<T>[] targets;
            lock (subscribers) targets = subscribers.OfType<Action<T>>().ToArray();
            foreach (Action<T> deliver in targets) deliver(message);
        }
    }
}
