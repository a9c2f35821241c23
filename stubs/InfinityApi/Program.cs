// Stand-in for the vendor's cloud scoring API, which can't be had here. It serves only what the
// library sends, on a loopback base URI and with the API key given on its command line:
//   GET {base}q?h=h1,h2,...[&c=all][&e=1][&m=1]   scores of files uploaded to it before
//   PUT {base}u/{confirmCode}                     a gzip-compressed file to keep
// Every answer is computed from the request and the files uploaded so far.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sydaro.Stubs.InfinityApi
{
    /// <summary>
    /// A file uploaded to the stand-in, with its hashes and the scores computed from its bytes.
    /// </summary>
    class StoredFile
    {
        public Dictionary<string, string> Hashes;
        public float GeneralScore;
        public Dictionary<string, float> Classifiers;
    }

    static class Program
    {
        private static readonly Dictionary<string, StoredFile> FilesByHash = new Dictionary<string, StoredFile>();
        private static readonly Dictionary<string, string> IssuedCodes = new Dictionary<string, string>();

        static int Main(string[] args)
        {
            if (args.Length != 2 || !args[0].EndsWith("/"))
            {
                Console.Error.WriteLine("Usage: InfinityApi http://127.0.0.1:PORT/BASE/ API_KEY");
                return 1;
            }
            string basePath = new Uri(args[0]).AbsolutePath;
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Infinity API stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context, basePath.Length, args[1]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Serve(HttpListenerContext context, int basePathLength, string apiKey)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Substring(basePathLength);
            if (request.Headers["X-IAUTH"] != apiKey)
            {
                Reply(context, 401, new Dictionary<string, string> { ["Error"] = "Invalid API key" });
            }
            else if (request.HttpMethod == "GET" && path == "q")
            {
                Reply(context, 200, Query(request.QueryString));
            }
            else if (request.HttpMethod == "PUT" && path.StartsWith("u/"))
            {
                Reply(context, 200, Put(path.Substring(2), request.InputStream));
            }
            else
            {
                Reply(context, 404, new Dictionary<string, string> { ["Error"] = "No such call: " + request.HttpMethod + " " + path });
            }
        }

        private static Dictionary<string, Dictionary<string, object>> Query(System.Collections.Specialized.NameValueCollection query)
        {
            var answer = new Dictionary<string, Dictionary<string, object>>();
            foreach (string hash in (query["h"] ?? "").Split(','))
            {
                var result = new Dictionary<string, object>();
                answer[hash] = result;
                string key = hash.ToLowerInvariant();
                if (!new[] { 32, 40, 64 }.Contains(hash.Length) || !hash.All(Uri.IsHexDigit))
                {
                    result["StatusCode"] = "INVALIDHASH";
                    result["Error"] = "A hash must be 32, 40 or 64 hexadecimal digits; got " + hash.Length + " characters";
                }
                else if (FilesByHash.TryGetValue(key, out StoredFile file))
                {
                    result["StatusCode"] = "OK";
                    result["GeneralScore"] = file.GeneralScore;
                    if (query["c"] == "all")
                        result["Classifiers"] = file.Classifiers;
                    if (query["e"] == "1")
                        result["Hashes"] = file.Hashes;
                    if (query["m"] == "1")
                        result["Models"] = new Dictionary<string, float> { ["entropy"] = file.GeneralScore };
                }
                else
                {
                    string code = Hex(SHA256.HashData(Encoding.ASCII.GetBytes("confirm:" + key))).Substring(0, 16);
                    IssuedCodes[code] = key;
                    result["StatusCode"] = "NOTFOUND";
                    result["ConfirmCode"] = code;
                }
            }
            return answer;
        }

        private static Dictionary<string, Dictionary<string, string>> Put(string confirmCode, Stream body)
        {
            var bytes = new MemoryStream();
            using (var gzip = new GZipStream(body, CompressionMode.Decompress))
                gzip.CopyTo(bytes);
            byte[] data = bytes.ToArray();
            var hashes = new Dictionary<string, string>
            {
                ["sha256"] = Hex(SHA256.HashData(data)),
                ["sha1"] = Hex(SHA1.HashData(data)),
                ["md5"] = Hex(MD5.HashData(data))
            };
            var result = new Dictionary<string, string>();
            if (!IssuedCodes.TryGetValue(confirmCode, out string issuedFor) || !hashes.ContainsValue(issuedFor))
            {
                result["Status"] = "Confirm code " + confirmCode + " was not issued for this file";
                result["StatusCode"] = "ERROR";
                result["Error"] = result["Status"];
            }
            else
            {
                var file = Score(data);
                file.Hashes = hashes;
                foreach (string hash in hashes.Values)
                    FilesByHash[hash] = file;
                result["Status"] = "OK";
                result["StatusCode"] = "OK";
            }
            return new Dictionary<string, Dictionary<string, string>> { [hashes["sha256"]] = result };
        }

        /// <summary>
        /// Scores a file by the Shannon entropy of its bytes: 1 for a file of one repeated byte,
        /// falling to -1 for bytes that look random.
        /// </summary>
        private static StoredFile Score(byte[] data)
        {
            double entropy = 0;
            foreach (var group in data.GroupBy(b => b))
            {
                double p = (double)group.Count() / data.Length;
                entropy -= p * Math.Log2(p);
            }
            float printable = data.Length == 0 ? 0 : (float)data.Count(b => b >= 0x20 && b < 0x7F) / data.Length;
            return new StoredFile
            {
                GeneralScore = (float)Math.Round(1 - entropy / 4, 4),
                Classifiers = new Dictionary<string, float> { ["entropy"] = (float)Math.Round(entropy / 8, 4), ["printable"] = printable }
            };
        }

        private static string Hex(byte[] hash)
        {
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(json, 0, json.Length);
        }
    }
}
