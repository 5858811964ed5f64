// Stand-in for the market-data API client library, which no registry serves: the data side,
// reading what the stand-in server in stubs/ApiServer sends (see shared/stand-ins.md).
namespace Bloomberglp.Blpapi
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Text.Json.Nodes;

    /// <summary>
    /// An event from the server, holding its messages.
    /// </summary>
    public class Event : IEnumerable<Message>
    {
        /// <summary>
        /// The kinds of event.
        /// </summary>
        public enum EventType
        {
            /// <summary>
            /// A part of a request's answer, more follows.
            /// </summary>
            PARTIAL_RESPONSE,
            /// <summary>
            /// The last part of a request's answer.
            /// </summary>
            RESPONSE,
            /// <summary>
            /// A change of the session's state.
            /// </summary>
            SESSION_STATUS,
        }

        private readonly Message[] messages;

        internal Event(EventType type, Message[] messages)
        {
            this.Type = type;
            this.messages = messages;
        }

        /// <summary>
        /// The kind of event.
        /// </summary>
        public EventType Type { get; }

        /// <inheritdoc/>
        public IEnumerator<Message> GetEnumerator()
        {
            return ((IEnumerable<Message>)this.messages).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// A message of an <see cref="Event"/>.
    /// </summary>
    public class Message
    {
        private readonly Element body;

        internal Message(Name messageType, JsonObject body)
        {
            this.MessageType = messageType;
            this.body = new Element(body);
        }

        /// <summary>
        /// The message's type.
        /// </summary>
        public Name MessageType { get; }

        /// <summary>
        /// Tells whether the message holds the named element.
        /// </summary>
        public bool HasElement(Name name)
        {
            return this.body.HasElement(name.ToString());
        }

        /// <summary>
        /// Gives the named element.
        /// </summary>
        /// <exception cref="KeyNotFoundException">When the message has no such element.</exception>
        public Element GetElement(string name)
        {
            return this.body.GetElement(name);
        }
    }

    /// <summary>
    /// An element of a message or a request: a value, an object of named elements or an array.
    /// </summary>
    public class Element
    {
        private readonly JsonNode node;

        /// <summary>
        /// The object that holds this element under <see cref="Element.name"/>, for <see cref="Element.SetValue(string)"/>.
        /// </summary>
        private readonly JsonObject owner;

        private readonly string name;

        internal Element(JsonNode node)
        {
            this.node = node;
        }

        internal Element(JsonObject owner, string name) : this(owner[name])
        {
            this.owner = owner;
            this.name = name;
        }

        /// <summary>
        /// True when the element is an array.
        /// </summary>
        public bool IsArray
        {
            get { return this.node is JsonArray; }
        }

        /// <summary>
        /// An array's length, 1 otherwise.
        /// </summary>
        public int NumValues
        {
            get { return this.node is JsonArray array ? array.Count : 1; }
        }

        /// <summary>
        /// Tells whether the element holds the named element.
        /// </summary>
        public bool HasElement(string name)
        {
            return this.node is JsonObject obj && obj.ContainsKey(name);
        }

        /// <summary>
        /// Gives the named element.
        /// </summary>
        /// <exception cref="KeyNotFoundException">When there is no such element.</exception>
        public Element GetElement(string name)
        {
            if (!this.HasElement(name))
            {
                throw new KeyNotFoundException($"No element '{name}'.");
            }

            return new Element((JsonObject)this.node, name);
        }

        /// <summary>
        /// Gives the named element's value as a string, null for a JSON null.
        /// </summary>
        /// <exception cref="KeyNotFoundException">When there is no such element.</exception>
        public string GetElementAsString(string name)
        {
            return this.GetElement(name).node?.ToString();
        }

        /// <summary>
        /// Gives an array's item.
        /// </summary>
        /// <param name="index">The item's index.</param>
        public Element GetValueAsElement(int index)
        {
            return new Element(this.node.AsArray()[index]);
        }

        /// <summary>
        /// Sets a request's element.
        /// </summary>
        public void SetValue(string value)
        {
            this.owner[this.name] = value;
        }
    }

    /// <summary>
    /// The name of an element or a message type.
    /// </summary>
    public class Name
    {
        private readonly string name;

        /// <summary>
        /// Instantiates a name.
        /// </summary>
        public Name(string name)
        {
            this.name = name;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return this.name;
        }
    }
}
