/*
 * Checks the strict address rule, 0x followed by forty hex digits, and the looser check used while
 * an address is still being typed.
 */
namespace LPGuardians.Tests;

public class EvmAddressValidatorTests
{
    [Fact]
    public void AcceptsOnlyPrefixedFortyHexDigits()
    {
        Assert.True(EvmAddressValidator.IsValid("0x" + new string('a', 40)));
        Assert.False(EvmAddressValidator.IsValid("0x" + new string('g', 40)));
        Assert.False(EvmAddressValidator.IsValid(new string('a', 42)));
        // An empty field passes the interactive check, but a short partial address fails it.
        Assert.True(EvmAddressValidator.IsInteractiveInputValid(""));
        Assert.False(EvmAddressValidator.IsInteractiveInputValid("0x12"));
    }
}
