/*
 * Runs scan requests against one service process shared by every test in the class through the
 * xUnit class fixture, then reads the CC-ure server's data file to check what the service wrote
 * there: the Journal entry, the person's area and time, and the door's AdmitStatus updates.
 * Because that process and its data file outlive each test, tests that count Journal or Changes
 * rows take the count first and look only at rows added after it, and they read the newest Journal
 * entry with Last. Tests that need other settings, a server that is down or a broken data file
 * start their own Service in a using block. That gives them a separate folder and port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CCUREConnectorService.Tests
{
    /// <summary>POST /api against the running service, read back from the CC-ure stand-in's data file.</summary>
    public class ScanTests : IClassFixture<Service>
    {
        private readonly Service service;

        public ScanTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// The anonymous object's property names become the request's JSON field names when Post
        /// serializes it with JObject.FromObject. The defaults describe a granted entry scan by
        /// user 5000 with badge 12345 at door 7000 into area 6001, timed 2026-12-13T10:00:00.
        /// </summary>
        private static object Scan(int user = 5000, bool granted = true, string notes = "", string badge = "12345", bool muster = false) => new
        {
            notes, door_id = 7000, area_id = 6001, user_id = user, badge_no = badge,
            entry_granted = granted, is_muster = muster, is_entry = true, timestamp = "2026-12-13T10:00:00"
        };

        /// <summary>
        /// Single throws unless exactly one row of that type's list has the ObjectID, so a missing
        /// or duplicated object fails the test here.
        /// </summary>
        private static JToken Object(JObject data, string type, int id) => data[type].Single(o => (int)o["ObjectID"] == id);

        [Fact]
        public void GrantedScanIsJournaledAndMovesThePerson()
        {
            // The shared fixture may already hold Changes rows from other tests, so only the rows
            // past this count belong to this scan.
            int changes = service.Data["Changes"].Count();
            var (status, reply) = service.Post(Scan());

            Assert.Equal(HttpStatusCode.OK, status);
            // The reply is compared as compact JSON text, so the field order Status, Error, Result
            // is part of what is checked.
            Assert.Equal("{\"Status\":\"Activity Added\",\"Error\":\"None\",\"Result\":\"SUCCESS\"}", reply.ToString(Formatting.None));
            JObject data = service.Data;
            JToken entry = data["Journal"].Last;
            Assert.Equal("CardAdmitted", (string)entry["MessageType"]);
            // The expected name joins person 5000's Name from the data file with the posted
            // badge_no 12345.
            Assert.Equal("Jane Doe CardNumber: 12345", (string)entry["PrimaryObjectName"]);
            Assert.Equal(5000, (int)entry["PrimaryObject"]["ObjectID"]);
            Assert.Equal("Front Door", (string)entry["SecondaryObjectName"]);
            Assert.Equal(new[] { "<Direction>InDirection</Direction>" }, entry["MessageItems"].Values<string>());
            Assert.Equal("Area", (string)entry["XmlTags"].Single());
            Assert.Equal("Laboratory", (string)entry["Objects"].Single()["Name"]);
            Assert.Equal("Admit", (string)entry["MessageCodes"]["StateCode"]["Text"]);
            Assert.Equal("Admit", (string)entry["MessageCodes"]["AdmitCode"]["Text"]);
            // Reading back with Kind Unspecified shows the time was written with no zone or offset
            // suffix. A Utc or Local DateTime would have been serialized with one and would read
            // back with that kind.
            Assert.Equal(DateTimeKind.Unspecified, ((DateTime)entry["MessageUTC"]).Kind);
            JToken person = Object(data, "Personnel", 5000);
            Assert.Equal(6001, (int)person["AreaKey"]);
            // The person's AreaKey becomes the scan's area_id 6001, and AreaAccessTime is the
            // posted timestamp unchanged.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), (DateTime)person["AreaAccessTime"]);
            // UpdateObject appends one Changes row for each property it writes. The two new rows
            // therefore show the door first set to Normal and then to OnceAdmit, in that order,
            // and the door is left at OnceAdmit.
            Assert.Equal(new[] { "Normal", "OnceAdmit" }, data["Changes"].Skip(changes).Select(c => (string)c["AdmitStatus"]));
            Assert.Equal("OnceAdmit", (string)Object(data, "Door", 7000)["AdmitStatus"]);
        }

        /// <summary>
        /// Each row pairs a notes text with the RejectCode the rejected scan should be journaled
        /// with. Both inactive phrasings give NotActivited, and "Door held", which matches none of
        /// the other phrases, gives Clearance.
        /// </summary>
        [Theory]
        [InlineData("Deny antipassback", "AreaLockout")]
        [InlineData("Card expired", "Expired")]
        [InlineData("Badge disabled", "Disabled")]
        [InlineData("Lost card", "Lost")]
        [InlineData("Inactive", "NotActivited")]
        [InlineData("Not active yet", "NotActivited")]
        [InlineData("Not at this time", "NotTime")]
        [InlineData("Deny: not in clearance", "Clearance")]
        [InlineData("Invalid facility code", "FacilityCode")]
        [InlineData("Door held", "Clearance")]
        public void RejectedScanTakesItsRejectCodeFromTheNotes(string notes, string rejectCode)
        {
            Assert.Equal(HttpStatusCode.OK, service.Post(Scan(granted: false, notes: notes)).Status);

            JToken entry = service.Data["Journal"].Last;
            Assert.Equal("CardRejected", (string)entry["MessageType"]);
            Assert.Equal("Reject", (string)entry["MessageCodes"]["StateCode"]["Text"]);
            Assert.Equal(rejectCode, (string)entry["MessageCodes"]["RejectCode"]["Text"]);
        }

        [Fact]
        public void UnknownBadgeAtMusterIsAnUnknownCard()
        {
            int changes = service.Data["Changes"].Count();
            // user_id -1 with an unlisted badge at a muster point is journaled with no primary
            // object and the name text "Unknown Badge: 999 for MUSTER ", which includes the
            // trailing space.
            Assert.Equal(HttpStatusCode.OK, service.Post(Scan(user: -1, granted: false, badge: "999", muster: true)).Status);

            JObject data = service.Data;
            JToken entry = data["Journal"].Last;
            Assert.Equal("Unknown Badge: 999 for MUSTER ", (string)entry["PrimaryObjectName"]);
            Assert.Equal(JTokenType.Null, entry["PrimaryObject"].Type);
            Assert.Equal("UnknownCard", (string)entry["MessageCodes"]["RejectCode"]["Text"]);
            // A reject still updates the door, this time to Normal then OnceReject.
            Assert.Equal(new[] { "Normal", "OnceReject" }, data["Changes"].Skip(changes).Select(c => (string)c["AdmitStatus"]));
        }

        /// <summary>
        /// The rows cover four refusals. A header the service does not accept gives
        /// CONNECTION_ERROR. A body without notes gives DATA_ERROR, and its error ends in a
        /// newline. Notes alone give OTHER_ERROR with an ArgumentNullException text for a parameter
        /// named value. A complete body naming door 7999, which the data file does not hold, gives
        /// DATA_ERROR from the failed lookup.
        /// </summary>
        [Theory]
        [InlineData("wrong", "{\"notes\":\"\"}", "CONNECTION_ERROR", "Failed to authenticate.")]
        [InlineData(Service.Header, "{}", "DATA_ERROR", "Invalid activity data.\n")]
        [InlineData(Service.Header, "{\"notes\":\"\"}", "OTHER_ERROR", "Value cannot be null.\nParameter name: value")]
        [InlineData(Service.Header, "{\"notes\":\"\",\"door_id\":7999,\"area_id\":6001,\"user_id\":5000,\"badge_no\":\"1\",\"entry_granted\":true,\"is_muster\":false,\"is_entry\":true,\"timestamp\":\"2026-12-13T10:00:00\"}",
            "DATA_ERROR", "Error in retrieving SoftwareHouse.NextGen.Common.SecurityObjects.Door with ObjectID: 7999.")]
        public void BadRequestIsRefusedWithItsResult(string header, string body, string result, string error)
        {
            int journal = service.Data["Journal"].Count();
            var (status, reply) = service.Post(body, header);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Activity Failed to Add", (string)reply["Status"]);
            Assert.Equal(result, (string)reply["Result"]);
            Assert.Equal(error, (string)reply["Error"]);
            // An unchanged Journal count shows that a refused request journals nothing.
            Assert.Equal(journal, service.Data["Journal"].Count());
        }

        [Fact]
        public void ChuidBadgeWithoutDoorAdmitChanges()
        {
            // This instance has its own settings and its own fresh copy of the data file. An empty
            // Changes list therefore means this scan made no door updates.
            using (var chuid = new Service(new Dictionary<string, string> { ["useCHUIDBadge"] = "true", ["triggerDoorAdmitChanges"] = "false" }))
            {
                Assert.Equal(HttpStatusCode.OK, chuid.Post(Scan(badge: "A&B<1>")).Status);

                JObject data = chuid.Data;
                // With useCHUIDBadge the badge goes into a CHUID message item, XML-escaped: A&B<1>
                // is stored as A&amp;B&lt;1&gt;.
                Assert.Contains("<CHUID><Card>A&amp;B&lt;1&gt;</Card></CHUID>", data["Journal"].Last["MessageItems"].Values<string>());
                Assert.Empty(data["Changes"]);
                Assert.Equal("Normal", (string)Object(data, "Door", 7000)["AdmitStatus"]);
            }
        }

        [Fact]
        public void ServerPathOtherThanNetTcp8999IsAConnectionError()
        {
            // Port 8998 differs from 8999 only in the port. The startup log holds the login error
            // nested inside a second login error, while the reply carries just the hint text.
            using (var wrongPath = new Service(new Dictionary<string, string> { ["ccureServerPath"] = "net.tcp://localhost:8998/CrossFire/IClientSession" }))
            {
                const string message = "\nPlease assure the ccureServerPath in your configuration file is using NetTcp, port 8999, and ends in the path /CrossFire/IClientSession.";
                Assert.Contains("Error in Crossfire Login:\n\nError in Crossfire Login: " + message, wrongPath.Log());
                var (status, reply) = wrongPath.Post(Scan());

                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("CONNECTION_ERROR", (string)reply["Result"]);
                Assert.Equal(message, (string)reply["Error"]);
            }
        }

        [Fact]
        public void SignsInAgainOnceTheServerIsUp()
        {
            // serverUp false renames the data file before start, so the first connect fails. The
            // service still starts, logs the login error and answers the health check, but it
            // refuses scans with a NotConnected status.
            using (var down = new Service(new Dictionary<string, string>(), serverUp: false))
            {
                Assert.Contains("Error in Crossfire Login:", down.Log());
                Assert.Equal(HttpStatusCode.OK, down.Get().StatusCode);
                var (status, reply) = down.Post(Scan());
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("CONNECTION_ERROR", (string)reply["Result"]);
                Assert.Equal("Error in Crossfire Login: \nClientServerConnectedStatus = NotConnected", (string)reply["Error"]);

                // With the file back in place the next scan succeeds, so the service connects
                // again on a scan rather than only at startup. Single shows that the refused scan
                // added no Journal entry.
                File.Move(down.DataFile + ".down", down.DataFile);
                Assert.Equal(HttpStatusCode.OK, down.Post(Scan()).Status);
                Assert.Equal("CardAdmitted", (string)down.Data["Journal"].Single()["MessageType"]);
            }
        }

        [Fact]
        public void FailedJournalSendIsRefused()
        {
            // The test replaces the data file with a directory of the same name. Lookups still
            // succeed from the data the service already loaded, but saving in Change then fails.
            // The exception comes back in a ServerResult, and the reply reports it as an error in
            // sending the activity.
            using (var broken = new Service())
            {
                File.Delete(broken.DataFile);
                Directory.CreateDirectory(broken.DataFile);
                var (status, reply) = broken.Post(Scan(granted: false));

                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("OTHER_ERROR", (string)reply["Result"]);
                Assert.Contains("Error in sending activity: ", (string)reply["Error"]);
            }
        }
    }
}
