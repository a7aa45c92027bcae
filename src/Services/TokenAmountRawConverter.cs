/*
 * Converts between decimal token amounts and integer base-unit strings for a given number of
 * decimals. It works on digit strings, so the raw side is not limited to a numeric type's range.
 * TryToRawAmount rejects amounts that are not positive and amounts with more fractional digits
 * than the token allows; it does not round. TryFromRawAmount accepts only ASCII digits and drops
 * trailing fractional zeros. Both reject decimals outside 0 to 28.
 */
using System.Globalization;

namespace LPGuardians.Services;

public static class TokenAmountRawConverter
{
    public static bool TryToRawAmount(decimal amount, int decimals, out string rawAmount)
    {
        rawAmount = string.Empty;

        if (amount <= 0 || decimals < 0 || decimals > 28)
        {
            return false;
        }

        // With invariant culture the 28-place format prints every significant fractional digit. It
        // uses no exponent or group separator, and the separator is always '.'.
        var text = amount.ToString(
            "0.############################",
            CultureInfo.InvariantCulture);
        var decimalSeparatorIndex = text.IndexOf('.');
        var integerPart = decimalSeparatorIndex < 0
            ? text
            : text[..decimalSeparatorIndex];
        var fractionalPart = decimalSeparatorIndex < 0
            ? string.Empty
            : text[(decimalSeparatorIndex + 1)..];

        if (fractionalPart.Length > decimals)
        {
            // Digits beyond the token's precision are allowed only if they are zeros. For example,
            // 1.0000001 with 6 decimals fails instead of being rounded.
            if (fractionalPart[decimals..].Any(c => c != '0'))
            {
                return false;
            }

            fractionalPart = fractionalPart[..decimals];
        }

        fractionalPart = fractionalPart.PadRight(decimals, '0');
        // Example with 6 decimals: 1.5 splits into 1 and 5, the fraction pads to 500000, and the
        // result is 1500000. For 0.25 the combined 0250000 loses its leading zero and becomes
        // 250000.
        var combined = (integerPart + fractionalPart).TrimStart('0');

        // An empty string after trimming means every digit was zero, which is rejected.
        if (combined.Length == 0 || combined.Any(c => c < '0' || c > '9'))
        {
            return false;
        }

        rawAmount = combined;
        return true;
    }

    public static bool TryFromRawAmount(string rawAmount, int decimals, out string humanAmount)
    {
        humanAmount = string.Empty;

        if (string.IsNullOrWhiteSpace(rawAmount) || decimals < 0 || decimals > 28)
        {
            return false;
        }

        var value = rawAmount.Trim();
        // Only ASCII digits are accepted after trimming whitespace, so signs, separators and
        // exponents fail.
        if (value.Length == 0 || value.Any(c => c < '0' || c > '9'))
        {
            return false;
        }

        // An all-zero input such as 000 becomes "0".
        value = value.TrimStart('0');
        if (value.Length == 0)
        {
            humanAmount = "0";
            return true;
        }

        if (decimals == 0)
        {
            humanAmount = value;
            return true;
        }

        // Left-padding to decimals+1 guarantees at least one integer digit. Example: raw 42 with 6
        // decimals becomes 0000042, which splits into 0 and 000042 and gives 0.000042. Raw 1500000
        // gives 1.5 once trailing zeros are trimmed.
        var padded = value.PadLeft(decimals + 1, '0');
        var integerLength = padded.Length - decimals;
        var integerPart = padded[..integerLength];
        var fractionalPart = padded[integerLength..].TrimEnd('0');
        humanAmount = fractionalPart.Length == 0
            ? integerPart
            : $"{integerPart}.{fractionalPart}";
        return true;
    }
}
