using System;

namespace SOLNOTEC.SDK
{
    public static class SOLNOTECType
    {
        public const string SubZero = "SubZero";
        public const string SubZero_Description = "Refrigeration, wine, cooking and dishwashing appliances";
    }

    // What owns a button list: told when its selection changes.
    public interface ICPLLCOwner
    {
        void onUpdate();
    }
}

namespace SOLNOTEC.SDK.Definitions
{
    public delegate void sendString(string message);
    public delegate void sendException(string area, Exception ex);
}

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    // What a platform calls on the devices it has paired.
    public interface IPlatformDevice
    {
        void updateDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device);
        void Update();
    }

    public interface IPlatformExtension
    {
        void onDebuggingStateChange(bool state);
        void onPlatformDisconnect();
    }
}
