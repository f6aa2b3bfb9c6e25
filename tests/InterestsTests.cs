/*
 * Checks the interest step. Interests are read from the export, tied to companies and categories,
 * and saved to the Interest table, with unknown categories and companies written to a log. The
 * second test runs twice in one folder, and its second run's export holds no companies.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MasterDataMigration.Tests
{
    public class InterestsTests
    {
        [Fact]
        public void SavesInterestsWithTheirCategoriesAndAreasAndLogsUnknownCategoriesAndCompanies()
        {
            using (var run = new MigrationRun())
            {
                string output = run.Run("LoadCompany", "LoadInterests");

                // Four interests are read and two are saved. The log checked below accounts for
                // the other two: C003's unknown category and the unknown company 7777.
                Assert.Contains("(4 Interests Loaded) 2 Saved", output);
                var interests = run.Rows("Interest");
                Assert.Equal(2, interests.Count);

                XElement alfa = interests.Single(i => (long)i.Element("OwnerId") == (long)run.Company("C001").Element("Id"));
                // Each category is rendered as its own code followed by its type's code.
                Assert.Equal(new[] { "45 VORCAT", "71 VORCAT" }, alfa.Element("InterestCategories").Elements()
                    .Select(c => c.Element("InterestCategory").Element("Code").Value + " " + c.Element("InterestCategoryType").Element("Code").Value));
                // Descendants finds the level-1 location code wherever it sits under the interest,
                // and Single requires exactly one.
                Assert.Equal("PT", (string)alfa.Descendants("SelectedLocationLevel1Code").Single());
                Assert.Equal("true", (string)alfa.Element("ByArea"));

                XElement beta = interests.Single(i => (long)i.Element("OwnerId") == (long)run.Company("C002").Element("Id"));
                Assert.Equal("72", (string)beta.Descendants("InterestCategory").Single().Element("Code"));
                // C002's interest names no tender country and is not by area.
                Assert.Empty(beta.Element("TenderCountries").Elements());
                Assert.Equal("false", (string)beta.Element("ByArea"));

                // An unknown category drops the interest; its log lines stay beside the unknown company's
                Assert.DoesNotContain(interests, i => (long)i.Element("OwnerId") == (long)run.Company("C003").Element("Id"));
                string log = run.Log("Companies Loading - SaveInterests_Company");
                Assert.Contains("Category Code: 99_VORCAT", log);
                Assert.Contains("Company not Found -> 7777", log);
            }
        }

        [Fact]
        public void TakesTheCompaniesFromTheDatabaseWhenTheExportHoldsNone()
        {
            using (var run = new MigrationRun())
            {
                run.Run("LoadCompany");
                // Companies2 is deleted, but Companies1 is rewritten with an empty CompanyList
                // rather than deleted. With no Companies file at all the run aborts, as
                // ProgramTests checks.
                File.Delete(Path.Combine(run.Folder, "Input", "Companies2.xml"));
                new XDocument(new XElement("CompaniesToMigration", new XElement("CompanyList"))).Save(Path.Combine(run.Folder, "Input", "Companies1.xml"));

                string output = run.Run("LoadCompany", "LoadInterests");

                // The export holds no company, yet the same two interests are saved, so their
                // owners must come from the Company table the first run wrote.
                Assert.Contains("(4 Interests Loaded) 2 Saved", output);
            }
        }
    }
}
