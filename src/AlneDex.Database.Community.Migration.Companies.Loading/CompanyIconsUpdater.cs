/*
 * Sets, for every company, which supplier icon service it shows, based on the icon type declared
 * in the resource files linked to its platform resources. Each company's resources are
 * deserialized from the configured resources folder. The result is either written onto the
 * company's existing CompanyIcons record or, when there is none and a service was found, attached
 * as new icons to the company's profile, which is loaded or newly created. The two collected lists
 * are then saved in separate business transactions, icons first and profiles second, and their
 * counts are written to the given writer.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Globalization;
using Fenlalio.CommonLibrary.Common;
using AlneDex.Entities.Community.Companies;
using Fenlalio.CommonLibrary.ResourceConfiguration;
using AlneDex.Entities.Community.Directory;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.AppProfiles;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    public class CompanyIconsUpdater
    {
        public static void UpdateAllCompanyIcons(TextWriter tw)
        {
            // Convert.ToBoolean returns false for a missing (null) setting, so nothing runs unless
            // it is present, and it throws FormatException for text other than true or false.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["UpdateCompanyIcons"]))
            {
                EntityList<Company> companies = Company.Repository.GetAll();
                EntityList<CompanyProfile> profiles = new EntityList<CompanyProfile>();
                EntityList<CompanyIcons> icons = new EntityList<CompanyIcons>();
                // This loop only collects icons and profiles; nothing is saved until every company
                // has been processed.
                foreach (var item in companies)
                {
                    var resourcesEntityLst = CompanyPlatformResource.Repository.GetByCompanyCode(item.Code, null, true);
                    ServiceEnumEnum? resourceService = null;
                    foreach (var platformResource in resourcesEntityLst)
                    {
                        // The folder setting is joined to the name without a separator, so it must
                        // end with one: folder C:\res\ and name A give C:\res\A.resource.
                        Resource r = Resource.Deserialize(string.Format("{0}{1}.resource", ConfigurationManager.AppSettings["ResourcesFolder"], platformResource.ResourceName));
                        // Lens wins and stops the scan, while Telescope is kept only until a later
                        // Lens replaces it; if no resource declares either icon, the service stays
                        // null.
                        if (r.SupplierIcon == SupplierIconType.Lens)
                        {
                            resourceService = ServiceEnumEnum.Lens;
                            break;
                        }
                        else if (r.SupplierIcon == SupplierIconType.Telescope)
                        {
                            resourceService = ServiceEnumEnum.Telescope;
                        }
                    }
                    // SingleOrDefault throws if a company has more than one icons record.
                    var companyIcons = CompanyIcons.Repository.GetCompanyIconByCompanyCode(item.Code).SingleOrDefault();
                    if (companyIcons != null)
                    {
                        // An existing record is overwritten even with null, which clears its
                        // service when no resource declares an icon.
                        companyIcons.Service = resourceService;
                        icons.Add(companyIcons);
                    }
                    else
                    {
                        // A company with no icons record and no service found is skipped entirely.
                        if (resourceService.HasValue)
                        {
                            // A company without a profile gets a new one with a zero view counter.
                            CompanyProfile profile = CompanyProfile.Repository.GetByOwner(item.Id).SingleOrDefault();
                            if(profile == null)
                            {
                                profile = new CompanyProfile
                                {
                                    ViewsCounter = 0,
                                    OwnerId = item.Id,
                                };
                            }
                            profile.Icons = new CompanyIcons { Service = resourceService };
                            profiles.Add(profile);
                        }
                    }
                }
                // Log persistence is switched off before each of the two transactions.
                BusinessTransaction.PersistLog = false;
                using (BusinessTransaction trans = new BusinessTransaction(typeof(CompanyIconsUpdater).FullName,
                    new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
                    new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name },
                    new ProcessInfo(), false))
                {
                    CompanyIcons.Repository.Save(icons);
                }
                // The count reported is the number of records queued for saving in this run.
                tw.WriteLine("  ->{0} CompanyIcons Saved!", icons.Count);
                BusinessTransaction.PersistLog = false;
                using (BusinessTransaction trans = new BusinessTransaction(typeof(CompanyIconsUpdater).FullName,
                    new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
                    new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name },
                    new ProcessInfo(), false))
                {
                    CompanyProfile.Repository.Save(profiles);
                }
                tw.WriteLine("  ->{0} CompanyProfiles Saved!", profiles.Count);
            }
        }
    }
}
