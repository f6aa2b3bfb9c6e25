/*
 * Runs the company migration steps in a fixed order and writes progress to a writer built from the
 * console output and a log file. CompaniesLoader produces the companies that UsersLoader and
 * InterestsLoader then use, and the icon update runs last. Any exception stops the remaining
 * steps, is logged with its stack trace and waits for a key press before the writer is closed.
 */
using System;
using System.Configuration;
using System.IO;

namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    class MasterDataMigration
    {
        static void Main(string[] args)
        {
            TextWriter tw = new CustomTextWriter(Console.Out, CreateWriterInWorkingDirectory("Companies Loading Log"));
            try
            {
                DateTime start = DateTime.Now;

                tw.WriteLine(string.Format("Started Companies Loading - {0}", start));
                CheckFiles();

                var companiesLoaded = new CompaniesLoader().Process(tw);

                UsersLoader.Process(tw, companiesLoaded);

                InterestsLoader.LoadInterests(tw, companiesLoaded);

                tw.WriteLine(string.Format("Finished Companies Extract - {0}", DateTime.Now.Subtract(start)));

                start = DateTime.Now;

                tw.WriteLine(string.Format("Started Company Icons Update - {0}", start));
                CompanyIconsUpdater.UpdateAllCompanyIcons(tw);

                tw.WriteLine(string.Format("Finished Company Icons Update - {0}", DateTime.Now.Subtract(start)));
            }
            catch (Exception ex)
            {
                tw.WriteLine("Companies Extract Aborted!");
                tw.WriteLine(ex.ToString());
                Console.Read();
            }
            finally
            {
                tw.Close();
            }
        }

        private static void CheckFiles()
        {
        }

        private static TextWriter CreateWriterInWorkingDirectory(string fileName)
        {
            string _logDirectory = ConfigurationManager.AppSettings["LogsDirectory"];

            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }

            var filePath = $"{_logDirectory}/{fileName}.txt";

            // Unlike errorLog in the interests loader, this log file is overwritten on each run
            // rather than appended.
            return !File.Exists(filePath) ? File.CreateText(filePath) : new StreamWriter(filePath, false);
        }
    }
}
