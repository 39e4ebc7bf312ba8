/*
 * Lists saved projects, reloads them each time the page appears, and lets the user open or delete
 * one. Deleting removes the record through ProjectsDataAccess, then removes a CSV from the
 * Projects folder in local storage, then reloads the list. Tapping a project stores its name in
 * ConnSingleton and opens ProjectPage.
 */
using System;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using AlviVik.Helpers;
using SQLite;
using Xamarin.Forms;
using System.Linq;

namespace AlviVik
{
    public partial class PreviousProjectsPage : ContentPage
    {

        private ProjectsDataAccess dataAccess;
        ConnSingleton singleton = ConnSingleton.Instance;

        public PreviousProjectsPage()
        {

            dataAccess = new ProjectsDataAccess();
            // Clearing SelectedItem in the ItemSelected handler raises the event once more with no
            // item, and setting null again changes nothing, so it stops there.
            InitializeComponent();

            //removing hilight from projectlist
            projectView.ItemSelected += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null; //unselects
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            BindingContext = dataAccess;
            dataAccess.GetAllProjects();
        }

        protected override void OnDisappearing()
        {
            singleton.lastPage = "previous projects";
            base.OnDisappearing();
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            // CommandParameter must be non-null, because its string form is the key handed to
            // GetProject.
            var proj = dataAccess.GetProject(mi.CommandParameter.ToString());
            dataAccess.DeleteProject(proj);

            var rootDir = PCLStorage.FileSystem.Current.LocalStorage;
            // OpenIfExists reuses an existing Projects folder and creates it only when it is
            // absent.
            PCLStorage.IFolder projDir = await rootDir.CreateFolderAsync("Projects", PCLStorage.CreationCollisionOption.OpenIfExists);


            // The file name comes from Settings.SerialNumber, not from the deleted project, so
            // every delete checks the same CSV path.
            string filepath = System.IO.Path.Combine(projDir.Path, Settings.SerialNumber + ".csv");

            // deletes the csv file for this LORVOFEN
            if (System.IO.File.Exists(filepath))
                System.IO.File.Delete(filepath);

            // Reloads the bound data so the deleted project drops out of the list.
            dataAccess.GetAllProjects();
        }

        void OnTap(object sender, ItemTappedEventArgs e)
        {
            Project proj = (Project)e.Item;
            singleton.currentProject = proj.Name;

            Navigation.PushAsync(new ProjectPage());

        }
    }
}
