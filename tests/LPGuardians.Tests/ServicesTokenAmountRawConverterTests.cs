/*
 * Checks the conversion between decimal token amounts and raw integer strings scaled by the
 * token's decimals. A conversion to raw needs a positive amount with no digits lost. A conversion
 * from raw accepts only plain digit strings.
 */
namespace LPGuardians.Tests;

public class ServicesTokenAmountRawConverterTests
{
    [Fact]
    public void ToRawRefusesNonPositiveAmountsAndLostPrecision()
    {
        // 1.5 × 10^6 is 1500000.
        Assert.True(TokenAmountRawConverter.TryToRawAmount(1.5m, 6, out string raw));
        Assert.Equal("1500000", raw);
        // 0.0100 × 10^2 is exactly 1, so trailing zeros are not lost precision.
        Assert.True(TokenAmountRawConverter.TryToRawAmount(0.0100m, 2, out string trimmed));
        Assert.Equal("1", trimmed);
        // 0.001 × 10^2 is 0.1, which is not whole, so the conversion is refused.
        Assert.False(TokenAmountRawConverter.TryToRawAmount(0.001m, 2, out _));
        Assert.False(TokenAmountRawConverter.TryToRawAmount(0m, 18, out _));
        Assert.False(TokenAmountRawConverter.TryToRawAmount(-1m, 18, out _));
    }

    [Fact]
    public void FromRawAcceptsOnlyBareDigits()
    {
        // Raw "5" with 3 decimals is 0.005, and the result carries no trailing zeros.
        Assert.True(TokenAmountRawConverter.TryFromRawAmount("5", 3, out string small));
        Assert.Equal("0.005", small);
        Assert.True(TokenAmountRawConverter.TryFromRawAmount("1500000", 6, out string whole));
        Assert.Equal("1.5", whole);
        // Leading zeros are digits, so "000" is accepted and reads as 0. A sign or an exponent is
        // refused.
        Assert.True(TokenAmountRawConverter.TryFromRawAmount("000", 6, out string zero));
        Assert.Equal("0", zero);
        Assert.False(TokenAmountRawConverter.TryFromRawAmount("-1", 6, out _));
        Assert.False(TokenAmountRawConverter.TryFromRawAmount("1e18", 6, out _));
    }
}
