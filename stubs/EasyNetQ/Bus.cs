// Stand-in for the old advanced-bus API of EasyNetQ that the agent calls (the served EasyNetQ
// 8.1.11 has another API): RabbitHutch.CreateBus, IBus.Advanced with QueueDeclare, Consume,
// Publish and QueueDelete, Exchange.GetDefault, MessageProperties, IQueue. It hands each call on
// to RabbitMQ.Client over one connection and channel.
using System;
using System.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using EasyNetQ.Topology;

namespace EasyNetQ.Topology
{
    public interface IQueue
    {
        string Name { get; }
    }

    public interface IExchange
    {
        string Name { get; }
    }

    public sealed class Exchange : IExchange
    {
        private Exchange(string name) => Name = name;

        public string Name { get; }

        /// <summary>The default exchange: the routing key is the name of the queue.</summary>
        public static IExchange GetDefault() => new Exchange(string.Empty);
    }

    internal sealed class Queue : IQueue
    {
        public Queue(string name) => Name = name;

        public string Name { get; }
    }
}

namespace EasyNetQ
{
    public class MessageProperties
    {
        public string CorrelationId { get; set; }

        public string ReplyTo { get; set; }
    }

    public class MessageReceivedInfo
    {
        public string Queue { get; set; }

        public ulong DeliveryTag { get; set; }
    }

    public interface IAdvancedBus
    {
        IQueue QueueDeclare(string name, bool passive = false, bool durable = true, bool autoDelete = false);

        void QueueDelete(IQueue queue);

        IDisposable Consume(IQueue queue, Action<byte[], MessageProperties, MessageReceivedInfo> onMessage);

        void Publish(IExchange exchange, string routingKey, bool mandatory, MessageProperties properties, byte[] body);
    }

    public interface IBus : IDisposable
    {
        IAdvancedBus Advanced { get; }
    }

    public static class RabbitHutch
    {
        /// <summary>
        /// Connects at once; the connection string is "host=name[:port];username=...;password=...".
        /// </summary>
        public static IBus CreateBus(string connectionString)
        {
            var settings = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2))
                                           .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
            var host = settings.TryGetValue("host", out var h) ? h : "localhost";
            var factory = new ConnectionFactory
            {
                HostName = host.Split(':')[0],
                Port = host.Contains(":") ? int.Parse(host.Split(':')[1]) : AmqpTcpEndpoint.UseDefaultPort,
                UserName = settings.TryGetValue("username", out var u) ? u : "guest",
                Password = settings.TryGetValue("password", out var p) ? p : "guest",
                RequestedConnectionTimeout = TimeSpan.FromSeconds(5)
            };
            // If the broker cannot be reached, CreateConnection throws here and CreateBus fails at
            // once. EasyNetQ instead returns the bus and keeps retrying the connection in the
            // background.
            return new RabbitBus(factory.CreateConnection());
        }
    }

    internal sealed class RabbitBus : IBus, IAdvancedBus
    {
        private readonly IConnection connection;
        private readonly IModel channel;

        public RabbitBus(IConnection connection)
        {
            this.connection = connection;
            channel = connection.CreateModel();
        }

        public IAdvancedBus Advanced => this;

        public IQueue QueueDeclare(string name, bool passive = false, bool durable = true, bool autoDelete = false)
        {
            if (passive)
            {
                channel.QueueDeclarePassive(name);
            }
            else
            {
                channel.QueueDeclare(name, durable, false, autoDelete, null);
            }
            return new Queue(name);
        }

        public void QueueDelete(IQueue queue) => channel.QueueDelete(queue.Name);

        public IDisposable Consume(IQueue queue, Action<byte[], MessageProperties, MessageReceivedInfo> onMessage)
        {
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, delivery) => onMessage(
                delivery.Body.ToArray(),
                new MessageProperties { CorrelationId = delivery.BasicProperties?.CorrelationId, ReplyTo = delivery.BasicProperties?.ReplyTo },
                new MessageReceivedInfo { Queue = queue.Name, DeliveryTag = delivery.DeliveryTag });
            // autoAck is true, so RabbitMQ treats each message as acknowledged on delivery, before
            // onMessage runs. EasyNetQ's advanced bus acknowledges a message only after its
            // handler has run.
            var tag = channel.BasicConsume(queue.Name, true, consumer);
            return new Cancel(() =>
            {
                if (channel.IsOpen) channel.BasicCancel(tag);
            });
        }

        public void Publish(IExchange exchange, string routingKey, bool mandatory, MessageProperties properties, byte[] body)
        {
            var basic = channel.CreateBasicProperties();
            basic.CorrelationId = properties?.CorrelationId;
            basic.ReplyTo = properties?.ReplyTo;
            channel.BasicPublish(exchange.Name, routingKey, mandatory, basic, body);
        }

        public void Dispose()
        {
            channel.Dispose();
            connection.Dispose();
        }

        private sealed class Cancel : IDisposable
        {
            private readonly Action action;

            public Cancel(Action action) => this.action = action;

            public void Dispose() => action();
        }
    }
}
