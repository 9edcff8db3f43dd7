/*
 * Tests for enum display models, string encryption round trips and pinyin conversion. EnumModel
 * and EnumObject take the text from a Description attribute and otherwise from the member name.
 * The pinyin helpers write Chinese characters as upper-case letters and pass other characters
 * through unchanged.
 */
using System.ComponentModel;
using BribeVik.Framework.Enums;
using BribeVik.Framework.Extensions;

namespace BribeVik.Framework.Tests;

public class EnumStringTests
{
    private enum OrderState
    {
        [Description("待支付")]
        Pending = 1,
        Paid = 2
    }

    [Fact]
    public void Enum_text_comes_from_Description_else_from_the_name()
    {
        var pending = new EnumModel(OrderState.Pending);
        var paid = new EnumObject(OrderState.Paid);

        Assert.Equal((1, "Pending", "待支付"), (pending.value, pending.name, pending.text));
        Assert.Equal((2, "Paid", "Paid"), (paid.ID, paid.Name, paid.Description));
    }

    [Fact]
    public void Encrypted_strings_decrypt_to_the_original()
    {
        var secret = "账户 alice:42".EncryptString();

        Assert.NotEqual("账户 alice:42", secret);
        Assert.Equal("账户 alice:42", secret.DecryptString());
    }

    [Fact]
    public void Pinyin_reads_Chinese_characters_and_keeps_others()
    {
        Assert.Equal("ZHONGGUO", "中国".GetPinyin());
        // GetFirstPinyin keeps one initial per Chinese character and leaves the hyphen and digit
        // as they are.
        Assert.Equal("BJ-2", "北京-2".GetFirstPinyin());
        Assert.Equal("ZHONGGUOa1", "中国a1".GetPinyin());
        Assert.Equal("L", StringExtensions.GetFirstCode("绿"));
        // A Latin letter is upper-cased rather than passed through as is.
        Assert.Equal("X", StringExtensions.GetFirstCode("x"));
    }
}
