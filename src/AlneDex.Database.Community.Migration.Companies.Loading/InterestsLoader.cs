/*
 * Loads company interests from XML files into the repository when the LoadInterests setting is on.
 * LoadInterests resolves the company list, then hands each matching file in the configured
 * directory to GetInterestsToMigration, which deserializes its records and passes them to
 * SaveInterests. SaveInterests resolves category reference data and turns each record into an
 * Interest in parallel. It then saves the interests in batches inside business transactions and
 * writes skipped records through errorLog. Category type and category lookups are cached in static
 * dictionaries keyed by the enum name, so later files of the same type reuse them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Interests;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.ReferenceData.Entities.Core;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    public static class InterestsLoader
    {

        public static void LoadInterests(TextWriter tw, EntityList<Company> companiesLoaded)
        {
            // A missing setting converts to false, so the whole step is skipped unless the setting
            // is present and parses as true.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadInterests"]))
            {

                #region getcompanies

                // When the previous step passed no companies, they are read from the repository
                // with only Id, ExternalId and LogicalId copied, so PrimaryContact stays unset and
                // every interest built for these companies gets CreatedById 1.
                if (companiesLoaded == null || companiesLoaded.Count == 0)
                {
                    var queried = Company.Repository.GetAllCompaniesWithExternalID();

                    companiesLoaded = new EntityList<Company>();
                    foreach (var i in queried)
                    {
                        companiesLoaded.Add(new Company()
                        {
                            Id = i.Id,
                            ExternalId = i.ExternalId,
                            LogicalId = i.LogicalId
                        });
                    }
                }

                #endregion

                #region InterestsFiles

                var start = DateTime.Now;
                tw.Write("#Persisting Interests... ");

                var listofFiles = new List<FileInfo>();

                var directory = new DirectoryInfo(ConfigurationManager.AppSettings["InterestsDirectory"]);

                // Only file names starting with Interests directly in that directory match, and
                // they are processed one after another in the order GetFiles returns them.
                listofFiles.AddRange(directory.GetFiles("Interests*"));

                // totalInterest counts every record read, including skipped ones, while
                // savedInterest counts only the Interest entities built, so the two figures differ
                // by the records dropped.
                var totalInterest = 0;
                long savedInterest = 0;

                foreach (var element in listofFiles)
                {
                    totalInterest += GetInterestsToMigration(element, companiesLoaded, ref savedInterest);
                }

                // The placeholders are out of argument order: {0} is the record total, {2} the
                // saved count and {1} the elapsed time.
                tw.WriteLine(string.Format("({0} Interests Loaded) {2} Saved - Finished ({1})", totalInterest,
                                          DateTime.Now.Subtract(start), savedInterest));

                #endregion

            }
        }

        /// <summary>
        /// Every file is treated as VORCAT categories for Portugal; the return value is the file's
        /// record count, and the number of interests built is added to persisted.
        /// </summary>
        private static int GetInterestsToMigration(FileInfo file, EntityList<Company> companiesLoaded, ref long persisted)
        {
            XmlTextReader reader = new XmlTextReader(file.FullName);
            // With no resolver, the reader does not fetch external entities or DTDs referenced by
            // the file.
            reader.XmlResolver = null;
            var serializer = new XmlSerializer(typeof(List<InterestsToMigration>));

            var companiesList = (List<InterestsToMigration>)serializer.Deserialize(reader);

            persisted += SaveInterests(companiesList, companiesLoaded, CategoryType.VORCAT, MigrationCountry.PT);

            return companiesList.Count;
        }

        /// <summary>
        /// Read once when the class is first used; if the setting is missing, Convert.ToInt32
        /// yields 0, and since a batch is saved once it exceeds this size, each save then holds a
        /// single interest.
        /// </summary>
        private static readonly int SIZE_OF_LIST_TO_PERSIST = Convert.ToInt32(ConfigurationManager.AppSettings["NumberElementsToPersist"]);
        private static LocationRefData nuts = LocationRefData.Repository.GetById("PT", "1", "VRT-GEO");
        private static LocationRefData countryPT = LocationRefData.Repository.GetById("PT", "1", "VRT-GEO");
        /// <summary>
        /// These caches are keyed by category type name and kept for the life of the process, so
        /// each type's reference data is queried once; inner keys have the form code_type.
        /// </summary>
        private static Dictionary<string, ConcurrentDictionary<string, CategoryRefData>> allCategoriesDictionary = new Dictionary<string, ConcurrentDictionary<string, CategoryRefData>>();
        private static Dictionary<string, CategoryTypeRefData> categTypeDictionary = new Dictionary<string, CategoryTypeRefData>();

        public static long SaveInterests(List<InterestsToMigration> interests, EntityList<Company> companyList, CategoryType type, MigrationCountry country)
        {
            ConcurrentBag<string> ignoredCategories = new ConcurrentBag<string>();
            ConcurrentBag<string> ignoredCompanies = new ConcurrentBag<string>();
            ConcurrentBag<Interest> listOfInterestsToPersist = new ConcurrentBag<Interest>();

            // Enum.GetName yields the member name, e.g. VORCAT, which serves both as the category
            // type id and as the key suffix.
            var typeString = Enum.GetName(type.GetType(), type);
            var countryString = Enum.GetName(country.GetType(), country);

            CategoryTypeRefData vorcat = null;

            if (!categTypeDictionary.TryGetValue(typeString, out vorcat))
            {
                vorcat = CategoryTypeRefData.Repository.GetById(typeString);
                categTypeDictionary.Add(typeString, vorcat);
            }

            // A null result is cached under the key before this check, so later calls with the
            // same type also throw here.
            if (vorcat == null)
                throw new Exception("Invalid Category Type Ref Data Code");

            ConcurrentDictionary<string, CategoryRefData> categoryDict = null;
            allCategoriesDictionary.TryGetValue(typeString, out categoryDict);
            if (categoryDict == null)
            {
                // Keys are built as code_type, e.g. code A1 with type VORCAT gives A1_VORCAT,
                // matching the key formed per record below; ToDictionary throws if two categories
                // share a code within the type.
                categoryDict = new ConcurrentDictionary<string, CategoryRefData>(CategoryRefData.Repository.GetAll().Where(c => c.CategoryTypeCode == typeString).ToDictionary(c => string.Format("{0}_{1}", c.Code, typeString)));
                allCategoriesDictionary.Add(typeString, categoryDict);
            }

            var allNutsCodes = LocationRefData.Repository.GetAll();
            ConcurrentDictionary<string, LocationRefData> nutsDict = new ConcurrentDictionary<string, LocationRefData>();
            Parallel.ForEach(allNutsCodes, refData => nutsDict.AddIfNew(new KeyValuePair<string, LocationRefData>(refData.Code, refData)));

            // Records are processed concurrently, so results go into concurrent bags, and their
            // order, and hence which interests share a batch, is not fixed.
            Parallel.ForEach(interests, interestElem =>
            {
                // A linear scan runs for each record and the first company with the same
                // ExternalId is used; records with no match are logged and produce no interest.
                var company = companyList.FirstOrDefault(cmp => cmp.ExternalId == interestElem.ExternalId);
                if (company == null)
                {
                    ignoredCompanies.Add(string.Format("Company not Found -> {0}", interestElem.ExternalId));
                    return;
                }

                EntityList<InterestCategoryRefData> categories = new EntityList<InterestCategoryRefData>();

                foreach (StringValuePair elem in interestElem.Categories)
                {
                    var categoryKey = string.Format("{0}_{1}", elem.Value, typeString);
                    CategoryRefData category;
                    if (!categoryDict.TryGetValue(categoryKey, out category))
                    {
                        ignoredCategories.Add(string.Format("Category not Found -> Company ExternalId: {0}, Logical ID:{1}, Category Code: {2}", interestElem.ExternalId, interestElem.LogicalId, categoryKey));
                        // Returning here ends the lambda for this record, so one unknown category
                        // code drops the whole interest, not just that category.
                        return;
                    }
                    categories.Add(new InterestCategoryRefData
                    {
                        InterestCategory = category,
                        InterestCategoryType = vorcat
                    });
                }
                EntityList<InterestCountryAndRegions> attachedCountries = new EntityList<InterestCountryAndRegions>();
                bool areaUsed = false;

                // When areas are filled, the interest is limited to the country entry and ByArea
                // is set; otherwise TenderCountries stays empty and ByArea is false.
                if (interestElem.AreasFilled)
                {
                    attachedCountries.Add(new InterestCountryAndRegions()
                    {
                        SelectedLocationLevel1Code = countryPT.Code
                    }); // Portugal
                    areaUsed = true;
                }
                //Add Interest

                var interestToAdd = new Interest()
                {
                    OwnerId = company.Id,
                    CreatedById = company.PrimaryContact != null && company.PrimaryContact.Id > 0 ? company.PrimaryContact.Id : 1,
                    Reference = string.Format("Interets Migration - {0}", countryString),
                    Title = string.Format("Interets Migration - {0}", countryString),
                    ActivationState = BaseStateEnum.Active,
                    Scope = InterestScopeEnum.All,
                    ByValue = false,
                    ByMarket = false,
                    ByBusinessProcess = false,
                    ByArea = areaUsed,
                    ByBuyer = false,
                    AccessedByAllUsers = true,
                    InterestCategories = categories,
                    TenderCountries = attachedCountries,
                };
                listOfInterestsToPersist.Add(interestToAdd);
            });

            EntityList<Interest> listOfInterests = new EntityList<Interest>();

            foreach (var item in listOfInterestsToPersist)
            {
                listOfInterests.Add(item);
                // With a size of 100, the save fires when the list reaches 101, so each full batch
                // holds one more than the setting; the list is then replaced with a new one.
                if (listOfInterests.Count > SIZE_OF_LIST_TO_PERSIST)
                {
                    // Each batch gets its own business transaction, built with the system user and
                    // company from CommonSettings.
                    using (BusinessTransaction writeTransaction = new BusinessTransaction(typeof(InterestsLoader).FullName, new ApplicationInfo()
                    {
                        ClientApplicationName = CommonSettings.ApplicationName,
                        ClientApplicationDateTime = DateTime.Now,
                    }, new SessionInfo()
                    {
                        ResponsibleUser = CommonSettings.SystemUserCode,
                        LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                        CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
                    }, new ProcessInfo(), false))
                    {
                        Interest.Repository.Save(listOfInterests);
                        listOfInterests = new EntityList<Interest>();
                    }
                }
            }
            // This saves the remainder left after the last full batch, e.g. 250 interests with
            // size 100 leaves 48 after two batches of 101.
            if (listOfInterests.Count > 0)
            {
                using (BusinessTransaction writeTransaction = new BusinessTransaction(typeof(InterestsLoader).FullName, new ApplicationInfo()
                {
                    ClientApplicationName = CommonSettings.ApplicationName,
                    ClientApplicationDateTime = DateTime.Now,
                }, new SessionInfo()
                {
                    ResponsibleUser = CommonSettings.SystemUserCode,
                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                    CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
                }, new ProcessInfo(), false))
                {
                    Interest.Repository.Save(listOfInterests);
                }
            }
            // Both lists go to the same file because TaskName and EntityName match, and each is
            // written under its own header.
            if (ignoredCategories.Count > 0)
            {
                errorLog(ignoredCategories, "SaveInterests", "Company", "Ignored interests - Invalid region code");
            }
            if (ignoredCompanies.Count > 0)
            {
                errorLog(ignoredCompanies, "SaveInterests", "Company", "Ignored companies - Invalid external id");
            }
            // This counts every interest built, which equals the number saved unless a save
            // throws.
            return listOfInterestsToPersist.Count;
        }

        /// <summary>
        /// Appends to one file per task and entity name in LogsDirectory, creating the directory
        /// and file as needed; duplicate entries are written once, and the total counts distinct
        /// entries.
        /// </summary>
        public static void errorLog(IEnumerable<string> errors, string TaskName, string EntityName, string header)
        {
            string _logDirectory = ConfigurationManager.AppSettings["LogsDirectory"];

            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }

            var filePath = $"{_logDirectory}/Companies Loading - {TaskName}_{EntityName}.txt";

            // Append mode keeps entries from earlier calls, so repeated runs accumulate in the
            // same file.
            using (StreamWriter fileTextWriter = File.Exists(filePath) ? new StreamWriter(filePath, true) : File.CreateText(filePath))
            {
                fileTextWriter.WriteLine(header);

                foreach (var item in errors.Distinct())
                {
                    fileTextWriter.WriteLine(item);
                }

                fileTextWriter.WriteLine($"Total: {errors.Distinct().Count()}");
            }
        }
    }
}
