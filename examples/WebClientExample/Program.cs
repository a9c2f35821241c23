using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sydaro.Foundations.WebClient;
using Sydaro.Foundations.WebClient.Api;
using Sydaro.Foundations.WebClient.Api.InfinityApiQuery;

namespace Sydaro.Examples.WebClientExample
{
    /// <summary>
    /// Calls the four WebClientFactory methods from the command line and prints what each response holds.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Exit codes: 0 on success, 1 when a put, get or submit response reports failure, 2 for
        /// unrecognised arguments.
        /// </summary>
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "query" && args.Length >= 4)
            {
                // The key (args[2]) is passed before the URI (args[1]), the reverse of their order
                // on the command line.
                var response = WebClientFactory.CreateInfinityApiQuery(args[2], args[1])
                    .QueryScores(args.Skip(3).ToList(), QueryOptions.Classifiers | QueryOptions.ExtendedInfo | QueryOptions.ModelStats);
                Console.WriteLine($"ExceptionStatus: {response.ExceptionStatus}  ErrorMsg: {response.ErrorMsg}");
                foreach (IQueryResponse result in response.Responses)
                {
                    Console.WriteLine($"{result.Sha256Hash}: {result.StatusCode} score {result.GeneralScore} confirm code {result.ConfirmCode} {result.Error}");
                    Print("classifier", result.Classifiers);
                    Print("hash", result.Hashes);
                    Print("model", result.Models);
                }
                // Query exits with 0 even when the response carries an error; only the printed
                // status shows it.
                return 0;
            }
            if (command == "submit" && args.Length == 5)
            {
                var response = WebClientFactory.CreateInfinityApiUpload(args[2], 0, args[1]).PutFile(args[3], args[4]);
                Print(response);
                foreach (var item in response.ConfirmCodes)
                    Console.WriteLine($"{item.Key}: {item.Value.StatusCode} {item.Value.Status} {item.Value.Error}");
                return response.IndicatesSuccess ? 0 : 1;
            }
            if (command == "put" && (args.Length == 3 || args.Length == 4))
            {
                // uint.Parse throws on text such as "-1" or "fast", and that exception is not
                // caught here.
                var response = WebClientFactory.CreateFileUpload(args.Length == 4 ? uint.Parse(args[3]) : 0).PutFile(args[1], args[2]);
                Print(response);
                return response.IndicatesSuccess ? 0 : 1;
            }
            if (command == "get" && (args.Length == 3 || args.Length == 4))
            {
                var response = WebClientFactory.CreateFileDownload(args.Length == 4 ? uint.Parse(args[3]) : 0)
                    .DownloadFile(args[1], args[2], null, CancellationToken.None);
                Print(response);
                return response.IndicatesSuccess ? 0 : 1;
            }
            Console.Error.WriteLine("Usage: WebClientExample query <apiUri> <apiKey> <hash>...\n" +
                                    "       WebClientExample submit <apiUri> <apiKey> <file> <confirmCode>\n" +
                                    "       WebClientExample put <file> <destinationUri> [kbps]\n" +
                                    "       WebClientExample get <sourceUri> <destinationPath> [kbps]");
            return 2;
        }

        private static void Print<T>(string label, IDictionary<string, T> items)
        {
            // A null dictionary prints nothing instead of throwing.
            foreach (var item in items ?? new Dictionary<string, T>())
                Console.WriteLine($"  {label} {item.Key}: {item.Value}");
        }

        private static void Print(IWebClientResponse response)
        {
            Console.WriteLine($"Success: {response.IndicatesSuccess}  StatusCode: {response.StatusCode}  ExceptionStatus: {response.ExceptionStatus}");
            Console.WriteLine($"Bytes: {response.BytesTransferred}  Duration: {response.TransferDuration}  ErrorMsg: {response.ErrorMsg}");
        }
    }
}
