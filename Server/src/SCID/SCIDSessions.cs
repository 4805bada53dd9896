/*
 * Keeps one pending code-check session per identity in memory, matched without regard to case.
 * Create issues a six-digit pin, stores only its SHA-256 hash with a five-minute expiry and five
 * attempts, and replaces any earlier session for that identity. Validate checks a guess, and
 * IsValidated later confirms a successful check for the same mode until the session expires.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Telrarix.Laser.Server.SCID
{
    /// <summary>
    /// Per-identity state. Registration keeps codes for the two flows apart, and Validated records
    /// a correct guess.
    /// </summary>
    internal sealed class SCIDSession
    {
        public byte[] PinHash;
        public DateTime ExpiresAt;
        public int AttemptsLeft;
        public bool Registration;
        public bool Validated;
    }

    internal static class SCIDSessions
    {
        private static readonly ConcurrentDictionary<string, SCIDSession> Sessions = new(StringComparer.OrdinalIgnoreCase);

        public static string Create(string identity, bool registration)
        {
            Cleanup();
            // The upper bound is exclusive, so pins run from 100000 to 999999 and always have six
            // digits.
            string pin = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            Sessions[identity] = new SCIDSession
            {
                PinHash = Hash(pin),
                ExpiresAt = DateTime.UtcNow.AddMinutes(5),
                AttemptsLeft = 5,
                Registration = registration
            };
            return pin;
        }

        public static bool Validate(string identity, string pin, bool registration)
        {
            if (!Sessions.TryGetValue(identity, out SCIDSession session) || session.ExpiresAt <= DateTime.UtcNow || session.Registration != registration)
            {
                // An expired session of the requested mode is dropped. A session of the other mode
                // is left in place.
                if (session?.Registration == registration) Sessions.TryRemove(identity, out _);
                return false;
            }

            lock (session)
            {
                byte[] candidate = Hash(pin ?? string.Empty);
                if (session.AttemptsLeft <= 0 || !CryptographicOperations.FixedTimeEquals(session.PinHash, candidate))
                {
                    // Five wrong guesses take attempts from 5 to 0, and the fifth removes the
                    // session. A correct guess neither resets nor uses up attempts, and it leaves
                    // the session in place.
                    session.AttemptsLeft--;
                    if (session.AttemptsLeft <= 0) Sessions.TryRemove(identity, out _);
                    return false;
                }
                session.Validated = true;
                return true;
            }
        }

        public static bool IsValidated(string identity, bool registration)
        {
            return Sessions.TryGetValue(identity, out SCIDSession session)
                && session.ExpiresAt > DateTime.UtcNow
                && session.Registration == registration
                && session.Validated;
        }

        public static void Remove(string identity)
        {
            Sessions.TryRemove(identity, out _);
        }

        private static void Cleanup()
        {
            DateTime now = DateTime.UtcNow;
            foreach (var pair in Sessions)
            {
                if (pair.Value.ExpiresAt <= now) Sessions.TryRemove(pair.Key, out _);
            }
        }

        private static byte[] Hash(string value)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(value));
        }
    }
}
