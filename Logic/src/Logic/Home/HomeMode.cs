/*
 * Bundles an avatar, its home and an optional message listener, and fills box units with coins.
 */
using Telrarix.Laser.Logic.Avatar;
using Telrarix.Laser.Logic.Home.Gatcha;
using Telrarix.Laser.Logic.Listener;

namespace Telrarix.Laser.Logic.Home
{
    public class HomeMode
    {
        public ClientAvatar Avatar;
        public ClientHome Home;
        public LogicGameListener GameListener;

        public HomeMode(ClientAvatar avatar, ClientHome home, LogicGameListener gameListener = null)
        {
            Avatar = avatar;
            Home = home;
            GameListener = gameListener;
        }

        /// <summary>
        /// Fills a box unit (10 small, 11 big, 12 mega) with its coins.
        /// </summary>
        public void SimulateGatcha(DeliveryUnit unit)
        {
            (int min, int max) = unit.Type switch
            {
                12 => (200, 400),
                11 => (60, 120),
                _ => (20, 40)
            };

            // Next excludes its upper bound, hence max + 1: a mega box gives 200 to 400, and any
            // type other than 11 or 12 gets 20 to 40. Type 7 drops are added as gold by the
            // delivery command.
            unit.AddDrop(new GatchaDrop(7)
            {
                Count = Random.Shared.Next(min, max + 1)
            });
        }
    }
}
