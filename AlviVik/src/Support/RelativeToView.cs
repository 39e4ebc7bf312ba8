using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviVik.Support
{
    /// <summary>
    /// Markup extension giving a RelativeLayout constraint from the view named ElementName: its
    /// start plus its extent times Factor, plus Constant.
    /// </summary>
    public abstract class RelativeToView : IMarkupExtension<Constraint>
    {
        public string ElementName { get; set; }
        public double Factor { get; set; }
        public double Constant { get; set; }

        public Constraint ProvideValue(IServiceProvider serviceProvider)
        {
            var refs = (IReferenceProvider)serviceProvider.GetService(typeof(IReferenceProvider));
            var element = (View)refs.FindByName(ElementName);
            return Constraint.RelativeToView(element, (parent, view) => DetermineStart(view) + DetermineExtent(view) * Factor + Constant);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

        protected abstract double DetermineStart(VisualElement view);

        protected abstract double DetermineExtent(VisualElement view);
    }
}
