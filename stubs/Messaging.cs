// Stand-in for the Fenvevo framework's messaging service: only the members this library calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Fenvevo.Core.Services.Messaging
{
    public class GlobalEventArgs : EventArgs
    {
        private readonly Hashtable properties;

        public GlobalEventArgs(Hashtable properties)
        {
            this.properties = properties;
        }

        public Hashtable GetProperties()
        {
            return properties;
        }
    }

    public static class EventManagerFactory
    {
        private static readonly EventManager eventManager = new EventManager();

        public static EventManager GetEventManager()
        {
            return eventManager;
        }
    }

    /// <summary>
    /// Events are handled one at a time. RemoveHandler waits for an event being handled, so a
    /// removed handler is not called after it returns.
    /// </summary>
    public class EventManager
    {
        private readonly Dictionary<string, EventHandler<GlobalEventArgs>> handlers =
            new Dictionary<string, EventHandler<GlobalEventArgs>>();

        public void AddHandler(string name, EventHandler<GlobalEventArgs> handler)
        {
            lock (handlers)
            {
                handlers.TryGetValue(name, out var existing);
                handlers[name] = existing + handler;
            }
        }

        public void RemoveHandler(string name, EventHandler<GlobalEventArgs> handler)
        {
            lock (handlers)
            {
                handlers.TryGetValue(name, out var existing);
                handlers[name] = existing - handler;
            }
        }

        public void Raise(string name, object sender, GlobalEventArgs e)
        {
            lock (handlers)
            {
                handlers.TryGetValue(name, out var handler);
                handler?.Invoke(sender, e);
            }
        }
    }
}
