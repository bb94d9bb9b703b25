// Stand-in for the ViGEm virtual gamepad bus driver and its client package Nefarius.ViGEm.Client,
// which are Windows-only and not served here. No game reads the pad, so every call is written to
// standard error, one line a call.
using System;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client
{
    public class ViGEmClient
    {
        public IXbox360Controller CreateXbox360Controller() => new Xbox360Controller();
    }

    class Xbox360Controller : IXbox360Controller
    {
        public void Connect() => Console.Error.WriteLine("connected");
        public void SetAxisValue(Xbox360Axis axis, short value) => Console.Error.WriteLine($"{axis} {value}");
        public void SetSliderValue(Xbox360Slider slider, byte value) => Console.Error.WriteLine($"{slider} {value}");
    }
}

namespace Nefarius.ViGEm.Client.Targets
{
    using Nefarius.ViGEm.Client.Targets.Xbox360;

    public interface IXbox360Controller
    {
        void Connect();
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    public enum Xbox360Axis { RightThumbY }

    public enum Xbox360Slider { LeftTrigger, RightTrigger }
}
