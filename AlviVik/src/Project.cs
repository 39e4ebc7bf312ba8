/*
 * Project.cs
 * 
 * The Project class stores the details of a project and the Specimens under it.
 *
 */

using System;
using System.Collections.Generic;
using System.ComponentModel;

using SQLite;
using SQLiteNetExtensions;
using SQLiteNetExtensions.Attributes;
using Xamarin.Forms;

namespace AlviVik
{
    /// <summary>
    /// Maps to the SQLite table "Projects". Each setter raises PropertyChanged, even when the new
    /// value equals the old one, so bound views refresh on every assignment.
    /// </summary>
    [Table("Projects")]
    public class Project : INotifyPropertyChanged
    {
        private string _name; //The unique name of the Project.
        private DateTime _createdDate; //The date when this project was created.
        private string _boringNo; //An number given to the project.
        private string _description; //A user provided description of the project.
        private string _jobNo; // A job number associated with the project.
        private string _location; // A location indicator.
        private string _orientation;
        private string _waterContent;

        private bool _unitSystem;
        private bool _ultWasEnabled;

        #region Properties

        /// <summary>
        /// Name is the primary key, so the table cannot hold two rows with the same name. Changing
        /// Name on a stored project gives it a different key.
        /// </summary>
        [PrimaryKey, NotNull]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // Each setter passes its property name as a literal string, so renaming a property
                // means changing that string too, or bindings stop updating.
                OnPropertyChanged("Name");
            }
        }
        
        [NotNull]
        public DateTime CreatedDate
        {
            get { return _createdDate; }
            set {
                _createdDate = value;
                OnPropertyChanged("CreatedDate");
            }
        }
        
        public string BoringNo
        {
            get { return _boringNo; }
            set {
                _boringNo = value;
                OnPropertyChanged("BoringNo");
            }
        }
        
        public string Description
        {
            get { return _description; }
            set {
                _description = value;
                OnPropertyChanged("Description");
            }
        }
        
        public string JobNo
        {
            get { return _jobNo; }
            set {
                _jobNo = value;
                OnPropertyChanged("JobNo");
            }
        }

        public string Location
        {
            get { return _location; }
            set {
                _location = value;
                OnPropertyChanged("Location");
            }
        }

        public string Orientation
        {
            get { return _orientation; }
            set {
                _orientation = value;
                OnPropertyChanged("Orientation");
            }
        }

        public string WaterContent
        {
            get { return _waterContent; }
            set {
                _waterContent = value;
                OnPropertyChanged("WaterContent");
            }
        }

        public bool UnitSystem
        {
            get { return _unitSystem; }
            set {
                _unitSystem = value;
                OnPropertyChanged("UnitSystem");
            }
        }

        public bool UltWasEnabled
        {
            get { return _ultWasEnabled; }
            set {
                _ultWasEnabled = value;
                OnPropertyChanged("UltWasEnabled");
            }
        }

        /// <summary>
        /// With SQLiteNetExtensions, CascadeOperation.All makes the WithChildren read, insert and
        /// delete calls also load, store and remove this project's Specimens. Plain SQLite-net
        /// calls skip this property because relationship attributes mark it as ignored.
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<Specimen> Specimens
        {
            // Returns null until a list is assigned, since _specimens has no initializer.
            get { return _specimens; }
            set {
                _specimens = value;
                OnPropertyChanged("Specimens");
            }
        }
        #endregion

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, and nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Backing field for Specimens. It is declared after the event but is used like the fields
        /// above.
        /// </summary>
        private List<Specimen> _specimens; //All the Specimens that exist under this Project.
    }
}
