using Acr.UserDialogs;

namespace AlviVik.ViewModels
{
    /// <summary>
    /// The main screen's binding context.
    /// </summary>
    public class ProgressViewModel : AbstractViewModel
    {
        public ProgressViewModel(IUserDialogs dialogs) : base(dialogs)
        {
        }
    }
}
