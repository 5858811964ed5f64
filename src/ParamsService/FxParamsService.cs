namespace Bloomberg.Services.FxToolkitServices.ParamsService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Bloomberg.Services.FxToolkitServices.Common;
    using Bloomberg.Services.FxToolkitServices.Enumerations;
    using Bloomberglp.Blpapi;

    /// <summary>
    /// Defines an fx function parameter and its vailable values.
    /// </summary>    
    public class FxFunctionParameter
    {
        /// <summary>
        /// Gets/Sets Parameter identifer.
        /// </summary>                    
        public string Name { get; set; }
        
        /// <summary>
        /// A short descrption of the parameter.
        /// </summary>               
        public string ShortDescription { get; set; }
        
        /// <summary>
        /// True if multiple values can be set for this paramter, false otherwise.
        /// </summary>          
        public bool IsMultipleValue { get; set; }
        
        /// <summary>
        /// The expected data type of the parameter value.
        /// </summary>                         
        public ParameterDataTypeEnum ParameterDataType { get; set; }
        
        /// <summary>
        /// The list of valid parameter values, if present and if any.
        /// </summary>        
        public FxFunctionParameterValue[] Values { get; set; }

        public override string ToString()
        {
            // Diagnostic summary form: descriptions longer than 10 characters are cut to their
            // first 10 characters, trimmed, then given "...". For example, "Settlement date"
            // becomes "Settlement...". Only value names are listed.
            return string.Format("Name={0} ShortDesc=\"{1}\" IsMulti={2} DataType={3}, Values={4}", 
                                 this.Name,
                                 this.ShortDescription != null && this.ShortDescription.Length > 10 ? this.ShortDescription.Substring(0,10).Trim() + "..." : this.ShortDescription,
                                 this.IsMultipleValue,
                                 this.ParameterDataType,
                                 this.Values != null ? string.Format("[{0}]", string.Join(", ", this.Values.Select(v => v.Name))) : string.Empty);
        }

        /// <summary>
        /// Same layout as ToString, but the description is untruncated and each value is shown as
        /// Name=Description.
        /// </summary>
        public string ToFullString() 
        {
            return string.Format("Name={0} ShortDesc=\"{1}\" IsMulti={2} DataType={3}, Values={4}",
                                 this.Name,
                                 this.ShortDescription,
                                 this.IsMultipleValue,
                                 this.ParameterDataType,
                                 this.Values != null ? string.Format("[{0}]", string.Join(", ", this.Values.Select(v => string.Format("{0}={1}",v.Name, v.Description)))) : string.Empty);            
        }
    }

    /// <summary>
    /// A class defining a fx function parameter possible value.
    /// </summary>
    /// <remarks>
    /// Currently the value match the description.
    /// </remarks>
    public class FxFunctionParameterValue
    {
        /// <summary>
        /// Gets/Sets Parameter value
        /// </summary>        
        public string Name { get; set; }

        /// <summary>
        /// Gets/Sets parameter description
        /// </summary>        
        public string Description { get; set; }
    }

    /// <summary>
    /// A service class for the Fx Function Params Service.
    /// </summary>
    /// <remarks>
    /// This service looks into the //blp/ftkitsvc service
    ///    - to retrieve parameters schema for fx market data functions
    /// </remarks>
    public class FxFunctionParamsService : BaseApiService
    {
        /// <summary>
        /// Intializes an instance of the service using default configuration.
        /// </summary>
        public FxFunctionParamsService() : base(new ApiServiceConfig())
        {
        }

        /// <summary>
        /// Intializes an instance of the service using specified configuration.
        /// </summary>
        /// <param name="cfg">A <see cref="ApiServiceConfig"/> object.</param>
        public FxFunctionParamsService(ApiServiceConfig cfg) : base(cfg)
        {
        }

        /// <summary>
        /// Starts an asynchronous call to retrieve the parameters supported by the specified fx market data function.
        /// </summary>
        /// <param name="bFxFunction">A <see cref="BFxFunctionEnum"/> value.</param>
        /// <returns>An async result to be passed to <see cref="FxFunctionParamsService.EndGetFxFunctionParameters(IAsyncResult)"/>.</returns>
        public IAsyncResult BeginGetFxFunctionParameters(BFxFunctionEnum bFxFunction)
        {
            // Runs the synchronous call on a thread-pool task. The returned Task is the
            // IAsyncResult, so EndGetFxFunctionParameters must receive this exact object, because
            // it casts it back to Task<IEnumerable<FxFunctionParameter>>.
            return Task<IEnumerable<FxFunctionParameter>>.Factory.StartNew(_ => this.GetFxFunctionParameters(bFxFunction), null);
        }

        /// <summary>
        /// Completes the async call to retrieve the parameters supported by the specified fx market data function.
        /// </summary>
        /// <param name="iar">The <see cref="IAsyncResult"/> object returned by <see cref="FxFunctionParamsService.BeginGetFxFunctionParameters(BFxFunctionEnum)"/>.</param>
        /// <returns>An enumerable of parameter supported by the specified fx market data function.</returns>
        /// <exception cref="ApiServiceException">When encoutnering an error while retrieving the value from the underlying api.</exception>
        public IEnumerable<FxFunctionParameter> EndGetFxFunctionParameters(IAsyncResult iar)
        {
            try
            {
                // The cast throws InvalidCastException if the result did not come from
                // BeginGetFxFunctionParameters.
                var task = (Task<IEnumerable<FxFunctionParameter>>)iar;
                // Waits until GetFxFunctionParameters has finished, so its result is always
                // handed back.
                return task.Wait(Timeout.Infinite) ? task.Result : new FxFunctionParameter[0];
            }
            catch (AggregateException aggregateException)
            {
                // Task.Wait and Result wrap failures in AggregateException. The first inner
                // exception is rethrown so callers catch the ApiServiceException or API exception
                // raised inside GetFxFunctionParameters.
                Exception inner = aggregateException.InnerExceptions.Any() ? aggregateException.InnerExceptions.First() : null;
                if (inner != null) 
                {
                    throw inner;
                }
                // Reached only when the aggregate holds no inner exceptions; the aggregate itself
                // is rethrown unchanged.
                throw;
            }
            
        }

        /// <summary>
        /// Retrieves the parameters supported by the specified fx market data function.
        /// </summary>
        /// <param name="bFxFunction">A <see cref="BFxFunctionEnum"/> value.</param>
        /// <returns>An enumerable of <see cref="FxFunctionParameter"/> objects.</returns>
        /// <exception cref="ApiServiceException">When encountering an error while retrieving the parameters from the underlying api.</exception>
        public IEnumerable<FxFunctionParameter> GetFxFunctionParameters(BFxFunctionEnum bFxFunction)
        {
            return this.GetFxFunctionParametersPrivate(bFxFunction);
        }

        /// <summary>
        /// Retrieves the parameters supported by the specified fx market data function from the underlying api.
        /// </summary>
        /// <param name="bFxFunction">A <see cref="BFxFunctionEnum"/> value.</param>
        /// <returns>An enumerable of <see cref="FxFunctionParameter"/> objects.</returns>
        /// <exception cref="ApiServiceException">When encountering an error while retrieving the parameters from the underlying api.</exception>
        private IEnumerable<FxFunctionParameter> GetFxFunctionParametersPrivate(BFxFunctionEnum bFxFunction)
        {            
            // Each call builds and starts its own session from the configured host and port.
            // Nothing is shared between calls, so concurrent calls open separate connections.
            var blpapiSessionOpts = new SessionOptions
            {
                ServerHost = this.Host,
                ServerPort = this.Port
            };
            Session blpapiSession = new Session(blpapiSessionOpts);

            try
            {
                // Start and OpenService are blocking calls that report failure by returning false.
                // Those results are turned into ApiServiceException with a reason code the caller can
                // test.
                if (!blpapiSession.Start())
                {
                    throw new ApiServiceException(ApiServiceExceptionReasonEnum.StartSessionFailed, "Failed to start session.");
                }

                if (!blpapiSession.OpenService(this.ServiceName))
                {
                    throw new ApiServiceException(ApiServiceExceptionReasonEnum.OpenServiceFailed, $"Failed to open service '{this.ServiceName ?? "NULL"}'.");
                }

                // The request name and the element names below must match the schema of the configured
                // service; a mismatch makes the API throw.
                Request request = blpapiSession.GetService(this.ServiceName).CreateRequest("schemaRequest");

                CorrelationID cid = new CorrelationID();
                        
                // The enum member name is sent verbatim, so renaming a BFxFunctionEnum member changes
                // the function name the service receives.
                request.GetElement("functionName").SetValue(bFxFunction.ToString());

                blpapiSession.SendRequest(request, cid);

                // Blocks until the final RESPONSE arrives or the session reports SessionTerminated.
                return this.EventLoop(blpapiSession);
            }
            finally
            {
                // Stopped on every path, also when a step above throws, so no connection is left open.
                blpapiSession.Stop();
            }
        }

        /// <summary>
        /// Extract fx function parameters retrieved from the underlying api.
        /// </summary>
        /// <param name="session">The current <see cref="Session"/> using complete reply subscription.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> of <see cref="FxFunctionParameter"/>.</returns>
        private IEnumerable<FxFunctionParameter> EventLoop(Session session) 
        {
            // Filled across every PARTIAL_RESPONSE and the final RESPONSE, so the result is the
            // concatenation of all response messages in arrival order.
            var fxFunctionParameters = new List<FxFunctionParameter>();

            bool done = false;

            while (!done) 
            {
                // NextEvent blocks with no timeout; the loop ends only on RESPONSE or
                // SessionTerminated.
                Event eventObj = session.NextEvent();
                // Partial responses carry part of the schema; they are processed and the loop
                // keeps waiting.
                if (eventObj.Type == Event.EventType.PARTIAL_RESPONSE)
                {
                    this.ProcessResponseEvent(eventObj, fxFunctionParameters);
                    continue;
                }

                // The final RESPONSE is processed like a partial one and then ends the loop.
                if (eventObj.Type == Event.EventType.RESPONSE)
                {
                    this.ProcessResponseEvent(eventObj, fxFunctionParameters);
                    done = true;
                    continue;
                }

                // Any other event type is ignored, except a SESSION_STATUS SessionTerminated
                // message, which ends the loop with whatever was collected so far.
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

            return fxFunctionParameters;
        }

        /// <summary>
        /// Cached Name used to detect messages that carry an error element instead of a schema.
        /// </summary>
        private static readonly Name ResponseError = new Name("responseError");

        /// <summary>
        /// Retrieves parameters from the response returned by api, populating the supplied list of <see cref="FxFunctionParameter"/> objects.
        /// </summary>
        /// <param name="eventObj">The <see cref="Event"/> object received by the api.</param>
        /// <param name="fxFunctionParameters">The list of <see cref="FxFunctionParameter"/> objects to populate.</param>
        private void ProcessResponseEvent(Event eventObj, List<FxFunctionParameter> fxFunctionParameters) 
        {
            foreach(Message msg in eventObj)
            {
                // Messages that contain responseError are skipped silently, so an error reply
                // yields no parameters rather than an exception.
                if (!msg.HasElement(ResponseError))
                {                    
                    Element overrideSchemaElement = msg.GetElement("overrideSchema");

                    int numElements = overrideSchemaElement.NumValues;

                    for(int i = 0; i < numElements; i++)
                    {
                        List<FxFunctionParameterValue> values = null;

                        Element overrideElement = overrideSchemaElement.GetValueAsElement(i);

                        // The element names read below must all be present in each override entry.
                        // GetElement and GetElementAsString throw if one is missing.
                        var name = overrideElement.GetElementAsString("name");
                        var description = overrideElement.GetElementAsString("description");
                        // mode is read but does not affect the parameter built below.
                        var mode = overrideElement.GetElementAsString("mode");

                        Element valueElement = overrideElement.GetElement("value");

                        var type = valueElement.GetElementAsString("type");

                        Element valueInfo = valueElement.GetElement("valueInfo");                        

                        // If selection is present retrieve all valid values available, if any
                        if (valueInfo.HasElement("selection"))
                        {
                            Element items = valueInfo.GetElement("selection").GetElement("items");
                            // Values stays null, not empty, when there is no selection or the item
                            // list is empty. Consumers must therefore null-check Values.
                            if (items.IsArray && items.NumValues > 0)
                            {
                                values = new List<FxFunctionParameterValue>(items.NumValues);
                                for (var index = 0; index < items.NumValues; index++)
                                {
                                    // Only the item's value string is available, so it is used as
                                    // both Name and Description.
                                    string val = items.GetValueAsElement(index).GetElementAsString("value");
                                    values.Add(new FxFunctionParameterValue
                                    {
                                        Name = val,
                                        Description = val
                                    });
                                }
                            }
                        }
                        
                        // Deal with the type of the parameter value.
                        bool isMultipleValue = false;
                        // String is the fallback when type is null or matches none of the
                        // substrings below.
                        var datatype = ParameterDataTypeEnum.String;                        
                        // Substring tests run in order DATE, BOOL, INT, and a later match
                        // overwrites an earlier one. For example, "INT_ARRAY" gives Int with
                        // IsMultipleValue true, and a type containing both DATE and INT ends up
                        // Int.
                        if (type != null)
                        {
                            // Is the parameter expecting multiple values?
                            isMultipleValue = type.IndexOf("ARRAY", 0, StringComparison.InvariantCultureIgnoreCase) >= 0;

                            // Extract what the preferred data type for the paramters values?
                            if (type.IndexOf("DATE", 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                datatype = ParameterDataTypeEnum.Date;
                            }

                            if (type.IndexOf("BOOL", 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                datatype = ParameterDataTypeEnum.Bool;
                            }

                            if (type.IndexOf("INT", 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                datatype = ParameterDataTypeEnum.Int;
                            }
                        }

                        // A null description is stored as an empty string so ToString and
                        // ToFullString never see null there; a null name is kept as is.
                        fxFunctionParameters.Add(new FxFunctionParameter
                        {
                            Name = name,
                            ShortDescription = description ?? string.Empty,
                            IsMultipleValue = isMultipleValue,
                            ParameterDataType = datatype,
                            Values = values != null ? values.ToArray() : null
                        });
                    }
                }
            }            
        }
    }
}
