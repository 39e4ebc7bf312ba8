/*
 * Defines one row of the Specimens table, which sqlite-net maps column by column from the public
 * properties. Every setter stores its value and then raises PropertyChanged with the property's
 * name. Views bound to a specimen therefore refresh whenever a field is set, even to the same
 * value. Rows are keyed by an auto-incremented Id and tied to their project through ProjectName.
 */
using System;
using SQLite;
using System.ComponentModel;
using SQLiteNetExtensions.Attributes;

namespace AlviVik
{
    /// <summary>
    /// Table class for the local database.Specimens. Contains every field needed for the specimen.
    /// Useful for creating table at first boot and saving specimens to the database.
    /// </summary>
    [Table("Specimens")]
    public class Specimen : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the properties below; sqlite-net reads and writes columns through the
        /// public properties, not these fields.
        /// </summary>
        private int _id;
        private int _specNo;
        private double _diameter;
        private double _width;
        private double _width2;
        private double _pkLoad;
        private double _is;
        private double _is50;
        private double _qu;
        private double _avgLoadRate;
        private double _pVelocity;
        private string _type;
        private string _projectName;

        /// <summary>
        /// SQLite assigns the Id on insert, so it stays 0 on a specimen that was never saved.
        /// SpecimensDataAccess uses that 0 to choose insert over update and to skip the database
        /// delete.
        /// </summary>
        [PrimaryKey, NotNull, AutoIncrement]
        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                // Each setter's string must match its property name exactly, or bound views
                // listening for that name will not refresh.
                OnPropertyChanged("Id");
            }
        }
        public int SpecNo
        {
            get { return _specNo; }
            set
            {
                _specNo = value;
                OnPropertyChanged("SpecNo");
            }
        }

        public double Diameter
        {
            get { return _diameter; }
            set
            {
                _diameter = value;
                OnPropertyChanged("Diameter");
            }
        }
        public double Width
        {
            get { return _width; }
            set
            {
                _width = value;
                OnPropertyChanged("Width");
            }
        }
        public double Width2
        {
            get { return _width2; }
            set
            {
                _width2 = value;
                OnPropertyChanged("Width2");
            }
        }
        public double PkLoad
        {
            get { return _pkLoad; }
            set
            {
                _pkLoad = value;
                OnPropertyChanged("PkLoad");
            }
        }
        public double Is
        {
            get { return _is; }
            set
            {
                _is = value;
                OnPropertyChanged("Is");
            }
        }
        public double Is50
        {
            get { return _is50; }
            set
            {
                _is50 = value;
                OnPropertyChanged("Is50");
            }
        }
        public double Qu
        {
            get { return _qu; }
            set
            {
                _qu = value;
                OnPropertyChanged("Qu");
            }
        }
        public double AvgLoadRate
        {
            get { return _avgLoadRate; }
            set
            {
                _avgLoadRate = value;
                OnPropertyChanged("AvgLoadRate");
            }
        }
        public double PVelocity
        {
            get { return _pVelocity; }
            set
            {
                _pVelocity = value;
                OnPropertyChanged("PVelocity");
            }
        }
        public string Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }
        /// <summary>
        /// Holds the name of the owning Project, which SQLiteNetExtensions uses as the foreign key
        /// when a project is read or updated with its children. A specimen with a different or null
        /// name is not loaded with that project.
        /// </summary>
        [ForeignKey(typeof(Project))]
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                _projectName = value;
                OnPropertyChanged("ProjectName");
            }
        }


        /// <summary>
        /// Creates the event for when the observable collection is updated.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Hundles any updated to the data in the table.
        /// </summary>
        /// <param name="propertyName">
        /// Param is the name of the property that is being changed.
        /// </param>
        void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising the event when nothing has subscribed, for
            // example while rows are being read from the database.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// sqlite-net creates each row it reads through this parameterless constructor and then
        /// fills in the properties.
        /// </summary>
        public Specimen()
        { }
    }

}
