using System;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Adapter")]
    public class EventTests
    {
        private readonly AdapterFixture fixture;

        public EventTests(AdapterFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task SwarmEventManager_SendsTheEventAndItsEndThenDropsIt()
        {
            var manager = fixture.Resolve<ISwarmEventManager>();
            // Kind Utc makes the timestamps serialize with a trailing Z, which the literal
            // fragments below expect.
            var start = new DateTime(2026, 1, 2, 8, 0, 0, DateTimeKind.Utc);

            await manager.ReceiveEvent(new EventDto { GUID = "event-roi", Description = "event zone", NodeID = "node-1", State = State.Occupied, Timestamp = start });

            var code = Stored("event-roi").EventCode;
            Assert.NotNull(code);
            var created = Assert.Single(AdapterFixture.Requests("POST /events/ [{\"EventCode\":null,\"Description\":\"event zone\""));
            // The fragment checks the serialized property order as well as the values, since
            // Contains matches the exact text.
            Assert.Contains("\"Category\":{\"Type\":{\"Id\":1},\"Subtype\":{\"Id\":2}},\"Classification\":{\"Id\":\"3\"},\"StartTime\":{\"Value\":\"2026-01-02T08:00:00Z\"}", created);
            Assert.Contains("\"coordinates\":[9.19,45.4642]", created);
            Assert.Contains("\"EventType\":94", Assert.Single(AdapterFixture.Requests("POST /denm {\"EventId\":\"event-roi\"")));

            await manager.ReceiveEvent(new EventDto { GUID = "event-roi", Description = "event zone", NodeID = "node-1", State = State.Vacant, Timestamp = start.AddMinutes(5) });

            var update = Assert.Single(AdapterFixture.Requests($"[{{\"EventCode\":\"{code}\""));
            // The update keeps the original start and adds the vacant timestamp, five minutes
            // later, as EndTime.
            Assert.Contains("\"StartTime\":{\"Value\":\"2026-01-02T08:00:00Z\"},\"EndTime\":{\"Value\":\"2026-01-02T08:05:00Z\"}", update);
            // The DENM end time is written with milliseconds, unlike the event API's timestamps.
            Assert.Contains("\"EndEventTime\":\"2026-01-02T08:05:00.000Z\"", AdapterFixture.Requests("POST /denm {\"EventId\":\"event-roi\"").Last());
            await manager.SyncEvents();
            // After the end has been sent to both services, SyncEvents removes the row, so Find
            // gives null.
            Assert.Null(Stored("event-roi"));
        }

        [Fact]
        public async Task SwarmEventManager_OpensANewEventWhenAnEndedRegionIsOccupiedAgain()
        {
            var manager = fixture.Resolve<ISwarmEventManager>();
            var start = new DateTime(2026, 1, 2, 9, 0, 0, DateTimeKind.Utc);

            // Sequence at +0, +2, +4 and +6 seconds: occupied opens an event, vacant ends it,
            // occupied opens a second one, and the repeated occupied adds nothing.
            await manager.ReceiveEvent(new EventDto { GUID = "event-again", Description = "event again", NodeID = "node-1", State = State.Occupied, Timestamp = start });
            var first = Stored("event-again").EventCode;
            await manager.ReceiveEvent(new EventDto { GUID = "event-again", Description = "event again", NodeID = "node-1", State = State.Vacant, Timestamp = start.AddSeconds(2) });
            await manager.ReceiveEvent(new EventDto { GUID = "event-again", Description = "event again", NodeID = "node-1", State = State.Occupied, Timestamp = start.AddSeconds(4) });
            await manager.ReceiveEvent(new EventDto { GUID = "event-again", Description = "event again", NodeID = "node-1", State = State.Occupied, Timestamp = start.AddSeconds(6) });

            // The two creations are the +0 and +4 updates; a third would mean the +6 repeat opened
            // another event.
            Assert.Equal(2, AdapterFixture.Requests("POST /events/ [{\"EventCode\":null,\"Description\":\"event again\"").Count);
            // Three DENM posts: the first start, its end, and the second start.
            Assert.Equal(3, AdapterFixture.Requests("POST /denm {\"EventId\":\"event-again\"").Count);
            var stored = Stored("event-again");
            // The row is reused for the new event, so the earlier EndTime is cleared and StartTime
            // moves to +4 s.
            Assert.Null(stored.EndTime);
            Assert.Equal(start.AddSeconds(4), stored.StartTime);
            Assert.NotEqual(first, stored.EventCode);
            Assert.True(stored.IsSent && stored.IsSentDenm);
        }

        [Fact]
        public async Task SyncEvents_DeliversAnEventStoredWhileTheServerWasDown()
        {
            using (var context = new SwarmContext(fixture.Resolve<ISwarmConfig>().SqliteConnectionString))
            {
                // IsSent and IsSentDenm keep their false defaults, as if the server had been down
                // when the row was stored.
                context.SwarmEvents.Add(new SwarmEvent { GUID = "event-late", Description = "event late", NodeID = "node-1", StartTime = DateTime.UtcNow, UpdateTime = DateTime.UtcNow, X = 9.19, Y = 45.46, Type = 1, SubType = 2, Severity = 3, Cause = 94, SubCause = 0 });
                await context.SaveChangesAsync();
            }

            await fixture.Resolve<ISwarmEventManager>().SyncEvents();

            Assert.Single(AdapterFixture.Requests("POST /events/ [{\"EventCode\":null,\"Description\":\"event late\""));
            Assert.Single(AdapterFixture.Requests("POST /denm {\"EventId\":\"event-late\""));
            var stored = Stored("event-late");
            Assert.True(stored.IsSent && stored.IsSentDenm);
        }

        [Fact]
        public async Task SwarmEventManager_SendsNothingForANodeWithoutItem()
        {
            await fixture.Resolve<ISwarmEventManager>().ReceiveEvent(new EventDto { GUID = "event-none", Description = "event nowhere", NodeID = "node-unknown", State = State.Occupied, Timestamp = DateTime.UtcNow });

            // Checking both the description and the GUID covers the event API body and the DENM
            // body.
            Assert.Empty(AdapterFixture.Requests("event nowhere"));
            Assert.Empty(AdapterFixture.Requests("event-none"));
            // The row is still stored, just never marked as sent.
            Assert.False(Stored("event-none").IsSent);
        }

        [Fact]
        public async Task SyncEvents_DropsAnEventTheServerNoLongerHas()
        {
            using (var context = new SwarmContext(fixture.Resolve<ISwarmConfig>().SqliteConnectionString))
            {
                context.SwarmEvents.Add(new SwarmEvent { GUID = "event-gone", Description = "gone", NodeID = "node-1", EventCode = "EVTGONE", IsSent = true, IsSentDenm = true, Type = 1, SubType = 2, Severity = 3 });
                await context.SaveChangesAsync();
            }

            await fixture.Resolve<ISwarmEventManager>().SyncEvents();

            Assert.Null(Stored("event-gone"));
            // Exactly one lookup shows SyncEvents queried the server once before dropping the row.
            Assert.Single(AdapterFixture.Requests("GET /events/EVTGONE"));
        }

        [Fact]
        public void DenmEventManager_TellsWhichAnswersEndTheRetries()
        {
            using var responder = new Responder("http://127.0.0.1:5091/denm/");
            var manager = new DenmEventManager(fixture.Resolve<ISwarmConfig>(), fixture.Resolve<IMapperResolver>(), fixture.Resolve<IJsonSerializer>(), fixture.Resolve<IDependencyResolver>(),
                new DenmRestClientConfig { BaseAddress = "http://127.0.0.1:5091/denm/", Timeout = 5 });
            var swarmEvent = new SwarmEvent { GUID = "event-denm", StartTime = DateTime.UtcNow, Cause = 94, SubCause = 0, X = 9.19, Y = 45.46 };

            // Each tuple is status, body and whether SendEvent reports the send as finished: 201
            // succeeds, 400 with Statustype 3 is final, and 504 with Statustype 4 or 500 with a
            // non-JSON body leave it open for retry.
            foreach (var (status, body, done) in new[] { (201, "", true), (400, "{\"Statustype\":3,\"Message\":\"bad\"}", true), (504, "{\"Statustype\":4}", false), (500, "oops", false) })
            {
                responder.Status = status;
                responder.Body = body;
                Assert.Equal(done, manager.SendEvent(swarmEvent));
            }

            // An event that fails validation is not sent, and not retried.
            Assert.True(manager.SendEvent(new SwarmEvent { GUID = "event-denm" }));
        }

        [Fact]
        public void OmniaEventManager_SendsOnlyWhatTheServerAccepts()
        {
            using var responder = new Responder("http://127.0.0.1:5092/events/");
            var manager = new OmniaEventManager(fixture.Resolve<IMapperResolver>(), new EventRestClient(new EventRestClientConfig { EventsUrl = "http://127.0.0.1:5092/events/" }));
            var swarmEvent = new SwarmEvent { GUID = "event-omnia", Description = "zone", NodeID = "node-1", StartTime = DateTime.UtcNow, Type = 1, SubType = 2, Severity = 3, X = 9.19, Y = 45.46 };

            responder.Body = "[{\"EvtCode\":\"EVT1\",\"EvtTitle\":\"zone\",\"Errors\":[]}]";
            // Both calls get the same scripted answer; a report with no errors counts as sent and
            // carries the server's EvtCode.
            Assert.Equal((true, "EVT1"), (manager.SendEvent(swarmEvent).IsSent, manager.SendEvent(swarmEvent).EventCode));

            responder.Body = "[{\"EvtCode\":\"\",\"Errors\":[\"Unknown category\"]}]";
            // A 2xx answer whose report lists errors still counts as not sent.
            Assert.False(manager.SendEvent(swarmEvent).IsSent);

            responder.Status = 400;
            responder.Body = "invalid event";
            // A 400 answer counts as not sent, whether it comes back as a report or as a
            // ValidationException the manager handles.
            Assert.False(manager.SendEvent(swarmEvent).IsSent);
        }

        private SwarmEvent Stored(string guid)
        {
            // A new context per call reads the row as saved, not an entity tracked by an earlier
            // context; Find gives null when no row has the key, which the tests use to check
            // deletion.
            using var context = new SwarmContext(fixture.Resolve<ISwarmConfig>().SqliteConnectionString);
            return context.SwarmEvents.Find(guid);
        }
    }
}
