/*
 * Exposes one feature as an on/off relay or, when flagged, a valve. The constructor stores the
 * feature, runs the shared setup, and picks a momentary or on/off category from the feature's and
 * device's names. It then reads the state once through update before marking itself initialized.
 * The relay is on whenever the feature value differs from the off control's value (control 2), or
 * from zero when there is none. setClose sends the on control's value and setOpen sends the off
 * control's value or zero; for valves, controls named open or close stand in when the numbered
 * controls are missing.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class HomeSeerRelay
        :
        SOLNOTECRelayDevice,   /* to build on SOLNOTEC driver */
        IHomeSeerDevice     /* to provide device access */
        {
			/* private members for passed data */
			private SOLNOTECHomeSeer _owner;
			private HomeSeerFeature _main;
			private System.Collections.Generic.List<HomeSeerFeature> _features;
			private SOLNOTECSwitchCat _category;
			private bool _isValve;
			/* constructors */
			public HomeSeerRelay(SOLNOTECHomeSeer owner, HomeSeerFeature feature, string name, bool valve = false)
            {
				Owner = owner; Features = new System.Collections.Generic.List<HomeSeerFeature> { feature }; Main = feature;
				isValve = valve;        /* save device class */
				// Only settled open or closed states are reported, never a moving one.
				hasTransition = false;  /* only generates open or closed states */
				/* establish and update common members */
                HomeSeerDevice.establish(this, owner, feature, name);
				// Momentary when the feature carries one of the status names or the lower-cased
				// device name contains cStatus; otherwise on/off.
				Category = (feature.named(HomeSeerFeature.cStatus, HomeSeerFeature.cMomentary, HomeSeerFeature.cPushButton) || name.ToLowerInvariant().Contains(HomeSeerFeature.cStatus)) ? SOLNOTECSwitchCat.cSwitchCatMomentary : SOLNOTECSwitchCat.cSwitchCatOnOff;
				// Runs after isValve is set, since onState reads it through offControl.
				update();
				/* declare complete */
				isInitialized = true;
            }
			/* properties for values passed into instance */
			public string DeviceId => ID;
            public SOLNOTECHomeSeer Owner                          /* reference to HomeSeer platform hosting device */
            {
                get => _owner;
                private set => _owner = value;
            }
            public HomeSeerFeature Main                          /* usage-driver determines by function */
            {
                get => _main;
                private set => _main = value;
            }
            public System.Collections.Generic.List<HomeSeerFeature> Features               /* all associated device features */
            {
                get => _features;
                private set => _features = value;
            }
            public SOLNOTECBaseDevice Device                    /* reference to SOLNOTEC Device object */
            {
                get => this;
            }
			public SOLNOTECSwitchCat Category
            {
				get => _category;
				private set => _category = value;
            }
			public bool isValve
            {
				get => _isValve;
				private set => _isValve = value;
            }
			public override string ToString() => $"{this.GetType().Name} Device #{ID}: {Name}, isOn: {isOn}, isValue: {Main.Value}, Status: {Main.Status}, isAvailable: {isAvailable}";
			/* update instance data from connected device */
			public virtual void update()
            {
                onConsole?.Invoke($@"{this.GetType().Name}::update for #{ID}");
                try
                {   
					/* refresh availability */
					HomeSeerDevice.available(this, Owner);
					// onState is virtual. In this class it never returns null, but an override
					// that does leaves isOn and state unchanged.
					var open = onState();
                    if (!open.HasValue) return;
					/* assign local property */
                    isOn = open.Value;
					// An on relay is reported closed and an off relay open.
					state = isOn ? SOLNOTECMoveState.cMoveStateClosed : SOLNOTECMoveState.cMoveStateOpen;
                }
                catch (Exception ex)
                {
                    // Errors are reported and not rethrown.
                    onException?.Invoke($"{this.GetType().Name}::update for #{ID}", ex);
                }
			}
			/* seperate open state calculation - viariable to value exclusion on binary feature */
			protected virtual bool? onState()
            {
				var off = offControl();
				// For example, with an off control of value 0 and a feature value of 255, the
				// relay is on. With no off control, any nonzero value counts as on.
				return Main.Value != (off != null ? off.Value : 0);
			}
			/* offered close-state controls - open-state controls */
			private HomeSeerControl onControl()
            {
				/* acquires the native-claimed control */
				var on = Main.control(HomeSeerUse.On);
				/* if not available */
				if (on == null)
                {
					/* acquires the alternative-claimed control */
					on = Main.control(HomeSeerUse.OnAlternate);					
					/* if not available */
					if (on == null)
                    {
						/* if not representing a valve then the device does not operation as expected */
						if (!isValve) return null;
						/* get the first ammong controls claiming close */
						on = Main.Controls.FirstOrDefault(control => control.label(HomeSeerFeature.cOpen));
                    }
                }
				// Tries control 1, then control 4, then, for valves only, the first control named
				// cOpen; a non-valve without 1 or 4 gets null.
				return on;
			}				
			/* offered open-state controls - close-state controls */
			private HomeSeerControl offControl()
			{
				/* acquires the native-claimed control */
				var off = Main.control(HomeSeerUse.Off);
				/* if not available */
				if (off == null)
				{
					/* if not representing a valve then the device does not operation as expected */
					if (!isValve) return null;
					/* get the first ammong controls claiming open */
					off = Main.Controls.FirstOrDefault(control => control.label(HomeSeerFeature.cClose));
				}
				// Control 2, or else for valves the first control named cClose; otherwise null.
				return off;
			}
			/* approximation to off state using control declared as off - control declared as on */
			public override void setClose()
            {
				onConsole?.Invoke($@"{this.GetType().Name}::setClose for #{ID} where isReadOnly is {isReadOnly}");
				/* close not supported on read only */
				if (isReadOnly) return;
				// Read-only devices send nothing, and a missing on control also sends nothing.
				var control = onControl();
				if (control != null) Owner.command(this, Main, control.Value);
			}
			/* approximation to on state using control declared as on - control declared as off */
			public override void setOpen()
			{
				onConsole?.Invoke($@"{this.GetType().Name}::setOpen for #{ID} where isReadOnly is {isReadOnly}");
				/* open not supported on read only */
				if (isReadOnly) return;
				var off = offControl();
				// This always sends a command, falling back to 0.0 when there is no off control,
				// which matches the zero that onState treats as off.
				Owner.command(this, Main, off != null ? off.Value : 0.0);
			}
    }
}
