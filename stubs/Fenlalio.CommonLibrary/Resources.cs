// Stand-in for the maker's framework (Fenlalio.CommonLibrary), which is not to be had here:
// the companies' platform resources and the resource files they name.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.CommonLibrary.Entities.AppProfiles
{
    public class CompanyPlatformResource : BaseEntity
    {
        public static CompanyPlatformResourceRepository Repository { get; } = new CompanyPlatformResourceRepository();

        public string CompanyCode { get; set; }

        public string ResourceName { get; set; }
    }

    public class CompanyPlatformResourceRepository : Repository<CompanyPlatformResource>
    {
        /// <summary>
        /// The company's resources; only those of resourceName when it is not null.
        /// </summary>
        public EntityList<CompanyPlatformResource> GetByCompanyCode(string companyCode, string resourceName, bool ignoreCase)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return new EntityList<CompanyPlatformResource>(GetAll().Where(r => string.Equals(r.CompanyCode, companyCode, comparison)
                && (resourceName == null || string.Equals(r.ResourceName, resourceName, comparison))));
        }
    }
}

namespace Fenlalio.CommonLibrary.ResourceConfiguration
{
    public enum SupplierIconType
    {
        Lens,
        Telescope
    }

    public class Resource
    {
        public SupplierIconType? SupplierIcon { get; set; }

        public static Resource Deserialize(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (Resource)new XmlSerializer(typeof(Resource)).Deserialize(reader);
            }
        }
    }
}
