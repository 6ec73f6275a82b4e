/*
 * Login state stored under fixed JSON property names for Json.NET. EcovacsMqtt.Link builds the
 * client id from uid and deviceId and authenticates with uid and token. accessToken is not read
 * there, and expires defaults to zero.
 */
using Newtonsoft.Json;
namespace SOLNOTEC.Devices
{
    public class EcovacsSession
    {
        string emailValue=string.Empty;
        string countryValue=string.Empty;
        string deviceIdValue=string.Empty;
        string uidValue=string.Empty;
        string accessTokenValue=string.Empty;
        string tokenValue=string.Empty;
        long expiresValue;
        [JsonProperty("email")]
        public string email{get{return emailValue;}set{emailValue=value;}}
        [JsonProperty("country")]
        public string country{get{return countryValue;}set{countryValue=value;}}
        [JsonProperty("deviceId")]
        public string deviceId{get{return deviceIdValue;}set{deviceIdValue=value;}}
        [JsonProperty("uid")]
        public string uid{get{return uidValue;}set{uidValue=value;}}
        [JsonProperty("accessToken")]
        public string accessToken{get{return accessTokenValue;}set{accessTokenValue=value;}}
        [JsonProperty("token")]
        public string token{get{return tokenValue;}set{tokenValue=value;}}
        [JsonProperty("expires")]
        public long expires{get{return expiresValue;}set{expiresValue=value;}}
    }
}
