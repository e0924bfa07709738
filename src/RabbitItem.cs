/*
 * Holds one set of RabbitMQ settings: broker login and virtual host, exchange with its routing and
 * binding keys, queue name and delivery flags. RabbitMQClient.GetConfig builds one per key.
 */
using System;

namespace SVNLib
{
    [Serializable]
    public class RabbitItem
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string VirtualHost { get; set; }
        public string ExchangeName { get; set; }
        public string ExchangeType { get; set; }
        public string RoutingKey { get; set; }
        public string BindingKey { get; set; }
        public string QueueName { get; set; }
        public bool Durable { get; set; }
        public bool Ack { get; set; }
        public ushort PrefetchCount { get; set; }
    }
}
