namespace Bloomberg.Services.FxToolkitServices.Common
{
    using System;
    using Bloomberg.Services.FxToolkitServices.Enumerations;

    /// <summary>
    /// Class encapsulaing the minimum connection setting to the api, a host, port and a service.
    /// </summary>
    public class ApiServiceConfig
    {
        /// <summary>
        /// The default host address of the api.
        /// </summary>
        public const string DefaultHost = @"localhost";

        /// <summary>
        /// The default port of the api.
        /// </summary>
        public const int DefaultPort = 8194;

        /// <summary>
        /// The default service name of the api whose host on <see cref="ApiServiceConfig.DefaultHost"/> port <see cref="ApiServiceConfig.DefaultPort"/>.
        /// </summary>
        public const string DefaultServiceName = "//blp/ftkitsvc";
        


        /// <summary>
        /// Instantiates an <see cref="ApiServiceConfig"/> object.
        /// </summary>
        public ApiServiceConfig()
        {
            // Defaults give a local terminal connection on the standard port and the ftkitsvc
            // service; callers override them through the setters.
            this.Host = DefaultHost;
            this.Port = DefaultPort;
            this.ServiceName = DefaultServiceName;
        }

        /// <summary>
        /// The name or ip address of the apo host
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// The port the api host listens to
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The service name of the api
        /// </summary>
        public string ServiceName { get; set; }
    }

    /// <summary>
    /// A simple exception class representing an exception from a BFX Toolkit service.
    /// </summary>
    public class ApiServiceException: Exception
    {
        /// <summary>
        /// Leaves ApiServiceExceptionReason at its default, Unknown, the first enum member.
        /// </summary>
        public ApiServiceException()
        {

        }

        /// <summary>
        /// The message stays the base Exception default because no text is supplied.
        /// </summary>
        public ApiServiceException(ApiServiceExceptionReasonEnum reason) 
        {
            this.ApiServiceExceptionReason = reason;
        }

        /// <summary>
        /// The reason defaults to Unknown.
        /// </summary>
        public ApiServiceException(string msg): base(msg)
        {

        }

        public ApiServiceException(ApiServiceExceptionReasonEnum reason, string msg): base(msg)
        {
            this.ApiServiceExceptionReason = reason;
        }

        /// <summary>
        /// Gets/Sets the reason for which the exception has been thrown.
        /// </summary>
        public ApiServiceExceptionReasonEnum ApiServiceExceptionReason { get; set; }
    }

    /// <summary>
    /// A base class for BFX Toolkit services.
    /// </summary>
    public abstract class BaseApiService
    {
        /// <summary>
        /// Instantiates an instance of <see cref="BaseApiService"/> initializing the config with the supplied object.
        /// </summary>
        /// <param name="cfg">An <see cref="ApiServiceConfig"/> object used to configured the underlying service.</param>
        protected BaseApiService(ApiServiceConfig cfg)
        {            
            // Values are copied once at construction, so later changes to cfg do not affect this
            // service. Changes must be made through this object's own properties, which are read
            // on every call. A null cfg throws NullReferenceException here.
            this.Host = cfg.Host;
            this.Port = cfg.Port;
            this.ServiceName = cfg.ServiceName;
        }

        /// <summary>
        /// The name or ip address of the ftk api service host.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// The port the host is listening to.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The name of the service.
        /// </summary>
        public string ServiceName { get; set; }        
    }
}
