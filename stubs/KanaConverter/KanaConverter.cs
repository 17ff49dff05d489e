// Stand-in for Microsoft.International.Converters.KanaConverter: the one conversion POPCORN calls.
namespace Microsoft.International.Converters
{
    public static class KanaConverter
    {
        /// <summary>Hiragana (ぁ-ゖ, ゝ, ゞ) become the katakana at the same place in the next block; the rest is kept.</summary>
        public static string HiraganaToKatakana(string input)
        {
            if (input == null) return null;
            var chars = input.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if ((chars[i] >= '\u3041' && chars[i] <= '\u3096') || chars[i] == '\u309D' || chars[i] == '\u309E')
                {
                    chars[i] = (char)(chars[i] + 0x60);
                }
            }
            return new string(chars);
        }
    }
}
