// Stands in for GalaSoft.MvvmLight.Messaging.Messenger (MvvmLight 5.x): messages are delivered by their exact type
// and token; recipients are held by weak references, so a registration doesn't keep its recipient alive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// MvvmLight's IMessenger also has overloads for derived message types, target types, and
    /// removal by action or by whole recipient; none of them is here.
    /// </summary>
    public interface IMessenger
    {
        void Register<TMessage>(object recipient, Action<TMessage> action);

        void Register<TMessage>(object recipient, object token, Action<TMessage> action);

        void Send<TMessage>(TMessage message);

        void Send<TMessage>(TMessage message, object token);

        void Unregister<TMessage>(object recipient);

        void Unregister<TMessage>(object recipient, object token);
    }

    public class Messenger : IMessenger
    {
        private static readonly object CreationLock = new object();
        private static IMessenger _defaultInstance;

        private readonly object _registerLock = new object();
        private readonly Dictionary<Type, List<Registration>> _recipients = new Dictionary<Type, List<Registration>>();

        public static IMessenger Default
        {
            get
            {
                if (_defaultInstance == null)
                {
                    lock (CreationLock)
                    {
                        if (_defaultInstance == null)
                        {
                            _defaultInstance = new Messenger();
                        }
                    }
                }
                return _defaultInstance;
            }
        }

        public virtual void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            Register(recipient, null, action);
        }

        public virtual void Register<TMessage>(object recipient, object token, Action<TMessage> action)
        {
            lock (_registerLock)
            {
                if (!_recipients.TryGetValue(typeof(TMessage), out var list))
                {
                    list = new List<Registration>();
                    _recipients.Add(typeof(TMessage), list);
                }
                list.Add(new Registration(recipient, token, action));
            }
        }

        public virtual void Send<TMessage>(TMessage message)
        {
            Send(message, null);
        }

        public virtual void Send<TMessage>(TMessage message, object token)
        {
            Registration[] targets;
            lock (_registerLock)
            {
                if (!_recipients.TryGetValue(typeof(TMessage), out var list))
                {
                    return;
                }
                list.RemoveAll(r => !r.IsAlive);
                targets = list.Where(r => Equals(r.Token, token)).ToArray();
            }
            foreach (var registration in targets)
            {
                registration.Execute(message);
            }
        }

        public virtual void Unregister<TMessage>(object recipient)
        {
            Unregister<TMessage>(recipient, null, true);
        }

        /// <summary>
        /// A null token here removes only the recipient's registrations made without a token,
        /// whereas MvvmLight's Messenger takes a null token in Unregister to mean every token.
        /// </summary>
        public virtual void Unregister<TMessage>(object recipient, object token)
        {
            Unregister<TMessage>(recipient, token, false);
        }

        private void Unregister<TMessage>(object recipient, object token, bool anyToken)
        {
            lock (_registerLock)
            {
                if (_recipients.TryGetValue(typeof(TMessage), out var list))
                {
                    list.RemoveAll(r => !r.IsAlive || (r.Recipient == recipient && (anyToken || Equals(r.Token, token))));
                }
            }
        }

        private sealed class Registration
        {
            private readonly WeakReference _recipient;
            private readonly MethodInfo _method;
            private readonly Delegate _action;

            public Registration(object recipient, object token, Delegate action)
            {
                _recipient = new WeakReference(recipient);
                Token = token;
                // A delegate whose target is another object, such as a lambda's closure, is kept
                // strongly here and runs while the recipient lives; MvvmLight's WeakAction holds
                // that closure weakly, so there such a handler stops once the closure is
                // collected.
                if (action.Target != null && ReferenceEquals(action.Target, recipient))
                {
                    // An instance method of the recipient: call it on the recipient while it lives.
                    _method = action.Method;
                }
                else
                {
                    _action = action;
                }
            }

            public object Token { get; }

            public object Recipient => _recipient.Target;

            public bool IsAlive => _recipient.IsAlive;

            public void Execute<TMessage>(TMessage message)
            {
                var recipient = _recipient.Target;
                if (recipient == null)
                {
                    return;
                }
                if (_method != null)
                {
                    try
                    {
                        _method.Invoke(recipient, new object[] { message });
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                }
                else
                {
                    ((Action<TMessage>)_action)(message);
                }
            }
        }
    }
}
