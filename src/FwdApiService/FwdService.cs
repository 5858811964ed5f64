namespace Bloomberg.Services.FxToolkitServices.FwdApiService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Bloomberg.Services.FxToolkitServices.Common;
    using Bloomberg.Services.FxToolkitServices.Enumerations;
    using Bloomberg.Services.FxToolkitServices.FwdApiService.FwdApiServiceSchema;
    using Bloomberglp.Blpapi;

    /// <summary>
    /// A service class for the BFX Fx Forward Market Service.
    /// </summary>
    /// <remarks>
    /// This service looks into the configured api service
    ///    - to retrieve the list of supported banks for the Onshore/Offshore spot and forward markets.
    ///    - to retrieve the list of supported banks for NDF markets.
    /// </remarks>
    public class FwdService : BaseApiService
    {
        /// <summary>
        /// Intializes an instance of the service using default configuration.
        /// </summary>
        public FwdService() : base(new ApiServiceConfig())
        {
        }

        /// <summary>
        /// Intializes an instance of the service using specified configuration.
        /// </summary>
        /// <param name="cfg">A <see cref="ApiServiceConfig"/> object.</param>
        public FwdService(ApiServiceConfig cfg) : base(cfg)
        {
        }      

        /// <summary>
        /// Starts an asynchronous call to retrieve the Onshore, Offshore and NDF Forward Market Contributors for the specified iso currency pair(s).
        /// </summary>
        /// <param name="iso1">The first (base) currency iso code.</param>
        /// <param name="iso2">The optional second (quote) currency iso code.</param>
        /// <param name="callerState">An opaque state.</param>
        /// <returns>>An async result to be passed to <see cref="FwdService.EndGetMarketInfo(IAsyncResult, out object)"/>.</returns>
        /// <exception cref="ApiServiceException">When encountering an error while retrieving the values from the underlying api.</exception>        
        public IAsyncResult BeginGetMarketInfo(string iso1, string iso2 = null, object callerState = null)
        {
            // callerState becomes the task's AsyncState and is handed back by EndGetMarketInfo.
            // The returned Task must be passed unchanged to EndGetMarketInfo.
            return Task<MarketInfoResponse>.Factory.StartNew(_ => this.GetMarketInfo(iso1, iso2), callerState);
        }

        /// <summary>
        /// Completed the async call to retrieve to retrieve the Onshore, Offshore and NDF Forward Market Contributors for the specified iso currency pair(s).
        /// </summary>
        /// <param name="iar">The <see cref="IAsyncResult"/> object returned by <see cref="FwdService.BeginGetMarketInfo(string, string, object)"/>.</param>
        /// <param name="callerState">An opaque state.</param>
        /// <returns>A valid <see cref="MarketInfoResponse"/> object, if any.</returns>        
        public MarketInfoResponse EndGetMarketInfo(IAsyncResult iar, out object callerState)
        {
            try
            {
                // The cast throws InvalidCastException for any IAsyncResult not produced by
                // BeginGetMarketInfo.
                var task = (Task<MarketInfoResponse>)iar;
                // Waits until GetMarketInfo has finished, so its result and callerState are
                // always handed back.
                if (task.Wait(Timeout.Infinite))
                {
                    callerState = task.AsyncState;
                    return task.Result;
                }

                callerState = null;
                return new MarketInfoResponse();
            }
            catch (AggregateException aggregateException)
            {
                // Unwraps the first inner exception so callers see the ApiServiceException or API
                // exception thrown inside GetMarketInfo rather than AggregateException.
                Exception inner = aggregateException.InnerExceptions.Any() ? aggregateException.InnerExceptions.First() : null;
                if (inner != null) 
                {
                    throw inner;
                }
                // Only reached when the aggregate has no inner exceptions.
                throw;
            }
        }

        /// <summary>
        /// Retrieves the Onshore, Offshore and NDF Forward Market Contributors for the specified iso currency pair(s).
        /// </summary>
        /// <param name="iso1">The first (base) currency iso code.</param>
        /// <param name="iso2">The optional second (quote) currency iso code.</param>
        /// <returns>A valid <see cref="MarketInfoResponse"/> object.</returns>
        /// <exception cref="ApiServiceException">When encountering an error while retrieving the values from the underlying api.</exception>        
        public MarketInfoResponse GetMarketInfo(string iso1, string iso2 = null) 
        {
            return GetMarketInfoPrivate(iso1, iso2);
        }

        /// <summary>
        /// Retrieves the Onshore, Offshore and NDF Forward Market Contributors for the specified iso currency pair(s) from the underlying api.
        /// </summary>
        /// <param name="iso1">The first (base) currency iso code.</param>
        /// <param name="iso2">The optional second (quote) currency iso code.</param>
        /// <returns>A valid <see cref="MarketInfoResponse"/> object.</returns>
        /// <exception cref="ApiServiceException">When encountering an error while retrieving the values from the underlying api.</exception>        
        private MarketInfoResponse GetMarketInfoPrivate(string iso1, string iso2 = null) 
        {            
            var blpapiSessionOpts = new SessionOptions
            {
                ServerHost = this.Host,
                ServerPort = this.Port
            };
            // A fresh session per call; nothing is pooled or reused between calls.
            Session blpapiSession = new Session(blpapiSessionOpts);

            try
            {
                if (!blpapiSession.Start())
                {
                    throw new ApiServiceException(ApiServiceExceptionReasonEnum.StartSessionFailed, "Failed to start session.");
                }

                if (!blpapiSession.OpenService(this.ServiceName))
                {
                    throw new ApiServiceException(ApiServiceExceptionReasonEnum.OpenServiceFailed, $"Failed to open service '{this.ServiceName ?? "NULL"}'.");
                }

                // The request and element names must match the service schema, or the API throws.
                Request request = blpapiSession.GetService(this.ServiceName).CreateRequest("marketInfoRequest");

                CorrelationID cid = new CorrelationID();

                // iso1 is always set, even when null or empty; the service decides how to treat it.
                request.GetElement("iso1").SetValue(iso1);
                // iso2 is optional. Null, empty or whitespace leaves the element unset rather than
                // sending a blank code.
                if (!string.IsNullOrWhiteSpace(iso2))
                {
                    request.GetElement("iso2").SetValue(iso2);
                }            

                blpapiSession.SendRequest(request, cid);

                // Blocks until the final RESPONSE or SessionTerminated.
                return this.EventLoop(blpapiSession);
            }
            finally
            {
                // Stopped on every path, also when a step above throws, so no connection is left open.
                blpapiSession.Stop();
            }
        }

        /// <summary>
        /// Extract Market information.
        /// </summary>
        /// <param name="session">The current <see cref="Session"/> using complete reply subscription.</param>
        /// <returns>An <see cref="MarketInfoResponse"/>.</returns>
        private MarketInfoResponse EventLoop(Session session) 
        {
            // Starts with empty collections, so a terminated session or error replies still return
            // a non-null response with empty lists.
            var response = new MarketInfoResponse();

            bool done = false;

            while (!done) 
            {
                // NextEvent blocks with no timeout; only RESPONSE or SessionTerminated end the
                // loop.
                Event eventObj = session.NextEvent();
                if (eventObj.Type == Event.EventType.PARTIAL_RESPONSE)
                {
                    this.ProcessResponseEvent(eventObj, response);
                    continue;
                }

                if (eventObj.Type == Event.EventType.RESPONSE)
                {
                    this.ProcessResponseEvent(eventObj, response);
                    done = true;
                    continue;
                }

                // Other event types are ignored, except SESSION_STATUS SessionTerminated, which
                // stops the loop with the data gathered so far.
                foreach (Message msg in eventObj)
                {
                    if (eventObj.Type == Event.EventType.SESSION_STATUS)
                    {
                        if (msg.MessageType.ToString().Equals("SessionTerminated"))
                        {
                            done = true;
                        }
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Cached Name used to skip messages that report an error instead of market data.
        /// </summary>
        private static readonly Name ResponseError = new Name("responseError");

        /// <summary>
        /// Retrieves market information from the response returned by api, populating the supplied <see cref="MarketInfoResponse"/> object.
        /// </summary>
        /// <param name="eventObj">The <see cref="Event"/> object received by the api.</param>
        /// <param name="response">The <see cref="MarketInfoResponse"/> object to populate.</param>
        private void ProcessResponseEvent(Event eventObj, MarketInfoResponse response) 
        {
            foreach(Message msg in eventObj)
            {
                // Error messages are dropped without an exception, so the caller just gets fewer
                // or no contributors.
                if (!msg.HasElement(ResponseError))
                {
                    Element spot = msg.GetElement("spotContributors");
                    IEnumerable<Contributor> spotContributors = this.GetContributors(spot);

                    // Appends rather than replaces, so contributors from every partial and final
                    // response accumulate. The setter snapshots the sequence into an array.
                    response.SpotContributors = response.SpotContributors.Concat(spotContributors);

                    Element forward = msg.GetElement("forwardMarkets");
                    
                    int size = forward.NumValues;

                    var fxMarkets = new List<ForwardMarket>();

                    for (int i = 0; i < size; i++)
                    {
                        Element marketElem = forward.GetValueAsElement(i);

                        MarketTypeEnum fxMarketType;
                        // Market types are matched case-insensitively after trimming. Entries
                        // whose type does not name a MarketTypeEnum member are skipped silently.
                        if (Enum.TryParse(marketElem.GetElementAsString("marketType").Trim(), true, out fxMarketType))
                        {
                            Element forwardContributors = marketElem.GetElement("contributors");
                            IEnumerable<Contributor> contributors = this.GetContributors(forwardContributors);
                            fxMarkets.Add(new ForwardMarket
                            {
                                FxMarketType = fxMarketType,
                                Contributors = contributors
                            });
                        }
                    }

                    // Appended for the same reason as the spot contributors, so markets from all
                    // response messages are kept.
                    response.ForwardMarkets = response.ForwardMarkets.Concat(fxMarkets);
                }
            }            
        }

        /// <summary>
        /// Extracts data from the contributor element, returning them as an enumerable.
        /// </summary>
        /// <param name="contributors">The <see cref="Element"/> objecct containing the contirburors.</param>
        private IEnumerable<Contributor> GetContributors(Element contributors) 
        {
            // Each entry must contain swiftCode, contributorName and category. A missing one
            // throws from GetElementAsString, and the values are trimmed before storing.
            int contribLen = contributors.NumValues;
            var lcontributors = new List<Contributor>(contribLen);
            for (int j = 0; j < contribLen; j++)
            {
                Element fwdContributor = contributors.GetValueAsElement(j);
                lcontributors.Add(new Contributor
                {
                    SwiftCode = fwdContributor.GetElementAsString("swiftCode").Trim(),
                    ContributorName = fwdContributor.GetElementAsString("contributorName").Trim(),
                    Category = fwdContributor.GetElementAsString("category").Trim()
                });
            }
            return lcontributors;
        }
    }
}
