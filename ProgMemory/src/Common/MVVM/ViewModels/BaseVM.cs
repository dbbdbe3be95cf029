/*
 * Base for view models: notify raises PropertyChanged, by default for the calling property's name,
 * and the class carries an onClose callback and a needDebug flag for derived classes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Common.MVVM.ViewModels
{
    public abstract class BaseVM : INotifyPropertyChanged
    {
        public Action<BaseVM> onClose;

        public bool needDebug { get; set; } = false;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void notify([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
