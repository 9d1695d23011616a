/*
 * Checks the JSON that agent payloads become. Events go through JsonConverter.EntityEventConvert;
 * command, reply, state and Aurora payloads go through Json.NET, whose keys differ from the
 * property names. A last test covers the With builder of Entity. Each test compares the output
 * with a literal, so a change to a key name, key order or omitted field fails it.
 */
using System;
using JsonConverter = Agent.Core.Converters.JsonConverter;
using Agent.Core.Data;
using Agent.Core.HardwarePayload;
using Newtonsoft.Json;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    public class AgentCoreTests
    {
        [Fact]
        public void EntityEventConvertWritesTheDeclaredKeysOnly()
        {
            var entityEvent = new EntityEvent { EventType = 5, EventFlag = 1, EventTime = 100, DevType = 22, DevSubType = 3, User = -1, ControllerUid = "UID", PartitionNumber = 4, DeviceID = 9 };
            // ControllerUid, PartitionNumber and DeviceID never reach the JSON, and a User of -1
            // leaves the user key out.
            Assert.Equal("{\"etype\":5,\"eflag\":1,\"tm\":100,\"dtype\":22,\"dsubtype\":3}", JsonConverter.EntityEventConvert(entityEvent));

            entityEvent.User = 7;
            // Any other user value is appended after dsubtype as the last key.
            Assert.EndsWith(",\"user\":7}", JsonConverter.EntityEventConvert(entityEvent));
            // An event with no user assigned has none in its JSON either.
            Assert.Equal("{\"etype\":5,\"eflag\":0,\"tm\":0,\"dtype\":0,\"dsubtype\":0}", JsonConverter.EntityEventConvert(new EntityEvent { EventType = 5 }));
        }

        [Fact]
        public void PayloadsSerializeByTheirAttributes()
        {
            var request = new CommandRequest { RequestId = 1, Command = 2, ObjType = 0, Numbers = new[] { 3 }, DevSubType = new byte[] { 1 }, User = "", ControllerUid = "UID" };
            // User and ControllerUid are left out. The byte array DevSubType goes under params as
            // Base64, as Json.NET writes byte arrays, so the single byte 1 becomes AQ==.
            Assert.Equal("{\"req_id\":1,\"cmd\":2,\"obj_types\":0,\"numbers\":[3],\"params\":\"AQ==\"}", JsonConvert.SerializeObject(request));
            Assert.Equal("{\"req_id\":1,\"err_code\":251}", JsonConvert.SerializeObject(new CommandReply { RequestId = 1, ErrorCode = 251, ControllerUid = "UID" }));

            var state = new EntityState { Id = Guid.NewGuid(), FinalState = "Alarm" };
            state.States["Alarm"] = true;
            // Id is not written, only the state map and the final state.
            Assert.Equal("{\"States\":{\"Alarm\":true},\"FinalState\":\"Alarm\"}", JsonConvert.SerializeObject(state));
            Assert.Equal("{\"Температура\":21.5,\"Primary Battery\":12.0}", JsonConvert.SerializeObject(new Aurora { Temperature = 21.5, MainVoltageTest = 12 }));
        }

        [Fact]
        public void PhysicalParentKeepsASingleParent()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            // The second PhysicalParent call replaces the first parent rather than adding to the
            // list, and a new Entity keeps Number at Entity.NaN.
            var entity = new Entity().With.PhysicalParent(first).With.PhysicalParent(second);
            Assert.Equal(new[] { second }, entity.ParentId["Physical"]);
            Assert.Equal(Entity.NaN, entity.Number);
        }
    }
}
