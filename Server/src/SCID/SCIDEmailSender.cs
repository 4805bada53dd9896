/*
 * Sends a one-time sign-in code by email and returns whether the SMTP server accepted it. SendCode
 * turns the identity into a recipient address with GetEmail, builds the HTML message with
 * GenerateHtmlBody, and runs the blocking SMTP send on a thread-pool task so the awaiting caller
 * is not held up. SMTP settings are read from the configuration on every call, and each one falls
 * back to a built-in value when unset. Every failure inside the task is logged and reported as
 * false, not thrown.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Telrarix.Laser.Server.SCID
{
    internal static class SCIDEmailSender
    {
        public static async Task<bool> SendCode(string identity, string pin)
        {
            string email = GetEmail(identity);
            // A null or blank identity, or one that is only the email: prefix, returns false
            // without contacting any server.
            if (string.IsNullOrWhiteSpace(email)) return false;

            return await Task.Run(() =>
            {
                try
                {
                    // Each setting is checked on its own, so a configuration that sets only the
                    // host still uses the built-in port, sender and password. A null
                    // Configuration.Instance makes all four fall back.
                    string host = !string.IsNullOrEmpty(Settings.Configuration.Instance?.SmtpHost) ? Settings.Configuration.Instance.SmtpHost : "smtp-mail.outlook.com";
                    // A port of zero or less counts as unset and becomes 587.
                    int port = Settings.Configuration.Instance?.SmtpPort > 0 ? Settings.Configuration.Instance.SmtpPort : 587;
                    string fromAddress = !string.IsNullOrEmpty(Settings.Configuration.Instance?.SmtpEmail) ? Settings.Configuration.Instance.SmtpEmail : "id-sender@mail.example";
                    string appPassword = !string.IsNullOrEmpty(Settings.Configuration.Instance?.SmtpPassword) ? Settings.Configuration.Instance.SmtpPassword : "SMTP_APP_PASSWORD";
                    string displayName = "RenteDor Telrarix ID";

                    using SmtpClient client = new SmtpClient(host, port)
                    {
                        EnableSsl = true,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(fromAddress, appPassword),
                        Timeout = 10000
                    };

                    using MailMessage message = new MailMessage()
                    {
                        From = new MailAddress(fromAddress, displayName),
                        Subject = "Код подтверждения Telrarix ID: " + pin,
                        IsBodyHtml = true,
                        Body = GenerateHtmlBody(pin)
                    };
                    // An address that cannot be parsed throws here, as does a bad sender address
                    // above. The catch below turns either into a logged false instead of an
                    // exception.
                    message.To.Add(email);
                    // Send is synchronous and gives up after the 10000 ms Timeout. With EnableSsl
                    // set, SmtpClient upgrades the connection with STARTTLS.
                    client.Send(message);

                    // Success here means the SMTP server accepted the message, not that it reached
                    // the recipient's inbox.
                    SCIDStart.Log("[SCID] Verification email successfully sent to " + email);
                    return true;
                }
                catch (Exception exception)
                {
                    SCIDStart.Log("[SCID] Verification email send failed to " + email + ": " + exception.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Builds a complete HTML page with inline styles and nested presentation tables, and puts
        /// the pin as-is into the large monospace span. The visible text is in Russian and states a
        /// five-minute validity, which matches the expiry that SCIDSessions.Create sets.
        /// </summary>
        private static string GenerateHtmlBody(string pin)
        {
            return "<!DOCTYPE html>\n" +
                   "<html lang=\"ru\">\n" +
                   "<head>\n    <meta charset=\"UTF-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <title>Telrarix ID</title>\n</head>\n" +
                   "<body style=\"margin: 0; padding: 0; background-color: #0b0e17; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; color: #ffffff;\">\n" +
                   "    <table role=\"presentation\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" style=\"background-color: #0b0e17; padding: 40px 10px;\">\n" +
                   "        <tr>\n            <td align=\"center\">\n" +
                   "                <table role=\"presentation\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" style=\"max-width: 520px; background: linear-gradient(180deg, #182236 0%, #121826 100%); border-radius: 20px; overflow: hidden; border: 1px solid #2a3754; box-shadow: 0 10px 30px rgba(0,0,0,0.5);\">\n" +
                   "                    <tr>\n" +
                   "                        <td style=\"padding: 35px 30px 20px 30px; text-align: center; border-bottom: 1px solid #23314d;\">\n" +
                   "                            <div style=\"display: inline-block; background: #2563eb; color: #ffffff; font-weight: 900; font-size: 16px; letter-spacing: 2px; padding: 8px 18px; border-radius: 8px; text-transform: uppercase;\">\n" +
                   "                                TELRARIX ID\n                            </div>\n" +
                   "                            <h2 style=\"margin: 15px 0 0 0; color: #e2e8f0; font-size: 20px; font-weight: 600;\">RenteDor Server</h2>\n" +
                   "                        </td>\n" +
                   "                    </tr>\n" +
                   "                    <tr>\n" +
                   "                        <td style=\"padding: 30px; text-align: center;\">\n" +
                   "                            <p style=\"margin: 0 0 15px 0; font-size: 16px; color: #cbd5e1; line-height: 1.5;\">\n" +
                   "                                Ваш одноразовый код для входа в игру:\n                            </p>\n" +
                   "                            <div style=\"margin: 25px 0; padding: 18px 25px; background: #0f172a; border-radius: 12px; border: 2px solid #3b82f6; display: inline-block;\">\n" +
                   "                                <span style=\"font-family: 'Courier New', Courier, monospace; font-size: 38px; font-weight: 800; letter-spacing: 10px; color: #60a5fa; text-shadow: 0 0 12px rgba(96,165,250,0.4);\">" + pin + "</span>\n" +
                   "                            </div>\n" +
                   "                            <p style=\"margin: 15px 0 0 0; font-size: 14px; color: #94a3b8; line-height: 1.6;\">\n" +
                   "                                Код действителен в течение <strong>5 минут</strong>.<br>\n                                Не передавайте этот код никому, даже администрации сервера.\n                            </p>\n" +
                   "                        </td>\n" +
                   "                    </tr>\n" +
                   "                    <tr>\n" +
                   "                        <td style=\"padding: 20px 30px; background-color: #0d121e; border-top: 1px solid #1f293d; text-align: center;\">\n" +
                   "                            <p style=\"margin: 0; font-size: 12px; color: #64748b;\">\n" +
                   "                                Если вы не запрашивали вход в RenteDor, просто проигнорируйте это сообщение.\n                            </p>\n" +
                   "                        </td>\n" +
                   "                    </tr>\n" +
                   "                </table>\n" +
                   "            </td>\n" +
                   "        </tr>\n" +
                   "    </table>\n" +
                   "</body>\n" +
                   "</html>";
        }

        private static string GetEmail(string identity)
        {
            // Only a leading email: prefix, in any case, is removed: "EMAIL:x" gives "x". Any
            // other identity passes through unchanged, even one with no @, and may then fail when
            // the address is parsed.
            return identity?.StartsWith("email:", StringComparison.OrdinalIgnoreCase) == true
                ? identity["email:".Length..]
                : identity;
        }
    }
}
