using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AlneDex.Entities.Community.Companies;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Directory
{
    /// <summary>
    /// A company's profile in the directory. Its icons are a table of their own: the profile keeps their Id.
    /// </summary>
    public class CompanyProfile : BaseEntity
    {
        public static CompanyProfileRepository Repository { get; } = new CompanyProfileRepository();

        public long ViewsCounter { get; set; }

        public long OwnerId { get; set; }

        public long? IconsId { get; set; }

        [XmlIgnore]
        public CompanyIcons Icons { get; set; }
    }

    public class CompanyProfileRepository : Repository<CompanyProfile>
    {
        public EntityList<CompanyProfile> GetByOwner(long companyId)
        {
            return new EntityList<CompanyProfile>(GetAll().Where(p => p.OwnerId == companyId));
        }

        /// <summary>
        /// Saves the profiles' new icons first, so that each profile keeps its icons' Id.
        /// </summary>
        public override void Save(IEnumerable<CompanyProfile> profiles)
        {
            foreach (CompanyProfile profile in profiles.Where(p => p.Icons != null))
            {
                if (profile.Icons.Id == 0)
                {
                    CompanyIcons.Repository.Save(new[] { profile.Icons });
                }
                profile.IconsId = profile.Icons.Id;
            }
            base.Save(profiles);
        }
    }

    public class CompanyIcons : BaseEntity
    {
        public static CompanyIconsRepository Repository { get; } = new CompanyIconsRepository();

        public ServiceEnumEnum? Service { get; set; }
    }

    public class CompanyIconsRepository : Repository<CompanyIcons>
    {
        /// <summary>
        /// The icons of the profile of the company with that code.
        /// </summary>
        public EntityList<CompanyIcons> GetCompanyIconByCompanyCode(string code)
        {
            List<long> owners = Company.Repository.GetAll().Where(c => c.Code == code).Select(c => c.Id).ToList();
            List<long?> icons = CompanyProfile.Repository.GetAll().Where(p => owners.Contains(p.OwnerId)).Select(p => p.IconsId).ToList();
            return new EntityList<CompanyIcons>(GetAll().Where(i => icons.Contains(i.Id)));
        }
    }

    public enum ServiceEnumEnum
    {
        Lens,
        Telescope
    }
}
