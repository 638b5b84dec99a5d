/*
 * Base for view models that raise PropertyChanged; when a property setter omits the name,
 * CallerMemberName supplies it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PRIBEREN.WPF.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
