/*
 * Finds the container an ItemsControl prepared for an item, by item or by index. Containers are
 * registered as they are prepared and forgotten when their items leave Items.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
    internal class ItemContainerHelper
    {
        private readonly ItemsControl _itemsControl;
        private readonly Dictionary<object, DependencyObject> _containers = new Dictionary<object, DependencyObject>();

        internal ItemContainerHelper(ItemsControl itemsControl)
        {
            _itemsControl = itemsControl;
        }

        internal void RegisterContainer(DependencyObject container, object item)
        {
            _containers[item] = container;
        }

        /// <summary>
        /// Throws KeyNotFoundException when no container was registered for the item.
        /// </summary>
        internal DependencyObject ContainerFromItem(object item)
        {
            return _containers[item];
        }

        /// <summary>
        /// Returns null when the index is out of range or its item has no container yet.
        /// </summary>
        internal DependencyObject ContainerFromIndex(int index)
        {
            DependencyObject container = null;
            if (index >= 0 && index < _itemsControl.Items.Count)
            {
                _containers.TryGetValue(_itemsControl.Items[index], out container);
            }
            return container;
        }

        internal void OnItemsControlItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                _containers.Clear();
            }
            else if (e.Action != NotifyCollectionChangedAction.Move && e.OldItems != null)
            {
                foreach (object item in e.OldItems)
                {
                    _containers.Remove(item);
                }
            }
        }
    }
}
