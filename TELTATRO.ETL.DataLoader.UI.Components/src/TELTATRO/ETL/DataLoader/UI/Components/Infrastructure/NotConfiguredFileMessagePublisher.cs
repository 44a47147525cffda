/*
 * Backs the file-enqueue publisher contract when no message bus is set up. The constructor stores
 * a channel name and the name of the missing setting. Each of the three enqueue overloads (single
 * message, batch and scheduled) throws the exception that one helper builds. The publisher never
 * sends anything, so a missing bus surfaces only when a caller first tries to enqueue a file.
 */
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.Workflow;
using Newtonsoft.Json;

namespace TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;

/// <summary>
/// Stands in for a message publisher when no message bus is configured.
/// Every enqueue attempt throws, naming the setting that is missing.
/// </summary>
internal sealed class NotConfiguredFileMessagePublisher : IMessagePublisher<EnqueueFile>
{
    private readonly string _missingSetting;

    public NotConfiguredFileMessagePublisher(string channelName, string missingSetting)
    {
        MessageExchangePublishersChannelName = channelName;
        _missingSetting = missingSetting;
    }

    /// <summary>
    /// Returns the channel name passed to the constructor, even though nothing is ever published on
    /// it.
    /// </summary>
    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    /// The serialization setting is ignored because the call throws before any message is built.
    /// </summary>
    public Task<EnqueueTaskResponse> EnqueueMessage(
        EnqueueFile messageBody,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All) => throw NotConfigured();

    public Task<EnqueueTaskResponse> EnqueueMessage(
        IList<EnqueueFile> messageBodies,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All) => throw NotConfigured();

    public Task<EnqueueTaskResponse> EnqueueMessage(
        EnqueueFile messageBody,
        DateTime? scheduledEnqueueTimeUtc,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All) => throw NotConfigured();

    /// <summary>
    /// Builds a new exception on every call, so each failed enqueue gets its own instance.
    /// </summary>
    private InvalidOperationException NotConfigured()
    {
        return new InvalidOperationException(
            $"No message bus is configured for the DataLoader Blick; set {_missingSetting} so uploaded files can be enqueued for processing.");
    }
}
