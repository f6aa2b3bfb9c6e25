/*
 * Checks the user, certificate and membership steps. Users come from Input/Users and their
 * certificate accesses from Input/UsersCertificates, and memberships link stored users to stored
 * companies. Expected thumbprints are computed here from the exported bytes, and some tests add a
 * user to the input file or rewrite the markets file before running.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace MasterDataMigration.Tests
{
    public class UsersTests
    {
        [Fact]
        public void SavesUsersWithAccessesToTheirNewCertificatesAndLogsRepeatedOldIds()
        {
            using (var run = new MigrationRun())
            {
                string output = run.Run("LoadUsers");

                Assert.Contains("2 Certificates Saved", output);
                // Four distinct OldIds remain, and each user got a positive Id from the store.
                Assert.Equal(new[] { "U1", "U2", "U3", "U4" }, run.Rows("User").Select(u => (string)u.Element("OldId")).OrderBy(id => id));
                Assert.All(run.Rows("User"), u => Assert.True((long)u.Element("Id") > 0));

                XElement ana = User(run, "U1");
                // The first U1 entry is kept. The log checked below shows that a second U1 entry,
                // with a different name, was ignored.
                Assert.Equal("Ana Silva", (string)ana.Element("CompleteName"));
                // Descendants finds the access's CertificateId, and Single requires the user to
                // keep exactly one.
                long certificateId = (long)ana.Descendants("CertificateId").Single();
                XElement certificate = run.Rows("BusinessCertificate").Single(c => (long)c.Element("Id") == certificateId);
                // U1's access is to exported certificate 11, and the stored thumbprint must be the
                // SHA-1 of that certificate's bytes.
                Assert.Equal(ExportedThumbprint(run, 11), (string)certificate.Element("ThumbPrint"));

                Assert.Contains("Ignored User OldId: U1, CompleteName: Ana S. Silva", run.Log("Companies Loading - LoadUsers_Users"));
            }
        }

        [Fact]
        public void DropsExpiredAndDuplicatedCertificatesWithTheirAccesses()
        {
            using (var run = new MigrationRun())
            {
                // Adds U5 with an access to certificate 15, which no exported certificate matches.
                AddUser(run, "U5", 15);

                string output = run.Run("LoadUsers");
                string log = run.Log("Companies Loading - LoadUsersCertificates_BusinessCertificate");

                // U3's certificate reads as null, and U4's repeats a thumbprint. Both users are
                // kept but lose every access, and only two certificate rows are stored.
                Assert.Contains("Certificate returned Null - User OldId:U3", log);
                Assert.Contains("Certificate with duplaicate ThumbPrint -> User OldId:U4", log);
                Assert.Empty(User(run, "U3").Element("UsersAccess").Elements());
                Assert.Empty(User(run, "U4").Element("UsersAccess").Elements());
                Assert.Equal(2, run.Rows("BusinessCertificate").Count);

                // A certificate missing from the export drops its access, not the run
                Assert.Contains("Info: U5 -> Id: 15", output);
                Assert.Empty(User(run, "U5").Element("UsersAccess").Elements());
            }
        }

        [Fact]
        public void SavesMembershipsPrimaryContactsAndMainMarkets()
        {
            using (var run = new MigrationRun())
            {
                string output = run.Run("LoadCompany", "LoadUsers", "LoadMemberships");

                Assert.Contains("->4 Memberships Saved", output);
                AssertMemberships(run);
                // U3 also points at logical id L999, which matches no company. That link is only
                // logged, and the others are saved.
                Assert.Contains("Company not Found LogicalId:L999 - OldId:U3", run.Log("Companies Loading - LoadMemberships_User"));
            }
        }

        [Fact]
        public void MembershipsAloneTakeTheUsersFromTheDatabase()
        {
            using (var run = new MigrationRun())
            {
                run.Run("LoadCompany", "LoadUsers");
                // U5 is added to the input after the users were stored, so it is in the file but
                // not in the User table. The same four memberships are expected as when users load
                // in the same run.
                AddUser(run, "U5", 12);
                string output = run.Run("LoadMemberships");

                Assert.Contains("->4 Memberships Saved", output);
                AssertMemberships(run);
            }
        }

        [Fact]
        public void MarketsFileWhoseHeaderRepeatsAColumnAbortsTheRun()
        {
            using (var run = new MigrationRun())
            {
                // A semicolon-separated markets file whose header repeats the "ID Company" column.
                File.WriteAllText(Path.Combine(run.Folder, "Resources", "CompanyServices.csv"),
                    "ID Company;Company Name;ID Company;Market;Country;City\n1001;Alfa;1001;Econstroi;PT;Lisboa\n");

                string output = run.Run("LoadCompany", "LoadUsers", "LoadMemberships");

                // The program names the repeated column and aborts before any membership is
                // written.
                Assert.Contains("Coluna repetida: ID Company", output);
                Assert.Contains("Companies Extract Aborted!", output);
                Assert.Empty(run.Rows("Membership"));
            }
        }

        private static void AssertMemberships(MigrationRun run)
        {
            // Map a company code or a user OldId to its stored Id.
            Func<string, long> company = code => (long)run.Company(code).Element("Id");
            Func<string, long> user = oldId => (long)User(run, oldId).Element("Id");

            // Both sides are sorted, so order does not matter, but the set must be exactly these
            // four pairs; C004 has no member.
            Assert.Equal(
                new[] { (company("C001"), user("U1")), (company("C001"), user("U2")), (company("C002"), user("U2")), (company("C003"), user("U3")) }.OrderBy(m => m),
                run.Rows("Membership").Select(m => ((long)m.Element("CompanyId"), (long)m.Element("UserId"))).OrderBy(m => m));

            // The main user, else the first member
            Assert.Equal(user("U2"), (long?)run.Company("C001").Element("PrimaryContactId"));
            Assert.Equal(user("U2"), (long?)run.Company("C002").Element("PrimaryContactId"));
            Assert.Equal(user("U3"), (long?)run.Company("C003").Element("PrimaryContactId"));
            // C004's PrimaryContactId element is present but empty, so it is read as a string; a
            // (long?) cast of empty text would throw.
            Assert.Empty(run.Company("C004").Element("PrimaryContactId").Value);

            // The expected MainMarketId values, as stored text, for C001 to C003.
            Assert.Equal(new[] { "1", "2", "6" }, new[] { "C001", "C002", "C003" }.Select(c => (string)run.Company(c).Element("MainMarketId")));
        }

        /// <summary>
        /// Appends a user with only OldId, Code and one Certificate access to Input/Users, a file
        /// with no extension, and saves it back.
        /// </summary>
        private static void AddUser(MigrationRun run, string oldId, long certificateId)
        {
            string file = Path.Combine(run.Folder, "Input", "Users");
            XDocument users = XDocument.Load(file);
            users.Root.Element("UserList").Add(new XElement("User", new XElement("OldId", oldId), new XElement("Code", oldId),
                new XElement("UsersAccess", new XElement("UserAccess", new XElement("AccessType", "Certificate"), new XElement("CertificateId", certificateId)))));
            users.Save(file);
        }

        private static XElement User(MigrationRun run, string oldId)
        {
            // Single throws unless exactly one stored user has the OldId, which also rules out a
            // repeated OldId.
            return run.Rows("User").Single(u => (string)u.Element("OldId") == oldId);
        }

        private static string ExportedThumbprint(MigrationRun run, long id)
        {
            // Finds the exported certificate by Id, decodes its base64 BinaryData and returns its
            // SHA-1 as upper-case hex.
            XElement exported = XDocument.Load(Path.Combine(run.Folder, "Input", "UsersCertificates")).Root.Elements()
                .Single(c => (long)c.Element("Id") == id);
            return Convert.ToHexString(SHA1.HashData(Convert.FromBase64String((string)exported.Element("BinaryData"))));
        }
    }
}
