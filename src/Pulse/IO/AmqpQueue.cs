using System;

namespace Pulse.IO
{
    /// <summary>
    /// A queue on an AMQP broker.
    /// </summary>
    public class AmqpQueue
    {
        public AmqpQueue(string connectionString, string queueName, bool durable, bool autoDelete)
        {
        }

        public void Connect()
        {
            throw new NotImplementedException();
        }

        public void Disconnect()
        {
            throw new NotImplementedException();
        }
    }

    public enum XHaPolicy
    {
        None,
        All
    }

    /// <summary>
    /// Builds the connection string of a RabbitMQ broker.
    /// </summary>
    public class RabbitMQUrlBuilder
    {
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public XHaPolicy XHaPolicy { get; set; }

        public override string ToString()
        {
            throw new NotImplementedException();
        }
    }
}
