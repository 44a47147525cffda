// Stand-in for the maker's package TELTATRO.CQRS.Core (not served by any registry): the command,
// event and entity base types the loader derives from.
using System;

namespace TELTATRO.CQRS.Core
{
    /// <summary>
    /// What commands and events share: their own ID, the aggregate they belong to and who made them.
    /// </summary>
    public abstract class DomainMessage
    {
        public Guid ID { get; set; }
        public Guid AggregateID { get; set; }
        public string CreatedBy { get; set; }
    }
}

namespace TELTATRO.CQRS.Core.Base
{
    /// <summary>
    /// A request to an aggregate, routed by its type to the one handler registered for it.
    /// </summary>
    public abstract class DomainCommand : DomainMessage
    {
    }

    /// <summary>
    /// Something that happened to an aggregate; stored, applied and handed to subscribers.
    /// </summary>
    public abstract class DomainEvent : DomainMessage
    {
        public DateTime Created { get; set; }
    }

    /// <summary>
    /// An entity identified by its ID.
    /// </summary>
    public abstract class EntityBase
    {
        /// <summary>
        /// Nothing is committed through this stand-in, so the cancellation flag is not kept.
        /// </summary>
        protected EntityBase(Guid id, bool ignoreCancellationOnCommit)
        {
            ID = id;
        }

        public Guid ID { get; set; }
    }

    /// <summary>
    /// An event-sourced aggregate: its state is rebuilt by applying its stored events in order.
    /// </summary>
    public abstract class Aggregate
    {
        public Guid AggregateID { get; protected set; }

        /// <summary>
        /// Calls the aggregate's IApplyEvent&lt;T&gt;.Apply for each event's own type; an event the
        /// aggregate does not apply is skipped.
        /// </summary>
        public void ApplyEvents(IEnumerable<DomainEvent> events)
        {
            foreach (var domainEvent in events)
            {
                ApplyEvent(domainEvent);
            }
        }

        internal void ApplyEvent(DomainEvent domainEvent)
        {
            var applier = typeof(CQRS.IApplyEvent<>).MakeGenericType(domainEvent.GetType());
            if (applier.IsInstanceOfType(this))
            {
                applier.GetMethod("Apply").Invoke(this, new object[] { domainEvent });
            }
        }
    }
}
