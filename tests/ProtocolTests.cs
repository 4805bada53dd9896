/*
 * Checks the wire format of single messages and helpers against fixed expectations. Decode writes
 * fields into a fresh stream and feeds its bytes to a client message, as if the client had sent
 * them. Encode runs a server message's encoder and rereads the bytes from the start. The other
 * tests round-trip ByteStream values, compressed strings and player tags. They also check that
 * ServerDiagnostics counts sent and received packets.
 */
using Telrarix.Laser.Logic.Message;
using Telrarix.Laser.Logic.Message.Home;
using Telrarix.Laser.Logic.Message.Team;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Networking;
using Telrarix.Laser.Titan.DataStream;

namespace Tests;

public class ProtocolTests
{
    /// <summary>
    /// Field order in the write callback must match what Decode reads, since the stream carries no
    /// field names.
    /// </summary>
    private static T Decode<T>(T message, Action<ByteStream> write) where T : GameMessage
    {
        var stream = new ByteStream(16);
        write(stream);
        // The message gets a new stream built from the written bytes, so decoding starts at the
        // first byte.
        message.Stream = new ByteStream(stream.GetByteArray());
        message.Decode();
        return message;
    }

    private static ByteStream Encode(GameMessage message)
    {
        message.Encode();
        // Wraps the encoded bytes in a new stream so the test reads them back from the beginning.
        return new ByteStream(message.Stream.GetByteArray());
    }

    [Fact]
    public void ClientMessagesDecodeWhatTheClientWrites()
    {
        Assert.True(Decode(new SetTeamChatMutedMessage(), s => s.WriteBoolean(true)).State);

        var slot = Decode(new TeamBotSlotDisableMessage(), s => { s.WriteInt(2); s.WriteBoolean(true); });
        Assert.Equal(2, slot.BotSlot);
        Assert.True(slot.Disable);

        Assert.Equal(4, Decode(new GetSeasonRewardsMessage(), s => s.WriteVInt(4)).Type);
        // A message with no payload still decodes from an empty stream and reports type 14114.
        Assert.Equal(14114, Decode(new GetBatteLogMessage(), _ => { }).GetMessageType());
    }

    [Fact]
    public void ServerMessagesEncodeTheirFields()
    {
        // The creator response encodes a VInt 1, the name as a length-prefixed byte string and
        // another VInt 1, with nothing after.
        ByteStream creator = Encode(new SetSupportedCreatorResponse { Name = "CODE" });
        Assert.Equal(1, creator.ReadVInt());
        Assert.Equal("CODE", System.Text.Encoding.UTF8.GetString(creator.ReadBytes(creator.ReadBytesLength(), 100)));
        Assert.Equal(1, creator.ReadVInt());
        Assert.True(creator.IsAtEnd());

        ByteStream season = Encode(new SeasonRewardsMessage { Type = 4 });
        int[] values = Enumerable.Range(0, 12).Select(_ => season.ReadVInt()).ToArray();
        // Type 4 produces these twelve VInts in this order, while Type 1 encodes to only three
        // bytes, so the payload depends on Type.
        Assert.Equal(new[] { 4, 0, 0, 1, 1, 0, 500, 0, 14, 1, 1, 1 }, values);
        Assert.True(season.IsAtEnd());
        Assert.Equal(3, Encode(new SeasonRewardsMessage { Type = 1 }).GetLength());

        ByteStream log = Encode(new BatteLogMessage());
        Assert.True(log.ReadBoolean());
        // The battle log starts with a true flag and six VInts, then a false flag and the values
        // 15 and 122. Only this prefix is checked, not the end of the stream.
        Assert.Equal(new[] { 1, 0, 1, 1, 0, 256 }, Enumerable.Range(0, 6).Select(_ => log.ReadVInt()).ToArray());
        Assert.False(log.ReadBoolean());
        Assert.Equal(15, log.ReadVInt());
        Assert.Equal(122, log.ReadVInt());
    }

    [Fact]
    public void CompressedStringRoundTripsCompressedRawAndEmpty()
    {
        var stream = new ByteStream(16);
        // Three values share one stream: a compressed JSON string, a plain WriteString value and
        // an encoded null.
        LogicCompressedString.Encode(new LogicCompressedString("{\"battle\":\"log\"}"), stream);
        stream.WriteString("plain text");
        LogicCompressedString.Encode(new LogicCompressedString(null), stream);

        var read = new ByteStream(stream.GetByteArray());
        Assert.Equal("{\"battle\":\"log\"}", LogicCompressedString.Decode(read).GetString());
        // Decode also accepts a value written with plain WriteString, so readers handle both
        // forms.
        Assert.Equal("plain text", LogicCompressedString.Decode(read).GetString());
        // An encoded null comes back as an empty string, not as null.
        Assert.Equal(string.Empty, LogicCompressedString.Decode(read).GetString());
        // Once the three values are read, a further Decode returns null.
        Assert.Null(LogicCompressedString.Decode(read));

        var large = new ByteStream(16);
        LogicCompressedString.Encode(new LogicCompressedString(new string('a', 1000000)), large);
        // A million-character input need not survive whole; the decoded string only has to be
        // non-empty and at most 900000 characters.
        Assert.InRange(LogicCompressedString.Decode(new ByteStream(large.GetByteArray())).GetString().Length, 1, 900000);
    }

    [Fact]
    public void ByteStreamRoundTripsVIntsIntsLongsAndStrings()
    {
        // Neighbouring pairs such as 63/64 and -64/-65, plus int.MaxValue and int.MinValue, make a
        // wrong length at any of these points show up as a mismatch.
        int[] vints = { 0, 1, 63, 64, -1, -64, -65, 8191, 1000000, int.MaxValue, int.MinValue };
        var stream = new ByteStream(4);
        foreach (int value in vints) stream.WriteVInt(value);
        stream.WriteInt(-123456);
        // The long is read back below as two ints, high word first: 5, then 7.
        stream.WriteLong((5L << 32) | 7);
        stream.WriteString("привет");
        // A null string reads back as length -1 with no bytes after it.
        stream.WriteString(null);

        var read = new ByteStream(stream.GetByteArray());
        Assert.Equal(vints, vints.Select(_ => read.ReadVInt()).ToArray());
        Assert.Equal(-123456, read.ReadInt());
        Assert.Equal(5, read.ReadInt());
        Assert.Equal(7, read.ReadInt());
        Assert.Equal("привет", System.Text.Encoding.UTF8.GetString(read.ReadBytes(read.ReadBytesLength(), 100)));
        Assert.Equal(-1, read.ReadBytesLength());
        Assert.True(read.IsAtEnd());
        // Pins the exact bytes for 64, 0x80 then 0x01. A change in the VInt layout fails here even
        // if writer and reader still agree with each other.
        Assert.Equal(new byte[] { 0x80, 0x01 }, Encode64());

        static byte[] Encode64() { var s = new ByteStream(2); s.WriteVInt(64); return s.GetByteArray(); }
    }

    [Fact]
    public void PlayerTagsConvertBothWays()
    {
        // Id 1 converts to "2PP", and ToId accepts the tag with its leading "#".
        Assert.Equal("2PP", LogicLongCodeGenerator.ToCode(1));
        Assert.Equal(1, LogicLongCodeGenerator.ToId("#2PP"));
        // An id with high word 17 and low word 987654 round-trips through a tag, and LogicLongUtil
        // splits it back into the same halves.
        long id = (17L << 32) | 987654;
        Assert.Equal(id, LogicLongCodeGenerator.ToId("#" + LogicLongCodeGenerator.ToCode(id)));
        Assert.Equal(17, LogicLongUtil.GetHigherInt(id));
        Assert.Equal(987654, LogicLongUtil.GetLowerInt(id));
    }

    [Fact]
    public void DiagnosticsCountPacketsTheConnectionSends()
    {
        var connection = new Connection();
        // Send and SendTCPMessage both count toward the same per-type total, giving 2 for the two
        // responses.
        connection.Send(new SetSupportedCreatorResponse { Name = "A" });
        connection.SendTCPMessage(new SetSupportedCreatorResponse { Name = "B" });
        ServerDiagnostics.RecordIncomingPacket(new GetBatteLogMessage());

        string summary = ServerDiagnostics.BuildPacketSummary();
        Assert.Contains("SetSupportedCreatorResponse(28686)=2", summary);
        Assert.Contains("incoming[GetBatteLogMessage(14114)=", summary);
        // The runtime summary prints uptime as two-digit days and hh:mm:ss, followed by the two
        // counts passed in.
        Assert.Matches(@"^uptime=\d\d\.\d\d:\d\d:\d\d tcp_online=3 online=2$", ServerDiagnostics.BuildRuntimeSummary(3, 2));
        Assert.True(ServerDiagnostics.Uptime > TimeSpan.Zero);
        // Packet 10108 is left out of logging, while 14114 is logged.
        Assert.False(ServerDiagnostics.ShouldLogPacket(10108));
        Assert.True(ServerDiagnostics.ShouldLogPacket(14114));
    }
}
