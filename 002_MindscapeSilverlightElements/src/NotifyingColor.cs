/*
 * A colour whose four channels can each be bound on their own, as the ColorPicker's channel
 * editors do. SetFromColor stores all four channels before it raises any notification, so a
 * listener that rebuilds the colour on each notification never sees a half-changed one.
 */
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    public class NotifyingColor : ViewModelBase
    {
        private byte _alpha;
        private byte _red;
        private byte _green;
        private byte _blue;

        public byte Alpha
        {
            get { return _alpha; }
            set { Set(ref _alpha, value, "Alpha"); }
        }

        public byte Red
        {
            get { return _red; }
            set { Set(ref _red, value, "Red"); }
        }

        public byte Green
        {
            get { return _green; }
            set { Set(ref _green, value, "Green"); }
        }

        public byte Blue
        {
            get { return _blue; }
            set { Set(ref _blue, value, "Blue"); }
        }

        public void SetFromColor(Color color)
        {
            _alpha = color.A;
            _red = color.R;
            _green = color.G;
            _blue = color.B;
            OnPropertyChanged("Alpha");
            OnPropertyChanged("Red");
            OnPropertyChanged("Green");
            OnPropertyChanged("Blue");
        }

        public Color ToColor()
        {
            return Color.FromArgb(_alpha, _red, _green, _blue);
        }
    }
}
