using System;
using System.Collections.Generic;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.ViewModel
{
    /// <summary>
    /// Base of the view models. Bound pages listen to PropertyChanged, so changes that start on a
    /// core thread go through SafelyRaisePropertyChanged, which raises them on the UI thread.
    /// Cleanup drops the subscriptions made by RedirectBinding.
    /// </summary>
    public class ViewModelExtensions : INotifyPropertyChanged, ICleanup
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private List<KeyValuePair<INotifyPropertyChanged, PropertyChangedEventHandler>> m_Redirects =
            new List<KeyValuePair<INotifyPropertyChanged, PropertyChangedEventHandler>>();

        /// <summary>
        /// True while the page is shown by a designer rather than run on the phone.
        /// </summary>
        public bool IsInDesignMode
        {
            get { return DesignerProperties.IsInDesignTool; }
        }

        /// <summary>
        /// Raises the change on the calling thread.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the change on the UI thread: at once when already there, else queued to it.
        /// </summary>
        public void SafelyRaisePropertyChanged(string propertyName)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() => RaisePropertyChanged(propertyName));
        }

        /// <summary>
        /// Re-raises a change of sourceProperty on source as a change of targetProperty on this
        /// view model, on the UI thread.
        /// </summary>
        protected void RedirectBinding(INotifyPropertyChanged source, string sourceProperty, string targetProperty)
        {
            PropertyChangedEventHandler handler = (sender, e) =>
            {
                if (sourceProperty.Equals(e.PropertyName))
                    SafelyRaisePropertyChanged(targetProperty);
            };
            source.PropertyChanged += handler;
            m_Redirects.Add(new KeyValuePair<INotifyPropertyChanged, PropertyChangedEventHandler>(source, handler));
        }

        public virtual void Cleanup()
        {
            foreach (var redirect in m_Redirects)
            {
                redirect.Key.PropertyChanged -= redirect.Value;
            }
            m_Redirects.Clear();
        }
    }
}
