/*
 * Builds and checks HS256 JSON Web Tokens signed with HMAC-SHA256, using the secret given to the
 * constructor as the key. GetToken joins the cached Base64url header and payload with a dot and
 * appends their signature. The header is encoded once. The payload carries the API key as issuer
 * and an expiry two hours ahead, and it is rebuilt only once that expiry is within an hour.
 * IsValidToken recomputes the signature over a token's first two segments and also requires its
 * expiry to lie in the future.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace DravoFen
{
    public class ZoomJWTGenerator
    {
        private string apiKey { get; set; }
        private string apiSecret { get; set; }

        // store the header and payload so we don’t have to encode for each token generated
        private string _header { get; set; }

        private string Header
        {
            get
            {
                if (string.IsNullOrEmpty(_header))
                {
                    _header = GetHeader();
                }

                return _header;
            }
        }

        // store payload so it doesn’t get regenerated for validation, until it has less than an hour left
        private string _payload { get; set; }
        private long _payloadExp { get; set; }

        private string Payload
        {
            get
            {
                // Example: a payload built at time T carries exp T+7200, and GetUnixTimeStamp(1)
                // returns now+3600, so the cached payload is reused until now reaches T+3600.
                // After that, each token gets a fresh two-hour expiry.
                if (string.IsNullOrEmpty(_payload) || _payloadExp <= GetUnixTimeStamp(1))
                {
                    _payload = GetPayload();
                }

                return _payload;
            }
        }

        private System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

        public ZoomJWTGenerator(string apiKey, string apiSecret)
        {
            this.apiKey = apiKey;
            this.apiSecret = apiSecret;
        }

        public string GetToken()
        {
            string token = Header + "." + Payload;

            string signature = GetHMAC256Signature(token, this.apiSecret);

            return token + "." + signature;
        }

        public bool IsValidToken(string token)
        {
            try
            {
                var tokenSegements = token.Split('.').ToList();

                // Any token without exactly three dot-separated segments falls through to false.
                if (tokenSegements.Count == 3)
                {
                    string encodedToken = tokenSegements[0] + "." + tokenSegements[1];
                    string signature = tokenSegements[2];

                    string HMAC = GetHMAC256Signature(encodedToken, this.apiSecret);
                    // Malformed Base64url or JSON throws here, and the catch below turns that into
                    // false rather than an exception for the caller.
                    JWTPayload payload = JsonConvert.DeserializeObject<JWTPayload>(encoding.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(tokenSegements[1])));

                    // Both sides are unpadded Base64url strings, so an exact string match means
                    // the signatures agree. The expiry must be later than the current time, since
                    // the offset is zero hours.
                    return signature == HMAC && payload.exp > GetUnixTimeStamp(0);
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private string GetHMAC256Signature(string message, string secret)
        {
            byte[] keyByte = encoding.GetBytes(secret);
            byte[] messageBytes = encoding.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
                return ByteToBase64String(hashmessage);
            }
        }

        private string GetHeader()
        {
            JWTHeader header = new JWTHeader()
            {
                alg = "HS256",
                typ = "JWT"
            };

            string json = JsonConvert.SerializeObject(header);

            string base64String = StringToBase64String(json);

            return base64String;
        }

        private string GetPayload()
        {
            JWTPayload payload = new JWTPayload()
            {
                iss = apiKey,
                exp = _payloadExp = GetUnixTimeStamp()
            };

            string json = JsonConvert.SerializeObject(payload);

            string base64String = StringToBase64String(json);

            return base64String;
        }

        /// <summary>
        /// Returns seconds since the Unix epoch, shifted by the given number of hours from the
        /// current UTC time.
        /// </summary>
        private long GetUnixTimeStamp(int hours = 2)
        {
            return DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds();
        }

        private string StringToBase64String(string plainText)
        {
            var bytes = encoding.GetBytes(plainText);
            return ByteToBase64String(bytes);
        }

        private string ByteToBase64String(byte[] bytes)
        {
            // Base64Url encoding uses the URL-safe alphabet without padding, which is the form JWT
            // segments take.
            return System.Buffers.Text.Base64Url.EncodeToString(bytes);
        }

        // Supporting classes
        private class JWTHeader
        {
            public string alg { get; set; }
            public string typ { get; set; }
        }

        private class JWTPayload
        {
            public string iss { get; set; }
            public long exp { get; set; }
        }
    }
}
