/*
 * Checks the icon step. A company's profile is the CompanyProfile row whose OwnerId is the
 * company's Id, and that profile's IconsId points to the CompanyIcons row whose Service names the
 * icon. The third test edits the stored resources between two runs in one folder.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MasterDataMigration.Tests
{
    public class CompanyIconsTests
    {
        [Fact]
        public void GivesEachCompanyTheIconOfItsResourcesLensOverTelescope()
        {
            using (var run = new MigrationRun())
            {
                run.Run("LoadCompany", "UpdateCompanyIcons");

                Assert.Equal("Lens", Icon(run, "C001"));
                Assert.Equal("Telescope", Icon(run, "C002"));
                // C003 gets no profile at all, and a newly made profile starts with ViewsCounter
                // 0.
                Assert.Null(Profile(run, "C003"));
                Assert.Equal("0", (string)Profile(run, "C001").Element("ViewsCounter"));
            }
        }

        [Fact]
        public void GivesAnExistingProfileItsIconsRatherThanASecondProfile()
        {
            using (var run = new MigrationRun())
            {
                run.Run("LoadCompany", "UpdateCompanyIcons");

                Assert.Equal("Telescope", Icon(run, "ALNEDEX"));
                // The ALNEDEX profile was already in the sample store with 12 views and keeps
                // them. Only C001, C002 and ALNEDEX end up with profiles.
                Assert.Equal("12", (string)Profile(run, "ALNEDEX").Element("ViewsCounter"));
                Assert.Equal(3, run.Rows("CompanyProfile").Count);
            }
        }

        [Fact]
        public void SecondRunUpdatesTheExistingIconsAndAddsNoProfile()
        {
            using (var run = new MigrationRun())
            {
                run.Run("LoadCompany", "UpdateCompanyIcons");
                string resources = Path.Combine(run.Folder, "Database", "CompanyPlatformResource.xml");
                // The search text must match the stored file's layout, newline and four-space
                // indent included. If it does not, Replace changes nothing and the Lens check
                // below fails.
                File.WriteAllText(resources, File.ReadAllText(resources).Replace("<CompanyCode>C002</CompanyCode>\n    <ResourceName>SupplierTelescope", "<CompanyCode>C002</CompanyCode>\n    <ResourceName>SupplierLens"));

                string output = run.Run("UpdateCompanyIcons");

                // Three icon rows are saved, yet the table still holds three, so the second run
                // updates the rows it made before rather than adding new ones.
                Assert.Contains("->3 CompanyIcons Saved!", output);
                Assert.Equal("Lens", Icon(run, "C002"));
                Assert.Equal(3, run.Rows("CompanyIcons").Count);
                Assert.Equal(3, run.Rows("CompanyProfile").Count);
            }
        }

        private static XElement Profile(MigrationRun run, string code)
        {
            long owner = (long)run.Company(code).Element("Id");
            // SingleOrDefault gives null when the company has no profile and throws when it has
            // two.
            return run.Rows("CompanyProfile").SingleOrDefault(p => (long)p.Element("OwnerId") == owner);
        }

        private static string Icon(MigrationRun run, string code)
        {
            // This throws when the profile is missing, so only call it for companies expected to
            // have one.
            long icons = (long)Profile(run, code).Element("IconsId");
            return (string)run.Rows("CompanyIcons").Single(i => (long)i.Element("Id") == icons).Element("Service");
        }
    }
}
