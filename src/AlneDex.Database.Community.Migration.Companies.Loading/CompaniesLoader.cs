/*
 * Migrates company data from XML files into the repository in up to three stages, each switched on
 * by an app setting: companies (with a fixed company type and a marketplace configuration link),
 * group shares read from an ACE file, and usual-supplier pairs. Process runs the stages in that
 * order and threads one company list through them. When the company stage is off, a later stage
 * rebuilds a lighter list (external id, code, id) from the repository. Records are read through
 * CompaniesToMigration and saved in batches sized by the NumberElementsToPersist setting, each
 * batch in its own BusinessTransaction. Entries whose external ids cannot be resolved are skipped
 * and written by errorLog to a per-task text file.
 */
namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    using AlneDex.Entities.Community.Administration;
    using AlneDex.Entities.Community.Common;
    using AlneDex.Entities.Community.Companies;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using Fenlalio.CommonLibrary.BusinessTransactions;
    using Fenlalio.CommonLibrary.Collections;
    using Fenlalio.CommonLibrary.Common;
    using Fenlalio.CommonLibrary.Entities;

    public class CompaniesLoader
	{
		/// <summary>
		/// Batch threshold, read once per process; Convert.ToInt32 turns a missing setting into 0.
		/// Every check compares with "&gt;", so a batch holds one more item than this value before
		/// it is flushed, e.g. 500 gives batches of 501.
		/// </summary>
		private static readonly int SIZE_OF_LIST_TO_PERSIST = Convert.ToInt32(ConfigurationManager.AppSettings["NumberElementsToPersist"]);

		/// <summary>
		/// Returns the company list of the last stage that built one, or null when all three stages
		/// are switched off. When only ACE or usual suppliers run, the list holds just external id,
		/// code and id.
		/// </summary>
		public EntityList<Company> Process(TextWriter tw)
		{
			// Updated before each step so the catch block can say which step failed.
			string taskName = "";
			try
			{
				var time = DateTime.Now;

				#region Companies

				EntityList<Company> companyList = null;

				// Load Companies from XML and Save them
				if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadCompany"]))
				{
					tw.WriteLine("#Persisting Companies... ");

					taskName = "Load Companies and Companies Contacts from XML File";
					// Reads every file in the directory whose name starts with "Companies" and
					// merges them. At least one such file must exist, because no match gives null
					// and the next line then throws; the catch reports it under this task name.
					var companiesMigrated = GetCompaniesToMigrateMultipleFiles(ConfigurationManager.AppSettings["CompaniesDirectory"], "Companies");

					tw.WriteLine("  {0} Companies Loaded From XMl", companiesMigrated.CompanyList.Count);

					companyList = companiesMigrated.CompanyList;
					// Every loaded company receives this same instance, fetched with id 2.
					var ct = CompanyTypeGenerated.Repository.GetById(2);

					Parallel.ForEach(companyList, (cmp) => cmp.CompanyType = ct);

						#region Persist Companies

						// Static flag set before each transaction in this class.
						BusinessTransaction.PersistLog = false;
						// The whole company list is saved in a single transaction, unlike the
						// batched saves of the later stages.
						using (var bt = new BusinessTransaction(
										typeof(UsersLoader).FullName,
										new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
										new SessionInfo
										{
											ResponsibleUser = CommonSettings.SystemUserCode,
											LoggedCompanyCode = CommonSettings.SystemCompanyCode,
											CultureCode = CultureInfo.CurrentCulture.Name
										}))
						{
							CompanyGenerated.Repository.Save(companyList);
						}

						tw.WriteLine("  ->{0} Companies Saved - Duration {1}", companyList.Count, DateTime.Now.Subtract(time));

						#endregion

						#region Persist Marketplace Configuration


						var timeMC = DateTime.Now;
						// Runs after the companies are saved and links each of them, by its Code,
						// to one marketplace configuration.
						var nrSentToCompanies = LoadMarketplaceConfiguration(companyList);
						tw.WriteLine("  ->{0} Companies Marketplace Configuration Saved - Duration {1}", nrSentToCompanies, DateTime.Now.Subtract(timeMC));

						#endregion

						tw.WriteLine("#Finished Companies({0})", DateTime.Now.Subtract(time));


				}

				#endregion Companies

				#region ACE

				if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadACE"]))
				{
					tw.WriteLine("#Persisting ACE... ");

					taskName = "Load ACE from XML File";
					time = DateTime.Now;

					// A single file named ACE under the configured directory, not a set of
					// prefixed files.
					var companiesMigrated = GetCompaniesToMigrate(String.Format("{0}/ACE", ConfigurationManager.AppSettings["ACEDirectory"]));

					tw.WriteLine("  {0} ACE Loaded from XMl ", companiesMigrated.CompanyList.Count);

					taskName = "Saving Company Groups to Repository";

					// Without the company stage, existing companies are loaded from the
					// repository. The ConcurrentBag makes the parallel adds thread-safe, but the
					// resulting order is arbitrary.
					if (companyList == null)
					{
						var companies = CompanyGenerated.Repository.GetAllCompaniesWithExternalID();


						ConcurrentBag<Company> companiesBag = new ConcurrentBag<Company>();
						Parallel.ForEach(
								companies,
								resultSet => companiesBag.Add(new Company()
								{
									ExternalId = resultSet.ExternalId,
									Code = resultSet.Code,
									Id = resultSet.Id
								}));

						companyList = new EntityList<Company>(companiesBag);
					}

					// Element 0 is the number of companies saved, element 1 the number of
					// group-share entries built.
					var result = GetCompanyGroupShare(companiesMigrated, companyList);

					tw.WriteLine("  ->{0} ACE Saved with {1} GroupShares", result[0], result[1]);
					tw.WriteLine("#Finished ACE(in {0})", DateTime.Now.Subtract(time));

				}

				#endregion ACE

				#region Usual Suppliers

				if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadUsualSuppliers"]))
				{
					tw.Write("#Persisting Usual Suppliers... ");

					taskName = "Load Company Usual Suppliers from XML File";
					time = DateTime.Now;

					var companiesMigrated = GetCompaniesToMigrate(String.Format("{0}/UsualSuppliers", ConfigurationManager.AppSettings["UsualSuppliersDirectory"]));

					tw.Write("  {0} Usual Suppliers Loaded ", companiesMigrated.CompanyUsualSuppliersList.Count);

					// If the ACE stage already rebuilt the list, that list is reused here,
					// including the group shares set on it.
					if (companyList == null)
					{
						var companies = CompanyGenerated.Repository.GetAllCompaniesWithExternalID();


						ConcurrentBag<Company> companiesBag = new ConcurrentBag<Company>();
						Parallel.ForEach(
								companies,
								resultSet => companiesBag.Add(new Company()
								{
									ExternalId = resultSet.ExternalId,
									Code = resultSet.Code,
									Id = resultSet.Id
								}));

						companyList = new EntityList<Company>(companiesBag);
					}

					taskName = "Saving Company Usual Suppliers to Repository";
					time = DateTime.Now;
					var counter = GetCompanyUsualSuppliersList(companiesMigrated, companyList);
					tw.WriteLine("  ->{0} Usual Suppliers", counter);

					tw.WriteLine("#Finished Usual Suppliersin {0}", DateTime.Now.Subtract(time));
				}
				#endregion

				return companyList;
			}
			catch (Exception)
			{
				tw.WriteLine(String.Format("An error has occurred on task: {0}", taskName));
				throw;
			}
		}

		/// <summary>
		/// Splits the companies' contacts into buckets of about SIZE_OF_LIST_TO_PERSIST items, then
		/// saves each non-empty bucket in its own transaction, in parallel.
		/// </summary>
		private void SaveContactsOfCompanies(EntityList<Company> companyList)
		{
			var companyToPersist = new ConcurrentStack<ConcurrentBag<Contact>>();

			Parallel.ForEach(
					companyList,
					(cmp) =>
					{
						ConcurrentBag<Contact> lastList;
						// The lock makes peek-and-push atomic, so two threads cannot both see a
						// full bucket and push two new ones. The Add itself happens outside the
						// lock on the thread-safe bag, so a bucket can grow a little past the
						// threshold.
						lock (companyToPersist)
						{
							companyToPersist.TryPeek(out lastList);

							// A new bucket is started when the stack is empty or the top bucket
							// has more than the threshold.
							if (lastList == null || lastList.Count > SIZE_OF_LIST_TO_PERSIST)
							{
								lastList = new ConcurrentBag<Contact>();
								companyToPersist.Push(lastList);
							}
						}

						lastList.Add(cmp.Contact);
					});

			// Enumerating a ConcurrentStack walks a snapshot, newest bucket first; each bucket
			// gets its own transaction.
			Parallel.ForEach(
					companyToPersist,
					(contactsToPersist) =>
					{
						if (contactsToPersist.Count > 0)
						{
							BusinessTransaction.PersistLog = false;
							using (var bt = new BusinessTransaction(
									typeof(UsersLoader).FullName,
									new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
									new SessionInfo
									{
										ResponsibleUser = CommonSettings.SystemUserCode,
										LoggedCompanyCode = CommonSettings.SystemCompanyCode,
										CultureCode = CultureInfo.CurrentCulture.Name
									}))
							{
								Contact.Repository.Save(contactsToPersist);
							}
						}
					});
		}

		/// <summary>
		/// Links every company to the first configuration returned for code "PT1" and returns how
		/// many links were saved. At least one configuration must exist for that code, since
		/// element 0 is read unconditionally.
		/// </summary>
		private long LoadMarketplaceConfiguration(EntityList<Company> companyList)
		{
			MarketplaceConfigurationRepository marketplaceConfigRepository = MarketplaceConfigurationGenerated.Repository;

			var portalsConfigurationCodes = new StringListDataRecord { "PT1" };
			EntityList<MarketplaceConfiguration> marketplaceConfiguration = marketplaceConfigRepository.GetConfigurationsByCodes(portalsConfigurationCodes);

			var toPersist = new ConcurrentStack<ConcurrentBag<CompanyMarketplaceConfigurations>>();

			// Prepare relationship of company - marketplaceConfiguration to be persisted
			Parallel.ForEach(
					companyList,
					(cmp) =>
					{
						ConcurrentBag<CompanyMarketplaceConfigurations> lastList;
						lock (toPersist)
						{
							toPersist.TryPeek(out lastList);

							if (lastList == null || lastList.Count > SIZE_OF_LIST_TO_PERSIST)
							{
								lastList = new ConcurrentBag<CompanyMarketplaceConfigurations>();
								toPersist.Push(lastList);
							}
						}

						// Each link stores three codes: company, configuration and the
						// configuration's portal.
						lastList.Add(new CompanyMarketplaceConfigurations()
						{
							Company = cmp.Code,
							MarketplaceConfiguration = marketplaceConfiguration[0].Code,
							Portal = marketplaceConfiguration[0].PortalMarketplaces.Code
						});
					});

			// Shared by the parallel savers, so it is only changed through Interlocked.Add.
			long counter = 0;

			// Persist the relationship
			Parallel.ForEach(
					toPersist,
					(toSave) =>
					{
						if (toSave.Count > 0)
						{
							BusinessTransaction.PersistLog = false;
							using (var bt = new BusinessTransaction(
										typeof(UsersLoader).FullName,
										new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
										new SessionInfo
										{
											ResponsibleUser = CommonSettings.SystemUserCode,
											LoggedCompanyCode = CommonSettings.SystemCompanyCode,
											CultureCode = CultureInfo.CurrentCulture.Name
										}))
							{
								CompanyMarketplaceConfigurationsGenerated.Repository.Save(toSave);
								Interlocked.Add(ref counter, toSave.Count);
							}
						}
					});

			return counter;
		}

		/// <summary>
		/// Parses one XML file into a CompaniesToMigration.
		/// </summary>
		private CompaniesToMigration GetCompaniesToMigrate(string path)
		{
			CompaniesToMigration companiesMigrated = new CompaniesToMigration();

			var xtr = new XmlTextReader(path);
			// Skips the XML declaration, whitespace and comments, so the deserializer starts on
			// the root element.
			xtr.MoveToContent();

			companiesMigrated.DeserializeFromXml(xtr);

			return companiesMigrated;
		}

		/// <summary>
		/// The first matching file's result becomes the accumulator, and the company and supplier
		/// lists of every later file are appended to it. The order of GetFiles is not guaranteed,
		/// so the merged order may vary between runs.
		/// </summary>
		private CompaniesToMigration GetCompaniesToMigrateMultipleFiles(string path, string fileName)
		{
			CompaniesToMigration result = null;

			var files = new List<FileInfo>();
			var directory = new DirectoryInfo(path);
			files.AddRange(directory.GetFiles(String.Format("{0}*", fileName)));

			foreach (var f in files)
			{
				var companiesMigrated = GetCompaniesToMigrate(f.FullName);
				if (result != null)
				{
					result.CompanyList.AddRange(companiesMigrated.CompanyList);
					result.CompanyUsualSuppliersList.AddRange(companiesMigrated.CompanyUsualSuppliersList);
				}
				else
					result = companiesMigrated;
			}
			return result;
		}

		#region Migration of Company Usual Suppliers

		/// <summary>
		/// Turns each buyer/supplier pair of external ids into a pair of company codes and saves
		/// them in batches. One cache maps external id to code for both roles. If either id is
		/// unknown, it is logged and the pair is dropped. Example: (A,B) with A found as C1 and B
		/// unknown caches A, logs B and saves nothing; a later (A,D) takes C1 from the cache.
		/// </summary>
		private long GetCompanyUsualSuppliersList(CompaniesToMigration cmpToMigration, EntityList<Company> companies)
		{
			var companiesToAdd = new Dictionary<string, string>();
			var usualSuppliers = new EntityList<CompanyUsualSuppliersList>();
			var toOutPut = new List<string> { };

			string companyBuy = null;
			string companyUSuppliers = null;

			long counter = 0;

			foreach (var companySupplierList in cmpToMigration.CompanyUsualSuppliersList)
			{
				if (!companiesToAdd.ContainsKey(companySupplierList.CompanyBuyer))
				{
					// Linear scan per uncached id; if external ids repeat in the list, the first
					// match wins.
					var cmpBuyer = companies.FirstOrDefault(elem => elem.ExternalId == companySupplierList.CompanyBuyer);

					if (cmpBuyer == null)
					{
						toOutPut.Add(String.Format("Company Buyer External Id : {0}", companySupplierList.CompanyBuyer));
						continue;
					}
					companyBuy = cmpBuyer.Code;
					companiesToAdd.Add(companySupplierList.CompanyBuyer, companyBuy);
				}
				else
					companyBuy = companiesToAdd[companySupplierList.CompanyBuyer];

				if (!companiesToAdd.ContainsKey(companySupplierList.CompanyUsualSupplier))
				{
					var cmpUSupplier = companies.FirstOrDefault(elem => elem.ExternalId == companySupplierList.CompanyUsualSupplier);

					if (cmpUSupplier == null)
					{
						toOutPut.Add(String.Format("Company UsualSupplier External Id : {0}", companySupplierList.CompanyUsualSupplier));
						// A buyer resolved just before this point stays cached even though the
						// pair is skipped.
						continue;
					}
					companyUSuppliers = cmpUSupplier.Code;
					companiesToAdd.Add(companySupplierList.CompanyUsualSupplier, companyUSuppliers);
				}
				else
					companyUSuppliers = companiesToAdd[companySupplierList.CompanyUsualSupplier];

				var sup = new CompanyUsualSuppliersList();
				sup.CompanyBuyer = companyBuy;
				sup.CompanyUsualSupplier = companyUSuppliers;


				usualSuppliers.Add(sup);

				// Flushes once the batch exceeds the threshold. The counter counts only records
				// actually saved.
				if (usualSuppliers.Count > SIZE_OF_LIST_TO_PERSIST)
				{
					using (var bt = new BusinessTransaction(
										typeof(UsersLoader).FullName,
										new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
										new SessionInfo
										{
											ResponsibleUser = CommonSettings.SystemUserCode,
											LoggedCompanyCode = CommonSettings.SystemCompanyCode,
											CultureCode = CultureInfo.CurrentCulture.Name
										}))
					{
						CompanyUsualSuppliersListGenerated.Repository.Save(usualSuppliers);
						counter += usualSuppliers.Count;
						// A fresh list replaces the saved one, so no record is saved twice.
						usualSuppliers = new EntityList<CompanyUsualSuppliersList>();
					}
				}
			}

			// Saves the last, partly filled batch.
			if (usualSuppliers.Count > 0)
			{
				using (var bt = new BusinessTransaction(
										typeof(UsersLoader).FullName,
										new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
										new SessionInfo
										{
											ResponsibleUser = CommonSettings.SystemUserCode,
											LoggedCompanyCode = CommonSettings.SystemCompanyCode,
											CultureCode = CultureInfo.CurrentCulture.Name
										}))
				{
					CompanyUsualSuppliersListGenerated.Repository.Save(usualSuppliers);
					counter += usualSuppliers.Count;
				}
			}

			#region Output Errors from Migration

			if (toOutPut.Count > 0)
			{
				errorLog(toOutPut, "GetCompanyUsualSuppliersList", "Company", "Ingored companies - Invalid external id");
			}

			#endregion


			return counter;
		}

		#endregion

		#region Migration of Company Group Share

		/// <summary>
		/// Builds an external id to code map. The first company with a given external id wins, and
		/// later duplicates are reported through errorLog.
		/// </summary>
		private Dictionary<string, string> GenerateDictionaryToCompanies(CustomList<GetAllCompaniesWithExternalIDQueryResultSet> companies)
		{
			Dictionary<string, string> companieCompareTable = new Dictionary<string, string>();
			var duplicatedExternalIds = new List<string> { };

			foreach (var resultSet in companies)
			{
				if (companieCompareTable.ContainsKey(resultSet.ExternalId))
					duplicatedExternalIds.Add(String.Format("ExternalId: {0}\t \t Code: {1}", resultSet.ExternalId, resultSet.Code));
				else
					companieCompareTable.Add(resultSet.ExternalId, resultSet.Code);
			}

			if (duplicatedExternalIds.Count > 0)
			{
				errorLog(duplicatedExternalIds, "GenerateDictionaryToCompanies", "Company", "Ignored Companies - Duplicated External ID");
			}

			return companieCompareTable;
		}

		/// <summary>
		/// For each ACE company found by external id, replaces its group shares with entries built
		/// from the XML and marks it as a group. Each member is resolved by
		/// CompanyGroupId.ToString() against the company list. One unknown member drops the whole
		/// company. Entries resolved before that member still count: shares to X (found) then Y
		/// (unknown) add 1 to counters[1], and the company is not saved.
		/// </summary>
		private long[] GetCompanyGroupShare(CompaniesToMigration cmpToMigration, EntityList<Company> companies)
		{

			List<String> toOutPut = new List<String> { };
			var toSave = new EntityList<Company>();
			bool invalidGroupShare;
			long[] counters = new long[2];

			foreach (var cmp in cmpToMigration.CompanyList)
			{
				invalidGroupShare = false;

				var cmpDb = companies.FirstOrDefault(elem => elem.ExternalId == cmp.ExternalId);

				if (cmpDb == null)
				{
					toOutPut.Add(String.Format("ACE : {0} ", cmp.ExternalId));
					continue;
				}

				// Changes the object held in the shared list, so the new shares are also visible
				// in the list that Process returns.
				cmpDb.GroupCompanies = new EntityList<GroupShare>();

				foreach (var gs in cmp.GroupCompanies)
				{
					var companyGroup = companies.FirstOrDefault(elem => elem.ExternalId == gs.CompanyGroupId.ToString());

					if (companyGroup == null)
					{
						toOutPut.Add(String.Format("GroupShare : {0} ", gs.CompanyGroupId));
						invalidGroupShare = true;
						break;
					}
					else
					{
						counters[1]++;
						var groupShare = cmpDb.GroupCompanies;

						var gshare = new GroupShare();

						// The owning company's id goes into CompanyGroupCompaniesId, and the
						// member's id into CompanyGroupId.
						gshare.CompanyGroupCompaniesId = cmpDb.Id;
						gshare.CompanyGroupId = companyGroup.Id;
						gshare.GroupQuota = gs.GroupQuota;
						gshare.IsLeader = false;

						groupShare.Add(gshare);
					}
				}

				// Set before the validity check, so a dropped company still carries IsGroup = true
				// in memory, though it is not saved here.
				cmpDb.IsGroup = true;

				if (!invalidGroupShare)
				{
					toSave.Add(cmpDb);

					// Same batch rule as the other stages: save and count once the batch exceeds
					// the threshold, then start a new list.
					if (toSave.Count > SIZE_OF_LIST_TO_PERSIST)
					{
						using (var bt = new BusinessTransaction(
										typeof(UsersLoader).FullName,
										new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
										new SessionInfo
										{
											ResponsibleUser = CommonSettings.SystemUserCode,
											LoggedCompanyCode = CommonSettings.SystemCompanyCode,
											CultureCode = CultureInfo.CurrentCulture.Name
										}))
						{
							CompanyGenerated.Repository.Save(toSave);
							counters[0] += toSave.Count;
							toSave = new EntityList<Company>();
						}
					}
				}

			}
			// Saves the remaining companies.
			if (toSave.Count > 0)
			{
				using (var bt = new BusinessTransaction(
										typeof(UsersLoader).FullName,
										new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now },
										new SessionInfo
										{
											ResponsibleUser = CommonSettings.SystemUserCode,
											LoggedCompanyCode = CommonSettings.SystemCompanyCode,
											CultureCode = CultureInfo.CurrentCulture.Name
										}))
				{
					CompanyGenerated.Repository.Save(toSave);
					counters[0] += toSave.Count;
				}
			}

			#region Output Errors from Migration

			if (toOutPut.Count > 0)
			{
				errorLog(toOutPut, "GetCompanyGroupShare", "Company", "Ingored companies - Oner or more companies of the group share have an invalid external id");
			}
			#endregion

			return counters;
		}

		#endregion

		/// <summary>
		/// Writes the header, each distinct message, and a total to "Companies Loading -
		/// {TaskName}_{EntityName}.txt" in the LogsDirectory folder. The folder is created if it is
		/// missing.
		/// </summary>
		public static void errorLog(IEnumerable<String> errors, String TaskName, String EntityName, String header)
		{
			String path = ConfigurationManager.AppSettings["LogsDirectory"];

			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			string filePath = String.Format("{0}/Companies Loading - {1}_{2}.txt", path, TaskName, EntityName);

			// Both branches start an empty file, since StreamWriter with append false overwrites.
			// Each call therefore replaces the earlier log for the same task and entity.
			using (StreamWriter sw = File.Exists(filePath) ? new StreamWriter(filePath, false) : File.CreateText(filePath))
			{
				sw.WriteLine(header);

				foreach (String line in errors.Distinct())
				{
					sw.WriteLine(line);
				}
				// Counts distinct lines, matching what was written: the same missing id reported
				// three times gives one line and "Total: 1".
				sw.WriteLine(String.Format("Total: {0}", errors.Distinct().Count()));
			}
		}
	}
}
