/*
 * Tests the EcovacsCloud client against a local CloudListener whose reply delegate turns each
 * request path into canned JSON text. The tests then check what the client returned and which
 * flags it set. listing and commandReply build those replies from a case name and give null for
 * any other name, which the cases call "none". The cloud helper points a client at the listener.
 * Other tests cover loading and saving a session, linking through SOLNOTECEcovacs, and the static
 * helpers num, str and key. Each listener and client is disposed through using blocks at the end
 * of its test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    // The cloud answers with the same ae.kw ids that EcovacsCloud reads, whatever they stand for.
    public class CloudTests
    {
        /// <summary>
        /// ok is the value both reply builders set for a good result; the failing cases put the
        /// literal "fail" there instead.
        /// </summary>
        static readonly string ok = ae.kw(92541159);

        /// <summary>
        /// In "first", d1 is named "One" and a second entry has a name but no id; "second" repeats
        /// d1 under a new name and adds d2 with no name. The expected join drops the entry without
        /// an id, keeps d1's name from the first listing when both arrive, and names d2 by its id.
        /// </summary>
        static string listing(string reply)
        {
            switch (reply)
            {
                case "first":
                    return new JObject { [ae.kw(92541074)] = ok, [ae.kw(92541379)] = new JArray(
                        new JObject { [ae.kw(92541397)] = "d1", [ae.kw(92541489)] = "One" },
                        new JObject { [ae.kw(92541489)] = "No id" }) }.ToString();
                case "second":
                    return new JObject { [ae.kw(92541074)] = ok, [ae.kw(92541379)] = new JArray(
                        new JObject { [ae.kw(92541397)] = "d1", [ae.kw(92541489)] = "One again" },
                        new JObject { [ae.kw(92541397)] = "d2" }) }.ToString();
                // The refused listing carries a message text in place of a robot array; the
                // readRobots cases expect it to set authRefused.
                case "refused":
                    return new JObject { [ae.kw(92541074)] = "fail", [ae.kw(92541244)] = "bad " + ae.kw(92540935) }.ToString();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each client gets the listener address plus "cloud/", so every request it makes reaches
        /// the listener.
        /// </summary>
        static EcovacsCloud cloud(CloudListener listener)
        {
            return new EcovacsCloud { cloudAddress = listener.address + "cloud/" };
        }

        /// <summary>
        /// The first listing being refused still lets the second listing's robots through (d1=One
        /// again) and sets authRefused. Without a second listing, readRobots returns null even
        /// after the refusal. With no reply at all it returns null and leaves authRefused false.
        /// </summary>
        [Theory]
        [InlineData("first", "second", "d1=One,d2=d2", false)]
        [InlineData("refused", "second", "d1=One again,d2=d2", true)]
        [InlineData("refused", "none", null, true)]
        [InlineData("none", "none", null, false)]
        public void readRobotsJoinsBothListings(string first, string second, string expected, bool authRefused)
        {
            using (CloudListener listener = new CloudListener())
            using (EcovacsCloud ecovacs = cloud(listener))
            {
                // The request path's ending picks the reply: one ae.kw id serves the first
                // argument, another serves the second, and any other path gets "none".
                listener.reply = path => listing(path.EndsWith(ae.kw(92541069)) ? first : path.EndsWith(ae.kw(92541352)) ? second : "none");
                List<EcovacsRobotInfo> robots = ecovacs.readRobots();
                // A null list is compared as null; otherwise robots are joined as did=name in the
                // order returned.
                Assert.Equal(expected, robots == null ? null : string.Join(",", robots.Select(r => r.did + "=" + r.name)));
                Assert.Equal(authRefused, ecovacs.authRefused);
            }
        }

        /// <summary>
        /// "empty" gives an empty body, "failing" gives "fail" with a message id, and "data" nests
        /// {"value":7} two objects deep under the data key.
        /// </summary>
        static string commandReply(string reply)
        {
            switch (reply)
            {
                case "empty": return string.Empty;
                case "failing": return new JObject { [ae.kw(92541853)] = "fail", [ae.kw(92541843)] = ae.kw(92541927) }.ToString();
                case "data": return new JObject { [ae.kw(92541853)] = ok, [ae.kw(92544059)] = new JObject {
                    [ae.kw(92541679)] = new JObject { [ae.kw(92542714)] = new JObject { ["value"] = 7 } } } }.ToString();
                default: return null;
            }
        }

        /// <summary>
        /// error is the ae.kw id of the expected error text, or 0 when the text must be empty; only
        /// the "data" case yields a token.
        /// </summary>
        [Theory]
        [InlineData("none", null, 92537649)]
        [InlineData("empty", null, 92541884)]
        [InlineData("failing", null, 92537663)]
        [InlineData("data", "{\"value\":7}", 0)]
        public void commandReadsTheReply(string reply, string expected, int error)
        {
            using (CloudListener listener = new CloudListener())
            using (EcovacsCloud ecovacs = cloud(listener))
            {
                listener.reply = path => commandReply(reply);
                EcovacsRobotInfo robot = new EcovacsRobotInfo { did = "d1", cls = "c1", resource = "r1", name = "One" };
                string text;
                JToken result = ecovacs.command(robot, "getBattery", null, out text);
                // The result is compared in compact form, so "data" must give back exactly the
                // inner {"value":7} object.
                Assert.Equal(expected, result?.ToString(Formatting.None));
                Assert.Equal(error == 0 ? string.Empty : ae.kw(error), text);
                // Whatever the reply, the body the listener last received must carry "getBattery"
                // under this key.
                Assert.Equal("getBattery", EcovacsText.str(JObject.Parse(listener.lastBody)[ae.kw(92541666)]));
            }
        }

        [Theory]
        [InlineData("OWNER@example.com", " de ", "tok")]
        [InlineData("other@example.com", "DE", "")]
        [InlineData("owner@example.com", "FR", "")]
        public void loadKeepsTheSessionOfTheSameAccount(string email, string country, string token)
        {
            string saved = JsonConvert.SerializeObject(new EcovacsSession { email = "owner@example.com", country = "DE", deviceId = "DEV12345", token = "tok" });
            using (EcovacsCloud ecovacs = new EcovacsCloud())
            {
                ecovacs.load(saved, email, country);
                EcovacsSession session = JsonConvert.DeserializeObject<EcovacsSession>(ecovacs.save());
                Assert.Equal(token, session.token);
                Assert.Equal("DEV12345", session.deviceId);
                Assert.Equal(country.Trim().ToUpperInvariant(), session.country);
            }
        }

        // The start's path: a saved session links without a sign-in; a refused device list ends in an error.
        [Theory]
        [InlineData("first", true)]
        [InlineData("refused", false)]
        public void linkWithASavedSession(string reply, bool linked)
        {
            // expires is set a week ahead of now in Unix seconds, so the saved session has not yet
            // run out.
            string saved = JsonConvert.SerializeObject(new EcovacsSession
            {
                email = "owner@example.com", country = "DE", deviceId = "DEV12345", uid = "u1", token = "tok",
                expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7 * 24 * 3600
            });
            // mqttPort takes a free port from CloudListener.freePort.
            using (CloudListener listener = new CloudListener())
            using (SOLNOTECEcovacs ecovacs = new SOLNOTECEcovacs { cloudAddress = listener.address + "cloud/", mqttPort = CloudListener.freePort() })
            {
                List<string> tokens = new List<string>(), errors = new List<string>();
                ecovacs.onToken = tokens.Add;
                ecovacs.onError = errors.Add;
                // An empty account, so that no vacuum is built from the hidden model table.
                listener.reply = path => reply == "first" ? new JObject { [ae.kw(92541074)] = ok, [ae.kw(92541379)] = new JArray() }.ToString() : listing(reply);
                Assert.Equal(linked, ecovacs.Link("owner@example.com", "pw", "DE", saved));
                Assert.Equal(linked, ecovacs.isLinked);
                // Linked or not, the last session text reported through onToken still holds token
                // tok.
                Assert.Equal("tok", JsonConvert.DeserializeObject<EcovacsSession>(tokens.Last()).token);
                // A refused device list must raise exactly one error.
                Assert.Equal(linked ? 0 : 1, errors.Count);
            }
        }

        /// <summary>
        /// Plain numbers and numeric strings both parse, and halves round to even: 2.5 gives 2 and
        /// "3.5" gives 4. Text that is not a number and JSON null both give null.
        /// </summary>
        [Theory]
        [InlineData("2.5", 2)]
        [InlineData("\"3.5\"", 4)]
        [InlineData("\"-7\"", -7)]
        [InlineData("\"abc\"", null)]
        [InlineData("null", null)]
        public void numRoundsMidpointsToEven(string json, int? expected)
        {
            Assert.Equal(expected, EcovacsText.num(JToken.Parse(json)));
        }

        /// <summary>
        /// Strings come back as they are, other scalars as their text, objects as compact JSON, and
        /// JSON null as an empty string.
        /// </summary>
        [Theory]
        [InlineData("\"x\"", "x")]
        [InlineData("5", "5")]
        [InlineData("{\"a\":1}", "{\"a\":1}")]
        [InlineData("null", "")]
        public void strReadsAnyValue(string json, string expected)
        {
            Assert.Equal(expected, EcovacsText.str(JToken.Parse(json)));
        }

        /// <summary>
        /// A leading "get" and a trailing "_V2" are dropped, so "getCleanInfo_V2" becomes
        /// "CleanInfo". A name without "get" stays as it is, and null gives "".
        /// </summary>
        [Theory]
        [InlineData("getBattery", "Battery")]
        [InlineData("getLifeSpan", "LifeSpan")]
        [InlineData("getCleanInfo_V2", "CleanInfo")]
        [InlineData("onBattery", "onBattery")]
        [InlineData(null, "")]
        public void keyNamesTheReply(string name, string expected)
        {
            Assert.Equal(expected, EcovacsVacuum.key(name));
        }
    }
}
