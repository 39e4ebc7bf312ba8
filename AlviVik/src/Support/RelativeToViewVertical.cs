/*
 * Feeds the RelativeToView base a view's Y as its start and its Height as its extent.
 */
using Xamarin.Forms;

namespace AlviVik.Support
{
    public class RelativeToViewVertical : RelativeToView
    {
        protected override double DetermineExtent(VisualElement view)
        {
            return view.Height;
        }

        /// <summary>
        /// Y is the view's position within its parent.
        /// </summary>
        protected override double DetermineStart(VisualElement view)
        {
            return view.Y;
        }
    }
}
