/*
 * A set of option securities grouped under one base security; it filters by a caller-supplied
 * selector. Duplicates are dropped by the set's equality rules.
 */
namespace BraneTro.DataSource
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The option security.
    /// </summary>
    public class OptionSecurity : HashSet<IDataSourceSecurity>
    {
        /// <summary>
        /// Gets or sets the base security.
        /// </summary>
        public IDataSourceSecurity BaseSecurity { get; set; }

        /// <summary>
        /// The select option strikes.
        /// </summary>
        /// <param name="dlg">
        /// The dlg.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        public IEnumerable<IDataSourceSecurity> SelectOptionStrikes(SecuritySelectorDelegate dlg)
        {
            // Lazy: the selector runs on enumeration against whatever the set holds at that
            // moment.
            return this.Where(security => dlg(security));
        }
    }
}
