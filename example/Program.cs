// The library's example: dotnet run --project example -- ISO1 [ISO2] [FUNCTION]
namespace Example
{
    using System;
    using System.Collections.Generic;
    using Bloomberg.Services.FxToolkitServices.Common;
    using Bloomberg.Services.FxToolkitServices.Enumerations;
    using Bloomberg.Services.FxToolkitServices.FwdApiService;
    using Bloomberg.Services.FxToolkitServices.FwdApiService.FwdApiServiceSchema;
    using Bloomberg.Services.FxToolkitServices.ParamsService;

    /// <summary>
    /// Prints the contributors for one or two currency codes and, when a function is named, its parameters.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Calls the services with the default <see cref="ApiServiceConfig"/>.
        /// </summary>
        /// <returns>0, or 1 on an <see cref="ApiServiceException"/>.</returns>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- ISO1 [ISO2] [FUNCTION]");
                return 2;
            }

            // The last argument names a function when it is one of BFxFunctionEnum's members.
            BFxFunctionEnum function = default;
            bool hasFunction = args.Length > 1 && Enum.TryParse(args[args.Length - 1], out function);
            string iso2 = args.Length > (hasFunction ? 2 : 1) ? args[1] : null;
            try
            {
                MarketInfoResponse info = new FwdService().GetMarketInfo(args[0], iso2);
                Print("Spot contributors:", info.SpotContributors);
                foreach (ForwardMarket market in info.ForwardMarkets)
                {
                    Print($"{market.FxMarketType} forward market:", market.Contributors);
                }

                if (hasFunction)
                {
                    Console.WriteLine($"{function} parameters:");
                    foreach (FxFunctionParameter parameter in new FxFunctionParamsService().GetFxFunctionParameters(function))
                    {
                        Console.WriteLine("  " + parameter.ToFullString());
                    }
                }

                return 0;
            }
            catch (ApiServiceException e)
            {
                Console.Error.WriteLine($"{e.ApiServiceExceptionReason}: {e.Message}");
                return 1;
            }
        }

        private static void Print(string heading, IEnumerable<Contributor> contributors)
        {
            Console.WriteLine(heading);
            foreach (Contributor contributor in contributors)
            {
                Console.WriteLine($"  {contributor.SwiftCode} {contributor.ContributorName} ({contributor.Category})");
            }
        }
    }
}
