/*
 * Runs the migration program as a separate process in a throwaway folder. The constructor copies
 * the sample folder and the program's build output there. Run sets the step flags in the copied
 * config and starts the program, and Rows, Company and Log read the XML tables and log files it
 * writes. Runs on one instance share the folder, so each run sees the tables earlier runs wrote;
 * Dispose deletes it all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace MasterDataMigration.Tests
{
    /// <summary>
    /// A scratch copy of sample/ with its own copy of the program's build output, started as a user starts it.
    /// </summary>
    public sealed class MigrationRun : IDisposable
    {
        /// <summary>
        /// Only these appSettings keys are rewritten. Every listed key not passed to Run is set to
        /// false, so a run never inherits flags from the one before.
        /// </summary>
        private static readonly string[] Flags = { "LoadCompany", "LoadACE", "LoadUsualSuppliers", "LoadUsers", "LoadMemberships", "LoadInterests", "UpdateCompanyIcons" };

        public MigrationRun()
        {
            Folder = Directory.CreateTempSubdirectory("migration-").FullName;
            // Both source paths come from AssemblyMetadata attributes on the test assembly.
            Copy(Metadata("SampleDirectory"), Folder);
            // The program gets its own copy, so editing its config does not touch the build output
            // other tests copy from.
            Copy(Metadata("ProgramDirectory"), Path.Combine(Folder, "bin"));
        }

        public string Folder { get; }

        /// <summary>
        /// Runs the program with these flags on and the others off; returns what it printed.
        /// </summary>
        public string Run(params string[] flagsOn)
        {
            // The .NET app config beside the program's dll, where ConfigurationManager reads
            // appSettings.
            string config = Path.Combine(Folder, "bin", "AlneDex.Database.Community.Migration.Companies.Loading.dll.config");
            XDocument settings = XDocument.Load(config);
            foreach (XElement flag in settings.Descendants("add").Where(a => Flags.Contains((string)a.Attribute("key"))))
            {
                flag.SetAttributeValue("value", flagsOn.Contains((string)flag.Attribute("key")) ? "true" : "false");
            }
            settings.Save(config);

            // The program is started through dotnet with the scratch folder as its working
            // directory, which is where the tests then look for Database, Input, Logs and
            // Resources.
            var start = new ProcessStartInfo("dotnet", Path.Combine(Folder, "bin", "AlneDex.Database.Community.Migration.Companies.Loading.dll"))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard input is closed at once, so any console read in the program sees end of
                // input instead of waiting.
                process.StandardInput.Close();
                // All output is read before WaitForExit, so the program cannot block on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public string Log(string name)
        {
            // Throws FileNotFoundException when the program wrote no log of that name.
            return File.ReadAllText(Path.Combine(Folder, "Logs", name + ".txt"));
        }

        /// <summary>
        /// The rows of one of the store's tables.
        /// </summary>
        public List<XElement> Rows(string table)
        {
            string file = Path.Combine(Folder, "Database", table + ".xml");
            // A missing table file gives an empty list, just as the store treats it as an empty
            // table. Each child of the root element is one row.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements().ToList() : new List<XElement>();
        }

        public XElement Company(string code)
        {
            // Single throws unless exactly one company has the code.
            return Rows("Company").Single(c => (string)c.Element("Code") == code);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private static string Metadata(string key)
        {
            // Single throws when the key is missing or repeated.
            return typeof(MigrationRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        private static void Copy(string from, string to)
        {
            // Copies files only, keeping their relative paths, so empty folders are not recreated.
            // File.Copy throws if a target already exists.
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
