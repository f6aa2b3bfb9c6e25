/*
 * Declares the Interest entity, with its owner, creator, activation state, scope, filter flags and
 * lists of categories and countries. It also declares a company's interests as exported for
 * migration. Unlike the migration document's Categories, the Interest lists start as null.
 */
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.ReferenceData.Entities.Core;

namespace AlneDex.Entities.Community.Interests
{
    public class Interest : BaseEntity
    {
        /// <summary>
        /// One static repository is shared by every use of Interest.
        /// </summary>
        public static Repository<Interest> Repository { get; } = new Repository<Interest>();

        public long OwnerId { get; set; }

        public long CreatedById { get; set; }

        public string Reference { get; set; }

        public string Title { get; set; }

        public BaseStateEnum ActivationState { get; set; }

        /// <summary>
        /// InterestScopeEnum has one member, so a new Interest's default Scope is All.
        /// </summary>
        public InterestScopeEnum Scope { get; set; }

        public bool ByValue { get; set; }

        public bool ByMarket { get; set; }

        public bool ByBusinessProcess { get; set; }

        public bool ByArea { get; set; }

        public bool ByBuyer { get; set; }

        public bool AccessedByAllUsers { get; set; }

        /// <summary>
        /// Not initialized, so on a new Interest this list and TenderCountries are null until
        /// assigned.
        /// </summary>
        public EntityList<InterestCategoryRefData> InterestCategories { get; set; }

        public EntityList<InterestCountryAndRegions> TenderCountries { get; set; }
    }

    public enum InterestScopeEnum
    {
        All
    }

    public class InterestCategoryRefData : BaseEntity
    {
        public CategoryRefData InterestCategory { get; set; }

        public CategoryTypeRefData InterestCategoryType { get; set; }
    }

    public class InterestCountryAndRegions : BaseEntity
    {
        public string SelectedLocationLevel1Code { get; set; }
    }

    /// <summary>
    /// A company's interests exported from the old system: category codes, and whether areas were filled.
    /// </summary>
    public class InterestsToMigration : BaseEntity
    {
        public string ExternalId { get; set; }

        public string LogicalId { get; set; }

        /// <summary>
        /// Starts empty, so a migrated interest with no categories yields an empty list rather than
        /// null.
        /// </summary>
        public EntityList<StringValuePair> Categories { get; set; } = new EntityList<StringValuePair>();

        public bool AreasFilled { get; set; }
    }
}
