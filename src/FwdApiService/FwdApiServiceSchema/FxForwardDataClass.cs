namespace Bloomberg.Services.FxToolkitServices.FwdApiService.FwdApiServiceSchema
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An object representing a contributor bank.
    /// </summary>
    /// <remarks>
    /// A contrbutor bank is a contributor supporting indicative market quotes.
    /// </remarks>
    public class Contributor 
    {
        /// <summary>
        /// The bank's swift code.
        /// </summary>
        public string SwiftCode { get; set; }

        /// <summary>
        /// A user friendly bank description.
        /// </summary>
        public string ContributorName { get; set; }

        /// <summary>
        /// The contributor category.
        /// </summary>
        public string Category { get; set; }
    }

    /// <summary>
    /// Class representing a forward market.
    /// </summary>
    public class ForwardMarket
    {
        /// <summary>
        /// Gets/Sets the market type.
        /// </summary>
        /// <remarks>
        /// It can be <see cref="MarketTypeEnum.Onshore"/>, <see cref="MarketTypeEnum.Offshore"/> or <see cref="MarketTypeEnum.NDF"/>.
        /// </remarks>
        public MarketTypeEnum FxMarketType { get; set; }

        /// <summary>
        /// Gets/Sets contributor banks involved with the specific <see cref="ForwardMarket.FxMarketType"/>.
        /// </summary>
        public IEnumerable<Contributor> Contributors 
        {
            // The backing array is exposed through AsEnumerable, not copied.
            get { return this._contributors.AsEnumerable(); }
            // The setter materialises the sequence with ToArray, so a lazy query is evaluated once
            // here. Assigning null throws ArgumentNullException.
            set {this._contributors = value.ToArray();}
        }
        /// <summary>
        /// Starts empty so Contributors is never null on a new instance.
        /// </summary>
        private Contributor[] _contributors = new Contributor[0];
    }

    /// <summary>
    /// Class representing a forward market info response.
    /// </summary>
    public class MarketInfoResponse
    {
        /// <summary>
        /// Gets/Sets contributor banks involved in providing indicative spot quotes, if any, for the queried iso codes.
        /// </summary>
        public IEnumerable<Contributor> SpotContributors 
        { 
            // The backing array is exposed through AsEnumerable, not copied.
            get { return this._spotContributors.AsEnumerable(); }
            // ToArray snapshots the value, so the Concat in ProcessResponseEvent does not chain
            // deferred queries. A null value throws ArgumentNullException.
            set {this._spotContributors = value.ToArray();}
        }
        /// <summary>
        /// Starts empty so Concat on the first response works without a null check.
        /// </summary>
        private Contributor[] _spotContributors = new Contributor[0];

        /// <summary>
        /// Gets/Sets the FwdContributors, if any requested iso codes.
        /// </summary>
        public IEnumerable<ForwardMarket> ForwardMarkets 
        {
            get { return this._forwardMarkets.AsEnumerable(); }
            // Materialised with ToArray like SpotContributors; null throws.
            set {this._forwardMarkets = value.ToArray();}
        }
        /// <summary>
        /// Starts empty so the first Concat has a sequence to append to.
        /// </summary>
        private ForwardMarket[] _forwardMarkets = new ForwardMarket[0];
    }
}
