/*
 * Feeds the RelativeToView base a view's X as its start and its Width as its extent.
 */
using Xamarin.Forms;

namespace AlviVik.Support
{
    public class RelativeToViewHorizontal : RelativeToView
    {
        protected override double DetermineExtent(VisualElement view)
        {
            return view.Width;
        }

        /// <summary>
        /// X is the view's position within its parent.
        /// </summary>
        protected override double DetermineStart(VisualElement view)
        {
            return view.X;
        }
    }
}
