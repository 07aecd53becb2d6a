// Stand-in for Box's client library event stream calls (Box.FileSharing.Providers.EventStream).
using Box.FileSharing.Providers.V2;
using Newtonsoft.Json;

namespace Box.FileSharing.Providers.EventStream
{
    /// <summary>A long-poll server: a GET on Url answers once something changed (or asks to reconnect).</summary>
    public class RealtimeServer
    {
        public string Url { get; set; }
        [JsonProperty("retry_timeout")] public int RetryTimeout { get; set; }
    }

    /// <summary>A chunk of the event stream and where the next one starts.</summary>
    public class BoxEventCollection : BoxCollection<Recent>
    {
        [JsonProperty("chunk_size")] public int ChunkSize { get; set; }
        [JsonProperty("next_stream_position")] public string NextStreamPosition { get; set; }
    }

    public static class EventStreamCalls
    {
        /// <summary>OPTIONS 2.0/events: the long-poll servers for the signed-in account.</summary>
        public static IBoxResponse<EventOptions> GetEventOptions(this BoxV2 client) =>
            client.Send<EventOptions>("OPTIONS", "2.0/events");

        /// <summary>GET 2.0/events from a stream position (oldest first).</summary>
        public static IBoxResponse<BoxEventCollection> GetEvents(this BoxV2 client, string streamPosition, int limit) =>
            client.Send<BoxEventCollection>("GET", "2.0/events?stream_type=all&stream_position=" + BoxV2.Escape(streamPosition ?? "0") + "&limit=" + limit);
    }
}
