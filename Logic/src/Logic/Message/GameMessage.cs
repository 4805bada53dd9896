/*
 * Base of game messages: each owns a ByteStream built with argument 32, and Encode and Decode do
 * nothing unless overridden.
 */
using Telrarix.Laser.Titan.DataStream;

namespace Telrarix.Laser.Logic.Message
{
    public abstract class GameMessage
    {
        public ByteStream Stream;

        protected GameMessage()
        {
            Stream = new ByteStream(32);
        }

        public virtual void Encode()
        {
        }

        public virtual void Decode()
        {
        }

        public abstract int GetMessageType();

        public abstract int GetServiceNodeType();
    }
}
