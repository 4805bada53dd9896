/*
 * Outgoing reply that writes Type followed by two zeros. Only when Type is 4 does it append a
 * further block of nine fixed integers, so any other Type gives a three-value payload.
 */
using Telrarix.Laser.Logic.Message;
using System;

public class SeasonRewardsMessage : GameMessage
{
    public int Type;
    public override void Encode()
    {
        Stream.WriteVInt(Type);
        Stream.WriteVInt(0);
        Stream.WriteVInt(0);
        if (Type == 4)
        {
            Stream.WriteVInt(1);
            Stream.WriteVInt(1);
            Stream.WriteVInt(0);
            Stream.WriteVInt(500);
            Stream.WriteVInt(0);
            Stream.WriteVInt(14);
            Stream.WriteVInt(1);
            Stream.WriteVInt(1);
            Stream.WriteVInt(1);
        }
    }

    public override int GetMessageType()
    {
        return 24123;
    }

    public override int GetServiceNodeType()
    {
        return 9;
    }
}
