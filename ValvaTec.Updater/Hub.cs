using System;
using System.Collections.Generic;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Program messages: any part of the program may ask it to close, and be told that it closes.
    /// </summary>
    public class Hub
    {
        public Channel<CloseProgramRequest> CloseProgram { get; } = new Channel<CloseProgramRequest>();
        public Channel<ClosingProgramNotification> ClosingProgram { get; } = new Channel<ClosingProgramNotification>();

        public class Channel<T>
        {
            private readonly List<Action<T>> _subscribers = new List<Action<T>>();

            public void Subscribe(Action<T> subscriber)
            {
                lock (_subscribers)
                    _subscribers.Add(subscriber);
            }

            /// <summary>
            /// Calls every subscriber on the publishing thread.
            /// </summary>
            public void Publish(T message)
            {
                Action<T>[] subscribers;
                lock (_subscribers)
                    subscribers = _subscribers.ToArray();
                foreach (var subscriber in subscribers)
                    subscriber(message);
            }
        }
    }

    public class CloseProgramRequest
    {
    }

    public class ClosingProgramNotification
    {
    }
}
