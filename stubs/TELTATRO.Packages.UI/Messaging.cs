// Stand-in for the maker's package TELTATRO.Messaging.Core (not served by any registry): the
// message publisher contract and a publisher that delivers each message over HTTP.
using System.Text;
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.Messaging.Core.Workflow
{
    /// <summary>
    /// The answer of the receiving end to an enqueued message.
    /// </summary>
    public class EnqueueTaskResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}

namespace TELTATRO.Messaging.Core.ServiceBus
{
    /// <summary>
    /// Enqueues messages of one type on a channel.
    /// </summary>
    public interface IMessagePublisher<T>
    {
        string MessageExchangePublishersChannelName { get; }

        Task<EnqueueTaskResponse> EnqueueMessage(T messageBody, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);

        Task<EnqueueTaskResponse> EnqueueMessage(IList<T> messageBodies, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);

        Task<EnqueueTaskResponse> EnqueueMessage(T messageBody, DateTime? scheduledEnqueueTimeUtc, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);
    }

    /// <summary>
    /// Posts each message, serialized as JSON, to the address of the receiving service. A failed
    /// post throws.
    /// </summary>
    public class HttpMessagePublisher<T> : IMessagePublisher<T>
    {
        private readonly string _address;
        private readonly HttpClient _httpClient;

        public HttpMessagePublisher(string channelName, string address, HttpClient httpClient)
        {
            MessageExchangePublishersChannelName = channelName;
            _address = address;
            _httpClient = httpClient;
        }

        public string MessageExchangePublishersChannelName { get; }

        public async Task<EnqueueTaskResponse> EnqueueMessage(T messageBody, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
        {
            var json = JsonConvert.SerializeObject(messageBody, new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });
            using var response = await _httpClient.PostAsync(_address, new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            return new EnqueueTaskResponse { IsSuccess = true, Message = await response.Content.ReadAsStringAsync() };
        }

        public async Task<EnqueueTaskResponse> EnqueueMessage(IList<T> messageBodies, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
        {
            var response = new EnqueueTaskResponse { IsSuccess = true };
            foreach (var messageBody in messageBodies)
            {
                response = await EnqueueMessage(messageBody, typeNameHandlingOnSerialization);
            }

            return response;
        }

        /// <summary>
        /// The receiving service has no schedule: the message is delivered at once.
        /// </summary>
        public Task<EnqueueTaskResponse> EnqueueMessage(T messageBody, DateTime? scheduledEnqueueTimeUtc, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
            => EnqueueMessage(messageBody, typeNameHandlingOnSerialization);
    }
}
