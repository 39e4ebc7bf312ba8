/*
 * Pairs a display text with the command bound to it.
 */
using System;
using System.Windows.Input;


namespace AlviVik.ViewModels
{
    public class CommandViewModel
    {
        public String Text { get; set; }
        public ICommand Command { get; set; }
    }
}
