/*
 * Base for view models, declaring the change event that WPF bindings listen to.
 */
using System.ComponentModel;

namespace Valdenex.ServeriSky.Client.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
