using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SQLite;
using SQLiteNetExtensions.Extensions;
using AlviVik.Helpers;
using Xamarin.Forms;
namespace AlviVik
{
    /// <summary>
    /// Data access object for the projects table. Handles every database interaction
    /// relating to the projects table. Adding, editting, exporting, deleting, etc.
    /// </summary>
    public class ProjectsDataAccess
    {
        public ObservableCollection<Project> Projects { get; set; }
        private SQLiteConnection database;

        /// <summary>
        /// Constructor for the Projects Data Access object. Calls on the instance of the SQLiteConnection.
        /// Sets the projects Observable Collection equal to every Project in the database at that time.
        /// </summary>
        public ProjectsDataAccess()
        {
            // The connection comes from the platform's IDatabaseConnection implementation, so both
            // data access classes get their connection the same way rather than opening a file
            // here.
            database = DependencyService.Get<IDatabaseConnection>().DbConnection();
            // CreateTable leaves an existing table and its rows in place, so constructing this
            // object on every launch is harmless.
            database.CreateTable<Project>();
            // The collection is filled once here and is not refreshed by later inserts or deletes;
            // GetAllProjects reloads it.
            Projects = new ObservableCollection<Project>(database.Table<Project>());
        }

        /// <summary>
        /// Static, so every ProjectsDataAccess instance shares one lock around the connection.
        /// SpecimensDataAccess has a separate lock of its own.
        /// </summary>
        private static object collisionLock = new object();

        /// <summary>
        /// Method to add a project to the local Observable Projects Collection. Creates a project object, makes them established, and adds to the observable.
        /// Calls method when the user enters project information and enters the save button.
        /// </summary>
        /// <param name="name">The name that the project will have. Entered by user on ProjectPage.</param>
        /// <param name="desc">The description that will be attached to the project. Entered by user on ProjectPage.</param>
        /// <param name="job">The job number that will be attached to the project. Entered by user on ProjectPage.</param>
        /// <param name="bor">The boring number that will be attached to the project. Entered by user on ProjectPage.</param>
        /// <param name="loc">The location that will be attached to the project. Entered by user on ProjectPage.</param>
        /// <param name="ori">The orientation that will be attached to the project. Entered by user on ProjectPage.</param>
        /// <param name="wat">The water content that will be attached to the project. Entered by user on ProjectPage.</param>
        public void AddNewProject(string name, string desc, string job, string bor, string loc, string ori, string wat)
        {
            // This only adds to the in-memory collection. Nothing reaches the database until
            // SaveProject or SaveAllProjects runs.
            Projects.Add(new Project()
            {
                Name = name,
                CreatedDate = DateTime.Now,
                Description = desc,
                JobNo = job,
                BoringNo = bor,
                Location = loc,
                Orientation = ori,
                WaterContent = wat,
                UnitSystem = Settings.Units,
                UltWasEnabled = Settings.ULTEnabled
            });
        }

        /// <summary>
        /// Method to add a project from an import. Creates a project object and adds it to the Projects observable. Called when project file is selected to import.
        /// </summary>
        /// <param name="name">The name that the project will have. Taken from the json file the user imports.</param>
        /// <param name="desc">The description that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="job">The job number that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="bor">The boring number that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="loc">The location that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="ori">The orientation that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="wat">The water content that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="date">The created date of the project that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="units">The unit system that will be attached to the project. Taken from the json file the user imports.</param>
        /// <param name="ult">A boolean value representing ULT Was Enabled. Taken from the json file the user imports.</param>
        /// <param name="specimens">List of Specimens that are attached to the project in question. Taken from the json file the user imports.</param>
        public void ImportProject(string name, string desc, string job, string bor, string loc, string ori, string wat, string date, bool units, bool ult, List<Specimen> specimens)
        {
            Projects.Add(new Project()
            {
                Name = name,
                CreatedDate = Convert.ToDateTime(date),
                Description = desc,
                JobNo = job,
                BoringNo = bor,
                Location = loc,
                Orientation = ori,
                WaterContent = wat,
                UnitSystem = units,
                UltWasEnabled = ult,
                Specimens = specimens
            });
        }

        /// <summary>
        /// Method to return an IEnumerable of Projects matching the filter. Calls on the SQLiteConnection table object
        /// to return where the created date property matches the given created date.
        /// </summary>
        /// <param name="whenCreatedDate">The Created Date of the single `Project`. Taken from the project that the user selects to open, and is compared to each project to find their data.</param>
        public IEnumerable<Project> GetFilteredProject(DateTime whenCreatedDate)
        {
            lock (collisionLock)
            {
                // The query runs inside the lock and the result is handed back, so enumerating it
                // later happens outside the lock.
                return database.Table<Project>().Where(proj => proj.CreatedDate == whenCreatedDate).AsEnumerable();
            }
        }

        /// <summary>
        /// Method to return a single instance of a Project with the given name. Called when the user selects the open project button on the full projects list.
        /// </summary>
        /// <param name="name">The name of the project the user has selected to open from the full list.</param>
        /// <returns></returns>
        public Project GetProject(string name)
        {
            lock (collisionLock)
            {
                // The name is used as the primary key here. The true argument also loads related
                // children recursively. An unknown name throws instead of returning null.
                return database.GetWithChildren<Project>(name, true);
            }
        }

        /// <summary>
        /// Method to return the list of every project. Calls the SQLiteConnection table object and assigns each one to the Observable collection.
        /// </summary>
        public void GetAllProjects()
        {
            lock (collisionLock)
            {
                var query = database.Table<Project>();
                // The collection is cleared and refilled rather than replaced, so views bound to
                // the same instance see the change.
                Projects.Clear();

                foreach (var proj in query)
                {
                    Projects.Add(proj);
                }
            }

        }

        /// <summary>
        /// Method to save the projects in the Observable to the database. Calls on the SQLiteConnection object and inserts the Project into the list.
        /// </summary>
        /// <param name="projectInstance">
        /// Instance of a project that must be saved/inserted into the database.
        /// </param>
        /// <returns>
        /// True if the project was inserted, false if a project with the same name already exists.
        /// </returns>
        public bool SaveProject(Project projectInstance)
        {
            lock (collisionLock)
            {
                var q = database.Table<Project>();
                int i = 0;

                // Every row is read to check the name. With no match the project is inserted; with
                // a duplicate name it is rejected and nothing is written.
                foreach (var s in q)
                {
                    if (projectInstance.Name == s.Name)
                    {
                        ++i;
                    }
                }
                // Only a name with no existing match is inserted, so a project name appears at
                // most once in the table.
                if (i == 0)
                {
                    database.Insert(projectInstance);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Method to update any instance of the project.
        /// </summary>
        /// <param name="projectInstance">Instance of project that the action needs to be done</param>
        /// <returns>Either true or false for success of the operation.</returns>
        public bool UpdateProject(Project projectInstance)
        {
            lock (collisionLock)
            {
                var q = database.Table<Project>();
                int i = 0;

                foreach (var s in q)
                {
                    if (projectInstance.Name == s.Name)
                    {
                        ++i;
                    }
                }
                // The update runs when a stored project has this name, its key, and returns false
                // when there is none to update.
                if (i != 0)
                {
                    database.UpdateWithChildren(projectInstance);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Method to save all of the projects in the Observable collection to the database. Called when the user taps the save button
        /// on the full projects list.
        /// </summary>
        public void SaveAllProjects()
        {
            lock (collisionLock)
            {
                foreach (var proj in Projects)
                {
                    // A stored project is updated and a new one inserted. A project without a name
                    // has no key and cannot be stored.
                    if (proj.Name != null && database.Update(proj) == 0)
                    {
                        database.Insert(proj);
                    }
                }
            }
        }

        /// <summary>
        /// Method to delete any instance of a project from the apps database. Called when user selects the delete button for a single project on full list.
        /// </summary>
        /// <param name="projectInstance">Instance of the project that the delete method is searching and erasing</param>
        /// <returns>A string that represents the success of the search and delete request.</returns>
        public string DeleteProject(Project projectInstance)
        {
            // A project with a null name was never stored, so only the in-memory copy is removed.
            if (projectInstance.Name != null)
            {
                lock (collisionLock)
                {
                    // The true argument asks SQLiteNetExtensions to delete related children as
                    // well.
                    database.Delete(projectInstance, true);
                }
            }
            Projects.Remove(projectInstance);
            // This is always "Deleted", whether or not a database row was removed.
            return "Deleted";
        }

        /// <summary>
        /// Method to delete every project from the database and empty the Observable collection for the app.
        /// </summary>
        public void DeleteAllProjects()
        {
            lock (collisionLock)
            {
                // Dropping and recreating the table is how every row gets removed, leaving an
                // empty table with the same schema.
                database.DropTable<Project>();
                database.CreateTable<Project>();
            }

            // The collection is cleared rather than replaced, so views bound to it see that it is
            // now empty.
            Projects.Clear();
        }


    }
}
