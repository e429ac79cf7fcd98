/*
 * Lets a relay device act as an on/off light. The constructor copies the relay's identity and
 * polling settings once, sync copies its live name and state, and every light command is passed
 * straight to the relay.
 */
using SOLNOTEC.BaseClass;


namespace SOLNOTEC.SDK.Platform
{
    #region RELAY AS LIGHT
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        #region Fields / Properties
        private SOLNOTECRelayDevice _relay;

        /// <summary>
        /// Values are copied once; later changes on the relay appear here only after sync runs
        /// again.
        /// </summary>
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            setRelay(relay);

            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            // Never dimmable, so the light is only on or off.
            isDimmable = false;
            isInitialized = true;

            onConsole = relay.onConsole;

            sync();
        }

        public SOLNOTECRelayDevice Relay
        {
            get { return _relay; }
		}

        private void setRelay(SOLNOTECRelayDevice relay)
        {
            _relay = relay;
        }

        /// <summary>
        /// Refreshes the name, on-state and availability from the relay; sync runs once at the end
        /// of construction.
        /// </summary>
        public void sync()
        {
            onConsole?.Invoke($@"SOLNOTECRelayAsLight.sync({Relay.Name}) {Relay.isOn}");

            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            I = Relay.isOn ? 1 : 0;
        }
        #endregion

        public override void setOn()
        {
            onConsole?.Invoke(@"SOLNOTECRelayAsLight.setOn " + Name);

            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke(@"SOLNOTECRelayAsLight.setOff " + Name);

            Relay.setOff();
        }

        public override void setI()
        {
            onConsole?.Invoke($@"SOLNOTECRelayAsLight.setI {Name}  {I})");

            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }

        public override void pollingUpdate()
        {
            onConsole?.Invoke(@"SOLNOTECRelayAsLight.pollingUpdate " + Name);

            // Polling is done by the relay; the light's own state changes only when sync runs.
            Relay.pollingUpdate();
        }
    }
    #endregion
}
