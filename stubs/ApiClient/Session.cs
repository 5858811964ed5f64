// Stand-in for the market-data API client library, which no registry serves: the session side.
// It holds only the members that src/ calls and talks JSON lines over TCP to the stand-in server
// in stubs/ApiServer (see shared/stand-ins.md for the wire).
namespace Bloomberglp.Blpapi
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.Json.Nodes;

    /// <summary>
    /// The address of the API server a <see cref="Session"/> connects to.
    /// </summary>
    public class SessionOptions
    {
        /// <summary>
        /// The name or ip address of the server.
        /// </summary>
        public string ServerHost { get; set; }

        /// <summary>
        /// The port the server listens to.
        /// </summary>
        public int ServerPort { get; set; }
    }

    /// <summary>
    /// An opaque identifier of a request.
    /// </summary>
    public class CorrelationID
    {
    }

    /// <summary>
    /// A connection to the API server.
    /// </summary>
    public class Session
    {
        private readonly SessionOptions options;

        private TcpClient client;

        private StreamReader reader;

        private StreamWriter writer;

        /// <summary>
        /// The operation of the last request sent, given as the type of the messages answering it.
        /// </summary>
        private string operation;

        /// <summary>
        /// Instantiates a session that is not yet connected.
        /// </summary>
        /// <param name="options">The server's address.</param>
        public Session(SessionOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Connects to the server.
        /// </summary>
        /// <returns>False when nothing listens at the configured host and port.</returns>
        public bool Start()
        {
            try
            {
                this.client = new TcpClient(this.options.ServerHost, this.options.ServerPort);
            }
            catch (SocketException)
            {
                return false;
            }

            var utf8 = new UTF8Encoding(false);
            this.reader = new StreamReader(this.client.GetStream(), utf8);
            this.writer = new StreamWriter(this.client.GetStream(), utf8) { AutoFlush = true };
            return true;
        }

        /// <summary>
        /// Asks the server to open a service.
        /// </summary>
        /// <param name="name">The service name.</param>
        /// <returns>The server's answer.</returns>
        public bool OpenService(string name)
        {
            this.Send(new JsonObject { ["openService"] = name });
            JsonNode answer = this.Receive();
            return answer != null && (bool)answer["opened"];
        }

        /// <summary>
        /// Gives an opened service.
        /// </summary>
        /// <param name="name">The service name.</param>
        public Service GetService(string name)
        {
            return new Service(name);
        }

        /// <summary>
        /// Sends a request; its answer comes through <see cref="Session.NextEvent"/>.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="correlationId">The request's identifier.</param>
        public void SendRequest(Request request, CorrelationID correlationId)
        {
            this.operation = request.Operation;
            this.Send(request.ToJson());
        }

        /// <summary>
        /// Blocks for the server's next event.
        /// </summary>
        /// <returns>The event, or a SESSION_STATUS event holding a SessionTerminated message once the connection is closed.</returns>
        public Event NextEvent()
        {
            JsonNode line = this.Receive();
            if (line == null)
            {
                var terminated = new Message(new Name("SessionTerminated"), new JsonObject());
                return new Event(Event.EventType.SESSION_STATUS, new[] { terminated });
            }

            var type = Enum.Parse<Event.EventType>((string)line["type"]);
            Message[] messages = line["messages"].AsArray()
                                                 .Select(m => new Message(new Name(this.operation), m.AsObject()))
                                                 .ToArray();
            return new Event(type, messages);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Stop()
        {
            this.client?.Dispose();
        }

        private void Send(JsonNode node)
        {
            this.writer.WriteLine(node.ToJsonString());
        }

        /// <summary>
        /// Reads the server's next line.
        /// </summary>
        /// <returns>The line's JSON, or null once the connection is closed.</returns>
        private JsonNode Receive()
        {
            try
            {
                string line = this.reader.ReadLine();
                return line == null ? null : JsonNode.Parse(line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A service of the API server.
    /// </summary>
    public class Service
    {
        private readonly string name;

        internal Service(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Creates a request for one of the service's operations.
        /// </summary>
        /// <param name="operation">The operation's name.</param>
        public Request CreateRequest(string operation)
        {
            return new Request(this.name, operation);
        }
    }

    /// <summary>
    /// A request to a service, its elements set through <see cref="Request.GetElement(string)"/>.
    /// </summary>
    public class Request
    {
        private readonly string serviceName;

        private readonly JsonObject elements = new JsonObject();

        internal Request(string serviceName, string operation)
        {
            this.serviceName = serviceName;
            this.Operation = operation;
        }

        internal string Operation { get; }

        /// <summary>
        /// Gives one of the request's elements, to be set.
        /// </summary>
        /// <param name="name">The element's name.</param>
        public Element GetElement(string name)
        {
            return new Element(this.elements, name);
        }

        internal JsonObject ToJson()
        {
            return new JsonObject
            {
                ["service"] = this.serviceName,
                ["request"] = this.Operation,
                ["elements"] = this.elements.DeepClone()
            };
        }
    }
}
