/*
 * Holds a mutable, process-wide integer seed shared through a public static field.
 */
namespace Telrarix.Laser.Server.Message;

public class Static
{
    public static int USeed = 0;
}
