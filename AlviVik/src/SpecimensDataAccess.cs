using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SQLite;
using AlviVik.Helpers;
using Xamarin.Forms;
namespace AlviVik
{
    /// <summary>
    /// Creates the class for specimen database interactions
    /// </summary>
    public class SpecimensDataAccess
    {
        /// <summary>
        /// This lock is separate from the one in ProjectsDataAccess even though both use
        /// connections from the same source.
        /// </summary>
        private static object collisionLock = new object();
        private SQLiteConnection database;
        public ObservableCollection<Specimen> Specimens { get; set; }

        /// <summary>
        /// Constructor for the Specimen Data Access object. Creates DB from SQLite connection
        /// then creates the Observable for the ListView.
        /// </summary>
        public SpecimensDataAccess()
        {
            database = DependencyService.Get<IDatabaseConnection>().DbConnection();
            database.CreateTable<Specimen>();
            // The collection holds every specimen from every project. Use GetFilteredSpecimen for
            // a single project.
            Specimens = new ObservableCollection<Specimen>(database.Table<Specimen>());

        }

        /// <summary>
        /// Method to add a specimen to the local Observable Specimen Collection. Creates a specimen object, makes them established, and adds to the observable.
        /// </summary>
        /// <param name="specno">The specimen number belonging to the specimen being added to the project. Determined by app, not given by user.</param>
        /// <param name="diam">The diameter of the specimen being created for the project. Entered by user on CalculationPage.</param>
        /// <param name="isn"> Is - The strength of the rock without correction factor being applied for a specimen. This is determined in the app.</param>
        /// <param name="is50">Is50 - The strength of the rock with the correction factor being applied. Determined in the app.</param>
        /// <param name="pkload">The peak load that is reached during the trial for that particular specimen. Number determined in the app and entered by user on CalculationPage..</param>
        /// <param name="qu">The USC strength determined by the app. Finds specimen is needed and applies the correction factor.</param>
        /// <param name="type">Type of specimen created for evaluation. Determined by software actions. Either Area, Diametral, or Block(for irregular).</param>
        /// <param name="loadrate">Average load rate fof the specimen determined by calculating the app. Number that represents the average load rate time for that specimen.</param>
        /// <param name="pvel">Number representing the velocity of the waves passing through the specimen as it is being tested.</param>
        /// <param name="projectname">Name of the project that the database table will
        /// match each specimen to. This is used as the foreign key</param>
        public void AddNewSpecimen(int specno, double diam, double width, double width2, double isn, double is50, double pkload, double qu, string type, double loadrate, double pvel, string projectname)
        {
            // This only adds to the in-memory collection. SaveSpecimen or SaveAllSpecimens writes
            // it to the database.
            Specimens.Add(new Specimen()
            {
                SpecNo = specno,
                Diameter = diam,
                Width = width,
                Width2 = width2,
                Is = isn,
                Is50 = is50,
                PkLoad = pkload,
                Qu = qu,
                Type = type,
                AvgLoadRate = loadrate,
                PVelocity = pvel,
                ProjectName = projectname
            });
        }

        /// <summary>
        /// Method to get every specimen that falls under the same project, from the database, given the project name. Called when user enters calculation page
        /// to populate the specimen view.
        /// </summary>
        /// <param name="projectName">
        /// Name of the project that each specimen is associated with.
        /// This is the value that is used to search the database. If the value
        /// in the database is matched, we call to bring that specimen
        /// into our current collection.
        /// </param>
        public IEnumerable<Specimen> GetFilteredSpecimen(string projectName)
        {
            lock (collisionLock)
            {
                // The results are returned as a deferred query, so they are read after the lock
                // has been released.
                return database.Table<Specimen>().Where(spec => spec.ProjectName == projectName).AsEnumerable();
            }

        }

        /// <summary>
        /// Method that returns a specimen that is provided by the projectName and the specimen number.
        /// Called to populate the spec caluclation page.
        /// </summary>
        /// <param name="projectName">name of the project being edited</param>
        /// <param name="specNo">spec no of the spec being edited</param>
        /// <returns>IEnumerable of one specimen matching the project name and number</returns>
        public IEnumerable<Specimen> GetSpecimen(string projectName, int specNo)
        {
            lock (collisionLock)
            {
                // If a project has duplicate specimen numbers, this returns more than one row.
                return database.Table<Specimen>().Where(spec => spec.ProjectName == projectName && spec.SpecNo == specNo).AsEnumerable();
            }

        }

        /// <summary>
        /// Method to save the a specimen instance to the local database. Insert from SQLite.Net will ensure that the database record is added to the database.
        /// Calls whenever the save button is tapped in the specimen calculation page.
        /// </summary>
        /// <param name="specimenInstance">Specimen to be saved to the database.
        /// </param>
        public void SaveSpecimen(Specimen specimenInstance)
        {
            lock (collisionLock)
            {
                // Insert always adds a new row, so calling this again for the same specimen
                // creates a duplicate.
                database.Insert(specimenInstance);
            }
        }

        /// <summary>
        /// Method to update a specimen instance to the local database. Update from SQLite.Net will ensure that the database record is updated in the database.
        /// Calls whenever the save button is tapped in the specimen calculation page.
        /// </summary>
        /// <param name="specimenInstance">Specimen to be updated in the database.</param>
        public void UpdateSpecimen(Specimen specimenInstance)
        {
            // This is the only database call in the class made without the lock.
            database.Update(specimenInstance);
        }

        /// <summary>
        /// Method to save all of specimens from the observable collection to the database.
        /// </summary>
        public void SaveAllSpecimens()
        {
            lock (collisionLock)
            {
                foreach (var spec in Specimens)
                {
                    // Rows are keyed by Id, which SQLite assigns on insert, so a specimen with an
                    // Id is updated and one without is inserted.
                    if (spec.Id != 0)
                    {
                        database.Update(spec);
                    }
                    else
                    {
                        database.Insert(spec);
                    }

                }
            }

        }

        /// <summary>
        /// Method to delete a single instance of the specimen from the database. Returns the Specimen number in case that needs to be used by the app.
        /// </summary>
        /// <param name="specimenInstance">Single instance of a specimen</param>
        /// <returns></returns>
        public int DeleteSpecimen(Specimen specimenInstance)
        {
            int specNumber = specimenInstance.SpecNo;
            // Only specimens never stored, with Id 0, skip the database delete. The delete itself
            // matches the row by Id.
            if (specimenInstance.Id != 0)
            {
                lock (collisionLock)
                {
                    database.Delete(specimenInstance);
                }

            }
            Specimens.Remove(specimenInstance);
            // The returned number is the one the specimen had before it was removed.
            return specNumber;
        }

        /// <summary>
        ///Deletes every Specimen from the app. DropTable() flushes the database, the CreateTable() command reestablishes the DB, then the observable
        /// collection is emptied.
        /// </summary>
        public void DeleteAllSpecimens()
        {
            lock (collisionLock)
            {
                // Dropping and recreating the table removes the specimens of every project, not
                // just one.
                database.DropTable<Specimen>();
                database.CreateTable<Specimen>();
            }

            // The collection is cleared rather than replaced, so views bound to it see that it is
            // now empty.
            Specimens.Clear();
        }
    }
}
