/*
 * Exercises the forward-market and function-parameter services end to end over TCP. A class
 * fixture runs one StandInServer on a free loopback port with inline JSON data, and each test
 * builds a service from the fixture's config, calls it plainly or through a Begin/End pair, and
 * checks the mapped results. Tests that need a failing, slow or malformed server use Peer instead:
 * a one-connection scripted listener that answers each client line with the next canned reply and
 * reports whether the client then closed the socket.
 */
namespace BackEnd.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Threading;
    using System.Threading.Tasks;
    using Bloomberg.Services.FxToolkitServices.Common;
    using Bloomberg.Services.FxToolkitServices.Enumerations;
    using Bloomberg.Services.FxToolkitServices.FwdApiService;
    using Bloomberg.Services.FxToolkitServices.FwdApiService.FwdApiServiceSchema;
    using Bloomberg.Services.FxToolkitServices.ParamsService;
    using Stubs.ApiServer;
    using Xunit;

    /// <summary>
    /// Starts the stand-in API server on a free loopback port with the tests' own data.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Padded strings such as " AAAS1 " and " onshore " and mixed-case market types exercise
        /// trimming and case-insensitive matching. The "Spot" entry is expected to be left out of
        /// the forward markets. BFXSWAP's four parameters cover a DATE with a selection list, a
        /// BOOL with a null description, an INT_ARRAY and a CHAR.
        /// </summary>
        private const string Data = """
            {
              "marketInfo": {
                "AAA": {
                  "spotContributors": [ { "swiftCode": " AAAS1 ", "contributorName": " Alpha Bank ", "category": " Bank " } ],
                  "forwardMarkets": [
                    { "marketType": " onshore ", "contributors": [ { "swiftCode": "AAAS1", "contributorName": "Alpha Bank", "category": "Bank" } ] },
                    { "marketType": "Spot", "contributors": [] },
                    { "marketType": "ndf", "contributors": [] }
                  ]
                },
                "BBB": {
                  "spotContributors": [ { "swiftCode": "BBBS1", "contributorName": "Beta Bank", "category": "Broker" } ],
                  "forwardMarkets": [ { "marketType": "Offshore", "contributors": [ { "swiftCode": "BBBS1", "contributorName": "Beta Bank", "category": "Broker" } ] } ]
                }
              },
              "schemas": {
                "BFXSWAP": [
                  { "name": "settle", "description": "Settlement date", "mode": "optional",
                    "value": { "type": "DATE", "valueInfo": { "selection": { "items": [ { "value": "SPOT" }, { "value": "TOM" } ] } } } },
                  { "name": "broken", "description": null, "mode": "optional", "value": { "type": "BOOL", "valueInfo": {} } },
                  { "name": "tenors", "description": "Days", "mode": "required", "value": { "type": "INT_ARRAY", "valueInfo": {} } },
                  { "name": "side", "description": "Side", "mode": "optional", "value": { "type": "CHAR", "valueInfo": {} } }
                ]
              }
            }
            """;

        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back after Start.
        /// </summary>
        private readonly StandInServer server = new StandInServer(JsonNode.Parse(Data).AsObject(), 0);

        public ServerFixture()
        {
            this.server.Start();
        }

        /// <summary>
        /// Builds a new config on each call, so a test can change it, as the service-name test
        /// does, without affecting the others; settings other than Port keep ApiServiceConfig's
        /// defaults.
        /// </summary>
        public ApiServiceConfig Config()
        {
            return new ApiServiceConfig { Port = this.server.Port };
        }

        /// <summary>
        /// Stops only the listener; connections already being served keep running until their
        /// clients close.
        /// </summary>
        public void Dispose()
        {
            this.server.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same ServerFixture, and so the same server;
    /// xUnit disposes it after the last test.
    /// </summary>
    public class ServiceTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fixture;

        public ServiceTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetMarketInfoAccumulatesBothCodesTrimsAndMatchesMarketTypes()
        {
            // Two codes make the server send a PARTIAL_RESPONSE and then a RESPONSE, so the
            // asserts check that both events' contributors are gathered in request order. Market
            // types should map case-insensitively, giving Onshore, NDF and Offshore from four
            // entries.
            MarketInfoResponse info = new FwdService(this.fixture.Config()).GetMarketInfo("AAA", "BBB");

            Assert.Equal(new[] { "AAAS1|Alpha Bank|Bank", "BBBS1|Beta Bank|Broker" },
                         info.SpotContributors.Select(c => $"{c.SwiftCode}|{c.ContributorName}|{c.Category}"));
            Assert.Equal(new[] { MarketTypeEnum.Onshore, MarketTypeEnum.NDF, MarketTypeEnum.Offshore }, info.ForwardMarkets.Select(m => m.FxMarketType));
            Assert.Equal("AAAS1", info.ForwardMarkets.First().Contributors.Single().SwiftCode);
            Assert.Equal("Beta Bank", info.ForwardMarkets.Last().Contributors.Single().ContributorName);
        }

        [Fact]
        public void BeginEndGetMarketInfoGivesTheSameResultAndCallerState()
        {
            var service = new FwdService(this.fixture.Config());
            MarketInfoResponse plain = service.GetMarketInfo("AAA", "BBB");
            var state = new object();

            // The state object passed to Begin must come back through End's out parameter as the
            // same instance.
            MarketInfoResponse viaEnd = service.EndGetMarketInfo(service.BeginGetMarketInfo("AAA", "BBB", state), out object callerState);

            Assert.Same(state, callerState);
            // Both responses are compared as JSON text, so the whole object graph is checked
            // without relying on the response type's equality.
            Assert.Equal(JsonSerializer.Serialize(plain), JsonSerializer.Serialize(viaEnd));
        }

        [Fact]
        public void GetFxFunctionParametersMapsTypesValuesAndDescriptions()
        {
            FxFunctionParameter[] parameters = new FxFunctionParamsService(this.fixture.Config()).GetFxFunctionParameters(BFxFunctionEnum.BFXSWAP).ToArray();

            // INT_ARRAY should become Int with IsMultipleValue true, and CHAR should become
            // String. Selection items give Values whose Name and Description both equal the item's
            // value. No selection gives null Values, and a null description gives an empty
            // ShortDescription.
            Assert.Equal(new[] { ParameterDataTypeEnum.Date, ParameterDataTypeEnum.Bool, ParameterDataTypeEnum.Int, ParameterDataTypeEnum.String },
                         parameters.Select(p => p.ParameterDataType));
            Assert.Equal(new[] { false, false, true, false }, parameters.Select(p => p.IsMultipleValue));
            Assert.Equal(new[] { "SPOT", "TOM" }, parameters[0].Values.Select(v => v.Name));
            Assert.Equal(new[] { "SPOT", "TOM" }, parameters[0].Values.Select(v => v.Description));
            Assert.Null(parameters[1].Values);
            Assert.Equal(string.Empty, parameters[1].ShortDescription);
            // ToString cuts "Settlement date" down to "Settlement..." and lists value names only;
            // ToFullString keeps the full description and prints name=description pairs.
            Assert.Equal("Name=settle ShortDesc=\"Settlement...\" IsMulti=False DataType=Date, Values=[SPOT, TOM]", parameters[0].ToString());
            Assert.Equal("Name=settle ShortDesc=\"Settlement date\" IsMulti=False DataType=Date, Values=[SPOT=SPOT, TOM=TOM]", parameters[0].ToFullString());
        }

        [Fact]
        public void BeginEndGetFxFunctionParametersGivesTheSameResult()
        {
            var service = new FxFunctionParamsService(this.fixture.Config());
            var plain = service.GetFxFunctionParameters(BFxFunctionEnum.BFXSWAP);

            // This Begin overload takes no caller state.
            var viaEnd = service.EndGetFxFunctionParameters(service.BeginGetFxFunctionParameters(BFxFunctionEnum.BFXSWAP));

            Assert.Equal(plain.Select(p => p.ToFullString()), viaEnd.Select(p => p.ToFullString()));
        }

        [Fact]
        public void NothingListeningGivesStartSessionFailed()
        {
            // Binding port 0 and then stopping the listener yields a port that most likely has
            // nothing listening, so each of the three entry points should fail at session start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var config = new ApiServiceConfig { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            listener.Stop();
            var fwdService = new FwdService(config);

            var plain = Assert.Throws<ApiServiceException>(() => fwdService.GetMarketInfo("AAA"));
            var viaEnd = Assert.Throws<ApiServiceException>(() => fwdService.EndGetMarketInfo(fwdService.BeginGetMarketInfo("AAA"), out _));
            var parameters = Assert.Throws<ApiServiceException>(() => new FxFunctionParamsService(config).GetFxFunctionParameters(BFxFunctionEnum.BFXSWAP));

            Assert.All(new[] { plain, viaEnd, parameters }, e => Assert.Equal(ApiServiceExceptionReasonEnum.StartSessionFailed, e.ApiServiceExceptionReason));
        }

        [Fact]
        public void UnservedServiceGivesOpenServiceFailed()
        {
            ApiServiceConfig config = this.fixture.Config();
            // The fixture's server answers opened:true only for its own service name, so any other
            // name gets opened:false.
            config.ServiceName = "//other/svc";

            var e = Assert.Throws<ApiServiceException>(() => new FwdService(config).GetMarketInfo("AAA"));

            Assert.Equal(ApiServiceExceptionReasonEnum.OpenServiceFailed, e.ApiServiceExceptionReason);
        }

        [Fact]
        public void EndWaitsForAReplySlowerThanTwoSeconds()
        {
            // One reply carries the market-info fields and overrideSchema together, so the same
            // canned line serves both services. Each peer waits 2500 ms before answering each
            // line, which is over two seconds, so End must keep waiting instead of giving up.
            const string Reply = "{\"type\":\"RESPONSE\",\"messages\":[{\"spotContributors\":[{\"swiftCode\":\"S\",\"contributorName\":\"N\",\"category\":\"C\"}],\"forwardMarkets\":[],"
                               + "\"overrideSchema\":[{\"name\":\"p\",\"description\":\"d\",\"mode\":\"m\",\"value\":{\"type\":\"INT\",\"valueInfo\":{}}}]}]}";
            var fwdService = new FwdService(Peer(2500, out _, "{\"opened\":true}", Reply));
            var paramsService = new FxFunctionParamsService(Peer(2500, out _, "{\"opened\":true}", Reply));
            var state = new object();

            // Both calls start before either End, so the two peers' delays overlap.
            IAsyncResult fwdCall = fwdService.BeginGetMarketInfo("AAA", null, state);
            IAsyncResult paramsCall = paramsService.BeginGetFxFunctionParameters(BFxFunctionEnum.BFXSWAP);

            Assert.Equal("S", fwdService.EndGetMarketInfo(fwdCall, out object callerState).SpotContributors.Single().SwiftCode);
            Assert.Same(state, callerState);
            Assert.Equal("p", paramsService.EndGetFxFunctionParameters(paramsCall).Single().Name);
        }

        [Fact]
        public void FailuresAfterStartStopTheSession()
        {
            // A message without the expected elements makes the Element reader throw
            // KeyNotFoundException, which the tests expect to reach the caller unwrapped.
            const string Unparsable = "{\"type\":\"RESPONSE\",\"messages\":[{\"other\":1}]}";
            ApiServiceConfig fwdConfig = Peer(0, out Task<bool> fwdClosed, "{\"opened\":false}");
            ApiServiceConfig paramsConfig = Peer(0, out Task<bool> paramsClosed, "{\"opened\":false}");
            ApiServiceConfig fwdParseConfig = Peer(0, out Task<bool> fwdParseClosed, "{\"opened\":true}", Unparsable);
            ApiServiceConfig paramsParseConfig = Peer(0, out Task<bool> paramsParseClosed, "{\"opened\":true}", Unparsable);

            Assert.Throws<ApiServiceException>(() => new FwdService(fwdConfig).GetMarketInfo("AAA"));
            Assert.Throws<ApiServiceException>(() => new FxFunctionParamsService(paramsConfig).GetFxFunctionParameters(BFxFunctionEnum.BFXSWAP));
            Assert.Throws<KeyNotFoundException>(() => new FwdService(fwdParseConfig).GetMarketInfo("AAA"));
            Assert.Throws<KeyNotFoundException>(() => new FxFunctionParamsService(paramsParseConfig).GetFxFunctionParameters(BFxFunctionEnum.BFXSWAP));

            // Result blocks until each peer has seen its client close or has waited two seconds,
            // so all four must show the session was stopped on each failure path.
            Assert.All(new[] { fwdClosed, paramsClosed, fwdParseClosed, paramsParseClosed }, closed => Assert.True(closed.Result));
        }

        /// <summary>
        /// Accepts one connection and answers each line the client sends with the next reply, after a delay.
        /// </summary>
        /// <param name="closed">Becomes true when the client then closes the connection within two seconds.</param>
        private static ApiServiceConfig Peer(int delayMs, out Task<bool> closed, params string[] replies)
        {
            // The listener is bound before Peer returns, so the config's port is valid before any
            // client connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            closed = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                // Stopping after the single accept keeps any second client out.
                listener.Stop();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                foreach (string reply in replies)
                {
                    // Each reply waits for one client line, so replies pair in order with
                    // openService and then the request.
                    await reader.ReadLineAsync();
                    await Task.Delay(delayMs);
                    await writer.WriteLineAsync(reply);
                }

                try
                {
                    // A null line means the client closed. If the connection is still open after
                    // 2000 ms, the token cancels the read and the result is false.
                    return await reader.ReadLineAsync(new CancellationTokenSource(2000).Token) == null;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            });
            // The port is read while the listener is still bound; it can only be stopped after a
            // client connects, and none can before this config exists.
            return new ApiServiceConfig { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        }

        [Fact]
        public void UnknownCodeOrFunctionGivesAnEmptyResult()
        {
            // ZZZ has no entry and BFXCURVE has no schema, so the server answers each with a
            // responseError message; the services are expected to return empty results rather than
            // throw.
            MarketInfoResponse info = new FwdService(this.fixture.Config()).GetMarketInfo("ZZZ");

            Assert.Empty(info.SpotContributors);
            Assert.Empty(info.ForwardMarkets);
            Assert.Empty(new FxFunctionParamsService(this.fixture.Config()).GetFxFunctionParameters(BFxFunctionEnum.BFXCURVE));
        }
    }
}
