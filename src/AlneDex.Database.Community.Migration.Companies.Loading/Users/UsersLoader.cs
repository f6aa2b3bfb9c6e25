/*
 * Migrates users, their certificate-based access records and their company memberships from
 * exported XML and CSV files into the repositories, with each phase switched on or off by
 * appSettings. Process runs two optional phases. LoadUsers checks every certificate access through
 * a certificate-creation business transaction, persists the accepted certificates, then saves
 * users in batches and returns a dictionary keyed by the users' old ids. When that phase is off,
 * CreateAllUsersAlternative builds the same kind of dictionary from users already stored with an
 * old id. LoadMemberships uses the dictionary to turn old user ids into stored ids, links users to
 * companies found by external id, sets each company's market and primary contact, and saves both;
 * rejected records go to per-task text files through errorLog, and progress goes to the supplied
 * TextWriter.
 */
using AlneDex.Entities.Community.Certificatekb;
using AlneDex.Entities.Community.Certificatekb.BusinessTransactions;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Users;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Serialization;

namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    /// <summary>
    /// Holds only static members, so the column indexes and the certificate map live for the whole
    /// process and are shared by every call.
    /// </summary>
    public class UsersLoader
    {
        /// <summary>
        /// Header text that GetIndexes looks for in the company services CSV to identify the header
        /// row.
        /// </summary>
        private const string IDENTIFICATOR_COMPANY_ID = "ID Company";
        private const string IDENTIFICATOR_MARKET_CODE = "Market";
        /// <summary>
        /// Column positions set by GetIndexes; -1 means the column has not yet been found on the
        /// line currently being examined as a header candidate.
        /// </summary>
        private static int IDX_COMPANY_ID = -1;
        private static int IDX_MARKET_CODE = -1;
        /// <summary>
        /// Batch size used by LoadMemberships, read once when the type initialises. A batch is
        /// flushed once its count exceeds this value, so a missing setting (converted to 0) gives
        /// batches of one element each.
        /// </summary>
        private static readonly int SIZE_OF_LIST_TO_PERSIST = Convert.ToInt32(ConfigurationManager.AppSettings["NumberElementsToPersist"]);
        /// <summary>
        /// Maps an exported certificate id to the old id of the first user whose access referenced
        /// it. CreateAllUsersAlternative fills it and LoadUsersCertificates reads it, so they must
        /// run in that order.
        /// </summary>
        private static ConcurrentDictionary<long, string> certificateDictionary = new ConcurrentDictionary<long, string>();
        private static List<BusinessCertificate> ignored = new List<BusinessCertificate>();

        #region New User Implementation

        /// <summary>
        /// The LoadUsers and LoadMemberships settings choose the phases. When both run, the
        /// dictionary returned by LoadUsers is reused, so memberships resolve against the users
        /// that were just saved.
        /// </summary>
        public static void Process(TextWriter tw, EntityList<Company> companiesLoaded)
        {
            DateTime start = DateTime.Now;
            ConcurrentDictionary<string, User> allUsersGlobal = null;

            if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadUsers"]))
            {
                tw.WriteLine("#Persisting Users... ");
                // The users file is named Users and sits inside the UsersDirectory setting; the
                // same file is read again below when only memberships are loaded.
                UsersToMigration usersToMigrate = LoadUsersToMigration(string.Format("{0}//Users", ConfigurationManager.AppSettings["UsersDirectory"]));
                tw.WriteLine("  {0} Users Loaded from XML ", usersToMigrate.UserList.Count);
                allUsersGlobal = LoadUsers(usersToMigrate, tw);
                // The count printed is the number read from XML, so it includes users that
                // LoadUsers skipped as duplicates.
                tw.WriteLine("  -> {0} Users Saved", usersToMigrate.UserList.Count);
                tw.WriteLine("#Finished Users in {0}", DateTime.Now.Subtract(start));
            }

            if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadMemberships"]))
            {
                // Without the users phase, stored users are matched by old id instead, so
                // memberships can still map old ids to database ids.
                if (allUsersGlobal == null)
                {
                     UsersToMigration usersToMigrate = LoadUsersToMigration(string.Format("{0}//Users", ConfigurationManager.AppSettings["UsersDirectory"]));
                     allUsersGlobal = CreateAllUsersAlternative(usersToMigrate);
                }

                start = DateTime.Now;
                tw.Write("#Persisting Memberships... ");
                LoadMemberships(allUsersGlobal, tw);
                tw.WriteLine("#Finished Memberships in {0}", DateTime.Now.Subtract(start));
            }
        }

        /// <summary>
        /// Used in alternative implementation. Uses old ids for relational processing to accelerate loading times. 
        /// </summary>
        private static ConcurrentDictionary<string, User> CreateAllUsersAlternative(UsersToMigration list)
        {
            // Ends up holding only users that appear both in the XML and in the database, keyed by
            // old id and carrying the stored ids.
            ConcurrentDictionary<string, User> allUsers = new ConcurrentDictionary<string, User>();
            ConcurrentDictionary<string, User> persistedUsers = new ConcurrentDictionary<string, User>();

            // Each stored user gets its access records through a separate repository call, run in
            // parallel. GetOrAdd keeps a single entry when an old id is repeated.
            PagedList<GetAllUsersWithOldIdQueryResultSet> usersOldId= UserGenerated.Repository.GetAllUsersWithOldId();
            Parallel.ForEach(usersOldId,
                user =>
                {
                    persistedUsers.GetOrAdd(user.OldId, new User() { Id = user.Id, OldId = user.OldId, Code = user.Code, UsersAccess = UserAccessGenerated.Repository.ByUserUsersAccess(user.Id) });
                });

            // XML users whose old id has no stored match are dropped. For each remaining user,
            // every access that carries a certificate id is recorded in certificateDictionary, and
            // the first old id written for a given certificate id is kept because the update
            // delegate returns the existing value.
            Parallel.ForEach(list.UserList,
               user =>
               {
                   // A later XML entry whose old id is already mapped returns here, so its
                   // accesses are not recorded again.
                   if(allUsers.ContainsKey(user.OldId)) return;

                   User persistedUser;
                   if (!persistedUsers.TryGetValue(user.OldId, out persistedUser)) return;
                   allUsers.AddOrUpdate(persistedUser.OldId, persistedUser, (string key, User oldValue) => { return persistedUser; });

                   foreach (UserAccess us in user.UsersAccess)
                   {
                       if (us.CertificateId != null)
                           certificateDictionary.AddOrUpdate(us.CertificateId.Value, persistedUser.OldId, (long key, string oldValue) => { return oldValue; });
                   }
               });
            return allUsers;
        }

        /// <summary>
        /// Handles users one at a time in file order, even though it uses concurrent collection
        /// types. Each user's certificate accesses are checked and rewritten before the user goes
        /// into a save batch, and all batches are saved only after every user has been processed.
        /// </summary>
        public static ConcurrentDictionary<string, User> LoadUsers(UsersToMigration list, TextWriter outputLogger)
        {

            // Collects one message for each user skipped because its old id was already taken;
            // this is written to the LoadUsers_Users log.
            ConcurrentBag<string> ignored = new ConcurrentBag<string>();
            ConcurrentStack<ConcurrentBag<User>> listToPersist = new ConcurrentStack<ConcurrentBag<User>>();
            ConcurrentDictionary<string, User> allUsers = new ConcurrentDictionary<string, User>();
            // The certificates file is named UsersCertificates and sits inside the
            // UsersCertificatesDirectory setting.
            string ExportedCertPath = string.Format("{0}//UsersCertificates", ConfigurationManager.AppSettings["UsersCertificatesDirectory"]);

            List<BusinessCertificate> listOfExportedCertificates;
            ConcurrentBag<BusinessCertificate> listOfInvalidCertificates = new ConcurrentBag<BusinessCertificate>();
            ConcurrentDictionary<string, BusinessCertificate> listOfValidCertificates = new ConcurrentDictionary<string, BusinessCertificate>();
            ConcurrentBag<string> ignoredUsers = new ConcurrentBag<string>();
            ConcurrentBag<BusinessCertificate> duplicateBusinessCertificate = new ConcurrentBag<BusinessCertificate>();
            ConcurrentBag<UserAccess> listOfUserAccess = new ConcurrentBag<UserAccess>();
            // Exported certificates indexed by their exported id; access records are looked up
            // through this map, and only one certificate is kept for each id.
            ConcurrentDictionary<long, BusinessCertificate> allCertificates = new ConcurrentDictionary<long, BusinessCertificate>();

            // The file holds a serialized List of BusinessCertificate and must exist. If it is
            // missing, StreamReader throws before any user is processed.
            using (StreamReader sr = new StreamReader(ExportedCertPath))
            {
                XmlSerializer xsr = new XmlSerializer(typeof(List<BusinessCertificate>));
                listOfExportedCertificates = (List<BusinessCertificate>)xsr.Deserialize(sr);
            }

            Parallel.ForEach(listOfExportedCertificates,
                cer => { allCertificates.GetOrAdd(cer.Id, cer); });

            outputLogger.WriteLine(String.Format(" {0} Certificates Loaded from XMl", listOfExportedCertificates.Count));

            long certCount = 0;
            // Counts users that have at least one certificate-type access; it is used only for the
            // progress message.
            long userAccess = list.UserList.Where(o => o.UsersAccess.Exists(o2 => o2.AccessType == AccessTypesEnum.Certificate)).Count();

            outputLogger.WriteLine(String.Format(" {0} UsersAccess to process,", userAccess));

            foreach (User user in list.UserList)
            {
                // The first user with a given old id wins. Later users with that id are neither
                // saved nor have their certificates processed, and the message names both users.
                if (allUsers.ContainsKey(user.OldId))
                {
                    ignored.Add(string.Format("Ignored User OldId: {0}, CompleteName: {1}, DisplayName {2} Conflicted With OldId: {3}, CompleteName: {4}, DisplayName {5}", user.OldId, user.CompleteName, user.DisplayName, allUsers[user.OldId].OldId, allUsers[user.OldId].CompleteName, allUsers[user.OldId].DisplayName));
                    continue;
                }

                allUsers.AddOrUpdate(user.OldId, user, (string key, User oldValue) => { return user; });
                // Accesses to drop are gathered here and removed only after the inner loop,
                // because user.UsersAccess is being enumerated at this point.
                EntityList<UserAccess> invalidAccess = new EntityList<UserAccess>();

                foreach (UserAccess us in user.UsersAccess)
                {
                    // Only certificate-type accesses that have a certificate id are checked; every
                    // other access passes through unchanged.
                    if (us.AccessType == AccessTypesEnum.Certificate)
                    {
                        if (us.CertificateId.HasValue)
                        {
                            BusinessCertificate cer;
                            try
                            {
                                // If the id is missing from allCertificates, the indexer throws
                                // and lands in the same catch as a failed check. An empty user
                                // code is passed here.
                                cer = CheckCertificate(allCertificates[us.CertificateId.Value].BinaryData, "");
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged together with the issuer when the exported
                                // bytes can be parsed. The access then loses its certificate id
                                // and is queued for removal, and the loop moves on to the next
                                // access.
                                X509Certificate2 x509 = null;
                                BusinessCertificate exported = allCertificates.GetValueOrDefault(us.CertificateId.Value);
                                if (exported != null && exported.BinaryData != null)
                                    x509 = new X509Certificate2(exported.BinaryData);

                                outputLogger.WriteLine(string.Format("Info: {3} -> Id: {0}, BinaryData: {1} Issuer: {2}", us.CertificateId, exported?.BinaryData, x509 != null ? x509.IssuerName.Name : "Error loading certificate", user.OldId));
                                outputLogger.WriteLine(ex.Message);
                                outputLogger.WriteLine(ex.StackTrace);
                                us.CertificateId = null;
                                invalidAccess.Add(us);
                                continue;
                            }


                            // An unrecognized certificate is rejected. Its exported record gets
                            // the reason in Code for the invalid-certificate file, and the access
                            // is removed from the user.
                            if (cer == null)
                            {
                                allCertificates[us.CertificateId.Value].Code = string.Format("Certificate returned Null - User OldId:{0} ", user.OldId);
                                listOfInvalidCertificates.Add(allCertificates[us.CertificateId.Value]);
                                us.CertificateId = null;
                                invalidAccess.Add(us);
                            }
                            else if (listOfValidCertificates.ContainsKey(cer.ThumbPrint))
                            {
                                // A thumbprint already accepted for an earlier access counts as a
                                // duplicate, so each thumbprint is stored at most once in a run.
                                allCertificates[us.CertificateId.Value].Code = string.Format("Certificate with duplaicate ThumbPrint -> User OldId:{0}  - ThumbPrint:{1}", user.OldId, cer.ThumbPrint);
                                listOfInvalidCertificates.Add(allCertificates[us.CertificateId.Value]);
                                us.CertificateId = null;
                                invalidAccess.Add(us);
                            }
                            else
                            {
                                // Accepted: the certificate is recorded under its thumbprint and
                                // persisted straight away, and the access then takes the persisted
                                // certificate's id in place of the exported one.
                                listOfValidCertificates.AddIfNew(new KeyValuePair<string, BusinessCertificate>(cer.ThumbPrint, cer));
                                Interlocked.Increment(ref certCount);
                                cer.Persist();
                                us.CertificateId = cer.Id;
                            }
                        }
                    }
                }

                foreach (UserAccess access in invalidAccess)
                    user.UsersAccess.Remove(access);

                // The stack is locked so that peeking at the top batch and pushing a new one
                // happen together. A new batch starts when there is none or the top one holds more
                // than 500 users, so a batch holds up to 501; for example, 1,200 users give
                // batches of 501, 501 and 198.
                bool lockTaken = false;
                ConcurrentBag<User> currentListToPersist;
                try
                {
                    Monitor.Enter(listToPersist, ref lockTaken);

                    listToPersist.TryPeek(out currentListToPersist);
                    if (currentListToPersist == null || currentListToPersist.Count > 500)
                    {
                        currentListToPersist = new ConcurrentBag<User>();
                        listToPersist.Push(currentListToPersist);
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(listToPersist);
                }
                currentListToPersist.Add(user);
            }
            outputLogger.WriteLine(string.Format(" {0} Certificates Saved", certCount));

            // Enumerating a ConcurrentStack yields the newest batch first, so batches are saved in
            // reverse order of creation. Each is saved in its own business transaction with the
            // transaction log turned off.
            foreach (ConcurrentBag<User> persistList in listToPersist)
            {
                BusinessTransaction.PersistLog = false;
                // Empty batches are skipped, so no transaction is opened for them.
                if (persistList.Count != 0)
                    using (BusinessTransaction bt = new BusinessTransaction(typeof(User).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                    {
                        if (persistList.Count > 0)
                            UserGenerated.Repository.Save(persistList);
                    }
            }

            // Written even when nothing was ignored, in which case the file holds only the header
            // and a total of 0.
            UsersLoader.errorLog(ignored, "LoadUsers", "Users", "Repeated Users(Old-id)");

            {//Log Certificates
                List<string> certificatesInvalid = new List<string>();

                // Each rejected certificate is parsed again to add its issuer and subject to the
                // line, and the Code set earlier supplies the reason. Certificates rejected in the
                // catch block appear only on the output writer, not in this file.
                X509Certificate2 x509 = null;
                foreach (BusinessCertificate cer in listOfInvalidCertificates)
                {
                    x509 = new X509Certificate2(cer.BinaryData);
                    certificatesInvalid.Add(string.Format("Info: {3} -> Id: {0}, BinaryData: {1} Issuer: {2} Subject: {4}", cer.Id, cer.BinaryData, x509.IssuerName.Name, cer.Code, x509.Subject));
                }

                // These files have the same names as those written by LoadUsersCertificates, so
                // whichever runs last replaces the other's output.
                UsersLoader.errorLog(ignoredUsers, "LoadUsersCertificates", "User", "Missing users");
                UsersLoader.errorLog(certificatesInvalid, "LoadUsersCertificates", "BusinessCertificate", "Invalid/Duplicated Certificates");

                return allUsers;
            }

        }

        /// <summary>
        /// Checks exported certificates against their owners, using certificateDictionary to find
        /// the owning old id, attaches accepted certificates to the owners' access records and
        /// saves those records in batches. It relies on certificateDictionary having been filled by
        /// CreateAllUsersAlternative.
        /// </summary>
        private static void LoadUsersCertificates(ConcurrentDictionary<string, User> list, TextWriter outputLogger)
        {
            string ExportedCertPath = string.Format("{0}//UsersCertificates", ConfigurationManager.AppSettings["UsersCertificatesDirectory"]);
            ConcurrentBag<BusinessCertificate> listOfInvalidCertificates = new ConcurrentBag<BusinessCertificate>();
            ConcurrentDictionary<string, BusinessCertificate> listOfValidCertificates = new ConcurrentDictionary<string, BusinessCertificate>();
            ConcurrentBag<string> ignoredUsers = new ConcurrentBag<string>();

            List<BusinessCertificate> listOfExportedCertificates;
            ConcurrentBag<BusinessCertificate> duplicateBusinessCertificate = new ConcurrentBag<BusinessCertificate>();
            ConcurrentBag<UserAccess> listOfUserAccess = new ConcurrentBag<UserAccess>();

            using (StreamReader sr = new StreamReader(ExportedCertPath))
            {
                XmlSerializer xsr = new XmlSerializer(typeof(List<BusinessCertificate>));
                listOfExportedCertificates = (List<BusinessCertificate>)xsr.Deserialize(sr);
            }
            outputLogger.WriteLine(String.Format(" {0} Certificates Loaded from XMl", listOfExportedCertificates.Count));

            DateTime hora = DateTime.Now;
            // Certificates are processed in parallel. Each one is traced first to an owning old id
            // and then to a user in the supplied dictionary, and it is rejected or skipped if
            // either step fails.
            Parallel.ForEach(listOfExportedCertificates,
                exportedCert =>
                {
                    if (!certificateDictionary.ContainsKey(exportedCert.Id))
                    {
                        // A certificate that no user referenced goes to the invalid list with this
                        // reason.
                        exportedCert.Code = "Certificate not associated to existent User";
                        listOfInvalidCertificates.Add(exportedCert);
                        return;
                    }
                    User user;
                    if (!list.TryGetValue(certificateDictionary[exportedCert.Id], out user))
                    {
                        // When the dictionary has no user for the owning old id, that old id is
                        // logged as a missing user.
                        ignoredUsers.Add(certificateDictionary[exportedCert.Id]);
                        return;
                    }

                    BusinessCertificate cer;
                    // The check runs once for each access record of the owning user, passing that
                    // user's code.
                    foreach (UserAccess us in user.UsersAccess)
                    {
                        try
                        {
                            cer = CheckCertificate(exportedCert.BinaryData, user.Code);
                        }
                        catch (Exception)
                        {
                            // The failure is logged with the issuer and then rethrown. Inside
                            // Parallel.ForEach this ends the loop and surfaces as an
                            // AggregateException, so nothing after the loop is saved.
                            X509Certificate2 x509 = new X509Certificate2(exportedCert.BinaryData);
                            outputLogger.WriteLine(string.Format("Info: {3} -> Id: {0}, BinaryData: {1} Issuer: {2}", exportedCert.Id, exportedCert.BinaryData, x509.IssuerName.Name, user.Code));
                            throw;
                        }

                        if (cer == null)
                        {
                            exportedCert.Code = string.Format("Certificate returned Null - User OldId:{0} - Code:{1}", user.OldId, user.Code);
                            listOfInvalidCertificates.Add(exportedCert);
                        }
                        else if (listOfValidCertificates.ContainsKey(cer.ThumbPrint))
                        {
                            exportedCert.Code = string.Format("Certificate with duplaicate ThumbPrint -> User OldId:{0} - Code:{1} - ThumbPrint:{2}", user.OldId, user.Code, cer.ThumbPrint);
                            listOfInvalidCertificates.Add(cer);
                        }
                        else
                        {
                            // Accepted: the thumbprint is claimed, the certificate object is
                            // attached to this access and the access is queued for saving.
                            listOfValidCertificates.AddIfNew(new KeyValuePair<string, BusinessCertificate>(cer.ThumbPrint, cer));
                            us.Certificate = cer;
                            listOfUserAccess.Add(us);
                        }
                    }
                });

            outputLogger.WriteLine("  ->Certificates Processed - Duration {0}", DateTime.Now.Subtract(hora));

            EntityList<BusinessCertificate> listToSave = new EntityList<BusinessCertificate>();
            EntityList<UserAccess> listToUpdate = new EntityList<UserAccess>();

            // Turns transaction logging off before the batched saves below.
            BusinessTransaction.PersistLog = false;
            // Certificates are flushed once a batch exceeds 1000 items, so each full batch holds
            // 1001; whatever remains is saved after the loop.
            foreach (var cer in duplicateBusinessCertificate)
            {
                listToSave.Add(cer);
                if (listToSave.Count > 1000)
                {
                    using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                        BusinessCertificateGenerated.Repository.Save(listToSave);
                    listToSave = new EntityList<BusinessCertificate>();
                }
            }

            if (listToSave.Count > 0)
                using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                    BusinessCertificateGenerated.Repository.Save(listToSave);

            // Access records are batched the same way with a threshold of 10000, so each full
            // batch holds 10001.
            foreach (var us in listOfUserAccess)
            {
                listToUpdate.Add(us);
                if (listToUpdate.Count > 10000)
                {
                    using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                        UserAccessGenerated.Repository.Save(listToUpdate);
                    listToUpdate = new EntityList<UserAccess>();
                }
            }

            if (listToUpdate.Count > 0)
                using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                    UserAccessGenerated.Repository.Save(listToUpdate);

            // Both durations are measured from the start of certificate processing, so they
            // include the time spent saving.
            outputLogger.WriteLine("  ->{0} UserAccess Updated - Duration {1}", listOfUserAccess.Count, DateTime.Now.Subtract(hora));
            outputLogger.WriteLine("  ->{0} BusinessCertificate Updated - Duration {1}", duplicateBusinessCertificate.Count, DateTime.Now.Subtract(hora));

            {//Log Certificates
                // Builds one line per rejected certificate from its parsed issuer and the reason
                // stored in Code.
                List<string> certificatesInvalid = new List<string>();

                X509Certificate2 x509 = null;
                foreach (var cer in listOfInvalidCertificates)
                {
                    x509 = new X509Certificate2(cer.BinaryData);
                    certificatesInvalid.Add(string.Format("Info: {3} -> Id: {0}, BinaryData: {1} Issuer: {2}", cer.Id, cer.BinaryData, x509.IssuerName.Name, cer.Code));
                }

                UsersLoader.errorLog(ignoredUsers, "LoadUsersCertificates", "User", "Missing users");
                UsersLoader.errorLog(certificatesInvalid, "LoadUsersCertificates", "BusinessCertificate", "Invalid/Duplicated Certificates");
            }
        }

        /// <summary>
        /// Builds memberships from the membership XML, resolving each user by old id through the
        /// supplied dictionary and each company by external id. It then sets market and primary
        /// contact on companies and saves memberships before companies.
        /// </summary>
        private static void LoadMemberships(ConcurrentDictionary<string, User> users, TextWriter outputLogger)
        {

            // The CSV path is relative to the current working directory.
            string path = string.Format("Resources/CompanyServices.csv");
            int counter = 0;
            CustomList<string[]> csvData = new CustomList<string[]>();

            string line;
            using (StreamReader sr = new StreamReader(path))
            {
                // GetIndexes consumes the lines up to and including the header row, so only the
                // lines after it are read as data. If no header is found, the reader is already at
                // the end and no rows are collected.
                GetIndexes(sr);
                while ((line = sr.ReadLine()) != null)
                {
                    // Rows are split on every semicolon; quoted fields get no special treatment.
                    var data = line.Split(';');
                    counter++;
                    csvData.Add(data);
                }
            }

            // Membership data comes from a separate XML file named UsersMembership in the
            // UsersMembershipsDirectory setting, read by the same loader as the users file.
            UsersToMigration listOfUsers = LoadUsersToMigration(string.Format("{0}/{1}", ConfigurationManager.AppSettings["UsersMembershipsDirectory"], "UsersMembership"));
            outputLogger.WriteLine(String.Format(" {0} Certificates Loaded from XMl", listOfUsers.UserList.Count));

            List<Membership> listToPersist = new List<Membership>();
            // Maps external id to company id. A duplicated external id keeps the first company,
            // and the helper logs the others.
            Dictionary<string, long> companyExternalIDDic = GenerateDictionaryToCompaniesByLogicalIdMappedToCompanyId(CompanyGenerated.Repository.GetAllCompaniesWithExternalID());
            EntityList<Company> allCompanies = CompanyGenerated.Repository.GetAll();
            // Only companies that have an external id are updated and saved later.
            allCompanies.RemoveAll(o => o.ExternalId == null);

            List<string> ignoredUsers = new List<string>();
            long cnt = 0;
            foreach (User user in listOfUsers.UserList)
            {
                // Users whose old id is not in the dictionary are skipped and logged.
                if (!users.ContainsKey(user.OldId))
                {
                    ignoredUsers.Add($"User not Found OldId:{user.OldId} ");
                    continue;
                }

                foreach (ListToMigration list in user.ListToMigration)
                {
                    if (!companyExternalIDDic.ContainsKey(list.CompanyId))
                    {
                        ignoredUsers.Add($"Company not Found LogicalId:{list.CompanyId} - OldId:{user.OldId} ");
                        continue;
                    }

                    // Each entry yields a membership made of the stored company id and the user's
                    // stored id, so a user listed twice for one company yields two memberships.
                    long cmpId = companyExternalIDDic[list.CompanyId];
                    long usrId = users[user.OldId].Id;

                    listToPersist.Add(new Membership() { CompanyId = cmpId, UserId = usrId });

                    // An entry flagged as main user makes that user the company's primary contact,
                    // and a later main-user entry for the same company replaces an earlier one.
                    if (list.MainUser && cmpId > 0)
                    {
                        allCompanies.FirstOrDefault(o => o.Id == cmpId).PrimaryContactId = usrId;
                    }
                }
            }

            foreach (Company comp in allCompanies)
            {
                string market = null;
                // The market is the third field of the first CSV row whose first field equals the
                // company's external id, so a matched row needs at least three fields.
                if (csvData.Any(s => comp.ExternalId.Equals(s[0])))
                {
                    market = csvData.FirstOrDefault(s => comp.ExternalId.Equals(s[0]))[2];
                }

                if (!string.IsNullOrEmpty(market))
                {
                    // Three market names map to MainMarketId values 1, 2 and 6. Any other name, or
                    // no matching row, leaves MainMarketId as it was.
                    if (market == "Econstroi")
                    {
                        comp.MainMarketId = 1;
                    }
                    else if (market == "Gov PT")
                    {
                        comp.MainMarketId = 2;
                    }
                    else if (market == "Corporate")
                    {
                        comp.MainMarketId = 6;
                    }
                }

                // A company still without a primary contact gets the user from its first
                // membership in creation order, if it has any membership.
                if (!comp.PrimaryContactFilled)
                {
                    //firstUser
                    Membership firstUser = listToPersist.FirstOrDefault(o => o.CompanyId == comp.Id);
                    if (firstUser != null)
                    {
                        comp.PrimaryContactId = firstUser.UserId;
                    }
                }
            }

            // Memberships are flushed once a batch exceeds SIZE_OF_LIST_TO_PERSIST, so with a
            // setting of 1000 each full batch holds 1001. cnt adds up the memberships passed to
            // Save.
            List<Membership> listToSave = new List<Membership>();
            foreach (var member in listToPersist)
            {
                listToSave.Add(member);
                if (listToSave.Count > SIZE_OF_LIST_TO_PERSIST)
                {
                    using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                        MembershipGenerated.Repository.Save(listToSave);

                    cnt += listToSave.Count;
                    listToSave = new List<Membership>();
                }
            }

            if (listToSave.Count > 0)
            {
                using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                    MembershipGenerated.Repository.Save(listToSave);

                cnt += listToSave.Count;
            }

            // Companies are saved after memberships, in batches sized the same way, whether or not
            // any of their fields changed.
            List<Company> listCompanies = new List<Company>();
            foreach (var company in allCompanies)
            {
                listCompanies.Add(company);
                if (listCompanies.Count > SIZE_OF_LIST_TO_PERSIST)
                {
                    using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.Now }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                        CompanyGenerated.Repository.Save(listCompanies);
                    listCompanies = new List<Company>();
                }
            }

            if (listCompanies.Count > 0)
            {
                using (BusinessTransaction bt = new BusinessTransaction(typeof(UsersLoader).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                    CompanyGenerated.Repository.Save(listCompanies);
            }

            // Written only when something was skipped, unlike the logs in LoadUsers, which are
            // always written.
            if (ignoredUsers.Count > 0)
            {
                UsersLoader.errorLog(ignoredUsers, "LoadMemberships", "User", "Ignores users");
            }

            outputLogger.WriteLine("  ->{0} Memberships Saved", cnt);
        }

        #region Helper Methods

        /// <summary>
        /// Reads lines until one with at least six semicolon-separated fields holds both header
        /// names. The reader is left just after that line, with the static indexes pointing at the
        /// two columns.
        /// </summary>
        private static void GetIndexes(StreamReader sr)
        {
            string line = null;
            string[] columnNames;
            int controlColumns = 0;

             while ((line = sr.ReadLine()) != null)
            {
                if (string.IsNullOrEmpty(line)) continue;

                columnNames = line.Split(';');

                // Lines with fewer than six fields are never treated as the header, even if they
                // contain the names.
                if (columnNames == null || columnNames.Length < 6) continue;

                string data;
                for (int i = 0; i < columnNames.Length; i++)
                {
                    data = columnNames[i];

                    if (string.IsNullOrEmpty(data)) continue;

                    switch (data)
                    {
                        // A header name repeated within the same line throws, which stops the
                        // membership load.
                        case IDENTIFICATOR_COMPANY_ID:

                            if (IDX_COMPANY_ID == -1)
                            {
                                IDX_COMPANY_ID = i;
                                controlColumns++;
                            }
                            else
                            {
                                throw new Exception(String.Format("!!!! Coluna repetida: {0} !!!!", IDENTIFICATOR_COMPANY_ID));
                            }

                            break;

                        case IDENTIFICATOR_MARKET_CODE:

                            if (IDX_MARKET_CODE == -1)
                            {
                                IDX_MARKET_CODE = i;
                                controlColumns++;
                            }
                            else
                            {
                                throw new Exception(String.Format("!!!! Coluna repetida: {0} !!!!", IDENTIFICATOR_MARKET_CODE));
                            }

                            break;
                        default:
                            // Here continue moves the for loop to the next field directly, so a
                            // field with an unrelated name skips the completion check.
                            continue;
                    }

                    // Returns as soon as both names are found and leaves the static indexes set;
                    // any fields after them on that line are not examined.
                    if (controlColumns == 2)
                    {
                        return;
                    }
                }

                // A line that lacked one of the names resets the count and both indexes, so the
                // next line is judged on its own.
                controlColumns = 0;
                IDX_COMPANY_ID = -1;
                IDX_MARKET_CODE = -1;
            }
        }

        /// <summary>
        /// Reads the XML as a fragment, so the file may have several top-level elements. Every
        /// element named with the full UsersToMigration type name is passed to DeserializeFromXml
        /// on the same result object.
        /// </summary>
        private static UsersToMigration LoadUsersToMigration(string path)
        {
            // Registers this assembly's entity types with the deserializer before any element is
            // read.
            BaseEntityDeserializer.AddAssemblyTypes(typeof(UsersToMigration).Assembly);

            UsersToMigration users = new UsersToMigration();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                while (reader.Read())
                {
                    if (reader.Name.Equals("AlneDex.Entities.Community.Users.UsersToMigration") && reader.NodeType.Equals(XmlNodeType.Element))
                        users.DeserializeFromXml(reader, null);
                }
                reader.Close();
            }
            return users;
        }

        /// <summary>
        /// Runs the certificate-creation business transaction on the raw bytes, with no device or
        /// OCSP data, and returns the output certificate only when it is marked recognized. Null
        /// means unrecognized, and exceptions from Execute are left to the caller.
        /// </summary>
        private static BusinessCertificate CheckCertificate(byte[] certificate, string userCode)
        {
            // The flag is set on the BusinessTransaction type rather than on the transaction
            // created below.
            BusinessTransaction.PersistLog = false;
            ApplicationInfo applicationInfo = new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow };
            BusinessCertificateCreateBusinessTransaction business = new BusinessCertificateCreateBusinessTransaction(applicationInfo, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo());
            business.Input = new BusinessCertificateCreateBusinessTransactionInput();
            business.Input.CertificateData = certificate;
            business.Input.DeviceData = null;
            business.Input.OCSPRequestData = null;

            business.Execute();
            if (business.Output.Certificate.IsRecognized)
            {
                return business.Output.Certificate;
            }
            else
                return null;
        }

        /// <summary>
        /// The first company seen for a logical id wins; later ones are left out of the map and
        /// listed with their id in the GenerateDictionaryToCompanies_Company log. For example,
        /// companies 5 and 9 sharing one logical id map that id to 5, and 9 is logged.
        /// </summary>
        private static Dictionary<string, long> GenerateDictionaryToCompaniesByLogicalIdMappedToCompanyId(CustomList<GetAllCompaniesWithExternalIDQueryResultSet> companies)
        {
            Dictionary<string, long> logicalIdToCompanyId = new Dictionary<string, long>();
            List<string> duplicateLogicalID = new List<string>();

            foreach (GetAllCompaniesWithExternalIDQueryResultSet cmp in companies)
            {
                if (logicalIdToCompanyId.ContainsKey(cmp.LogicalId))
                    duplicateLogicalID.Add($"ExternalId: {cmp.LogicalId}\t \t Code: {cmp.Id}");
                else
                    logicalIdToCompanyId.Add(cmp.LogicalId, cmp.Id);
            }

            if (duplicateLogicalID.Count > 0)
            {
                UsersLoader.errorLog(duplicateLogicalID, "GenerateDictionaryToCompanies", "Company", "Ignored Companies - Duplicated External ID");
            }
            return logicalIdToCompanyId;
        }
        #endregion

        /// <summary>
        /// Writes one text file for each pair of task and entity name in the LogsDirectory setting,
        /// creating the directory if needed. An existing file is overwritten rather than appended
        /// to, so a later call with the same pair replaces the earlier output.
        /// </summary>
        public static void errorLog(IEnumerable<string> errors, string TaskName, string EntityName, string header)
        {
            string logPath = ConfigurationManager.AppSettings["LogsDirectory"];
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            string fileName = string.Format("{0}/Companies Loading - {1}_{2}.txt", logPath, TaskName, EntityName);
            using (StreamWriter logFile = File.Exists(fileName) ? new StreamWriter(fileName, false) : File.CreateText(fileName))
            {
                logFile.WriteLine(header);
                foreach (string error in errors)
                {
                    logFile.WriteLine(error);
                }

                // The sequence is enumerated a second time to count it for the total line.
                logFile.WriteLine($"Total: {errors.Count()}");
            }
        }

        #endregion
    }
}
