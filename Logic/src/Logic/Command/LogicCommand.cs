/*
 * Empty common base for the commands carried inside server messages.
 */
namespace Telrarix.Laser.Logic.Command
{
    public abstract class LogicCommand
    {
    }
}
