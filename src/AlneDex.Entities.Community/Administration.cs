/*
 * Declares marketplace configuration entities, a repository that filters stored configurations by
 * their codes, and a link entity that ties a company to a configuration and a portal. Each
 * Generated base class holds a single static repository, which every caller of that type shares.
 */
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Administration
{
    public abstract class MarketplaceConfigurationGenerated : BaseEntity
    {
        /// <summary>
        /// The static initializer creates this repository once for the type, so every use of
        /// MarketplaceConfiguration.Repository reads and writes the same store.
        /// </summary>
        public static MarketplaceConfigurationRepository Repository { get; } = new MarketplaceConfigurationRepository();
    }

    public class MarketplaceConfiguration : MarketplaceConfigurationGenerated
    {
        public string Code { get; set; }

        public PortalMarketplace PortalMarketplaces { get; set; }
    }

    public class PortalMarketplace : BaseEntity
    {
        public string Code { get; set; }
    }

    public class MarketplaceConfigurationRepository : Repository<MarketplaceConfiguration>
    {
        public EntityList<MarketplaceConfiguration> GetConfigurationsByCodes(StringListDataRecord codes)
        {
            // Keeps each stored configuration whose Code is in the given list, in GetAll order. A
            // code repeated in the list does not repeat a result. For example, codes {A, A, B}
            // over stored A and C return just A.
            return new EntityList<MarketplaceConfiguration>(GetAll().Where(c => codes.Contains(c.Code)));
        }
    }

    public abstract class CompanyMarketplaceConfigurationsGenerated : BaseEntity
    {
        public static Repository<CompanyMarketplaceConfigurations> Repository { get; } = new Repository<CompanyMarketplaceConfigurations>();
    }

    public class CompanyMarketplaceConfigurations : CompanyMarketplaceConfigurationsGenerated
    {
        public string Company { get; set; }

        /// <summary>
        /// The company, configuration and portal are held as plain strings, not as entity
        /// references.
        /// </summary>
        public string MarketplaceConfiguration { get; set; }

        public string Portal { get; set; }
    }
}
