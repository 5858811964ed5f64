// Stand-in for the market-data API server, which can't be had here: it serves the one service
// that src/ opens, answering marketInfoRequest and schemaRequest from a JSON data object
// (see shared/stand-ins.md for the wire and the data file).
namespace Stubs.ApiServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.Json.Nodes;
    using System.Threading.Tasks;

    /// <summary>
    /// Listens on 127.0.0.1 and answers each connection, several at once, from its data.
    /// </summary>
    public class StandInServer : IDisposable
    {
        /// <summary>
        /// The only service that opens.
        /// </summary>
        public const string ServiceName = "//blp/ftkitsvc";

        /// <summary>
        /// The data: "marketInfo" by currency code and "schemas" by function name.
        /// </summary>
        private readonly JsonObject data;

        private readonly TcpListener listener;

        /// <summary>
        /// Instantiates a server that is not yet listening.
        /// </summary>
        /// <param name="data">The data to answer from.</param>
        /// <param name="port">The port to listen to, 0 for a free one.</param>
        public StandInServer(JsonObject data, int port)
        {
            this.data = data;
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port listened to, once started.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Starts listening and accepting connections in the background.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            Task.Run(this.AcceptLoop);
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            this.listener.Stop();
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await this.listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => this.Serve(client));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Answers one connection's lines until it closes.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                var utf8 = new UTF8Encoding(false);
                var reader = new StreamReader(client.GetStream(), utf8);
                var writer = new StreamWriter(client.GetStream(), utf8) { AutoFlush = true };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        JsonObject request = JsonNode.Parse(line).AsObject();
                        if (request.ContainsKey("openService"))
                        {
                            writer.WriteLine(new JsonObject { ["opened"] = (string)request["openService"] == ServiceName }.ToJsonString());
                            continue;
                        }

                        // The data's nodes are read and cloned by one connection at a time.
                        lock (this.data)
                        {
                            foreach (JsonObject eventObj in this.Answer(request))
                            {
                                writer.WriteLine(eventObj.ToJsonString());
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Gives the events answering a request, the last one a RESPONSE.
        /// </summary>
        private List<JsonObject> Answer(JsonObject request)
        {
            JsonObject elements = request["elements"] as JsonObject ?? new JsonObject();
            var events = new List<JsonObject>();
            switch ((string)request["request"])
            {
                case "marketInfoRequest":
                    var codes = new List<string> { (string)elements["iso1"] };
                    if (elements.ContainsKey("iso2"))
                    {
                        codes.Add((string)elements["iso2"]);
                    }

                    for (int i = 0; i < codes.Count; i++)
                    {
                        JsonObject message = this.Find("marketInfo", codes[i], "currency code", found => found.AsObject());
                        events.Add(Event(i < codes.Count - 1 ? "PARTIAL_RESPONSE" : "RESPONSE", message));
                    }

                    break;
                case "schemaRequest":
                    events.Add(Event("RESPONSE", this.Find("schemas", (string)elements["functionName"], "function", found => new JsonObject { ["overrideSchema"] = found })));
                    break;
                default:
                    events.Add(Event("RESPONSE", Error($"Unknown request '{request["request"]}'.")));
                    break;
            }

            return events;
        }

        /// <summary>
        /// Makes the message for one entry of a section of the data, or a responseError message when the data lacks it.
        /// </summary>
        private JsonObject Find(string section, string key, string what, Func<JsonNode, JsonObject> toMessage)
        {
            if (key != null && this.data[section] is JsonObject table && table[key] is JsonNode found)
            {
                return toMessage(found.DeepClone());
            }

            return Error($"Unknown {what} '{key}'.");
        }

        private static JsonObject Error(string message)
        {
            return new JsonObject { ["responseError"] = new JsonObject { ["message"] = message } };
        }

        private static JsonObject Event(string type, JsonObject message)
        {
            return new JsonObject { ["type"] = type, ["messages"] = new JsonArray(message) };
        }
    }
}
