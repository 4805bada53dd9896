/*
 * Builds an outgoing message whose Encode writes one constant payload: a flag, runs of small
 * integers, two data references, fixed numeric fields and one named player entry. No value is
 * taken from the instance. GetMessageType and GetServiceNodeType supply the identifiers used to
 * route it.
 */
using Telrarix.Laser.Logic.Data.Helper;
using Telrarix.Laser.Logic.Helper;
using Telrarix.Laser.Logic.Message;

public class BatteLogMessage : GameMessage
{
    public int Type;
    /// <summary>
    /// Each write is positional, with no field names in the stream, so adding, removing or
    /// reordering any call shifts every later value for whoever reads the message.
    /// </summary>
    public override void Encode()
    {
        Stream.WriteBoolean(true);

        Stream.WriteVInt(1);
        Stream.WriteVInt(0);
        Stream.WriteVInt(1);
        Stream.WriteVInt(1);
        Stream.WriteVInt(0);
        Stream.WriteVInt(256);
        Stream.WriteBoolean(false);

        ByteStreamHelper.WriteDataReference(Stream, GlobalId.CreateGlobalId(15, 122));

        Stream.WriteVInt(1);
        Stream.WriteVInt(-2);
        Stream.WriteInt(0);
        Stream.WriteInt(0);
        Stream.WriteInt(0);
        Stream.WriteInt(0);
        Stream.WriteVInt(0);
        Stream.WriteBoolean(false);
        Stream.WriteVInt(0);
        Stream.WriteVInt(1);
        Stream.WriteVInt(1);
        Stream.WriteLong(22L);

        Stream.WriteVInt(0);
        Stream.WriteBoolean(false);
        ByteStreamHelper.WriteDataReference(Stream, GlobalId.CreateGlobalId(16, 1));
        Stream.WriteVInt(1338);
        Stream.WriteVInt(-5);
        Stream.WriteVInt(12);

        Stream.WriteVInt(1);
        Stream.WriteString("SamplePlayer");
        Stream.WriteVInt(100);
        Stream.WriteVInt(28000000);
        Stream.WriteVInt(43000000);
        Stream.WriteVInt(1);
        Stream.WriteVInt(100);
        Stream.WriteBoolean(false);
        Stream.WriteVInt(-1);
        Stream.WriteBoolean(true);
        Stream.WriteVInt(1);
    }

    public override int GetMessageType()
    {
        return 23458;
    }

    public override int GetServiceNodeType()
    {
        return 9;
    }
}
