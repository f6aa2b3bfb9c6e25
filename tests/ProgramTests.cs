/*
 * Checks that the program starts and finishes with every step off, and that a missing company
 * export stops the run.
 */
using System.IO;
using Xunit;

namespace MasterDataMigration.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void WithEveryFlagOffPrintsStartAndFinishToConsoleAndLog()
        {
            using (var run = new MigrationRun())
            {
                // With no flag on, the start and finish lines must still appear both on the
                // console and in the main log.
                string output = run.Run();
                string log = run.Log("Companies Loading Log");

                foreach (string text in new[] { output, log })
                {
                    Assert.Contains("Started Companies Loading", text);
                    Assert.Contains("Finished Company Icons Update", text);
                }
            }
        }

        [Fact]
        public void LoadCompanyWithoutCompaniesFileAborts()
        {
            using (var run = new MigrationRun())
            {
                // Deleting every Companies file leaves LoadCompany nothing to read. The run prints
                // the failing task and the abort, and never reaches the final icons message.
                foreach (string file in Directory.GetFiles(Path.Combine(run.Folder, "Input"), "Companies*"))
                {
                    File.Delete(file);
                }

                string output = run.Run("LoadCompany");

                Assert.Contains("An error has occurred on task: Load Companies and Companies Contacts from XML File", output);
                Assert.Contains("Companies Extract Aborted!", output);
                Assert.DoesNotContain("Finished Company Icons Update", output);
            }
        }
    }
}
