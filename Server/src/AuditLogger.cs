/*
 * Records audit events for logins, bans, battles, currency changes and other account actions as
 * single text lines, each going to a per-day file and to the console. Each public method builds a
 * details string and passes it to Write. Write normalizes the text, stamps it with the UTC time
 * and, under one lock, appends it to the day's audit file, adds a copy to the suspicious file when
 * flagged, and echoes it to the console. Writers are opened lazily for the current UTC date and
 * replaced when that date changes. They are dropped after a write failure and disposed on process
 * exit or on an unhandled exception.
 */
namespace Telrarix.Laser.Server;

using System.Globalization;
using Spectre.Console;

/// <summary>
/// Аудит-лог критических действий пользователей.
/// Пишет в logs/audit_YYYY-MM-DD.log и выводит строку в консоль.
/// Формат строки: yyyy-MM-dd HH:mm:ss | CATEGORY | #ID | Name | Details
/// </summary>
public static class AuditLogger
{
    /// <summary>
    /// Both thresholds are compared strictly against the amount alone: a spend of 500 is not
    /// flagged, 501 is.
    /// </summary>
    private const int SuspiciousGemSpendThreshold = 500;
    private const int SuspiciousGemGainThreshold = 1000;

    /// <summary>
    /// Guards the writers, ActiveUtcDate and IsInitialized, and also serializes console output so
    /// lines from concurrent callers never interleave.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Resolved against the application's base directory, so the location does not depend on the
    /// current working directory.
    /// </summary>
    private static readonly string LogDir = Path.Combine(AppContext.BaseDirectory, "logs");

    private static readonly Color PositiveColor = Color.Chartreuse2;
    private static readonly Color SpendColor = Color.Gold1;
    private static readonly Color BattleColor = Color.MediumPurple1;

    /// <summary>
    /// Dispose both writers on normal exit and on a crash so their file handles are released.
    /// </summary>
    static AuditLogger()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => DisposeWriters();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => DisposeWriters();
    }

    /// <summary>
    /// Both writers stay null until the first Write; EnsureWriters either assigns both of them or
    /// throws.
    /// </summary>
    private static StreamWriter? AuditWriter;
    private static StreamWriter? SuspiciousWriter;
    /// <summary>
    /// The UTC date whose files are currently open; IsInitialized is needed because
    /// default(DateOnly) is a valid date and cannot mark the unopened state.
    /// </summary>
    private static DateOnly ActiveUtcDate;
    private static bool IsInitialized;

    /// <summary>
    /// Записывает успешный вход в игру.
    /// </summary>
    public static void Login(long accountId, string name, string ip, string device) =>
        Write("LOGIN", accountId, name, $"ip={NormalizeValue(ip)} device={NormalizeValue(device)}", Color.Cyan1);

    /// <summary>
    /// Записывает выход из игры.
    /// </summary>
    public static void Logout(long accountId, string name, string ip) =>
        Write("LOGOUT", accountId, name, $"ip={NormalizeValue(ip)}", Color.Grey);

    /// <summary>
    /// Записывает неуспешную попытку входа.
    /// </summary>
    public static void LoginFailed(string reason, string ip, string device) =>
        Write("LOGIN_FAIL", 0, "-", $"reason={NormalizeValue(reason)} ip={NormalizeValue(ip)} device={NormalizeValue(device)}", Color.Yellow1);

    /// <summary>
    /// Записывает применение бана.
    /// </summary>
    public static void BanApplied(long accountId, string name, string reason, string byAdmin) =>
        Write("BAN", accountId, name, $"reason={NormalizeValue(reason)} by={NormalizeValue(byAdmin)}", Color.Red1);

    /// <summary>
    /// Записывает снятие бана.
    /// </summary>
    public static void BanRemoved(long accountId, string name, string byAdmin) =>
        Write("UNBAN", accountId, name, $"by={NormalizeValue(byAdmin)}", PositiveColor);

    /// <summary>
    /// Записывает создание боя.
    /// </summary>
    public static void BattleCreated(long battleId, int locationId, int playerCount, string mode) =>
        Write("BATTLE_CREATE", battleId, "-", $"location={locationId} players={playerCount} mode={NormalizeValue(mode)}", BattleColor);

    /// <summary>
    /// Записывает окончание боя.
    /// </summary>
    public static void BattleEnded(long battleId, int winnerTeam, int ticks) =>
        Write("BATTLE_END", battleId, "-", $"winner_team={winnerTeam} ticks={ticks}", BattleColor);

    /// <summary>
    /// Записывает списание гемов.
    /// </summary>
    public static void GemSpend(long accountId, string name, int amount, string reason, int balanceBefore, int balanceAfter)
    {
        string details = FormatBalanceDetails(amount, reason, balanceBefore, balanceAfter);
        Write("GEM_SPEND", accountId, name, details, SpendColor);
        // A flagged spend produces two audit lines, GEM_SPEND and the SUSPICIOUS entry, and one
        // suspicious-file line, all with the same details.
        if (amount > SuspiciousGemSpendThreshold)
        {
            Suspicious("GEM_SPEND_LARGE", accountId, name, details);
        }
    }

    /// <summary>
    /// Записывает начисление гемов.
    /// </summary>
    public static void GemGain(long accountId, string name, int amount, string reason, int balanceBefore, int balanceAfter)
    {
        string details = FormatBalanceDetails(amount, reason, balanceBefore, balanceAfter);
        Write("GEM_GAIN", accountId, name, details, PositiveColor);
        if (amount > SuspiciousGemGainThreshold)
        {
            Suspicious("GEM_GAIN_LARGE", accountId, name, details);
        }
    }

    /// <summary>
    /// Записывает списание монет.
    /// </summary>
    public static void GoldSpend(long accountId, string name, int amount, string reason, int balanceBefore, int balanceAfter) =>
        Write("GOLD_SPEND", accountId, name, FormatBalanceDetails(amount, reason, balanceBefore, balanceAfter), SpendColor);

    /// <summary>
    /// Записывает начисление монет.
    /// </summary>
    public static void GoldGain(long accountId, string name, int amount, string reason, int balanceBefore, int balanceAfter) =>
        Write("GOLD_GAIN", accountId, name, FormatBalanceDetails(amount, reason, balanceBefore, balanceAfter), PositiveColor);

    /// <summary>
    /// Записывает списание ST-поинтов.
    /// </summary>
    public static void StarPointsSpend(long accountId, string name, int amount, string reason) =>
        Write("SP_SPEND", accountId, name, $"amount={amount} reason={NormalizeValue(reason)}", SpendColor);

    /// <summary>
    /// Записывает начисление ST-поинтов.
    /// </summary>
    public static void StarPointsGain(long accountId, string name, int amount, string reason) =>
        Write("SP_GAIN", accountId, name, $"amount={amount} reason={NormalizeValue(reason)}", PositiveColor);

    /// <summary>
    /// Записывает открытие лутбокса.
    /// </summary>
    public static void BoxOpened(long accountId, string name, int boxType, int cost, string currency) =>
        Write("BOX_OPEN", accountId, name, $"box={boxType} cost={cost} currency={NormalizeValue(currency)}", Color.Turquoise2);

    /// <summary>
    /// Записывает повышение уровня героя.
    /// </summary>
    public static void HeroUpgraded(long accountId, string name, int heroId, int newLevel, int goldCost) =>
        Write("HERO_UPGRADE", accountId, name, $"hero={heroId} level={newLevel} gold={goldCost}", Color.Turquoise2);

    /// <summary>
    /// Записывает получение награды за milestone.
    /// </summary>
    public static void RewardClaimed(long accountId, string name, int milestoneId, int rewardType, int rewardCount) =>
        Write("REWARD_CLAIM", accountId, name, $"milestone={milestoneId} type={rewardType} count={rewardCount}", PositiveColor);

    /// <summary>
    /// Записывает смену ника.
    /// </summary>
    public static void NameChanged(long accountId, string oldName, string newName) =>
        Write("NAME_CHANGE", accountId, oldName, $"new_name={NormalizeValue(newName)}", Color.Cyan1);

    /// <summary>
    /// Записывает заблокированную попытку смены ника.
    /// </summary>
    public static void NameBlocked(long accountId, string name, string attempted) =>
        Write("NAME_BLOCKED", accountId, name, $"attempted={NormalizeValue(attempted)}", Color.Yellow1);

    /// <summary>
    /// Записывает подозрительную активность (дополнительно пишет в suspicious_*.log).
    /// </summary>
    public static void Suspicious(string eventType, long accountId, string name, string details) =>
        Write("⚠ SUSPICIOUS[" + NormalizeValue(eventType) + "]", accountId, name, details, Color.Red1, isSuspicious: true);

    /// <summary>
    /// The timestamp is taken before the lock, and EnsureWriters picks the file from that same
    /// value, so a line always lands in the file named after its own date. Any exception from
    /// opening or writing is swallowed: the entry is lost from disk but still printed, and the next
    /// call tries to reopen the files.
    /// </summary>
    private static void Write(string category, long id, string name, string details, Color color, bool isSuspicious = false)
    {
        string safeName = NormalizeValue(name);
        string safeDetails = NormalizeValue(details);
        DateTime nowUtc = DateTime.UtcNow;
        string line = FormatLine(nowUtc, category, id, safeName, safeDetails);

        lock (SyncRoot)
        {
            try
            {
                EnsureWriters(nowUtc);
                // The null-forgiving operators rely on EnsureWriters having assigned both writers
                // or thrown into the catch.
                AuditWriter!.WriteLine(line);
                if (isSuspicious)
                {
                    SuspiciousWriter!.WriteLine(line);
                }
            }
            catch
            {
                // Clearing state here makes the next Write reopen both files instead of reusing a
                // writer that may be broken.
                ResetWriters();
            }

            // Пишем в консоль (всегда)
            WriteToConsole(line, category, id, safeName, safeDetails, color, isSuspicious);
        }
    }

    /// <summary>
    /// Column widths left-align and pad but never truncate, so a longer value such as "⚠
    /// SUSPICIOUS[GEM_SPEND_LARGE]" pushes later columns right. The invariant culture keeps dates
    /// and numbers stable across server locales.
    /// </summary>
    private static string FormatLine(DateTime nowUtc, string category, long id, string name, string details) =>
        string.Create(CultureInfo.InvariantCulture, $"{nowUtc:yyyy-MM-dd HH:mm:ss} | {category,-18} | #{id,-14} | {name,-24} | {details}");

    /// <summary>
    /// For example, amount 600, reason "shop", balance 1000 to 400 gives "amount=600 reason=shop
    /// balance=1000-&gt;400".
    /// </summary>
    private static string FormatBalanceDetails(int amount, string reason, int balanceBefore, int balanceAfter) =>
        string.Create(CultureInfo.InvariantCulture, $"amount={amount} reason={NormalizeValue(reason)} balance={balanceBefore}->{balanceAfter}");

    /// <summary>
    /// Keeps every entry on one line. Null, empty or whitespace becomes "?", and text without CR or
    /// LF is returned as is without allocating. Otherwise each line ending is turned into a space,
    /// so "a\r\nb" becomes "a b".
    /// </summary>
    private static string NormalizeValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "?";
        }

        if (!value.Contains('\r') && !value.Contains('\n'))
        {
            return value;
        }

        return value.ReplaceLineEndings(" ");
    }

    /// <summary>
    /// The first call after midnight UTC sees a new date, disposes the previous day's writers and
    /// opens audit_ and suspicious_ files for the new date. CreateDirectory does nothing if the
    /// folder already exists.
    /// </summary>
    private static void EnsureWriters(DateTime nowUtc)
    {
        DateOnly utcDate = DateOnly.FromDateTime(nowUtc);
        if (IsInitialized && utcDate == ActiveUtcDate)
        {
            return;
        }

        Directory.CreateDirectory(LogDir);

        if (IsInitialized)
        {
            // Only an initialized state has writers to close; on the first call both fields are
            // still null.
            DisposeWritersUnsafe();
        }

        string dateText = nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        AuditWriter = CreateWriter($"audit_{dateText}.log");
        SuspiciousWriter = CreateWriter($"suspicious_{dateText}.log");
        ActiveUtcDate = utcDate;
        IsInitialized = true;
    }

    /// <summary>
    /// Append mode creates the file if it is missing and writes at its end. FileShare.ReadWrite
    /// lets other processes read the log while it is open, and AutoFlush pushes each line to the
    /// file stream as soon as it is written.
    /// </summary>
    private static StreamWriter CreateWriter(string fileName)
    {
        string fullPath = Path.Combine(LogDir, fileName);
        // Указываем явный буфер 16 KB.
        return new StreamWriter(
            new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite,
                           bufferSize: 16 * 1024, FileOptions.SequentialScan))
        {
            AutoFlush = true,
        };
    }

    /// <summary>
    /// Text is used rather than markup strings, so square brackets in names or details print
    /// literally instead of being parsed by Spectre. The console column widths (16, 12, 20) differ
    /// from the file widths.
    /// </summary>
    private static void WriteToConsole(string line, string category, long id, string name, string details, Color color, bool isSuspicious)
    {
        // Используем AnsiConsole.Write (как и весь сервер), а не System.Console.*.
        if (isSuspicious)
        {
            // Suspicious — ярко-красный, bold
            AnsiConsole.Write(new Text(line + "\n", new Style(Color.Red1, decoration: Decoration.Bold)));
        }
        else
        {
            // Обычные события — цвет категории + светлый текст
            AnsiConsole.Write(new Text("  [AUDIT] ", new Style(Color.Grey)));
            AnsiConsole.Write(new Text($"{category,-16}", new Style(color, decoration: Decoration.Bold)));
            AnsiConsole.Write(new Text($" #{id,-12} {name,-20} {details}\n", new Style(Color.White)));
        }
    }

    /// <summary>
    /// The caller must already hold SyncRoot; this is the lock-free twin of DisposeWriters.
    /// </summary>
    private static void ResetWriters()
    {
        DisposeWritersUnsafe();
        IsInitialized = false;
        ActiveUtcDate = default;
    }

    /// <summary>
    /// The lock prevents closing a writer halfway through a Write on another thread; a later Write
    /// simply reopens the files.
    /// </summary>
    private static void DisposeWriters()
    {
        lock (SyncRoot)
        {
            DisposeWritersUnsafe();
            IsInitialized = false;
            ActiveUtcDate = default;
        }
    }

    /// <summary>
    /// Callers must hold SyncRoot. Nulling the fields keeps a second dispose from touching closed
    /// writers.
    /// </summary>
    private static void DisposeWritersUnsafe()
    {
        AuditWriter?.Dispose();
        SuspiciousWriter?.Dispose();
        AuditWriter = null;
        SuspiciousWriter = null;
    }
}
