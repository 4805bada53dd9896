/*
 * Starts the server in order: settings from config.json beside the program, data tables, database,
 * ban registry, SCIDBase and SCIDStart, then the Telegram web server and bot; afterwards each
 * console line goes to CmdHandler.
 */
using System.Runtime.InteropServices;
using Telrarix.Laser.Logic.Data;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Handler;
using Telrarix.Laser.Server.Logic;
using Telrarix.Laser.Server.Message;
using Telrarix.Laser.Server.SCID;
using Telrarix.Laser.Server.Settings;

namespace Telrarix.Laser.Server
{
    public static class Program
    {
        public static void Main()
        {
            Configuration config = Configuration.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "config.json"));
            DataTables.Load();
            DatabaseManager.Init(config.DatabaseUser, config.DatabasePassword);
            BanRegistry.Init();
            SCIDBase.Init(config.DatabaseUser, config.DatabasePassword);
            SCIDStart.Start();
            TelegramWebServer.Start();
            TelegramBot.Start();
            Logger.Success("Server started. Console commands: /ban <tag>, /unban <tag>");
            // Main never returns, so these registrations stay active for the process's whole life
            // and SIGTERM or SIGINT exit it with code 0.
            using var stop = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => Environment.Exit(0));
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => Environment.Exit(0));

            while (true)
            {
                string line = Console.ReadLine();
                // Closed standard input yields null; sleeping forever keeps the started servers
                // running without a console, and null never reaches CmdHandler.
                if (line == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }

                CmdHandler.Execute(line);
            }
        }
    }
}
