// Stand-in for the maker's package TELTATRO.CQRS.Core (not served by any registry): handler and
// subscriber contracts, the event store and the single tenant message dispatcher.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.ReadModel;

namespace TELTATRO.CQRS.Core.CQRS
{
    /// <summary>
    /// Handles one command type by yielding the events it causes.
    /// </summary>
    public interface IHandleCommand<in TCommand> where TCommand : DomainCommand
    {
        IEnumerable<DomainEvent> Handle(TCommand command);
    }

    /// <summary>
    /// Changes an aggregate's state for one event type.
    /// </summary>
    public interface IApplyEvent<in TEvent> where TEvent : DomainEvent
    {
        void Apply(TEvent domainEvent);
    }

    /// <summary>
    /// Routes commands to their handlers and hands the resulting events to subscribers.
    /// </summary>
    public interface IMessageDispatcher
    {
        void ScanInstanceForCommandHandlers(object instance);
        void ScanInstanceForSubscribersPerTenant(object instance, string tenantCode);
        void ClearHandlersAndSubscribers();
        Task SendCommand<TCommand>(TCommand command, string tenantCode) where TCommand : DomainCommand;
    }

    /// <summary>
    /// Loads the aggregate named by a command from its stored events, lets it handle the command,
    /// then stores, applies and publishes each yielded event to the command's tenant's subscribers.
    /// </summary>
    public class SingleTenantMessageDispatcher : IMessageDispatcher
    {
        private readonly IEventStore _eventStore;
        private readonly ConcurrentDictionary<Type, object> _commandHandlers = new();
        private readonly ConcurrentDictionary<(string, Type), List<object>> _subscribers = new();

        /// <summary>
        /// The logger, services and debug flag are taken as the loader hands them in; this stand-in
        /// needs only the event store.
        /// </summary>
        public SingleTenantMessageDispatcher(IEventStore eventStore, IErrorLogger errorLogger,
            IServiceProvider serviceProvider, bool isInDebugMode)
        {
            _eventStore = eventStore;
        }

        public void ScanInstanceForCommandHandlers(object instance)
        {
            foreach (var commandType in ArgumentsOf(instance, typeof(IHandleCommand<>)))
            {
                _commandHandlers[commandType] = instance;
            }
        }

        public void ScanInstanceForSubscribersPerTenant(object instance, string tenantCode)
        {
            foreach (var eventType in ArgumentsOf(instance, typeof(ISubscribeToAsync<>)))
            {
                var subscribers = _subscribers.GetOrAdd((tenantCode, eventType), _ => new List<object>());
                lock (subscribers)
                {
                    subscribers.Add(instance);
                }
            }
        }

        public void ClearHandlersAndSubscribers()
        {
            _commandHandlers.Clear();
            _subscribers.Clear();
        }

        public async Task SendCommand<TCommand>(TCommand command, string tenantCode) where TCommand : DomainCommand
        {
            if (!_commandHandlers.TryGetValue(command.GetType(), out var handler))
            {
                throw new InvalidOperationException($"No handler is registered for {command.GetType().Name}.");
            }

            var aggregate = handler;
            if (handler is Aggregate)
            {
                aggregate = Activator.CreateInstance(handler.GetType());
                if (await _eventStore.AggregateStreamExists(handler.GetType(), command.AggregateID, tenantCode, CancellationToken.None))
                {
                    ((Aggregate)aggregate).ApplyEvents(await _eventStore.FindEvents(handler.GetType(), command.AggregateID, tenantCode, CancellationToken.None));
                }
            }

            var handle = typeof(IHandleCommand<>).MakeGenericType(command.GetType()).GetMethod("Handle");
            var events = (IEnumerable<DomainEvent>)Invoke(handle, aggregate, command);
            foreach (var domainEvent in events)
            {
                await _eventStore.AppendEvent(handler.GetType(), domainEvent, tenantCode, CancellationToken.None);
                (aggregate as Aggregate)?.ApplyEvent(domainEvent);
                await Publish(domainEvent, tenantCode);
            }
        }

        private async Task Publish(DomainEvent domainEvent, string tenantCode)
        {
            if (!_subscribers.TryGetValue((tenantCode, domainEvent.GetType()), out var subscribers))
            {
                return;
            }

            var apply = typeof(ISubscribeToAsync<>).MakeGenericType(domainEvent.GetType()).GetMethod("Apply");
            object[] current;
            lock (subscribers)
            {
                current = subscribers.ToArray();
            }

            foreach (var subscriber in current)
            {
                await (Task)Invoke(apply, subscriber, domainEvent, tenantCode);
            }
        }

        private static object Invoke(MethodInfo method, object target, params object[] arguments)
        {
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        private static IEnumerable<Type> ArgumentsOf(object instance, Type openInterface)
        {
            return instance.GetType().GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == openInterface)
                .Select(i => i.GetGenericArguments()[0]);
        }
    }
}

namespace TELTATRO.CQRS.Core.ReadModel
{
    /// <summary>
    /// Receives every event of one type for the tenant it was subscribed for.
    /// </summary>
    public interface ISubscribeToAsync<in TEvent> where TEvent : DomainEvent
    {
        Task Apply(TEvent domainEvent, string tenantCode);
    }
}

namespace TELTATRO.CQRS.Core.EventStore
{
    /// <summary>
    /// Event streams per tenant and aggregate.
    /// </summary>
    public interface IEventStore
    {
        Task<bool> AggregateStreamExists(Type aggregateType, Guid aggregateID, string tenantCode, CancellationToken cancellationToken);
        Task<IEnumerable<DomainEvent>> FindEvents(Type aggregateType, Guid aggregateID, string tenantCode, CancellationToken cancellationToken);
        Task AppendEvent(Type aggregateType, DomainEvent domainEvent, string tenantCode, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Typed forms of the store's lookups.
    /// </summary>
    public static class EventStoreExtensions
    {
        public static Task<bool> AggregateStreamExists<TAggregate>(this IEventStore eventStore, Guid aggregateID, string tenantCode, CancellationToken cancellationToken) where TAggregate : Aggregate
            => eventStore.AggregateStreamExists(typeof(TAggregate), aggregateID, tenantCode, cancellationToken);

        public static Task<IEnumerable<DomainEvent>> FindEvents<TAggregate>(this IEventStore eventStore, Guid aggregateID, string tenantCode, CancellationToken cancellationToken) where TAggregate : Aggregate
            => eventStore.FindEvents(typeof(TAggregate), aggregateID, tenantCode, cancellationToken);
    }

    /// <summary>
    /// Keeps every stream in memory, in the order its events were appended.
    /// </summary>
    public class InMemoryEventStore : IEventStore
    {
        private readonly ConcurrentDictionary<(string, Type, Guid), List<DomainEvent>> _streams = new();

        public Task<bool> AggregateStreamExists(Type aggregateType, Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
            => Task.FromResult(_streams.ContainsKey((tenantCode, aggregateType, aggregateID)));

        public Task<IEnumerable<DomainEvent>> FindEvents(Type aggregateType, Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
        {
            if (!_streams.TryGetValue((tenantCode, aggregateType, aggregateID), out var stream))
            {
                return Task.FromResult(Enumerable.Empty<DomainEvent>());
            }

            lock (stream)
            {
                return Task.FromResult<IEnumerable<DomainEvent>>(stream.ToList());
            }
        }

        public Task AppendEvent(Type aggregateType, DomainEvent domainEvent, string tenantCode, CancellationToken cancellationToken)
        {
            var stream = _streams.GetOrAdd((tenantCode, aggregateType, domainEvent.AggregateID), _ => new List<DomainEvent>());
            lock (stream)
            {
                stream.Add(domainEvent);
            }

            return Task.CompletedTask;
        }
    }
}
