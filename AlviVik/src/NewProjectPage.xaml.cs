/*
 * Collects a new project's details from the page's entries and registers the project, but only
 * while ConnSingleton reports "connected". OnDoneClick checks the connection first, then calls
 * AddProject to validate the name and pass the fields to ProjectsDataAccess. It then saves the
 * last entry of dataAccess.Projects and moves on to MeasurementsPage. AddProject also writes
 * shared ConnSingleton state: the current project name and the specimen counter.
 */
using System;

using System.Linq;

using Xamarin.Forms;

namespace AlviVik
{
    public partial class NewProjectPage : ContentPage
    {
        /// <summary>
        /// Created in the constructor and also used as the page's BindingContext in OnAppearing.
        /// </summary>
        private ProjectsDataAccess dataAccess;
        ConnSingleton singleton = ConnSingleton.Instance;

        public NewProjectPage()
        {
            InitializeComponent();
            dataAccess = new ProjectsDataAccess();
        }

        void OnDoneClick(object sender, EventArgs e)
        {

            // The check is an exact, case-sensitive string match, so any other status, including
            // null, stops here.
            if(singleton.connStatus != "connected")
            {
                DisplayAlert("Error", "No LORVOFEN detected, please check connection status and try again", "Ok");
                return;
            }
            else
            {
                if (AddProject())
                {
                    // The save targets the last entry of dataAccess.Projects, which is the new
                    // project only if AddNewProject put it there. A false result is reported as a
                    // duplicate name.
                    if (!dataAccess.SaveProject(dataAccess.Projects.Last()))
                    {
                        DisplayAlert("Error", "Project already exists", "Ok");
                    }
                    else
                    {
                        Navigation.PushAsync(new MeasurementsPage());
                    }
                }
                else
                {
                    DisplayAlert("Error", "Project Name cannot be empty", "Ok");
                }
            }
        }

        bool AddProject()
        {
            // A null or empty name makes AddProject return false, and OnDoneClick then shows the
            // empty-name alert.
            if (String.IsNullOrEmpty(nameEntry.Text))
                return false;

            string desc = "N/A";
            string jobNo = "N/A";
            string boringNo = "N/A";
            string location = "N/A";
            string orient = "N/A";
            string wc = "N/A";

            // Null or empty entries become "", so each field left blank is handed on as an empty
            // string.
            desc = String.IsNullOrEmpty(descriptionEntry.Text) ? "" : descriptionEntry.Text;
            jobNo = String.IsNullOrEmpty(jobNoEntry.Text) ? "" : jobNoEntry.Text;
            boringNo = String.IsNullOrEmpty(boringNoEntry.Text) ? "" : boringNoEntry.Text;
            location = String.IsNullOrEmpty(locationEntry.Text) ? "" : locationEntry.Text;
            orient = String.IsNullOrEmpty(orientationEntry.Text) ? "" : orientationEntry.Text;
            wc = String.IsNullOrEmpty(waterContentEntry.Text) ? "" : waterContentEntry.Text;

            dataAccess.AddNewProject(nameEntry.Text, desc, jobNo, boringNo, location, orient, wc);
            // These shared values are set before OnDoneClick tries to save, so they stay set even
            // when SaveProject returns false.
            singleton.currentProject = nameEntry.Text;
            singleton.specCounter = 0;
            return true;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            singleton.lastPage = "new project";
            BindingContext = dataAccess;
        }


    }
}
