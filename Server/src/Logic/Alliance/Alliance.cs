/*
 * Stored club record: id, optional name and trophy count.
 */
namespace Telrarix.Laser.Server.Logic.Alliance;

public class Alliance
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public int Trophies { get; set; }
}
