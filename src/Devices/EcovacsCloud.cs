/*
 * Signs in to a robot-vacuum cloud account, keeps the resulting session, lists the account's
 * robots and sends commands to them over HTTP. load must run first: it restores or resets the
 * EcovacsSession and assigns a device id. signIn or renew then fills the access token, uid and
 * token, and readRobots and command send these in the auth object of every request. Host names
 * come from the country and the continent it maps to, unless cloudAddress overrides them. All
 * requests share one lazily created HTTP client guarded by a lock, and failures set lastError or
 * flags and return null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
    ///<summary>
    /// Talks to the Ecovacs cloud: login, token renewal, device listing and commands.
    ///</summary>
    public class EcovacsCloud : IDisposable {
        /// <summary>
        /// Created on first use by client(), reused for every request, and released by Dispose.
        /// </summary>
        private SOLNOTECHttp http;
        /// <summary>
        /// Dispose sets this before taking the lock, so a request that gets the lock afterwards
        /// receives null from client() instead of building a new client.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Copied into the HTTP client only when client() first creates it, so a handler assigned
        /// after the first request reaches this class but not the client.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// refused and verify are reset at the start of signIn, and authFailed at the start of
        /// readRobots. requestToken can also set refused.
        /// </summary>
        private bool refused;
        private bool verify;
        private bool authFailed;
        /// <summary>
        /// Serialises use of the shared client, whose Answered and NoAnswerReason are read right
        /// after each call and would otherwise be overwritten by a concurrent request.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Checked by continent against the upper-cased country with ordinal equality, so only
        /// entries stored in upper case can match.
        /// </summary>
        private static readonly string[] firstContinentCountries = new string[] { ae.kw(92540527),ae.kw(92540516),ae.kw(92540541),ae.kw(92540530),ae.kw(92540491),ae.kw(92540480),ae.kw(92540505),ae.kw(92540590),ae.kw(92540583),ae.kw(92540604),ae.kw(92540597),ae.kw(92540554),ae.kw(92540547),ae.kw(92540568),ae.kw(92540561),ae.kw(92540646),ae.kw(92540671),ae.kw(92540660),ae.kw(92540621),ae.kw(92540610),ae.kw(92540635),ae.kw(92540624),ae.kw(92540713),
            ae.kw(92540734),ae.kw(92540727),ae.kw(92540684),ae.kw(92540677),ae.kw(92540698),ae.kw(92540691),ae.kw(92540776),ae.kw(92540769),ae.kw(92540790),ae.kw(92540751),ae.kw(92540740),ae.kw(92540765),ae.kw(92540754)};
        private static readonly string[] secondContinentCountries = new string[] { ae.kw(92540843),ae.kw(92540832),ae.kw(92540857),ae.kw(92540814),ae.kw(92540807),ae.kw(92540828),ae.kw(92540821),ae.kw(92540906),ae.kw(92540899),ae.kw(92540920),ae.kw(92540913),ae.kw(92540870),ae.kw(92540895),ae.kw(92540884),ae.kw(92538925),ae.kw(92538914),ae.kw(92538939),ae.kw(92538928),ae.kw(92538889),ae.kw(92538910),
            ae.kw(92538903),ae.kw(92538988),ae.kw(92538981),ae.kw(92539002),ae.kw(92538995),ae.kw(92538952),ae.kw(92538945),ae.kw(92538966),ae.kw(92539055),ae.kw(92539044),ae.kw(92539069),ae.kw(92539058),ae.kw(92539019),ae.kw(92539008),
            ae.kw(92539033),ae.kw(92539118),ae.kw(92539111),ae.kw(92539132),ae.kw(92539125),ae.kw(92539082),ae.kw(92539075),ae.kw(92539096),ae.kw(92539089),ae.kw(92539174),ae.kw(92539199),ae.kw(92539188),ae.kw(92539149),ae.kw(92539138),ae.kw(92539163),ae.kw(92539152),ae.kw(92539241),ae.kw(92539262)};
        private static readonly string[] thirdContinentCountries = new string[] { ae.kw(92539255),ae.kw(92539212),ae.kw(92539205),ae.kw(92539226),ae.kw(92539219),ae.kw(92539304),ae.kw(92539297),ae.kw(92539318),ae.kw(92539279),ae.kw(92539268),ae.kw(92539293),ae.kw(92539282),ae.kw(92539371),ae.kw(92539360),ae.kw(92539385),ae.kw(92539342),ae.kw(92539335),ae.kw(92539356),ae.kw(92539349),ae.kw(92539434),ae.kw(92539427),
            ae.kw(92539448),ae.kw(92539441),ae.kw(92539398),ae.kw(92539423),ae.kw(92539412),ae.kw(92539501),ae.kw(92539490),ae.kw(92539515),ae.kw(92539504),ae.kw(92539465),ae.kw(92539486),ae.kw(92539479),ae.kw(92539564),ae.kw(92539557),
            ae.kw(92539578),ae.kw(92539571),ae.kw(92539528),ae.kw(92539521),ae.kw(92539542),ae.kw(92539631),ae.kw(92539620),ae.kw(92539645),ae.kw(92539634),ae.kw(92539595),ae.kw(92539584),ae.kw(92539609),ae.kw(92539694),ae.kw(92539687)};
        
        /// <summary>
        /// Replaced as a whole by load, so callers must not hold on to an old instance.
        /// </summary>
        public EcovacsSession session { get; private set; } = new EcovacsSession();

        /// <summary>
        /// When non-empty, this one address replaces the API, gateway and auth base URLs and
        /// supplies the MQTT host.
        /// </summary>
        public string cloudAddress { get; set; } = string.Empty;
        public string lastError { get; private set; } = string.Empty;

        // Set when the current login attempt was refused.
        public bool wasRefused => refused;

        // Set when login succeeded but needs email verification.
        public bool needsVerification => verify;

        // Set when a device listing was refused for authorisation.
        public bool authRefused => authFailed;

        /// <summary>
        /// Requires the token to stay valid for more than an hour: with expires = now + 3000
        /// seconds this is already false, which lets callers renew early.
        /// </summary>
        public bool hasToken => session.token.Length > 0 && session.expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;

        /// <summary>
        /// Falls back to the same default that load uses for an empty configured country.
        /// </summary>
        public string country => session.country.Length > 0 ? session.country : ae.kw(92540527);

        /// <summary>
        /// The lists are tried in order and the first match wins. A code found in none of them gets
        /// the final fallback value.
        /// </summary>
        public string continent {
            get {
                var code = country.ToUpperInvariant();
                if (firstContinentCountries.Contains(code)) return ae.kw(92539651);
                if (secondContinentCountries.Contains(code)) return ae.kw(92539658);
                if (thirdContinentCountries.Contains(code)) return ae.kw(92539701);
                return ae.kw(92539708);
            }
        }

        // MQTT broker host.
        public string mqttHost {
            get {
                if (cloudAddress.Length > 0) {
                    // The Uri constructor throws on a relative or malformed address, and this
                    // getter does not catch it.
                    return new Uri(cloudAddress).Host;
                }
                return ae.kw(92539672) + continent + ae.kw(92539758);
            }
        }

        /// <summary>
        /// The trailing slash is trimmed so that appended paths join onto a base with no trailing
        /// slash.
        /// </summary>
        private string apiUrl() {
            if (cloudAddress.Length > 0) {
                return cloudAddress.TrimEnd('/');
            }
            return ae.kw(92539773) + continent + ae.kw(92539758);
        }

        private string gatewayUrl() {
            if (cloudAddress.Length > 0) {
                return cloudAddress.TrimEnd('/');
            }
            // The country goes into the host in lower case, unlike continent, which compares it in
            // upper case.
            return ae.kw(92539719) + country.ToLowerInvariant() + ae.kw(92539733);
        }

        private string authUrl() {
            if (cloudAddress.Length > 0) {
                return cloudAddress.TrimEnd('/');
            }
            return ae.kw(92539719) + country.ToLowerInvariant() + ae.kw(92539836);
        }

        // Loads the saved session, applying the configured login details.
        public void load(string saved, string email, string country) {
            onConsole?.Invoke(ae.kw(92539779));
            // A null deserialisation result or any parse exception gives a fresh empty session, so
            // a corrupt saved string is dropped without raising an error.
            try {
                session = string.IsNullOrEmpty(saved) ? new EcovacsSession() : JsonConvert.DeserializeObject<EcovacsSession>(saved) ?? new EcovacsSession();
            } catch {
                session = new EcovacsSession();
            }

            // Null becomes empty, then the value is trimmed and upper-cased before one specific
            // code is rewritten to another.
            var configuredCountry = (country ?? string.Empty).Trim().ToUpperInvariant();
            if (configuredCountry == ae.kw(92539883)) {
                configuredCountry = ae.kw(92540843);
            }

            if (configuredCountry.Length == 0) configuredCountry = ae.kw(92540527);

            // Email is compared case-insensitively and country exactly. A change to either drops
            // the tokens, uid and expiry but keeps the device id, so the cloud keeps seeing the
            // same client id.
            var changed = !string.Equals(session.email, email, StringComparison.OrdinalIgnoreCase)
                || session.country != configuredCountry;

            if (changed) {
                var deviceId = session.deviceId;
                session = new EcovacsSession {
                    email = email ?? string.Empty,
                    country = configuredCountry,
                    deviceId = deviceId
                };
            }

            // Built only when missing: the first eight characters of a formatted Guid,
            // upper-cased. save persists it across runs.
            if (session.deviceId.Length == 0) {
                session.deviceId = Guid.NewGuid().ToString(ae.kw(92539872)).Substring(0, 8).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Serialises the whole session, tokens included; the result is meant to be passed back to
        /// load.
        /// </summary>
        public string save() => JsonConvert.SerializeObject(session);

        // Logs in with the password and opens an access session.
        public bool signIn(string password) {
            onConsole?.Invoke(ae.kw(92539896) + session.email + ae.kw(92538156) + country);
            // One country value stops sign-in before any request. refused stays false, so
            // checkLogin reports null for it.
            if (country == ae.kw(92539871)) {
                lastError = ae.kw(92539860);
                refused = false;
                verify = false;
                return false;
            }

            // Clears the outcome of any earlier attempt so stale flags do not leak into this one.
            lastError = string.Empty;
            refused = false;
            verify = false;

            // These entries take part in the signature only; queryString below is applied to body,
            // so they are not appended to the URL.
            var query = new Dictionary<string, string> {
                [ae.kw(92542072)] = ae.kw(92542031), [ae.kw(92542020)] = ae.kw(92542038), [ae.kw(92542121)] = ae.kw(92542134),
                [ae.kw(92542091)] = ae.kw(92542109), [ae.kw(92542187)] = ae.kw(92537225), [ae.kw(92542200)] = country.ToLowerInvariant(),
                [ae.kw(92542154)] = session.deviceId
            };
            // The password is sent as lowercase hex MD5, together with an MD5 of the current tick
            // count and a millisecond timestamp.
            var body = new Dictionary<string, string> {
                [ae.kw(92542173)] = session.email,
                [ae.kw(92542255)] = md5(password ?? string.Empty),
                [ae.kw(92542270)] = md5(DateTime.UtcNow.Ticks.ToString()),
                [ae.kw(92542222)] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                [ae.kw(92542237)] = ae.kw(92542312)
            };

            sign(body, query, ae.kw(92542332), ae.kw(92542280));
            var path = ae.kw(92542371) + country.ToLowerInvariant() + ae.kw(92542350) + session.deviceId + ae.kw(92542341);
            // Sent as a GET with the signed body as the query string. queryString does no URL
            // encoding, so the email and other values pass as they are.
            var root = getJson(gatewayUrl() + path + ae.kw(92542453) + queryString(body));
            // Null covers no answer (lastError set by getJson), an empty reply, and an exception,
            // which is reported through onException.
            if (root == null) return false;

            var result = EcovacsText.str(root[ae.kw(92542413)]);
            if (result != ae.kw(92542400)) {
                // One result code is first rewritten to the verification code. Verification sets
                // verify, two other codes set refused, and every failure leaves lastError holding
                // either the verification text or the server message plus code.
                if (result == ae.kw(92542423)) result = ae.kw(92542506);
                if (result == ae.kw(92542506)) verify = true;
                refused = result == ae.kw(92542497) || result == ae.kw(92542516);
                lastError = needsVerification ? ae.kw(92542581) : ae.kw(92542475) + EcovacsText.str(root[ae.kw(92542567)]) + ae.kw(92537435) + result + ae.kw(92542589);
                return false;
            }

            // The access token and uid from the data object are only a first stage; requestToken
            // exchanges them for the session token.
            session.accessToken = EcovacsText.str(root[ae.kw(92542714)]?[ae.kw(92542705)]);
            session.uid = EcovacsText.str(root[ae.kw(92542714)]?[ae.kw(92542687)]);
            return requestToken();
        }

        // Renews the token with the stored access token.
        public bool renew() {
            onConsole?.Invoke(ae.kw(92542677));
            // Both values come from an earlier signIn, persisted through save and load. Without
            // them there is nothing to renew.
            if (session.accessToken.Length == 0 || session.uid.Length == 0) return false;
            return requestToken();
        }

        /// <summary>
        /// First a signed GET to the auth URL returns a code under the data object. That code is
        /// then posted to the API, up to three times, to obtain the token, uid and expiry.
        /// </summary>
        private bool requestToken() {
            onConsole?.Invoke(ae.kw(92542778));
            var query = new Dictionary<string, string> {
                [ae.kw(92542687)] = session.uid,
                [ae.kw(92542705)] = session.accessToken,
                [ae.kw(92542749)] = ae.kw(92542831),
                [ae.kw(92542154)] = session.deviceId,
                [ae.kw(92542222)] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
            };

            sign(query, new Dictionary<string, string> { [ae.kw(92542845)] = ae.kw(92542798) }, ae.kw(92542787), ae.kw(92542895));
            var root = getJson(authUrl() + ae.kw(92542854) + queryString(query));

            var realm = EcovacsText.str(root?[ae.kw(92542714)]?[ae.kw(92542949)]);
            // An empty code from a reply the server did send counts as a refusal. A null root
            // leaves refused untouched, so callers treat it as unreachable.
            if (realm.Length == 0) {
                if (root != null) {
                    refused = true;
                    lastError = ae.kw(92542964) + EcovacsText.str(root[ae.kw(92542567)]);
                }
                return false;
            }

            // A null result returns at once. An error reply loops again only when its error text
            // equals one specific value; any other error ends the loop.
            for (var attempt = 0; attempt < 3; attempt++) {
                var body = new JObject {
                    [ae.kw(92542928)] = ae.kw(92540962),
                    [ae.kw(92540978)] = session.uid,
                    [ae.kw(92540935)] = realm,
                    [ae.kw(92540955)] = ae.kw(92541039),
                    [ae.kw(92541053)] = session.deviceId,
                    [ae.kw(92541004)] = ae.kw(92540994),
                    [ae.kw(92541014)] = string.Empty,
                    [ae.kw(92542200)] = country,
                    [ae.kw(92541101)] = ae.kw(92541088)
                };

                var result = postJson(apiUrl() + ae.kw(92541069), body);
                if (result == null) return false;

                if (EcovacsText.str(result[ae.kw(92541074)]) == ae.kw(92541159)) {
                    var returnedUid = EcovacsText.str(result[ae.kw(92540978)]);
                    // The earlier uid is kept when the reply carries none.
                    if (returnedUid.Length > 0) session.uid = returnedUid;
                    session.token = EcovacsText.str(result[ae.kw(92540935)]);

                    var lifetime = EcovacsText.str(result[ae.kw(92541014)]);
                    // The lifetime is in milliseconds. When it is missing, unparsable or not
                    // positive, seven days is used: 7 × 24 × 60 × 60 × 1000 = 604,800,000.
                    if (!long.TryParse(lifetime, out var expires) || expires <= 0) {
                        expires = 7 * 24 * 60 * 60 * 1000L;
                    }

                    // Integer division to seconds, then shortened by 1%: 604,800,000 ms gives
                    // 604,800 s, and the cast of 598,752.0 adds 598,752 s to now.
                    session.expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)(expires / 1000 * 0.99);
                    // Logs the lifetime in whole hours: 604,800,000 / 3,600,000 = 168.
                    onConsole?.Invoke(string.Format(ae.kw(92541180), session.uid, expires / 3600000));
                    return true;
                }

                // Overwritten on each failed attempt, so the message from the last attempt is the
                // one kept.
                lastError = ae.kw(92537382) + EcovacsText.str(result[ae.kw(92541244)]);
                if (EcovacsText.str(result[ae.kw(92541244)]) != ae.kw(92541232)) break;
            }

            return false;
        }

        // Logs in and returns true, false or null if it could not be reached at all.
        public bool? checkLogin(string email, string password, string country) {
            // Loading an empty saved string starts from a fresh session, replacing whatever
            // session this instance held before.
            onConsole?.Invoke(ae.kw(92541211) + email);
            load(string.Empty, email, country);
            if (signIn(password)) return true;
            // false only when the server refused the credentials. A needed verification, an
            // unreachable server or a token-stage failure without refusal all give null.
            return wasRefused ? false : (bool?)null;
        }

        // Queries the account's devices from both listings.
        public List<EcovacsRobotInfo> readRobots() {
            onConsole?.Invoke(ae.kw(92541306));
            // Devices from both listings are merged by id, and the first listing to report an id
            // wins.
            var byId = new Dictionary<string, EcovacsRobotInfo>();
            var answered = 0;
            authFailed = false;

            // Each pair is a path and a request name. The first listing uses the same path as the
            // token exchange in requestToken.
            foreach (var listing in new[] { Tuple.Create(ae.kw(92541069), ae.kw(92541276)), Tuple.Create(ae.kw(92541352), ae.kw(92541361)) }) {
                var result = postJson(apiUrl() + listing.Item1, new JObject {
                    [ae.kw(92541335)] = session.uid,
                    [ae.kw(92541101)] = listing.Item2,
                    [ae.kw(92537600)] = authObject()
                });
                // An unreachable listing is skipped and does not count toward answered.
                if (result == null) continue;

                if (EcovacsText.str(result[ae.kw(92541074)]) != ae.kw(92541159)) {
                    var error = EcovacsText.str(result[ae.kw(92541244)]).ToLowerInvariant();
                    // An error text containing either of two words marks the failure as an
                    // authorisation problem, which authRefused reports.
                    if (error.Contains(ae.kw(92540935)) || error.Contains(ae.kw(92537600))) authFailed = true;
                    lastError = ae.kw(92541416) + EcovacsText.str(result[ae.kw(92541244)]);
                    continue;
                }

                // Counts successful listings even when they return no devices.
                answered++;
                foreach (var device in result?[ae.kw(92541379)] as JArray ?? new JArray()) {
                    var did = EcovacsText.str(device[ae.kw(92541397)]);
                    // Entries with no id, or an id already taken from an earlier listing, are
                    // skipped.
                    if (did.Length == 0 || byId.ContainsKey(did)) continue;

                    byId[did] = new EcovacsRobotInfo {
                        did = did,
                        cls = EcovacsText.str(device[ae.kw(92541483)]),
                        resource = EcovacsText.str(device[ae.kw(92541053)]),
                        company = EcovacsText.str(device[ae.kw(92541503)]),
                        name = new[] { EcovacsText.str(device[ae.kw(92541489)]), EcovacsText.str(device[ae.kw(92541444)]), EcovacsText.str(device[ae.kw(92541461)]) }.FirstOrDefault(v => v.Length > 0) ?? did
                    };
                }
            }

            onConsole?.Invoke(string.Format(ae.kw(92541544), byId.Count));
            // null only when neither listing succeeded. An empty list means the account answered
            // but has no devices.
            return answered > 0 ? byId.Values.ToList() : null;
        }

        // Sends a command to a robot through the cloud.
        public JToken command(EcovacsRobotInfo robot, string name, JToken data) => command(robot, name, data, out _);

        /// <summary>
        /// Wraps the command in a header and optional data, posts it to a URL built from class, id
        /// and uid, and turns every failure into error text.
        /// </summary>
        public JToken command(EcovacsRobotInfo robot, string name, JToken data, out string error) {
            error = string.Empty;
            onConsole?.Invoke(ae.kw(92541514) + robot.name + ae.kw(92538156) + name + ae.kw(92538156) + data?.ToString(Formatting.None));

            var body = new JObject {
                [ae.kw(92541614)] = new JObject {
                    [ae.kw(92541603)] = ae.kw(92537225),
                    [ae.kw(92541625)] = Math.Round(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, 3),
                    [ae.kw(92541582)] = 480,
                    [ae.kw(92541572)] = ae.kw(92541594)
                }
            };

            // The data wrapper is added only when data is given, so a bare command carries just
            // the header.
            if (data != null) {
                body[ae.kw(92541679)] = new JObject { [ae.kw(92542714)] = data };
            }

            var envelope = new JObject {
                [ae.kw(92541666)] = name,
                [ae.kw(92541684)] = body,
                [ae.kw(92541638)] = ae.kw(92541652),
                [ae.kw(92541740)] = ae.kw(92541733),
                [ae.kw(92541757)] = robot.did,
                [ae.kw(92541744)] = robot.resource,
                [ae.kw(92541700)] = robot.cls,
                [ae.kw(92537600)] = authObject()
            };

            var result = postJson(apiUrl() + ae.kw(92541721) + robot.cls + ae.kw(92541815) + robot.did + ae.kw(92541771) + session.uid + ae.kw(92541786), envelope, out var answered);
            // answered true with a null result means the server replied but the reply was empty,
            // unparsable or raised while being parsed.
            if (result == null) {
                error = answered ? ae.kw(92541884) : ae.kw(92537649);
                return null;
            }

            if (EcovacsText.str(result[ae.kw(92541853)]) != ae.kw(92541159)) {
                var code = EcovacsText.str(result[ae.kw(92541843)]);
                var message = EcovacsText.str(result[ae.kw(92541244)]).ToLowerInvariant();
                // Two specific codes get their own messages. A third code, or a message containing
                // either of two words, maps to the same authorisation value. Anything else reports
                // the code and message.
                error = code == ae.kw(92541927) ? ae.kw(92537663) : code == ae.kw(92541946) ? ae.kw(92541912) : (code == ae.kw(92541936) || message.Contains(ae.kw(92540935)) || message.Contains(ae.kw(92537600))) ? ae.kw(92537600) : ae.kw(92541896) + code + ae.kw(92538156) + EcovacsText.str(result[ae.kw(92541244)]) + ae.kw(92542589);
                return null;
            }

            // The reply body may be nested under one field or sit at the top level.
            var resp = result[ae.kw(92544059)] ?? result;
            var rbody = resp[ae.kw(92541679)];
            var status = EcovacsText.str(rbody?[ae.kw(92542413)]);
            // An empty status or one specific value counts as success. Otherwise a non-null object
            // holding only the status comes back with error set, so callers must check error
            // rather than null.
            if (status.Length > 0 && status != ae.kw(92537239)) {
                error = ae.kw(92544014) + status + ae.kw(92538156) + EcovacsText.str(rbody[ae.kw(92542567)]);
                return new JObject { [ae.kw(92542413)] = status };
            }

            // On success the data field is returned, or an empty object when there is none.
            return rbody?[ae.kw(92542714)] ?? new JObject();
        }

        // Connection details reused by every command.
        private JObject authObject() => new JObject {
            [ae.kw(92544002)] = ae.kw(92544025),
            [ae.kw(92541335)] = session.uid,
            [ae.kw(92540955)] = ae.kw(92541039),
            [ae.kw(92540935)] = session.token,
            [ae.kw(92541053)] = session.deviceId,
        };

        // Adds query parameters to a body and signs the whole request.
        private static void sign(Dictionary<string, string> body, Dictionary<string, string> query, string key, string secret) {
            // Keys from both dictionaries are sorted ordinally, and a body value overrides a query
            // value with the same key. Example: query {b=2} and body {a=1} sign key + "a=1b=2" +
            // secret.
            var all = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in query) all[pair.Key] = pair.Value;
            foreach (var pair in body) all[pair.Key] = pair.Value;

            // Pairs are joined with no separator between them, and key and secret frame the whole
            // string. The body dictionary is changed in place: two entries, the key and the
            // signature, are added after the signature is computed, so they are not part of what
            // is signed. The secret is never sent.
            var signed = key + string.Concat(all.Select(pair => pair.Key + "=" + pair.Value)) + secret;
            body[ae.kw(92544109)] = key;
            body[ae.kw(92544122)] = md5(signed);
        }

        /// <summary>
        /// Pairs are joined with a fixed separator and no escaping.
        /// </summary>
        private static string queryString(Dictionary<string, string> body) => string.Join(ae.kw(92544077), body.Select(pair => pair.Key + "=" + pair.Value));

        /// <summary>
        /// BitConverter gives upper-case hex pairs with separators. A fixed string is removed from
        /// that result before it is lower-cased, and signIn and sign rely on this lowercase hex
        /// form.
        /// </summary>
        public static string md5(string s) {
            using (var md5 = MD5.Create()) {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                return BitConverter.ToString(hash).Replace(ae.kw(92538131), string.Empty).ToLowerInvariant();
            }
        }

        // Kept open between requests.
        private SOLNOTECHttp client() {
            // Returns null after Dispose so the callers' locked sections return null without
            // sending.
            if (disposed) return null;
            if (http == null) {
                http = new SOLNOTECHttp(false, true) {
                    onConsole = onConsole,
                    onException = onException
                };
                http.Link(ae.kw(92544069), 30, ae.kw(92544190));
            }
            return http;
        }

        /// <summary>
        /// Returns null when disposed, when there is no answer (lastError set), when the reply is
        /// empty, or on any exception, JSON parse errors included, which go to onException.
        /// </summary>
        private JObject getJson(string url) {
            onConsole?.Invoke(ae.kw(92544137) + url);
            try {
                SOLNOTECHttp http;
                string result;
                lock (sync) {
                    http = client();
                    if (http == null) return null;
                    // The shared client is cleared of default headers before each GET.
                    http.ClearDefaultHeaders();
                    result = http.getString(url, 1);
                    if (!http.Answered) {
                        lastError = ae.kw(92544145) + http.NoAnswerReason;
                        return null;
                    }
                }
                // Parsing happens outside the lock, so a slow parse does not block other requests.
                return string.IsNullOrEmpty(result) ? null : JObject.Parse(result);
            } catch (Exception e) {
                onException?.Invoke(ae.kw(92544202), e);
                return null;
            }
        }

        private JObject postJson(string url, JObject body) {
            return postJson(url, body, out _);
        }

        /// <summary>
        /// Same as getJson but as a JSON POST. answered is set before parsing, so it stays true
        /// even when the reply turns out empty or unparsable.
        /// </summary>
        private JObject postJson(string url, JObject body, out bool answered) {
            onConsole?.Invoke(ae.kw(92544213) + url);
            answered = false;
            try {
                SOLNOTECHttp http;
                string result;
                lock (sync) {
                    http = client();
                    if (http == null) return null;
                    result = http.postString(url, body.ToString(Formatting.None), new Dictionary<string, string> { [ae.kw(92544314)] = ae.kw(92544267) }, ae.kw(92544190));
                    answered = http.Answered;
                    if (!http.Answered) {
                        lastError = ae.kw(92544145) + http.NoAnswerReason;
                        return null;
                    }
                }
                return string.IsNullOrEmpty(result) ? null : JObject.Parse(result);
            } catch (Exception e) {
                onException?.Invoke(ae.kw(92544328), e);
                return null;
            }
        }

        public void Dispose() {
            onConsole?.Invoke(ae.kw(92544355));
            // Set before waiting on the lock so requests that get the lock afterwards stop instead
            // of recreating the client.
            disposed = true;
            lock (sync) {
                http?.Dispose();
            }
            http = null;
        }
    }

    /// <summary>
    /// Mutable settings holder; maxPlus and known start as true and every other flag starts as
    /// false.
    /// </summary>
    public class EcovacsModel {
        private bool isCleanV2;
        private bool hasWorkState;
        private bool isMaxPlus = true;
        private bool isUltraHigh;
        private bool isKnown = true;
        private string codeText = string.Empty;
        private string nameText = string.Empty;

        public string code { get => codeText; set => codeText = value; }
        public string name { get => nameText; set => nameText = value; }
        public bool cleanV2 { get => isCleanV2; set => isCleanV2 = value; }
        public bool workState { get => hasWorkState; set => hasWorkState = value; }
        public bool maxPlus { get => isMaxPlus; set => isMaxPlus = value; }
        public bool ultraHigh { get => isUltraHigh; set => isUltraHigh = value; }
        public bool known { get => isKnown; set => isKnown = value; }

        /// <summary>
        /// Shows the name, with the code framed after it only when a code is set.
        /// </summary>
        public override string ToString() => code.Length > 0 ? name + ae.kw(92537435) + code + ae.kw(92542589) : name;
    }
}
