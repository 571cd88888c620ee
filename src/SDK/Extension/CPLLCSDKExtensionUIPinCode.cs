/*
 * A PIN lock on a device entity. With a code configured the entity starts locked; the right code
 * entered through the action unlocks it until relockSeconds pass with no use (each use extends
 * the time), and then it locks again. hasPinCode tells whether the lock is in force now.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUIBase
    {
        public Action onPinLocked;
        public Action onPinUnLocked;

        /// <summary>How long an unlock lasts with no use, in seconds.</summary>
        public double relockSeconds = 60;

        private readonly SOLNOTECBaseDevice device;
        private readonly CPLLCSDKDeviceSettings settings;
        private readonly object gate = new object();
        private string code = string.Empty;
        private long digits;
        private bool locked = true;
        private SOLNOTECTimer relock;
        private SOLNOTECChangeEvent changeEvent;

        public const string PropertyKey = "PinLocked";
        public const string ActionKey = "PinCode";
        public const string LockedEvent = "PinLocked";
        public const string UnlockedEvent = "PinUnlocked";

        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order) : base(owner, "PinCode", order)
        {
            this.device = device;
            this.settings = settings;
        }

        /// <summary>True while a code is configured and the lock is on.</summary>
        public bool hasPinCode
        {
            get { lock (gate) return code.Length > 0 && locked; }
        }

        public override void establishAttributes()
        {
            if (settings.promptPin) owner.io.addPinCode(false);
        }

        /// <summary>A new code locks the entity again.</summary>
        public override void retrieveAttributes()
        {
            lock (gate)
            {
                code = (owner.io.getString(CPLLCIO.cPin_Code) ?? string.Empty).Trim();
                digits = owner.io.getLong(CPLLCIO.cSecurityMask);
                locked = true;
                relock?.Dispose();
                relock = null;
            }
            publish(PropertyKey, hasPinCode);
        }

        public override void establishProperties()
        {
            establish(PropertyKey, hasPinCode);
        }

        public override void establishActions()
        {
            SOLNOTECAction.WithParameter(owner, ActionKey, "code").onExecuted = (args, data) =>
            {
                enter(argument(data, "code", out string value) ? value : args);
            };
        }

        public override void establishEvents()
        {
            SOLNOTECEvent.Remove(owner, LockedEvent);
            SOLNOTECEvent.Remove(owner, UnlockedEvent);
            changeEvent = null;
            if (!settings.hasEvents) return;
            changeEvent = new SOLNOTECChangeEvent(owner, LockedEvent, "PIN Locked", UnlockedEvent, "PIN Unlocked") { onConsole = onConsole, onException = onException };
        }

        public override void initializeUI()
        {
            updateUI();
        }

        public void updateUI(bool visible = true, bool enabled = true)
        {
            publish(PropertyKey, hasPinCode);
        }

        public override string createUI(int indent)
        {
            lock (gate)
            {
                if (code.Length == 0) return string.Empty;
                return CPLLCSDKUIX.pad(indent) + string.Format("<input type=\"password\" inputmode=\"numeric\" data-digits=\"{0}\" data-property=\"{1}\" data-action=\"{2}\"/>\n", digits, PropertyKey, ActionKey);
            }
        }

        /// <summary>The right code unlocks; a wrong one leaves the lock as it is.</summary>
        public bool enter(string attempt)
        {
            lock (gate)
            {
                if (code.Length == 0 || (attempt ?? string.Empty).Trim() != code) return false;
                locked = false;
                restart();
            }
            onConsole?.Invoke("PinCode " + device?.Name + ": unlocked");
            changed(false);
            onPinUnLocked?.Invoke();
            return true;
        }

        /// <summary>Locks at once.</summary>
        public void lockNow()
        {
            lock (gate)
            {
                relock?.Dispose();
                relock = null;
                if (locked) return;
                locked = true;
            }
            onConsole?.Invoke("PinCode " + device?.Name + ": locked");
            changed(true);
            onPinLocked?.Invoke();
        }

        /// <summary>Use of the entity while unlocked starts the relock time again.</summary>
        public void timerExtend()
        {
            lock (gate)
            {
                if (!locked && code.Length > 0) restart();
            }
        }

        private void restart()
        {
            relock?.Dispose();
            relock = new SOLNOTECTimer(lockNow, relockSeconds, false, false) { onException = onException };
        }

        private void changed(bool isLocked)
        {
            publish(PropertyKey, isLocked);
            changeEvent?.Update(isLocked);
        }

        public override void Dispose()
        {
            lock (gate)
            {
                relock?.Dispose();
                relock = null;
            }
        }
    }
}
