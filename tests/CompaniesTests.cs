/*
 * Checks the company steps of the migration. Each test runs the program in a scratch copy with
 * chosen flags on, then reads the Company, CompanyMarketplaceConfigurations and
 * CompanyUsualSuppliersList tables and the log files it leaves. The last test runs twice in the
 * same folder, so its second run sees the rows the first one wrote.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MasterDataMigration.Tests
{
    public class CompaniesTests
    {
        /// <summary>
        /// The four codes the sample export loads. They are already in ordinal order, so they can
        /// be compared with the sorted configuration rows below.
        /// </summary>
        private static readonly string[] Codes = { "C001", "C002", "C003", "C004" };

        [Fact]
        public void LoadsCompaniesOfEveryFileWithTypeAndMarketplaceConfiguration()
        {
            using (var run = new MigrationRun())
            {
                string output = run.Run("LoadCompany");

                // Assert.Contains is ordinal and case sensitive, so the printed text must match
                // exactly, "XMl" included.
                Assert.Contains("4 Companies Loaded From XMl", output);
                Assert.Contains("->4 Companies Saved", output);
                Assert.Contains("->4 Companies Marketplace Configuration Saved", output);
                // Four companies are loaded, yet five rows exist because the table also holds one
                // other company. The sorted Ids must be exactly 1 to 5, so no Id repeats or is
                // skipped.
                Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, run.Rows("Company").Select(c => (long)c.Element("Id")).OrderBy(id => id));
                foreach (string code in Codes)
                {
                    // The type is stored nested, so its Id is read from CompanyType/Id.
                    Assert.Equal(2, (long)run.Company(code).Element("CompanyType").Element("Id"));
                }
                Assert.Equal("L004", (string)run.Company("C004").Element("LogicalId"));

                var configurations = run.Rows("CompanyMarketplaceConfigurations");
                // A configuration's Company element holds the company code, not the numeric Id,
                // and there must be one configuration per loaded code.
                Assert.Equal(Codes, configurations.Select(c => (string)c.Element("Company")).OrderBy(c => c));
                Assert.All(configurations, c => Assert.Equal("PT1", (string)c.Element("MarketplaceConfiguration")));
                Assert.All(configurations, c => Assert.Equal("ALNEDEX-PT", (string)c.Element("Portal")));
            }
        }

        [Fact]
        public void SavesCompanyGroupsWithTheirSharesAndLogsUnknownMembers()
        {
            using (var run = new MigrationRun())
            {
                string output = run.Run("LoadCompany", "LoadACE");

                // C004 is the only group, with C001 and C002 as its members.
                Assert.Contains("->1 ACE Saved with 2 GroupShares", output);
                AssertGroup(run);
                Assert.Equal("false", (string)run.Company("C003").Element("IsGroup"));
                // An unknown member Id in the export is written to this log, and the run goes on.
                Assert.Contains("GroupShare : 9999", run.Log("Companies Loading - GetCompanyGroupShare_Company"));
            }
        }

        [Fact]
        public void SavesUsualSuppliersAsCompanyCodesAndLogsUnknownCompanies()
        {
            using (var run = new MigrationRun())
            {
                string output = run.Run("LoadCompany", "LoadUsualSuppliers");

                Assert.Contains("->2 Usual Suppliers", output);
                AssertUsualSuppliers(run);
                // An unknown supplier company is only logged; the two known pairs are still saved.
                Assert.Contains("Company UsualSupplier External Id : 8888", run.Log("Companies Loading - GetCompanyUsualSuppliersList_Company"));
            }
        }

        [Fact]
        public void WithLoadCompanyOffGroupsAndSuppliersTakeCompaniesFromTheDatabase()
        {
            using (var run = new MigrationRun())
            {
                // The first run writes the companies. The second has LoadCompany off, so groups
                // and suppliers must find the companies already in the store.
                run.Run("LoadCompany");
                string output = run.Run("LoadACE", "LoadUsualSuppliers");

                Assert.DoesNotContain("Aborted", output);
                AssertGroup(run);
                AssertUsualSuppliers(run);
                // There are still five rows and C004 keeps its LogicalId and type, so saving
                // groups and suppliers adds no company and blanks no field.
                Assert.Equal(5, run.Rows("Company").Count);
                Assert.Equal("L004", (string)run.Company("C004").Element("LogicalId"));
                Assert.Equal(2, (long)run.Company("C004").Element("CompanyType").Element("Id"));
            }
        }

        private static void AssertGroup(MigrationRun run)
        {
            XElement group = run.Company("C004");
            Assert.Equal("true", (string)group.Element("IsGroup"));
            // Each share row must hold the group's Id in CompanyGroupCompaniesId and the member's
            // Id in CompanyGroupId. GroupQuota is parsed as a decimal.
            var shares = group.Element("GroupCompanies").Elements().Select(s => new
            {
                Group = (long)s.Element("CompanyGroupCompaniesId"),
                Member = (long)s.Element("CompanyGroupId"),
                Quota = (decimal)s.Element("GroupQuota")
            });
            long groupId = (long)group.Element("Id");
            // Sequences compare in order and anonymous objects compare by value, so C001 with 60
            // must come before C002 with 40.
            Assert.Equal(new[]
            {
                new { Group = groupId, Member = (long)run.Company("C001").Element("Id"), Quota = 60m },
                new { Group = groupId, Member = (long)run.Company("C002").Element("Id"), Quota = 40m }
            }, shares);
        }

        private static void AssertUsualSuppliers(MigrationRun run)
        {
            // Each row is rendered as buyer>supplier from the elements' text, in stored order:
            // C001 buys from C002, and C003 buys from C001.
            Assert.Equal(new[] { "C001>C002", "C003>C001" },
                run.Rows("CompanyUsualSuppliersList").Select(s => s.Element("CompanyBuyer").Value + ">" + s.Element("CompanyUsualSupplier").Value));
        }
    }
}
