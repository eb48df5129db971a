/*
 * Models one serializable filter rule: how elements are matched, through parameter, operator and
 * value, and the color and line style applied to matches. Every property setter goes through Set,
 * which stores the value and raises PropertyChanged only when the value actually differs. The R, G
 * and B setters also raise a change for the computed Brush, so a bound color swatch refreshes.
 * Create produces the default rule shape used by Defaults.Build, and Clone makes a detached copy.
 */
using System.Runtime.Serialization;
using System.Windows.Media;
using System.ComponentModel;

namespace MEPFilterManager
{
    /// <summary>
    /// Only the properties marked DataMember are serialized; Brush and the PropertyChanged event
    /// are not.
    /// </summary>
    [DataContract]
    public class FilterDef : INotifyPropertyChanged
    {
        private bool _enabled;
        private string _name;
        private string _parameter;
        private string _operator;
        private string _value;
        private string _valueInternal;
        private byte _r, _g, _b;
        private bool _colorLines, _solidFill;
        private int _lineWeight;
        private int _transparency;
        private string _linePattern;
        private bool _halftone;
        private bool _visible;

        /// <summary>
        /// Enabled, Visible, ColorLines and SolidFill come out as true only through Create; a plain
        /// new FilterDef leaves them false.
        /// </summary>
        [DataMember] public bool Enabled
        {
            get { return _enabled; }
            set { this.Set(ref _enabled, value, "Enabled"); }
        }

        [DataMember] public string Name
        {
            get { return _name; }
            set { this.Set(ref _name, value, "Name"); }
        }

        [DataMember] public string Parameter
        {
            get { return _parameter; }
            set { this.Set(ref _parameter, value, "Parameter"); }
        }

        [DataMember] public string Operator
        {
            get { return _operator; }
            set { this.Set(ref _operator, value, "Operator"); }
        }

        [DataMember] public string Value
        {
            get { return _value; }
            set { this.Set(ref _value, value, "Value"); }
        }

        /// <summary>
        /// Optional companion to Value; omitted from the serialized data when empty.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ValueInternal
        {
            get { return _valueInternal; }
            set { this.Set(ref _valueInternal, value, "ValueInternal"); }
        }

        [DataMember] public byte R
        {
            get { return _r; }
            // Brush is raised only when Set reports a change, so assigning the same byte again
            // fires no event at all.
            set { if (this.Set(ref _r, value, "R")) Raise("Brush"); }
        }

        [DataMember] public byte G
        {
            get { return _g; }
            set { if (this.Set(ref _g, value, "G")) Raise("Brush"); }
        }

        [DataMember] public byte B
        {
            get { return _b; }
            set { if (this.Set(ref _b, value, "B")) Raise("Brush"); }
        }

        [DataMember] public bool ColorLines
        {
            get { return _colorLines; }
            set { this.Set(ref _colorLines, value, "ColorLines"); }
        }

        [DataMember] public bool SolidFill
        {
            get { return _solidFill; }
            set { this.Set(ref _solidFill, value, "SolidFill"); }
        }

        /// <summary>
        /// LineWeight and Transparency are not set by Create, so they start at zero.
        /// </summary>
        [DataMember] public int LineWeight
        {
            get { return _lineWeight; }
            set { this.Set(ref _lineWeight, value, "LineWeight"); }
        }

        [DataMember] public int Transparency
        {
            get { return _transparency; }
            set { this.Set(ref _transparency, value, "Transparency"); }
        }

        [DataMember] public string LinePattern
        {
            get { return _linePattern; }
            set { this.Set(ref _linePattern, value, "LinePattern"); }
        }

        [DataMember] public bool Halftone
        {
            get { return _halftone; }
            set { this.Set(ref _halftone, value, "Halftone"); }
        }

        [DataMember] public bool Visible
        {
            get { return _visible; }
            set { this.Set(ref _visible, value, "Visible"); }
        }

        public Brush Brush
        {
            get
            {
                // A new brush is built on every read from the current bytes. Freeze makes it
                // immutable, which WPF requires before the brush can be shared across threads.
                var b = new SolidColorBrush(Color.FromRgb(R, G, B));
                b.Freeze();
                return b;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses EqualityComparer&lt;T&gt;.Default, so strings compare by value and a null-to-null
        /// assignment is ignored. The return value lets the caller raise further notifications only
        /// on a real change.
        /// </summary>
        private bool Set<T>(ref T field, T value, string property)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(property);
            return true;
        }

        private void Raise(string property)
        {
            // Copying the delegate first keeps a handler removed between the null check and the
            // call from causing a null dereference.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Each channel is assigned separately. SetColor(0, 0x70, 0xc0) on a rule whose R is
        /// already 0 raises G, Brush, B and Brush, four events in all.
        /// </summary>
        public void SetColor(byte r, byte g, byte b) { R = r; G = g; B = b; }

        public FilterDef Clone()
        {
            // MemberwiseClone also copies the event's delegate field, so without the next line the
            // copy would notify the original's subscribers.
            var c = (FilterDef)MemberwiseClone();
            c.PropertyChanged = null;
            return c;
        }

        /// <summary>
        /// Passes a null ValueInternal, which the serializer omits because EmitDefaultValue is
        /// false.
        /// </summary>
        public static FilterDef Create(string name, string parameter, string op, string value, byte r, byte g, byte b)
        {
            return Create(name, parameter, op, value, null, r, g, b);
        }

        public static FilterDef Create(string name, string parameter, string op, string value, string valueInternal, byte r, byte g, byte b)
        {
            return new FilterDef
            {
                Enabled = true, Name = name, Parameter = parameter, Operator = op,
                Value = value, ValueInternal = valueInternal,
                R = r, G = g, B = b,
                ColorLines = true, SolidFill = true, Visible = true,
                LinePattern = Defaults.NoPattern
            };
        }
    }
}
