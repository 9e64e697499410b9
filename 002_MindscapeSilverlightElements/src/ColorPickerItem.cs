/*
 * One colour offered by a picker's palette. IsSelectedChanged is raised when the item becomes
 * selected: the pickers answer it by taking the item's colour and clearing the item selected
 * before, so a cleared item raises only PropertyChanged.
 */
using System;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    public class ColorPickerItem : ViewModelBase
    {
        private bool _isSelected;

        public ColorPickerItem(Color color, string name)
        {
            Color = color;
            Name = name;
        }

        public event EventHandler IsSelectedChanged;

        public Color Color { get; private set; }

        public string Name { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                Set(ref _isSelected, value, "IsSelected");
                EventHandler handler = IsSelectedChanged;
                if (value && handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
