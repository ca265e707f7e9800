// Stands in for the maker's message-broker library: a thin MQTTnet client against an MQTT broker such as mosquitto.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using MQTTnet;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class MessageContainer
    {
        public string Topic { get; set; }
        public byte[] Value { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public class MessageEventArgs : EventArgs
    {
        public object Message { get; set; }
    }

    public interface IMessageBroker
    {
        event EventHandler<MessageEventArgs> MessageReceived;
        void Subscribe(string topic);
    }

    public class MessageBrokerConfig
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// Each MQTT payload becomes a MessageContainer whose Value is the payload bytes. The client
    /// connects on the first Subscribe and reconnects, every five seconds, while the broker is away.
    /// </summary>
    public class MqttMessageBroker : IMessageBroker
    {
        private readonly MessageBrokerConfig config;
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
        private readonly List<string> topics = new List<string>();
        private Task connecting;

        public event EventHandler<MessageEventArgs> MessageReceived;

        public MqttMessageBroker(MessageBrokerConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            client.ApplicationMessageReceivedAsync += e =>
            {
                var container = new MessageContainer { Topic = e.ApplicationMessage.Topic, Value = e.ApplicationMessage.Payload.ToArray() };
                MessageReceived?.Invoke(this, new MessageEventArgs { Message = container });
                return Task.CompletedTask;
            };
        }

        public void Subscribe(string topic)
        {
            lock (topics)
            {
                topics.Add(topic);
                connecting ??= Task.Run(KeepConnected);
            }
        }

        private async Task KeepConnected()
        {
            var options = new MqttClientOptionsBuilder().WithTcpServer(config.Host, config.Port).Build();
            while (true)
            {
                if (!client.IsConnected)
                {
                    try
                    {
                        await client.ConnectAsync(options);
                        var subscribe = new MqttClientSubscribeOptionsBuilder();
                        lock (topics)
                        {
                            topics.ForEach(t => subscribe.WithTopicFilter(t));
                        }

                        await client.SubscribeAsync(subscribe.Build());
                        Logger.Info($"Connected to message broker {config.Host}:{config.Port}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Message broker {config.Host}:{config.Port} not reachable", ex);
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseMessageBroker(this IDependencyFactory dependencyFactory)
        {
            return dependencyFactory.RegisterConfig<MessageBrokerConfig, MessageBrokerConfig>()
                .RegisterTypeAsSingleton<IMessageBroker, MqttMessageBroker>();
        }
    }
}
