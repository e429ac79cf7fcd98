/*
 * Gathers the integer command codes for device control as constants: switching and dimming, media
 * transport, thermostat setpoints and modes, locks, fans, colour, motion and contact states,
 * muting, track skipping and volume. Other code compares against or sends these numbers.
 */
namespace SOLNOTEC.Devices
{
    public static class HomeSeerUse
    {
        /// <summary>
        /// These are const, so each value is copied into the code that uses it at compile time;
        /// changing a number means rebuilding that code too.
        /// </summary>
        public const int On = 1;
        public const int Off = 2;
        public const int Dim = 3;
        public const int OnAlternate = 4;
        public const int Play = 5;
        public const int Pause = 6;
        public const int Stop = 7;
        public const int Forward = 8;
        public const int Rewind = 9;
        /// <summary>
        /// No constant takes 10 or 11, so the numbering jumps from Rewind (9) to HeatSetPoint (12).
        /// </summary>
        public const int HeatSetPoint = 12;
        public const int CoolSetPoint = 13;
        public const int ModeOff = 14;
        public const int ModeHeat = 15;
        public const int ModeCool = 16;
        public const int ModeAuto = 17;
        public const int DoorLock = 18;
        public const int DoorUnLock = 19;
        public const int FanAuto = 20;
        public const int FanOn = 21;
        public const int ColorControl = 22;
        public const int DimFan = 23;
        public const int MotionActive = 24;
        public const int MotionInactive = 25;
        public const int ContactActive = 26;
        public const int ContactInactive = 27;
        public const int Mute = 28;
        public const int UnMute = 29;
        public const int MuteToggle = 30;
        public const int Next = 31;
        public const int Previous = 32;
        public const int Volume = 33;
    }
}
