/*
 * Hosted service that, when enabled in config, subscribes to one broker topic and turns each
 * incoming message into measure and event work. Each message is decoded as UTF-8 JSON into a
 * SwarmDto. A crossing-line part is mapped to a MeasureDto and handed first to the measure manager
 * and then to recovery. A region-of-interest part is mapped to an EventDto and passed to the event
 * manager. A message holding both parts goes through both paths, measure first, and every failure
 * is logged and swallowed.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager;
using Braroro.Elvovia.Libs.Serialization;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Tasks
{
    public class TaskMessage : HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly ITaskMessageConfig taskMessageConfig;
        private readonly IJsonSerializer jsonSerializer;
        private readonly IManageRecovery recovery;
        private readonly IManageMeasure manageMeasure;
        private readonly IMapperResolver mapper;
        private readonly ISwarmEventManager swarmEventManager;
        public TaskMessage(IMessageBroker messageBroker, ITaskMessageConfig taskMessageConfig, IJsonSerializer jsonSerializer, IMapperResolver mapper, IManageRecovery recovery, IManageMeasure manageMeasure, ISwarmEventManager swarmEventManager)
        {
            this.recovery = recovery ?? throw new ArgumentNullException(nameof(recovery));
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.taskMessageConfig = taskMessageConfig ?? throw new ArgumentNullException(nameof(taskMessageConfig));
            this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.manageMeasure = manageMeasure ?? throw new ArgumentNullException(nameof(manageMeasure));
            this.swarmEventManager = swarmEventManager ?? throw new ArgumentNullException(nameof(swarmEventManager));
        }

        /// <summary>
        /// Returns at once in every case; after setup, all work happens in MessageReceived as the
        /// broker raises events.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, no handler is attached and no topic is subscribed, so the service
            // stays idle.
            if (taskMessageConfig.Enabled == false)
            {
                Logger.Info("TaskMessage is not enable");
                return Task.CompletedTask;
            }
            // The handler is attached first, so it is already in place when the subscription is
            // made.
            messageBroker.MessageReceived += MessageReceived;
            messageBroker.Subscribe(taskMessageConfig.ReceiveMessageTopic);
            return Task.CompletedTask;
        }

        /// <summary>
        /// An async void event handler that nothing awaits, so it catches every exception itself.
        /// </summary>
        private async void MessageReceived(object sender, MessageEventArgs e)
        {
            // Payloads of any other message type are dropped without logging.
            if (!(e.Message is MessageContainer messageContainer))
            {
                return;
            }

            try
            {
                // Decodes the whole byte array as UTF-8. A null Value throws here and is reported
                // by the catch below.
                string jsonSerialized = Encoding.UTF8.GetString(messageContainer.Value, 0, messageContainer.Value.Length);
                if (String.IsNullOrEmpty(jsonSerialized))
                {
                    Logger.Warn("received a empty message");
                    return;
                }
                SwarmDto swarmDto = jsonSerializer.Deserialize<SwarmDto>(jsonSerialized);
                // Each step catches its own errors, so a failed measure still lets the event part
                // of the same message run.
                await ManageMeasure(swarmDto);
                await ManageEvent(swarmDto);
            }
            catch (Exception ex)
            {
                Logger.Warn("unexpected error when try to convert the JSON message", ex);
            }
        }

        private async Task ManageMeasure(SwarmDto swarmDto)
        {
            try
            {
                if (swarmDto.CrossingLineEvent == null)
                {
                    return;
                }
                MeasureDto measureDto = mapper.Map<MeasureDto>(swarmDto);
                // The measure reaches the measure manager before recovery is awaited. If recovery
                // throws, the manager already holds it and only a warning is logged.
                manageMeasure.Add(measureDto);
                await recovery.Add(measureDto);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error when try to manage measure message", ex);
            }
        }

        private async Task ManageEvent(SwarmDto swarmDto)
        {
            try
            {
                // Messages without a region-of-interest part produce no event.
                if (swarmDto.RegionOfInterestEvent == null)
                {
                    return;
                }
                EventDto eventDto = mapper.Map<EventDto>(swarmDto);
                await swarmEventManager.ReceiveEvent(eventDto);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error when try to manage event message", ex);
            }
        }

    }
}
