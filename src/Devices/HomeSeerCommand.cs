/*
 * Carries one request to the server, either a value for a feature ref or the id of an event to
 * run.
 */
namespace SOLNOTEC.Devices
{
    /// <summary>A value for a feature, or an event to run.</summary>
    public class HomeSeerCommand
    {
        #region Fields

        private string _featureRef;
        private double _value;
        private string _eventId;

        #endregion

        #region Properties

        public string featureRef { get { return _featureRef; } set { _featureRef = value; } }

        public double value { get { return _value; } set { _value = value; } }

        public string eventId { get { return _eventId; } set { _eventId = value; } }

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            // A set eventId marks an event command, so the ref and value are left out of its text.
            if (eventId == null)
                return string.Format("HomeSeerCommand(ref {0}, value {1})", featureRef, value);
            return "HomeSeerCommand event " + eventId;
        }
    }
}
