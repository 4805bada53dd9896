/*
 * ToId reverses ToCode exactly when the id's higher int is between 0 and 255; other higher bits
 * are lost to the mask.
 */
namespace Telrarix.Laser.Logic.Util
{
    /// <summary>
    /// The game's player tag: the id's lower int shifted up a byte plus its higher int, written in base 14.
    /// </summary>
    public static class LogicLongCodeGenerator
    {
        private const string Alphabet = "0289PYLQGRJCUV";

        public static string ToCode(long id)
        {
            // Id 1 has higher int 0 and lower int 1, giving 256, which is 1, 4, 4 in base 14 and
            // so the code 2PP.
            long value = ((long)(uint)LogicLongUtil.GetLowerInt(id) << 8) + (LogicLongUtil.GetHigherInt(id) & 0xFF);
            string code = string.Empty;
            do
            {
                code = Alphabet[(int)(value % Alphabet.Length)] + code;
                value /= Alphabet.Length;
            }
            while (value > 0);

            return code;
        }

        public static long ToId(string code)
        {
            long value = 0;
            // Surrounding whitespace, leading # signs and letter case are ignored; null or empty
            // gives 0, and any other stray character gives -1.
            foreach (char c in (code ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant())
            {
                int digit = Alphabet.IndexOf(c);
                if (digit < 0)
                {
                    return -1;
                }

                value = value * Alphabet.Length + digit;
            }

            // The low byte goes back to the higher int, so 2PP reads as 256 and returns as id 1.
            return ((value & 0xFF) << 32) | (value >> 8);
        }
    }

    public static class LogicLongUtil
    {
        public static int GetHigherInt(long value)
        {
            return (int)(value >> 32);
        }

        public static int GetLowerInt(long value)
        {
            return (int)value;
        }
    }
}
