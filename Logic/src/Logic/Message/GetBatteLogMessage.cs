/*
 * Incoming request that carries no payload of its own; Decode only runs the base decoding.
 */
using Telrarix.Laser.Logic.Message;

public class GetBatteLogMessage : GameMessage
{
    public int Type;
    public override void Decode()
    {
        base.Decode();
    }

    public override int GetMessageType()
    {
        return 14114;
    }

    public override int GetServiceNodeType()
    {
        return 9;
    }
}
