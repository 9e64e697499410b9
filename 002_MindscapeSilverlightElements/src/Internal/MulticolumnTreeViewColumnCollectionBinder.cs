/*
 * Holds a GridViewColumnCollection in a change-notifying Value property and binds dependency
 * properties on other elements to it, so that replacing Value updates every bound target.
 * SetBinding builds a Binding on the path "Value" with this object as its source. A null mode
 * leaves the Binding's own default mode in place.
 */
using System.Windows.Data;
using System.Windows;
using System.ComponentModel;

namespace Mindscape.SilverlightElements.Internal
{
     public class MulticolumnTreeViewColumnCollectionBinder : INotifyPropertyChanged
     {
         private GridViewColumnCollection _value;

         internal MulticolumnTreeViewColumnCollectionBinder() { }

         internal void SetBinding(FrameworkElement target, DependencyProperty dp)
         {
             SetBinding(target, dp, null);
         }

         internal void SetBinding(FrameworkElement target, DependencyProperty dp, BindingMode? mode)
         {
             Binding binding = new Binding("Value");
             binding.Source = this;
             if (mode != null) 
             {
                 binding.Mode = mode.Value;
             }
             target.SetBinding(dp, binding);
        }

         public GridViewColumnCollection Value
         {
           get { return _value; }
           // PropertyChanged is raised on every assignment, even for the same collection, so bound
           // targets re-read Value each time.
           set { _value = value; OnPropertyChanged("Value"); }
         }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }        
     }    
}
