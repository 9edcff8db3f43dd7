// 替身（stand-in）：ChineseChar 原属一个无包源提供的拼音转换库，这里只写出 StringExtensions 用到的成员。
// 读音交给 ICU4N 的 "Han-Latin" 转写器（中 → zhōng），再把声调符号换成数字（→ ZHONG1）。
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using ICU4N.Text;

namespace Microsoft.International.Converters.PinYinConverter
{
    /// <summary>
    /// 单个汉字及其拼音读音。
    /// </summary>
    public class ChineseChar
    {
        private static readonly Transliterator HanLatin = Transliterator.GetInstance("Han-Latin");

        /// <summary>
        /// 取汉字的读音；不是汉字时抛出 <see cref="NotSupportedException"/>。
        /// </summary>
        public ChineseChar(char ch)
        {
            var latin = char.GetUnicodeCategory(ch) == UnicodeCategory.OtherLetter ? HanLatin.Transliterate(ch.ToString()) : string.Empty;
            if (latin.Length == 0 || latin == ch.ToString())
            {
                throw new NotSupportedException($"「{ch}」不是汉字。");
            }

            Pinyins = new ReadOnlyCollection<string>(new[] { ToNumbered(latin) });
        }

        /// <summary>
        /// 读音列表：大写拼音加声调数字（轻声为 5），如 ZHONG1。
        /// </summary>
        public ReadOnlyCollection<string> Pinyins { get; }

        /// <summary>把带声调符号的拼音（zhōng）换成大写加声调数字（ZHONG1）。</summary>
        private static string ToNumbered(string latin)
        {
            var tone = 5;
            var builder = new StringBuilder();
            foreach (var c in latin.Normalize(NormalizationForm.FormD))
            {
                var mark = "\u0304\u0301\u030C\u0300".IndexOf(c);
                if (mark >= 0)
                {
                    tone = mark + 1;
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant() + tone;
        }
    }
}
