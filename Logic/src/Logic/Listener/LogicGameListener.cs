using Telrarix.Laser.Logic.Message;

namespace Telrarix.Laser.Logic.Listener
{
    /// <summary>
    /// What the home sends its messages through; the server's connection layer implements it.
    /// </summary>
    public abstract class LogicGameListener
    {
        /// <summary>
        /// HomeMode may hold a null listener, so callers must check before sending.
        /// </summary>
        public abstract void SendTCPMessage(GameMessage message);
    }
}
