/*
 * Uploads CSV text as a new object with a PUT request signed in the S3 version 2 style, and
 * returns the object's URL. Upload derives a bucket name from the host of the given url and builds
 * a year/month/random-id object key. It reads the Date header back from the rendered request so
 * GetSignature signs exactly the date that is sent. GetSignature reads the thread-static Bucket,
 * so it has to run after Upload assigns it, on the same thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace GarreTra.Toys.Platforms.Handy
{
    public static class HandyScriptUploader
    {
        private const int ConnectionTimeout = 60;
        [ThreadStatic] static string Bucket;
        static string UrlPrefix = "https://rest.s3for.me/";
        const string Key = "YOUR_ACCESS_KEY";
        const string Secret = "YOUR_SECRET_KEY";

        public static async Task<string> Upload(string url, string csv)
        {
            var now = DateTime.UtcNow;
            // The key is a four-digit year folder, a two-digit month folder and a new GUID as the
            // file name.
            var fileName = $"{now.Year:0000}/{now.Month:00}/{Guid.NewGuid()}.csv";
            var bucketHost = url.Replace("https://", "").Replace("http://", "").Replace("www.", "").Split('/')[0];
            // Bucket is read by GetSignature before the first await, on this thread, so each
            // thread keeps its own value and concurrent uploads do not see each other's.
            Bucket = $"handy-csv.{bucketHost}";
            // The given url supplies only the host; the upload goes to a location built from
            // UrlPrefix, the bucket and the key.
            url = UrlPrefix + Bucket + "/" + fileName; // target location as url

            // Any failure inside, including the missing-date case and a non-success status,
            // reaches the caller as a HandyConverterException with the cause as its inner
            // exception.
            try
            {
                using (var handler = new HttpClientHandler())
                using (var client = new HttpClient(handler))
                {
                    using var request = new HttpRequestMessage(HttpMethod.Put, url);

                    // The headers are cleared and the date set explicitly, so the rendered request
                    // has a Date line to sign.
                    request.Headers.Clear();
                    request.Headers.Date = now;
                    // GetDateString parses request.ToString(), which lists the headers; taking the
                    // date from that text makes the signed date match the header's formatting.
                    var dateString = GetDateString(request.ToString());
                    if (string.IsNullOrEmpty(dateString))
                    {
                        throw new HandyConverterException("Error parsing date from headers!");
                    }

                    // The signature covers the x-amz-acl header added next, so the two must stay
                    // in step.
                    request.Headers.Add("Authorization", "AWS " + Key + ":" + GetSignature(fileName, dateString));
                    request.Headers.Add("x-amz-acl", "public-read");
                    request.Content = new StringContent(csv, Encoding.UTF8);
                    // Content headers are cleared so no Content-Type is sent, matching the empty
                    // Content-MD5 and Content-Type lines in the string GetSignature signs.
                    request.Content.Headers.Clear();

                    client.Timeout = new TimeSpan(0, 0, ConnectionTimeout); //set time out
                    using var response = await client.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        // not success, throw exeption 
                        throw new Exception($"({(int) response.StatusCode}) {response.ReasonPhrase.ToString()}"); //handle error
                    }

                    // return Url for read file
                    return url;
                }
            }
            catch (Exception ex)
            {
                // throw exeption to main app 
                throw new HandyConverterException("Error sending csv to Handy!", ex);
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first "Date:" line that has a value, or null when
        /// there is none.
        /// </summary>
        static string GetDateString(string text)
        {
            var lines = text.Split('\n');
            foreach (var line in lines)
            {
                var dataLine = line.Trim();
                if (dataLine.StartsWith("Date:"))
                {
                    var result = dataLine.Substring(5, dataLine.Length - 5).Trim();
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        static string GetSignature(string fileName, string dateTimeString)
        {
            var path = "/" + Bucket + "/" + fileName;
            // The lines are the verb, an empty Content-MD5, an empty Content-Type, the date, the
            // amz header and /bucket/key as the resource; a request that differs from any of them
            // fails the signature check.
            var stringToSign = "PUT" + "\n" + "" + "\n" + "" + "\n" + dateTimeString + "\n" + "x-amz-acl:public-read" +
                               "\n" + path;
            using var alg = new HMACSHA1(Encoding.UTF8.GetBytes(Secret));
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign));

            // The HMAC-SHA1 of that text, keyed with Secret, is Base64-encoded and placed after
            // the access key in the Authorization header.
            return Convert.ToBase64String(alg.ComputeHash(ms));
        }
    }
}
