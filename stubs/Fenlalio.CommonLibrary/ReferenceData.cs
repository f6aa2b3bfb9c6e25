// Stand-in for the maker's reference data (Fenlalio.ReferenceData), which is not to be had here:
// locations and categories, read from the file store that stands in for the database.
using System.Linq;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.ReferenceData.Entities.Core
{
    public class LocationRefData : BaseEntity
    {
        public static LocationRefDataRepository Repository { get; } = new LocationRefDataRepository();

        public string Code { get; set; }

        public string Level { get; set; }

        public string Classification { get; set; }
    }

    public class LocationRefDataRepository : Repository<LocationRefData>
    {
        public LocationRefData GetById(string code, string level, string classification)
        {
            return GetAll().FirstOrDefault(l => l.Code == code && l.Level == level && l.Classification == classification);
        }
    }

    public class CategoryTypeRefData : BaseEntity
    {
        public static CategoryTypeRefDataRepository Repository { get; } = new CategoryTypeRefDataRepository();

        public string Code { get; set; }
    }

    public class CategoryTypeRefDataRepository : Repository<CategoryTypeRefData>
    {
        public CategoryTypeRefData GetById(string code)
        {
            return GetAll().FirstOrDefault(t => t.Code == code);
        }
    }

    public class CategoryRefData : BaseEntity
    {
        public static Repository<CategoryRefData> Repository { get; } = new Repository<CategoryRefData>();

        public string Code { get; set; }

        public string CategoryTypeCode { get; set; }
    }
}
