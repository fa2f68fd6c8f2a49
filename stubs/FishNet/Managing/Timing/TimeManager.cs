// Stand-in for FishNet (the network library): TimeManager, the network tick. The tick advances with the
// engine's unscaled time at TickRate ticks per second (counted each frame by the NetworkManager); there is no
// network between server and client, so the round trip time is 0.
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public enum PhysicsMode
    {
        Unity = 0,
        TimeManager = 1,
        Disabled = 2,
    }

    public class TimeManager
    {
        readonly NetworkManager m_NetworkManager;
        ushort m_TickRate = 30;
        PhysicsMode m_PhysicsMode = PhysicsMode.Unity;
        double m_Accumulated;
        uint m_Tick;

        // Read and written by reflection from the game (PartyNetworkBootstrap.EnsureServerTiming).
        private bool _allowTickDropping = true;
        private byte _maximumFrameTicks = 2;

        internal TimeManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager => m_NetworkManager;

        public ushort TickRate => m_TickRate;

        public double TickDelta => 1.0 / m_TickRate;

        public uint Tick => m_Tick;

        public PhysicsMode PhysicsMode => m_PhysicsMode;

        /// <summary>Milliseconds; 0 with server and client in one process.</summary>
        public long RoundTripTime => 0;

        public void SetTickRate(ushort value)
        {
            if (value > 0)
                m_TickRate = value;
        }

        public void SetPhysicsMode(PhysicsMode mode) => m_PhysicsMode = mode;

        /// <summary>Counts the ticks elapsed in this frame (at most _maximumFrameTicks when tick dropping is on).</summary>
        internal void AdvanceFrame()
        {
            m_Accumulated += Time.unscaledDeltaTime;
            double delta = TickDelta;
            int ticks = 0;
            while (m_Accumulated >= delta)
            {
                m_Accumulated -= delta;
                ticks++;
            }
            if (_allowTickDropping && _maximumFrameTicks > 0 && ticks > _maximumFrameTicks)
                ticks = _maximumFrameTicks;
            m_Tick += (uint)ticks;
        }
    }
}
