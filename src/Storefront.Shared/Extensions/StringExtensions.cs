/*
 * Extension helpers that turn strings and objects into UTF-8 Base64 text and back, and strings
 * into lowercase SHA-1 hex; ICacheHelper.GetKey chains the object encoder and the hash to shorten
 * key parts.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Storefront.Shared.Extensions
{
    public static class StringExtensions
    {
        public static string Base64Encode(this string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// A string whose static type is object goes through JSON here and so gains quotes, while
        /// one typed as string takes the plain overload.
        /// </summary>
        public static string Base64Encode(this object obj)
        {
            var base64Body = JsonSerializer.Serialize(obj);
            return base64Body.Base64Encode();
        }

        public static string Base64Decode(this string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static T Base64Decode<T>(this string base64EncodedData)
        {
            return JsonSerializer.Deserialize<T>(base64EncodedData.Base64Decode());
        }

        public static string ComputeSha1Hash(this string rawData)
        {
            using SHA1 sha1Hash = SHA1.Create();
            byte[] bytes = sha1Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Two lowercase hex digits per byte give a 40-character result for SHA-1's 20
                // bytes.
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
