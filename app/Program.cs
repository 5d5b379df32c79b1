/*
 * Starts the program. It reads the command line, checks the licence, and connects the database
 * when it can, falling back to running without one. It then loads the watched folders into the
 * data model, blocking until loading reports it has finished, and prints a summary per patient.
 * Finally it waits for one input line before stopping the framework.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BL;
using DM;

namespace App
{
    /// <summary>
    /// The program's start: checks the licence, then loads and watches the folders given (or the
    /// settings' watched folders) until a line is read or input ends.
    /// Usage: App [--settings FILE] [FOLDER ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] _args)
        {
            string settings_file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BL", "settings.xml");
            var folders = new List<string>();
            for (int i = 0; i < _args.Length; i++)
            {
                // A trailing "--settings" with no value after it fails this test and is added as a
                // folder path instead.
                if (_args[i] == "--settings" && i + 1 < _args.Length)
                {
                    // The pre-increment consumes the value, so the loop does not treat it as a
                    // folder.
                    settings_file = _args[++i];
                }
                else
                {
                    folders.Add(Path.GetFullPath(_args[i]));
                }
            }
            // Creates the settings file's folder before the framework is built on that path; the
            // database directory below is the same folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settings_file)));

            var framework = new DataFramework(settings_file);
            framework.LicenseBL.InitializeSetupDM(framework.SetupDM);
            if (!framework.LicenseBL.IsLicenseValid(framework.SetupDM))
            {
                Console.WriteLine(framework.LicenseBL.GetLicenseLogString(framework.SetupDM));
                Console.WriteLine("Register at: " + framework.LicenseBL.GetRegistrationFormURL());
                // Exit code 2 means an invalid licence, but the framework is still stopped first.
                framework.StopAsync().Wait();
                return 2;
            }

            string db_directory = Path.GetDirectoryName(Path.GetFullPath(settings_file));
            // Short-circuit: when the database is disabled in settings, UseDatabase is never
            // tried.
            if (framework.SetupBL.IsDatabaseDisabled() || framework.UseDatabase(db_directory) == false)
            {
                framework.DoNotUseDatabase();
                Console.WriteLine("Database: not used");
            }

            if (folders.Count > 0)
            {
                framework.SetupBL.SetPredefinedFoldersToWatch(folders);
            }
            // A null folder list becomes an empty list.
            var roots = framework.SetupBL.GetFoldersInfoToWatch()?.Select(folder => folder.Path).ToList() ?? new List<string>();

            var populator = framework.GetDataModelPopulator(framework.DataModel);
            var loaded = new System.Threading.ManualResetEventSlim(false);
            // Subscribed before loading starts, so a quick finish still sets the event that the
            // Wait below blocks on.
            populator.LoadingFromFoldersFinished += (sender, e) => loaded.Set();
            framework.AddDirectoriesToDataModelAsync(roots);
            loaded.Wait();
            Print(framework.DataModel);

            Console.WriteLine("Watching; press Enter to stop.");
            // Returns on Enter, or with null at end of input, so both stop the program.
            Console.In.ReadLine();
            framework.StopAsync().Wait();
            return 0;
        }

        private static void Print(IDataModel _data_model)
        {
            foreach (IPatient patient in _data_model.GetPatients())
            {
                Console.WriteLine($"Patient {patient.Name} ({patient.ID})");
                // IPatient is an interface, so == compares references: a series matches only if it
                // holds this same patient object.
                foreach (ISeries series in _data_model.GetSeries().Where(series => series.Patient == patient))
                {
                    Console.WriteLine($"  Series {series.Modality}: {series.ObjectsCount} images");
                }
                foreach (IStructureSet structure_set in _data_model.GetStructureSets().Where(structure_set => structure_set.Patient == patient))
                {
                    Console.WriteLine($"  Structure set {structure_set.Name}: {structure_set.ROIs.Count()} ROIs");
                }
                foreach (IPlan plan in _data_model.GetPlans().Where(plan => plan.Patient == patient))
                {
                    Console.WriteLine($"  Plan {plan.Label}: {plan.NumberOfBeams} beams, {plan.NumberOfDoses} doses");
                }
            }
        }
    }
}
