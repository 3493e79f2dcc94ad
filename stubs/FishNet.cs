// Stand-in for the FishNet networking library's InstanceFinder, which the plugin looks up by name:
// the host reports whether a host or server is started, and the round-trip time of its TimeManager.
namespace FishNet
{
    public static class InstanceFinder
    {
        public static bool IsHostStarted { get; set; }
        public static bool IsServerStarted { get; set; }
        public static Managing.Timing.TimeManager TimeManager { get; set; }
    }
}

namespace FishNet.Managing.Timing
{
    public class TimeManager
    {
        public long RoundTripTime { get; set; }
    }
}
