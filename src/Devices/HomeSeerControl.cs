/*
 * Reads one control entry of a feature's JSON into a label, a use code, and either a single value
 * or a start-end range. Features hold these in their Controls list, and the devices pick them by
 * use code or by words in the label to choose the value a command sends.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>A control a feature offers, a single value or a range.</summary>
    public class HomeSeerControl
    {
        #region Fields

        private string _label = string.Empty;
        private int _use;
        private double _value;
        private bool _isRange;
        private double _rangeStart;
        private double _rangeEnd;

        #endregion

        #region Properties

        public string Label { get { return _label; } private set { _label = value; } }

        public int Use { get { return _use; } private set { _use = value; } }

        public double Value { get { return _value; } private set { _value = value; } }

        public bool isRange { get { return _isRange; } private set { _isRange = value; } }

        public double RangeStart { get { return _rangeStart; } private set { _rangeStart = value; } }

        public double RangeEnd { get { return _rangeEnd; } private set { _rangeEnd = value; } }

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            if (!isRange)
                return string.Format("HomeSeerControl(label \"{0}\", use {1}, value {2})", Label, Use, Value);
            return string.Format("HomeSeerControl(label \"{0}\", use {1}, range {2}-{3})", Label, Use, RangeStart, RangeEnd);
        }

        /// <summary>A control from its JSON object.</summary>
        public static HomeSeerControl parse(JObject o)
        {
            if (o == null)
                return null;

            HomeSeerControl control = new HomeSeerControl();
            control.Label = HomeSeerFeature.text(o["label"]);
            // A missing or non-numeric use or value reads as 0, since number gives null and
            // GetValueOrDefault turns that into 0.
            control.Use = (int)HomeSeerFeature.number(o["use"]).GetValueOrDefault();
            control.Value = HomeSeerFeature.number(o["value"]).GetValueOrDefault();

            JObject range = o["range"] as JObject;
            // Only a range object turns the control into a range, and a range missing its start or
            // end reads that bound as 0.
            if (range != null)
            {
                control.isRange = true;
                control.RangeStart = HomeSeerFeature.number(range["start"]).GetValueOrDefault();
                control.RangeEnd = HomeSeerFeature.number(range["end"]).GetValueOrDefault();
            }
            return control;
        }

        /// <summary>A control without a label is not shown.</summary>
        public bool isVisible { get { return Label != string.Empty; } }

        /// <summary>A setpoint control sets a reading rather than switching the feature.</summary>
        public static bool isReadingControl(HomeSeerControl c)
        {
            return c.Use == HomeSeerUse.HeatSetPoint || c.Use == HomeSeerUse.CoolSetPoint;
        }

        /// <summary>A control that opens or closes by its label alone, without an on or off code.</summary>
        public static bool isInvertedDoorControl(HomeSeerControl c)
        {
            return c.Use == 0 && c.label(HomeSeerFeature.cOpen, HomeSeerFeature.cClose);
        }

        /// <summary>Whether the label holds any of the words.</summary>
        public bool label(params string[] words)
        {
            // Matching is a lowercase substring test, so the words must be given in lowercase; for
            // example "open" also matches a label of "Opening".
            string lower = Label.ToLowerInvariant();
            return words.Any(word => lower.Contains(word));
        }
    }
}
