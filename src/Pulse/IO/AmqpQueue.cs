using System;
using System.Collections.Generic;
using System.Web;
using RabbitMQ.Client;

namespace Pulse.IO
{
    /// <summary>
    /// A queue on an AMQP broker, named by an amqp:// connection string.
    /// </summary>
    public class AmqpQueue
    {
        readonly string _connectionString, _queueName;
        readonly bool _durable, _autoDelete;
        IConnection _connection;

        public AmqpQueue(string connectionString, string queueName, bool durable, bool autoDelete)
        {
            _connectionString = connectionString;
            _queueName = queueName;
            _durable = durable;
            _autoDelete = autoDelete;
        }

        /// <summary>
        /// Opens a connection and declares the queue; throws when the broker refuses either.
        /// </summary>
        public void Connect()
        {
            var uri = new Uri(_connectionString);
            var arguments = new Dictionary<string, object>();
            string haPolicy = HttpUtility.ParseQueryString(uri.Query)["x-ha-policy"];
            if (haPolicy != null)
                arguments["x-ha-policy"] = haPolicy;
            _connection = new ConnectionFactory { Uri = uri }.CreateConnection();
            using (var channel = _connection.CreateModel())
            {
                channel.QueueDeclare(_queueName, _durable, false, _autoDelete, arguments);
            }
        }

        public void Disconnect()
        {
            _connection.Close();
            _connection.Dispose();
        }
    }

    public enum XHaPolicy
    {
        None,
        All
    }

    /// <summary>
    /// Builds the connection string of a RabbitMQ broker: amqp://[user[:password]@]host/, with
    /// ?x-ha-policy=all when queues are mirrored to all nodes.
    /// </summary>
    public class RabbitMQUrlBuilder
    {
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public XHaPolicy XHaPolicy { get; set; }

        public override string ToString()
        {
            string credentials = Username == null ? ""
                : Uri.EscapeDataString(Username) + (Password == null ? "" : ":" + Uri.EscapeDataString(Password)) + "@";
            return "amqp://" + credentials + Host + "/" + (XHaPolicy == XHaPolicy.All ? "?x-ha-policy=all" : "");
        }
    }
}
