namespace Bloomberg.Services.FxToolkitServices.FwdApiService.FwdApiServiceSchema
{
    /// <summary>
    /// An enumeration representing the supported fx forward markets.
    /// </summary>
    public enum MarketTypeEnum
    {
        /// <summary>
        /// Represents the Onshore market.
        /// </summary>
        Onshore,
        /// <summary>
        /// Represents the Offshore market.
        /// </summary>
        Offshore,
        /// <summary>
        /// Represents the NO Delivery market.
        /// </summary>
        NDF
    }
}
