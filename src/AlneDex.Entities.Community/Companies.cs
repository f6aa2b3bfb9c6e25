/*
 * Declares company entities, their types and group shares, the migration document for companies
 * and usual suppliers, and a repository query that lists companies carrying an ExternalId. The
 * query projects each matching company into a small result set of Id, Code, ExternalId and
 * LogicalId. A company's primary contact is held twice, as an Id and as a User object, and nothing
 * here keeps the two in step.
 */
using System.Linq;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Companies
{
    public abstract class CompanyGenerated : BaseEntity
    {
        public static CompanyRepository Repository { get; } = new CompanyRepository();
    }

    public class Company : CompanyGenerated
    {
        public string Code { get; set; }

        public string ExternalId { get; set; }

        public string LogicalId { get; set; }

        public CompanyType CompanyType { get; set; }

        public Contact Contact { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new company has no group shares rather than a null list.
        /// </summary>
        public EntityList<GroupShare> GroupCompanies { get; set; } = new EntityList<GroupShare>();

        public bool IsGroup { get; set; }

        public long? PrimaryContactId { get; set; }

        public User PrimaryContact { get; set; }

        /// <summary>
        /// True whenever PrimaryContactId has a value, even if PrimaryContact itself is null. A
        /// company with PrimaryContactId 7 and no loaded User still reports true.
        /// </summary>
        public bool PrimaryContactFilled
        {
            get { return PrimaryContactId.HasValue; }
        }

        public long? MainMarketId { get; set; }
    }

    public class CompanyRepository : Repository<Company>
    {
        /// <summary>
        /// Builds the list by AddRange over the filtered projection, so rows come in GetAll order.
        /// </summary>
        public CustomList<GetAllCompaniesWithExternalIDQueryResultSet> GetAllCompaniesWithExternalID()
        {
            var result = new CustomList<GetAllCompaniesWithExternalIDQueryResultSet>();
            // Only companies whose ExternalId is null are left out. LogicalId is copied as it is
            // and may be null.
            result.AddRange(GetAll().Where(c => c.ExternalId != null).Select(c => new GetAllCompaniesWithExternalIDQueryResultSet
            {
                Id = c.Id,
                Code = c.Code,
                ExternalId = c.ExternalId,
                LogicalId = c.LogicalId
            }));
            return result;
        }
    }

    public class GetAllCompaniesWithExternalIDQueryResultSet
    {
        public long Id { get; set; }

        public string Code { get; set; }

        public string ExternalId { get; set; }

        public string LogicalId { get; set; }
    }

    public abstract class CompanyTypeGenerated : BaseEntity
    {
        public static Repository<CompanyType> Repository { get; } = new Repository<CompanyType>();
    }

    public class CompanyType : CompanyTypeGenerated
    {
    }

    public class GroupShare : BaseEntity
    {
        /// <summary>
        /// The share refers to companies by Id only, not by entity reference.
        /// </summary>
        public long CompanyGroupCompaniesId { get; set; }

        public long CompanyGroupId { get; set; }

        public decimal GroupQuota { get; set; }

        public bool IsLeader { get; set; }
    }

    /// <summary>
    /// A document exported from the old system: companies (with their group shares) and usual suppliers.
    /// </summary>
    public class CompaniesToMigration : BaseEntity
    {
        /// <summary>
        /// Both lists start empty, so a document read without suppliers still has a list to
        /// iterate.
        /// </summary>
        public EntityList<Company> CompanyList { get; set; } = new EntityList<Company>();

        public EntityList<CompanyUsualSuppliersList> CompanyUsualSuppliersList { get; set; } = new EntityList<CompanyUsualSuppliersList>();
    }

    public abstract class CompanyUsualSuppliersListGenerated : BaseEntity
    {
        public static Repository<CompanyUsualSuppliersList> Repository { get; } = new Repository<CompanyUsualSuppliersList>();
    }

    public class CompanyUsualSuppliersList : CompanyUsualSuppliersListGenerated
    {
        /// <summary>
        /// Buyer and supplier are held as plain strings, not as company references.
        /// </summary>
        public string CompanyBuyer { get; set; }

        public string CompanyUsualSupplier { get; set; }
    }
}
