// Starts the stand-in for the market-data API server: dotnet run --project stubs/ApiServer [-- DATAFILE [PORT]]
namespace Stubs.ApiServer
{
    using System;
    using System.IO;
    using System.Text.Json.Nodes;
    using System.Threading;

    /// <summary>
    /// The stand-in server's entry point.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves DATAFILE (default: the sample data beside the program) at PORT (default 8194) until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-data.json");
            int port = args.Length > 1 ? int.Parse(args[1]) : 8194;
            var server = new StandInServer(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject(), port);
            server.Start();
            Console.WriteLine($"Listening on 127.0.0.1:{server.Port}, serving {dataFile}.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
