/*
 * Base view model that keeps the dialog service passed to its constructor and shows messages
 * through it in Result. It raises PropertyChanged with the calling member's name when no name is
 * given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Acr.UserDialogs;


namespace AlviVik.ViewModels
{
    public abstract class AbstractViewModel : INotifyPropertyChanged
    {
        protected AbstractViewModel(IUserDialogs dialogs)
        {
            this.Dialogs = dialogs;
        }


        protected IUserDialogs Dialogs { get; }


        protected virtual void Result(string msg)
        {
            this.Dialogs.Alert(msg);
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Nothing is raised when no handler is attached.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
