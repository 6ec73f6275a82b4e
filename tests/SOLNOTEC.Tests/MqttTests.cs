/*
 * Exercises two MQTT layers: EcovacsMqtt against a real MQTTnet broker on a loopback TLS endpoint,
 * and SOLNOTECMqtt fed raw bytes through its transport hooks. The broker accepts only user u1 with
 * password secret and records subscribed topic filters in arrival order. That test checks
 * readiness reported through onReady and a subscription for each watched robot, whether it was
 * watched before or after linking. The packet test builds a CONNACK and a QoS 1 PUBLISH by hand
 * and checks that they are reassembled however they are split.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Server;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class MqttTests
    {
        /// <summary>
        /// The certificate is valid from one day ago to one day ahead. It is reloaded from its PFX
        /// export so that the returned certificate carries the private key the broker's TLS
        /// endpoint needs.
        /// </summary>
        static X509Certificate2 selfSigned()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }
        }

        static string topic(EcovacsRobotInfo r)
        {
            // Rebuilds the expected topic filter from did, cls and resource joined by fixed ae.kw
            // pieces.
            return ae.kw(92545363) + r.did + ae.kw(92545440) + r.cls + ae.kw(92545440) + r.resource + ae.kw(92545464);
        }

        // EcovacsMqtt as SOLNOTECEcovacs links it, against a TLS broker that takes only the session's token.
        [Theory]
        [InlineData("secret", true)]
        [InlineData("wrong", false)]
        public async Task linkSubscribesEachWatchedRobot(string token, bool accepted)
        {
            int port = CloudListener.freePort();
            ConcurrentQueue<string> subscribed = new ConcurrentQueue<string>();
            using (X509Certificate2 certificate = selfSigned())
            using (MqttServer broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
                .WithoutDefaultEndpoint().WithEncryptedEndpoint().WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
                .WithEncryptedEndpointPort(port).WithEncryptionCertificate(certificate).Build()))
            {
                // Any login other than u1 with password secret is rejected with
                // BadUserNameOrPassword, so the "wrong" token must fail.
                broker.ValidatingConnectionAsync += e =>
                {
                    if (e.UserName != "u1" || e.Password != "secret") e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                    return Task.CompletedTask;
                };
                broker.ClientSubscribedTopicAsync += e => { subscribed.Enqueue(e.TopicFilter.Topic); return Task.CompletedTask; };
                await broker.StartAsync();

                using (EcovacsMqtt mqtt = new EcovacsMqtt())
                {
                    BlockingCollection<bool> readies = new BlockingCollection<bool>();
                    ConcurrentQueue<string> console = new ConcurrentQueue<string>();
                    mqtt.onReady = readies.Add;
                    mqtt.onConsole = console.Enqueue;
                    EcovacsRobotInfo before = new EcovacsRobotInfo { did = "d1", cls = "c1", resource = "r1" };
                    EcovacsRobotInfo after = new EcovacsRobotInfo { did = "d2", cls = "c2", resource = "r2" };
                    // before is watched ahead of Link and after only once the client is ready,
                    // covering both ways a subscription is made.
                    mqtt.watch(before);
                    // Link returns true even with a wrong token; the broker's answer arrives later
                    // through onReady.
                    Assert.True(mqtt.Link("127.0.0.1", port, new EcovacsSession { uid = "u1", deviceId = "DEV1", token = token }));

                    bool ready;
                    // Waits up to ten seconds for the first readiness value.
                    Assert.True(readies.TryTake(out ready, 10000));
                    Assert.Equal(accepted, ready);
                    Assert.Equal(accepted, mqtt.isReady);
                    if (!accepted)
                    {
                        // On refusal, a console line must end with the broker's refusal text.
                        Assert.Contains(console, line => line.EndsWith("Connection Refused, bad user name or password"));
                        return;
                    }
                    mqtt.watch(after);
                    // Polls up to 100 times at 50 ms, about five seconds, for both subscriptions.
                    for (int wait = 0; wait < 100 && subscribed.Count < 2; wait++) await Task.Delay(50);
                    // The order is checked: before's topic first, then after's.
                    Assert.Equal(new[] { topic(before), topic(after) }, subscribed.ToArray());
                }
            }
        }

        // A QoS 1 publish whose remaining length takes two bytes, behind a CONNACK, arriving whole or byte by byte.
        [Theory]
        [InlineData(1)]
        [InlineData(1000)]
        public void receivedBytesMakeWholePackets(int chunk)
        {
            List<byte[]> sent = new List<byte[]>();
            List<string> messages = new List<string>();
            SOLNOTECMqtt mqtt = new SOLNOTECMqtt { clientId = "c1", username = "u1", password = "p1" };
            // sent records each frame handed to the transport; the close callback does nothing.
            mqtt.LinkTransport(sent.Add, () => { });
            mqtt.onMessage = (name, json) => messages.Add(name + " " + json);
            mqtt.transportOpened();
            // The first frame after transportOpened must start with 0x10, the CONNECT packet type.
            Assert.Equal(0x10, sent[0][0]);

            string payload = "{\"text\":\"" + new string('x', 200) + "\"}";
            // 0x20, 2, 0, 0 is a CONNACK with return code 0; 0x32 starts a PUBLISH at QoS 1.
            List<byte> bytes = new List<byte> { 0x20, 2, 0, 0, 0x32 };
            // The remaining length is 2 topic length bytes, 3 bytes of "a/b", 2 packet id bytes
            // and the 211-byte payload, 218 in all. It is encoded as 0xDA then 0x01, which takes
            // two bytes.
            int length = 2 + 3 + 2 + payload.Length;
            bytes.AddRange(new byte[] { (byte)(length & 0x7F | 0x80), (byte)(length >> 7), 0, 3 });
            bytes.AddRange(Encoding.UTF8.GetBytes("a/b"));
            bytes.AddRange(new byte[] { 0, 7 });
            bytes.AddRange(Encoding.UTF8.GetBytes(payload));
            // chunk 1 feeds one byte per call; chunk 1000 feeds the whole buffer in one call.
            for (int at = 0; at < bytes.Count; at += chunk)
                mqtt.transportReceived(bytes.Skip(at).Take(chunk).ToArray());

            Assert.True(mqtt.isReady);
            Assert.Equal(new[] { "a/b " + payload }, messages);
            // The last frame sent must be a PUBACK, 0x40 with length 2, for packet id 7.
            Assert.Equal(new byte[] { 0x40, 2, 0, 7 }, sent.Last());
            mqtt.Dispose();
        }
    }
}
