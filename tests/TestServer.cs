/*
 * Brings up the server's config, data tables and databases once, on first use. It also gives tests
 * helpers to create accounts, read them back from the database, format tags and capture console
 * output. The assembly attribute runs tests one at a time because they share this static state,
 * the config object, the console and the server's files.
 */
using Newtonsoft.Json;
using Spectre.Console;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Logic.Data;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.SCID;
using Telrarix.Laser.Server.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Starts the server's parts the way Program does (config.json, data tables, MariaDB) once for all tests.
/// </summary>
public static class TestServer
{
    /// <summary>
    /// The config is read first because both database inits need its user and password. Lazy runs
    /// this once, on the first read of Config.
    /// </summary>
    private static readonly Lazy<Configuration> Started = new(() =>
    {
        Configuration config = Configuration.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "config.json"));
        DataTables.Load();
        DatabaseManager.Init(config.DatabaseUser, config.DatabasePassword);
        SCIDBase.Init(config.DatabaseUser, config.DatabasePassword);
        return config;
    });

    public static Configuration Config => Started.Value;

    public static Account NewAccount(string name, int trophies = 0)
    {
        // Touching Config forces startup before Save needs the database.
        _ = Config;
        // Ids are random in the range 1 to int.MaxValue - 1, so accounts from different runs in
        // the same database rarely clash. The avatar carries the same id.
        var account = new Account { AccountId = Random.Shared.NextInt64(1, int.MaxValue), PassToken = Guid.NewGuid().ToString("N") };
        account.Avatar.AccountId = account.AccountId;
        account.Avatar.Name = name;
        account.Avatar.Trophies = trophies;
        Accounts.Save(account);
        return account;
    }

    /// <summary>The account as the database holds it.</summary>
    public static Account Stored(long id) =>
        JsonConvert.DeserializeObject<Account>(DatabaseManager.ReadData("SELECT `Data` FROM accounts WHERE `Id` = @id", id).Single());

    /// <summary>
    /// A tag is '#' followed by the id's long code.
    /// </summary>
    public static string Tag(Account account) => "#" + LogicLongCodeGenerator.ToCode(account.AccountId);

    /// <summary>Runs an action and returns what the server wrote to its console.</summary>
    public static string Console(Action action)
    {
        var writer = new StringWriter();
        IAnsiConsole previous = AnsiConsole.Console;
        // Plain, unformatted output lets tests search for literal strings. The old console is
        // restored even if the action throws.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(writer), Ansi = AnsiSupport.No });
        try
        {
            action();
        }
        finally
        {
            AnsiConsole.Console = previous;
        }
        return writer.ToString();
    }
}
