/*
 * Sends and consumes JSON messages through RabbitMQ, with each logical key turned into a queue and
 * routing key on the direct exchange "svn" by GetConfig. Connections are cached per host, user and
 * virtual host, and channels per routing key, in static dictionaries. InitChannel reuses an entry
 * while it is open, replaces a closed one, and declares the exchange, queue and binding on every
 * call. Send publishes one message, Receive registers a long-lived consumer, and Get pulls at most
 * one message. Errors from any of them are logged, not thrown. Stop closes the cached channels and
 * then the connections.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SVNLib
{
    public class RabbitMQClient
    {
        private static Dictionary<string, RabbitItem> dicRabbit;
        private static Dictionary<string, IConnection> dicConnection;
        private static Dictionary<string, IModel> dicChannel;
        static RabbitMQClient()
        {
            dicRabbit = new Dictionary<string, RabbitItem>();
            dicConnection = new Dictionary<string, IConnection>();
            dicChannel = new Dictionary<string, IModel>();
        }

        private static IModel InitChannel(RabbitItem config)
        {
            // The cache key is the three values joined with no separator.
            string key = config.HostName + config.UserName + config.VirtualHost;
            IConnection connection;
            // The check runs under the lock: a closed connection is dropped and reopened, and only
            // one thread creates it.
            lock (dicConnection)
            {
                // A cached connection that has closed is removed and disposed so a fresh one is
                // created below under the same lock.
                if (dicConnection.TryGetValue(key, out connection) && !connection.IsOpen)
                {
                    dicConnection.Remove(key);
                    connection.Dispose();
                    connection = null;
                }
                if (connection == null)
                {
                    // HostName may list several brokers separated by commas; each one is offered
                    // to the client as a candidate endpoint.
                    List<string> hostNameArray = config.HostName.Split(',').ToList();
                    var factory = new ConnectionFactory
                    {
                        UserName = config.UserName,
                        Password = config.Password,
                    };
                    if (!string.IsNullOrEmpty(config.VirtualHost))
                        factory.VirtualHost = config.VirtualHost;
                    // AppConfig.rabbitmqName is passed as the client-provided connection name.
                    connection = factory.CreateConnection(hostNameArray, AppConfig.rabbitmqName);
                    dicConnection[key] = connection;
                }
            }
            IModel channel;
            lock (dicChannel)
            {
                // Channels are shared by routing key. Every caller with the same key gets the same
                // channel while it stays open, and a closed one is replaced.
                if (dicChannel.TryGetValue(config.RoutingKey, out channel) && !channel.IsOpen)
                {
                    dicChannel.Remove(config.RoutingKey);
                    channel.Dispose();
                    channel = null;
                }
                if (channel == null)
                {
                    channel = connection.CreateModel();
                    dicChannel[config.RoutingKey] = channel;
                }
            }
            // Redeclaring with the same arguments has no effect. An existing exchange or queue
            // declared with a different durable flag makes the broker reject the declare, and that
            // exception reaches the caller's catch.
            channel.ExchangeDeclare(config.ExchangeName, config.ExchangeType, config.Durable, false, null);
            channel.QueueDeclare(config.QueueName, config.Durable, false, false, null);
            channel.QueueBind(config.QueueName, config.ExchangeName, config.BindingKey, null);
            return channel;
        }

        /// <summary>
        /// An empty key gives a null config, so nothing is sent. A failure is only logged, so
        /// callers cannot tell whether the message went out.
        /// </summary>
        public static void Send(string key, object data, IDictionary<string, object> headers = null)
        {
            try
            {
                var config = GetConfig(key);
                if (config != null)
                {
                    var channel = InitChannel(config);
                    JsonValueConverter converter = new JsonValueConverter();
                    long resultSize;
                    var buffer = converter.SerializeCore(data, out resultSize);
                    var props = channel.CreateBasicProperties();
                    // Persistence follows Durable, which GetConfig sets to false, so messages are
                    // published non-persistent.
                    props.Persistent = config.Durable;
                    if (headers != null) props.Headers = headers;
                    channel.BasicPublish(config.ExchangeName, config.RoutingKey, props, buffer);
                }
            }
            catch (Exception e)
            {
                Utility.WriteLogTxt(e.Message + e.StackTrace);
            }
        }
        public static void Receive<T>( string key, Func<T, bool> func)
        {
            Receive<T>(key, (t, dic) => func(t));
        }
        public static void Receive<T>( string key, Func<T, IDictionary<string, object>, bool> func)
        {
            try
            {
                var config = GetConfig(key);
                if (config != null)
                {
                    var converter = new JsonValueConverter();
                    var channel = InitChannel(config);
                    // A prefetch of 0 means no limit, so BasicQos is only called for a positive
                    // value.
                    if (config.PrefetchCount > 0)
                        channel.BasicQos(0, config.PrefetchCount, false);
                    var consumer = new EventingBasicConsumer(channel);
                    // This handler runs later on the client's delivery thread. The surrounding try
                    // covers only the setup, so an exception thrown in here is not caught by it,
                    // and the message is left neither acked nor nacked.
                    consumer.Received += (model, ea) =>
                    {
                        // The body is copied out because the delivery buffer is only valid during
                        // this callback.
                        byte[] body = ea.Body.ToArray();
                        var headers = ea.BasicProperties.Headers;
                        var t = converter.DeserializeCore(typeof(T), body);
                        var success = func((T)t, headers);
                        // With manual acks, a false result nacks with requeue set, so the broker
                        // puts the message back and may deliver it again.
                        if (config.Ack)
                        {
                            if (success)
                                channel.BasicAck(ea.DeliveryTag, false);
                            else
                                channel.BasicNack(ea.DeliveryTag, false, true);
                        }
                    };
                    // autoAck is the inverse of config.Ack. The call returns at once, and the
                    // consumer stays attached to the cached channel until the channel closes.
                    channel.BasicConsume(config.QueueName, !config.Ack, consumer);
                }
            }
            catch (Exception e)
            {
                Utility.WriteLogTxt(e.Message + e.StackTrace);
            }
        }
        public static void Get<T>(string key, Func<T, bool> func)
        {
            Get<T>(key, (t, dic) => func(t));
        }
        public static void Get<T>(string key, Func<T, IDictionary<string, object>, bool> func)
        {
            try
            {
               var config = GetConfig(key);
                if (config != null)
                {
                    var converter = new JsonValueConverter();
                    var channel = InitChannel(config);
                    if (config.PrefetchCount > 0)
                        channel.BasicQos(0, config.PrefetchCount, false);
                    // BasicGet returns null when the queue is empty, and then func is not called.
                    var result = channel.BasicGet(config.QueueName, !config.Ack);
                    if (result != null)
                    {
                        byte[] body = result.Body.ToArray();
                        var headers = result.BasicProperties.Headers;
                        var t = converter.DeserializeCore(typeof(T), body);
                        var success = func((T)t, headers);
                        if (config.Ack)
                        {
                            if (success)
                                channel.BasicAck(result.DeliveryTag, false);
                            else
                                channel.BasicNack(result.DeliveryTag, false, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utility.WriteLogTxt(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// A new config is built on every call. The key serves as queue name, routing key and
        /// binding key, so each key gets its own queue on the "svn" exchange.
        /// </summary>
        private static RabbitItem GetConfig(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return  new RabbitItem
            {
                Ack = true,
                BindingKey = key,
                Durable = false,
                ExchangeName = "svn",
                ExchangeType = "direct",
                HostName = string.IsNullOrEmpty(AppConfig.hostName) ? "203.0.113.49" : AppConfig.hostName,
                Password = "<password>",
                PrefetchCount = 0,
                QueueName = key,
                RoutingKey = key,
                UserName = "svn",
                VirtualHost = "svnrelease"
            };
        }

        /// <summary>
        /// Channels are closed before their connections, with a short pause between the two passes.
        /// The dictionaries are not cleared, but InitChannel replaces closed entries on the next
        /// use, since they report IsOpen as false.
        /// </summary>
        public static void Stop()
        {
            foreach (RabbitMQ.Client.IModel item in dicChannel.Values)
            {
                if (item.IsOpen)
                {
                    item.Close();
                    item.Dispose();
                }
            }
            System.Threading.Thread.Sleep(200);
            foreach (RabbitMQ.Client.IConnection item in dicConnection.Values)
            {
                if (item.IsOpen)
                {
                    item.Close();
                    item.Dispose();
                }
            }
        }
    }
}
