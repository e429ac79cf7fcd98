/*
 * Decides whether a module's logging is on by combining four sources: the atStart setting, an
 * optional alsoOn condition and two debug flag files. One flag file is named after the assembly
 * and one is shared by all. Start reads the driver version, starts both flag watchers and, when
 * alsoOn is set, a polling timer. Every change feeds into onChangedByFlag, which recomputes the
 * state under mLock and reports changes through onChanged. Dispose marks the switch disposed first
 * so that late callbacks return early, then stops the watchers, timer and logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /*
        This class implements a switch for a module's logging and console messages. It also allows to clean up after
        the module and its pollings and timers.
    */
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public Func<bool> alsoOn;
        private SOLNOTECLogger mLogger = new SOLNOTECLogger();
        public SOLNOTECLogger Logger => mLogger;
        private bool mIsOn;
        public bool isOn => mIsOn;
        private Assembly mAssembly;
        /// <summary>
        /// Holds the idle marker until Start reads the assembly's version, and falls back to it
        /// when none is found.
        /// </summary>
        private string mDriverVersion = SOLNOTECControl.cIdle;
        public string driverVersion => mDriverVersion;
        private string mModule;
        private bool mAtStart;
        private SOLNOTECFileFlag mAtFlagForAll;
        private SOLNOTECFileFlag mAtFlagForSku;
        private SOLNOTECPolling mTimerForChange;
        /// <summary>
        /// Last result of alsoOn; onChangedByFlag reads only this stored value.
        /// </summary>
        private bool mMeets = false;
        private bool mIsDisposed = false;
        private object mLock = new object();
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            mAssembly = assembly;
            mModule = module;
            mAtStart = atStart;
            setOn(atStart);
            if (isOn)
            {
                startLogger();
            }
        }
        private void setOn(bool value)
        {
            mIsOn = value;
        }
        private void setVersion(string value)
        {
            mDriverVersion = value;
        }
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose()");
            mIsDisposed = true;
            mTimerForChange?.Dispose();
            mAtFlagForSku?.Dispose();
            mAtFlagForAll?.Dispose();
            Logger?.Stop();
        }
        public void Start()
        {
            var key = mAssembly.GetName().Name;
            setVersion(SOLNOTECLicenseFiles.driverVersion(mAssembly));
            if (driverVersion == string.Empty)
            {
                setVersion(SOLNOTECControl.cIdle);
            }
            onConsole?.Invoke($"SOLNOTECDebugSwitch.Start() checking debug flags for {key}");
            if (mAtStart)
            {
                CrestronConsole.PrintLine($"{mModule} [{driverVersion}] is logging to its console output. Use the Toolkit to change at run-time.");
            }
            mAtFlagForSku = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, key);
            mAtFlagForAll = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            var items = new SOLNOTECFileFlag[] { mAtFlagForSku, mAtFlagForAll };
            foreach (var item in items)
            {
                item.onException = onFlagException;
                item.onChanged = onChangedByFlag;
                item.Start();
            }
            if (alsoOn == null)
            {
                return;
            }
            // The polling timer exists only when there is a condition; the direct call after
            // Start(30) applies the condition without waiting for the first tick.
            mTimerForChange =  new SOLNOTECPolling();
            mTimerForChange.lowPriority = false;
            mTimerForChange.onException = onPollingException;
            mTimerForChange.onTimedout = onChangedByCondition;
            mTimerForChange.Start(30);
            onChangedByCondition();
        }
        private void onChangedByCondition()
        {
            if (mIsDisposed)
            {
                return;
            }
            var meets = false;
            try
            {
                // A condition that throws counts as false once the error is reported.
                meets = alsoOn?.Invoke() ?? false;
            }
            catch (Exception x)
            {
                onException?.Invoke($"SOLNOTECDebugSwitch.onChangedByCondition() ", x);
            }
            // Only a change of the condition leads to a recalculation, so polling an unchanged
            // condition never takes the lock.
            if (meets == mMeets)
            {
                return;
            }
            mMeets = meets;
            onChangedByFlag();
        }
        public void Log(string message)
        {
            Logger.Log(message);
        }
        private void onChangedByFlag()
        {
            onConsole?.Invoke($"SOLNOTECDebugSwitch.onChangedByFlag()");
            if (mIsDisposed)
            {
                return;
            }
            bool on;
            lock (mLock)
            {
                // Because atStart is part of the OR, it keeps logging on for good; otherwise the
                // condition or either flag file alone turns it on.
                on = mAtStart || mMeets || (mAtFlagForSku?.isSet ?? false) || (mAtFlagForAll?.isSet ?? false);
                if (on == mIsOn)
                {
                    return;
                }
                CrestronConsole.PrintLine($"{mModule} [{driverVersion}] is now {(on ? "LOGGING" : "IDLE")}");
                setOn(on);
                // Only the switch to on starts the logger; switching off just clears isOn.
                if (on)
                {
                    startLogger();
                }
            }
            // Invoked outside the lock, with the newly computed state.
            onChanged?.Invoke(on);
        }
        private void startLogger()
        {
            Logger.Start();
            // A display handler set elsewhere is kept; the console printer is installed only when
            // none exists.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = onDisplayMessage;
            }
        }
        private void onFlagException(string key, Exception x)
        {
            onException?.Invoke(key, x);
        }
        /// <summary>
        /// Adapter for the flag watchers' callback; it ignores its argument because the state is
        /// recomputed from all sources.
        /// </summary>
        private void onChangedByFlag(bool changed)
        {
            onChangedByFlag();
        }
        private void onPollingException(string key, Exception x)
        {
            onException?.Invoke(key, x);
        }
        private void onDisplayMessage(string message)
        {
            CrestronConsole.PrintLine($"{mModule}: {message}");
        }
    }
}
