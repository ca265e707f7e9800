using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Tasks;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Utilities;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using Newtonsoft.Json;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share the fixture and do not run in parallel, which the
    /// configuration swaps below rely on.
    /// </summary>
    [Collection("Adapter")]
    public class MeasureTests
    {
        private readonly AdapterFixture fixture;

        public MeasureTests(AdapterFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Runs one recovery tick, as the task's timer does.</summary>
        public class TaskMeasureRecoveryTick : TaskMeasureRecovery
        {
            public TaskMeasureRecoveryTick(IManageRecovery manageRecovery, IManageMeasure manageMeasure, ITaskMeasureRecoveryConfig recoveryConfig, IManageRecoveryMeasure manageRecoveryMeasure)
                : base(manageRecovery, manageMeasure, recoveryConfig, manageRecoveryMeasure)
            {
            }

            /// <summary>
            /// Calls the timer handler directly with a null argument, so a test runs exactly one
            /// recovery pass synchronously.
            /// </summary>
            public void Tick() => OnTimerElapsed(null);
        }

        [Fact]
        public void Composition_ResolvesTheFourTasks()
        {
            var services = fixture.Resolve<IDependencyResolver>().ResolveAll<IHostedService>().Select(s => s.GetType()).ToList();

            // Assert.Equal compares the sequences in order, so this also pins the registration
            // order of the four hosted services.
            Assert.Equal(new[] { typeof(TaskMessage), typeof(TaskMeasureRecovery), typeof(TaskEventRecovery), typeof(TaskMeasure) }, services);
        }

        [Fact]
        public async Task TaskMessage_BuffersAndStoresCrossingLineMeasures()
        {
            var task = fixture.Resolve<IDependencyResolver>().ResolveAll<IHostedService>().OfType<TaskMessage>().Single();
            await task.StartAsync(CancellationToken.None);
            var client = new MqttClientFactory().CreateMqttClient();
            await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build());
            string Message(string line) => $"{{\"node\":{{\"id\":\"intake-node\",\"name\":\"Intake\"}},\"crossingLineEvent\":{{\"lineId\":\"{line}\",\"lineName\":\"intake line\",\"class\":\"Cars\",\"direction\":\"Out\",\"timestamp\":\"{DateTime.UtcNow:O}\"}}}}";
            var recovery = fixture.Resolve<IManageRecovery>();
            // A retained probe reaches the adapter once it has subscribed.
            await client.PublishStringAsync("swarm/events", Message("intake-probe"), retain: true);
            AdapterFixture.WaitFor(() => recovery.SelectMeasuresFrom(DateTime.UtcNow.AddMinutes(1)).Any(m => m.DetectorExsternalId == "intake-probe"));
            // In MQTT, an empty retained payload clears the retained message, so the probe is not
            // delivered again to later subscribers.
            await client.PublishStringAsync("swarm/events", string.Empty, retain: true);

            // Empty and non-JSON payloads are only logged; the messages are handled in order.
            foreach (var payload in new[] { string.Empty, "not json", Message("intake-line") })
            {
                // The empty and non-JSON payloads are published before the valid one, so seeing
                // intake-line arrive shows that the bad payloads did not stop processing.
                await client.PublishStringAsync("swarm/events", payload);
            }

            AdapterFixture.WaitFor(() => recovery.SelectMeasuresFrom(DateTime.UtcNow.AddMinutes(1)).Any(m => m.DetectorExsternalId == "intake-line"));

            var buffered = fixture.Resolve<IManageMeasure>().SelectMeasuresToSend(60).Where(m => m.DetectorExsternalId == "intake-line").ToList();
            // Single shows that one message is buffered exactly once.
            var measure = Assert.Single(buffered);
            // The JSON's node id and name become the detection-unit id and description, and class
            // and direction are copied as given.
            Assert.Equal(("Cars", "Out", "intake-node", "Intake"), (measure.Class, measure.Direction, measure.DetectioUnitExsternalId, measure.DetectioUnitDescription));
            Assert.Single(recovery.SelectMeasuresFrom(DateTime.UtcNow.AddMinutes(1)), m => m.DetectorExsternalId == "intake-line");
        }

        [Fact]
        public void TaskMeasure_PostsCountsPerDetectorAndClassThenStatus()
        {
            var measures = new[] { ("realtime-line-1", "Cars"), ("realtime-line-1", "Cars"), ("realtime-line-1", "Vans"), ("realtime-line-2", "Vans") };
            for (var i = 0; i < measures.Length; i++)
            {
                // Subtracting i milliseconds more each time gives every measure a distinct time
                // already in the past.
                Add(measures[i].Item1, measures[i].Item2, DateTime.UtcNow.AddMilliseconds(-1000 - i));
            }

            ((TaskMeasure)fixture.Resolve<IDependencyResolver>().ResolveAll<IHostedService>().Single(s => s is TaskMeasure)).SendMeasures();

            var recovery = fixture.Resolve<IManageRecovery>();
            // Waiting until the recovery store no longer holds the measures shows that a
            // successful send removes them there too.
            AdapterFixture.WaitFor(() => !recovery.SelectMeasuresFrom(DateTime.UtcNow.AddMinutes(1)).Any(m => m.DetectorExsternalId.StartsWith("realtime-line")));
            Assert.DoesNotContain(fixture.Resolve<IManageMeasure>().SelectMeasuresToSend(60), m => m.DetectorExsternalId.StartsWith("realtime-line"));

            var subSystemId = fixture.Resolve<IManageSubSystem>().GetOrAddSubSystem().SubSystemID;
            var classes = fixture.Resolve<IManageClass>().GetMeasureClasses().ToDictionary(c => c.ProgressID.ToString(), c => c.Description);
            foreach (var (line, total, cars, vans) in new[] { ("realtime-line-1", "3", "2", "1"), ("realtime-line-2", "1", "0", "1") })
            {
                var detector = fixture.Resolve<IDAOAsset>().SelectDetector(line, subSystemId);
                Assert.NotNull(fixture.Resolve<IDAOClass>().SelectDetectorParameter(detector.Id, 100));
                var posts = AdapterFixture.Requests($"/api/detectors/{detector.GUID}/measures")
                    .Select(r => JsonConvert.DeserializeObject<Measurement>(r.Substring(r.IndexOf('{'))).Measures.Single().Sensors).ToList();
                // Each detector gets two posts. One has a single sensor whose VOLUME and COUNT
                // both equal the total. The other has one sensor per class, holding
                // PROGRESSCLASSID and COUNT.
                Assert.Equal(2, posts.Count);
                var volume = posts.Single(s => s.Count == 1).Single().Data;
                Assert.Equal(new[] { total, total }, volume.Where(d => d.Key == "VOLUME" || d.Key == "COUNT").Select(d => d.Value));
                // The PROGRESSCLASSID value is mapped through the stored classes to its
                // description, so the counts can be looked up by class name.
                var perClass = posts.Single(s => s.Count > 1).ToDictionary(s => classes[s.Data.Single(d => d.Key == "PROGRESSCLASSID").Value], s => s.Data.Single(d => d.Key == "COUNT").Value);
                Assert.Equal((cars, vans), (perClass["Cars"], perClass["Vans"]));
                Assert.Contains("\"Value\":\"UP\"", Assert.Single(AdapterFixture.Requests($"/api/detectors/status?guid={detector.GUID}")));
            }
        }

        [Fact]
        public void InsertMeasures_KeepsMeasuresWhosePostFails()
        {
            var config = fixture.Resolve<ISwarmConfig>();
            var endpoint = config.OmniaRestEndpoint;
            var measure = Add("failed-line", "Cars", DateTime.UtcNow.AddSeconds(-1));
            try
            {
                // The post to this endpoint is expected to fail, and the finally block restores
                // the shared endpoint.
                config.OmniaRestEndpoint = "http://127.0.0.1:9/api/";
                // On failure, InsertMeasures returns an empty list.
                Assert.Empty(fixture.Resolve<IManageMeasure>().InsertMeasures(new[] { measure }.ToList()));
            }
            finally
            {
                config.OmniaRestEndpoint = endpoint;
            }

            Assert.Contains(measure, fixture.Resolve<IManageMeasure>().SelectMeasuresToSend(60));
            Assert.Contains(measure, fixture.Resolve<IManageRecovery>().SelectMeasuresFrom(DateTime.UtcNow.AddMinutes(1)));
        }

        [Fact]
        public void ManageStatus_PostsTheFirstStatusAndThenOnlyFlips()
        {
            var manageStatus = fixture.Resolve<IManageStatus>();
            var config = fixture.Resolve<ISwarmConfig>();
            var token = config.OmniaRestToken;
            try
            {
                config.OmniaRestToken = "status-token";
                // For the inputs true, true, false, false and true, the first status is always
                // posted and repeats are skipped, giving UP, DOWN, UP.
                foreach (var isUp in new[] { true, true, false, false, true })
                {
                    manageStatus.InsertOrUpdateDetectorStatus("status-detector", isUp);
                }
            }
            finally
            {
                config.OmniaRestToken = token;
            }

            // Filtering on both guid and token counts only the posts made by this test.
            var posted = AdapterFixture.Requests("status?guid=status-detector&token=status-token").Select(r => r.Contains("\"UP\"") ? "UP" : "DOWN");
            Assert.Equal(new[] { "UP", "DOWN", "UP" }, posted);
        }

        [Fact]
        public void ManageClass_KeepsTheClassesOfEachParameterApart()
        {
            var subSystemId = fixture.Resolve<IManageSubSystem>().GetOrAddSubSystem().SubSystemID;
            var daoClass = fixture.Resolve<IDAOClass>();
            var manageClass = new ManageClass(daoClass);
            manageClass.GetOrAddMeasureClass(100, "Cars", subSystemId);
            manageClass.GetOrAddMeasureClass(100, "Vans", subSystemId);
            // Bikes is stored directly under parameter 200, apart from the Cars and Vans under
            // parameter 100.
            Assert.True(daoClass.InsertMeasureClass(200, "Bikes", 1));

            Assert.Equal(200, manageClass.GetOrAddParameterClass(200, subSystemId).ParameterID);
            // Numbered after the stored class of its own parameter.
            Assert.Equal(2, manageClass.GetOrAddMeasureClass(200, "Trucks", subSystemId).ProgressID);
        }

        [Fact]
        public void TaskMeasureRecovery_PostsOldMeasuresAggregatedPerSlot()
        {
            // With a slot end of 10:00:00, the measures at 09:59:10, 09:59:20 and 09:59:30 fall in
            // the slot ending at 10:00, and 10:00:10 falls in the slot ending at 10:01. That gives
            // volumes 3 and 1.
            var slotEnd = DateTime.UtcNow.AddMinutes(-10).RoundUpDate(60);
            foreach (var seconds in new[] { -50, -40, -30, 10 })
            {
                Add("recovery-line", "Cars", slotEnd.AddSeconds(seconds));
            }

            // The container builds the subclass with the same dependencies as the real task.
            fixture.Resolve<TaskMeasureRecoveryTick>().Tick();

            var detector = fixture.Resolve<IDAOAsset>().SelectDetector("recovery-line", fixture.Resolve<IManageSubSystem>().GetOrAddSubSystem().SubSystemID);
            var volumes = AdapterFixture.Requests($"/api/detectors/{detector.GUID}/measures").Where(r => r.Contains("VOLUME")).Select(r => JsonConvert.DeserializeObject<Measurement>(r.Substring(r.IndexOf('{'))).Measures.Single())
                .ToDictionary(m => m.MeasureTimeUTC, m => m.Sensors.Single().Data.Single(d => d.Key == "VOLUME").Value);
            // Each aggregated post is stamped with its slot's end time in ISO "s" format plus Z.
            Assert.Equal(new[] { ($"{slotEnd:s}Z", "3"), ($"{slotEnd.AddMinutes(1):s}Z", "1") }, volumes.Select(v => (v.Key, v.Value)).OrderBy(v => v.Key));
            Assert.DoesNotContain(fixture.Resolve<IManageRecovery>().SelectMeasuresFrom(DateTime.UtcNow), m => m.DetectorExsternalId == "recovery-line");
        }

        [Fact]
        public void RoundUpDate_RoundsUpToTheSlotEnd()
        {
            // With 300-second slots, 10:07:45 rounds up to 10:10:00, and a time already on a slot
            // end stays where it is.
            Assert.Equal(new DateTime(2024, 1, 1, 10, 10, 0), new DateTime(2024, 1, 1, 10, 7, 45).RoundUpDate(300));
            Assert.Equal(new DateTime(2024, 1, 1, 10, 10, 0), new DateTime(2024, 1, 1, 10, 10, 0).RoundUpDate(300));
        }

        /// <summary>Adds a measure as TaskMessage does: to the buffer, then to the recovery store.</summary>
        private MeasureDto Add(string line, string measureClass, DateTime time)
        {
            // Direction is always In, and the node id and description are derived from the line
            // name, so each line gets its own detection unit.
            var measure = new MeasureDto { Class = measureClass, Direction = "In", MeasurementTime = time, DetectioUnitExsternalId = line + "-node", DetectioUnitDescription = line + " node", DetectorExsternalId = line, DetectorDescription = line };
            fixture.Resolve<IManageMeasure>().Add(measure);
            // The recovery Add is asynchronous and returns whether the store accepted the measure;
            // the test blocks on it.
            Assert.True(fixture.Resolve<IManageRecovery>().Add(measure).GetAwaiter().GetResult());
            return measure;
        }
    }
}
