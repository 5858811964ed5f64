namespace Bloomberg.Services.FxToolkitServices.Enumerations
{
    /// <summary>
    /// An enumeration representing the supported bfx market data functions.
    /// </summary>
    public enum BFxFunctionEnum
    {
        /// <summary>
        /// Represents the BFXFORWARD function.
        /// </summary>
        BFXFORWARD,
        /// <summary>
        /// Represents the BFXSWAP function.
        /// </summary>
        BFXSWAP,
        /// <summary>
        /// Represents the BFXCURVE function.
        /// </summary>
        BFXCURVE,
        /// <summary>
        /// Represents the BFXIMPLIEDFORWARD function.
        /// </summary>
        BFXIMPLIEDFORWARD,
        /// <summary>
        /// Represents the BFXIMPLIEDSWAP function.
        /// </summary>
        BFXIMPLIEDSWAP,
        /// <summary>
        /// Represents the BFXIMPLIED function.
        /// </summary>
        BFXIMPLIED,
    }

    /// <summary>
    /// An enumeration representing the supported <see cref="Bloomberg.Services.FxToolkitServices.ParamsService.FxFunctionParameter"/> data types.
    /// </summary>
    public enum ParameterDataTypeEnum 
    { 
        /// <summary>
        /// A string type or equivalent such as a single character.
        /// </summary>
        String,
        /// <summary>
        /// A date type.
        /// </summary>
        Date,
        /// <summary>
        /// A boolean value.
        /// </summary>
        Bool,
        /// <summary>
        /// An integer type.
        /// </summary>
        Int,
    }

    /// <summary>
    /// An enumeration representing the reason for inner api service exception.
    /// </summary>
    public enum ApiServiceExceptionReasonEnum
    {
        /// <summary>
        /// An unknown reason
        /// </summary>
        Unknown,
        /// <summary>
        /// When the api session couldn't start.
        /// </summary>
        StartSessionFailed,
        /// <summary>
        /// When the api service failed to open.
        /// </summary>
        OpenServiceFailed,
    }
}
