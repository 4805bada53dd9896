/*
 * Incoming request that, after base decoding, reads one integer with ReadVInt into Type and prints
 * it to the console.
 */
using Telrarix.Laser.Logic.Message;
using System;

public class GetSeasonRewardsMessage : GameMessage
{
    public int Type;
    public override void Decode()
    {
        base.Decode();
        
            Type = Stream.ReadVInt();
        
        Console.WriteLine($"type : {Type} ");
    }

    public override int GetMessageType()
    {
        return 14277;
    }

    public override int GetServiceNodeType()
    {
        return 9;
    }
}
