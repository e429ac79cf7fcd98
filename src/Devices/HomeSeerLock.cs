/*
 * Exposes one feature as a lock. The constructor stores the owner and feature, runs the shared
 * setup, reads the current state once through update, and only then flags the device initialized.
 * update takes the locked state from the feature's status text, and falls back to comparing the
 * feature value with the value of control 18. setLock and setUnlock send the values of controls 18
 * and 19 through the owner, and the open and close requests map onto unlock and lock.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public class HomeSeerLock
        :
        SOLNOTECLockDevice,    /* to build on SOLNOTEC driver */
        IHomeSeerDevice     /* to provide device access */
        {
			/* private members for passed data */
			private SOLNOTECHomeSeer _owner;
			private HomeSeerFeature _main;
			private List<HomeSeerFeature> _features;
            /* constructors */
            public HomeSeerLock(SOLNOTECHomeSeer owner, HomeSeerFeature feature, string name)
            {
				// The feature list holds only this single feature, which is also Main.
				Owner = owner; Main = feature; Features = new List<HomeSeerFeature> { feature };
				// Only settled locked or unlocked states are reported, never a moving one.
				hasTransition = false;
				/* establish and update common members */
                HomeSeerDevice.establish(this, owner, feature, name);
				update();
				/* declare complete */
				isInitialized = true;
            }

			/* properties for values passed into instance */
			public string DeviceId => ID;
			public SOLNOTECHomeSeer Owner 
			{
				get => _owner; 
				private set => _owner = value; 
			}
			public HomeSeerFeature Main
			{
				get => _main; 
				private set => _main = value;
			}
			public List<HomeSeerFeature> Features
            {
				get => _features;
				private set => _features = value;
			}
			public SOLNOTECBaseDevice Device
            {
				get => this;
            }
			public override string ToString() => $"Device #{ID}: {Name}, isOn: {isOn}, isValue: {Main.Value}, Status: {Main.Status}, isAvailable: {isAvailable}";
			/* update instance data from connected device */
			public void update()
            {
                onConsole?.Invoke($@"HomeSeer Lock::update for #{ID}");
                try
                {
					/* refresh availability */
					HomeSeerDevice.available(this, Owner);
					/* retrieve the control state text */
					var status = (Main.Status ?? string.Empty).ToLowerInvariant();
					/* retrieve the declared locked state */
					var lockControl = Main.control(HomeSeerUse.DoorLock);      /* declared locked state */
					// The unlocked text test must run first, because "unlocked" also contains
					// "locked": "Unlocked" gives false and "Locked" gives true. When neither word
					// appears and control 18 is missing, isOn and state keep their previous
					// values.
					bool isLocked;
					/* test for unlocked state text */
					if (status.Contains("unlocked")) isLocked = false;  /* opened */
					/* test for locked state text */
					else if (status.Contains("locked")) isLocked = true;   /* closed */
					/* locked state control available */
					else if (lockControl != null) isLocked = Main.Value == lockControl.Value;
                    else return;                                            /* no state available */
					/* assign local property */
					isOn = isLocked;
					// A locked lock is reported as closed and an unlocked one as open.
					state = isLocked ? SOLNOTECMoveState.cMoveStateClosed : SOLNOTECMoveState.cMoveStateOpen;
                }
                catch (Exception ex)
                {
                    // Failures are reported through onException and not rethrown, so any value set
                    // before the failure stays.
                    onException?.Invoke($"HomeSeer Lock::update for #{ID}", ex);
                }
            }
            /* declared locked state control */
            public override void setLock()
            {
                onConsole?.Invoke($@"HomeSeer Lock::setLock for #{ID}");
                // Without a control 18 the request sends nothing.
                var lockControl = Main.control(HomeSeerUse.DoorLock);
                if (lockControl != null) Owner.command(this, Main, lockControl.Value);					
            }
            /* declared unlocked state control */
            public override void setUnlock()
            {
                onConsole?.Invoke($@"HomeSeer Lock::setUnlock for #{ID}");
                // Without a control 19 the request sends nothing.
                var unlockControl = Main.control(HomeSeerUse.DoorUnLock);
                if (unlockControl != null) Owner.command(this, Main, unlockControl.Value);
            }
            /* approximation to locked state from being open */
            public override void setClose() => setLock();
			/* approximation to unlocked state from being closed */
			public override void setOpen() => setUnlock();
        }
}
