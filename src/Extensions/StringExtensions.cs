/*
 * Provides two string helpers: one escapes backslashes and single quotes so text can sit inside a
 * single-quoted JavaScript literal, the other adds or strips a "pk_" prefix depending on sandbox
 * mode.
 */
namespace MelveVo.Plugin.Payments.SquareWebPayments.Extensions;

public static class StringExtensions {
    public static string FixIllegalJavaScriptChars(this string text) {
        if (string.IsNullOrEmpty(text)) {
            return text;
        }

        // Backslashes must be doubled before quotes are escaped, otherwise the backslash added for
        // each quote would itself be doubled.
        text = text.Replace("\\", "\\\\").Replace("'", "\\'");
        return text;
    }

    public static string PrepareSquareValue(this string value, bool sandbox) {
        if (string.IsNullOrWhiteSpace(value)) {
            return string.Empty;
        }

        if (sandbox) {
            if (value.StartsWith("pk_")) {
                return value;
            }

            return "pk_" + value;
        }

        // Outside sandbox mode, "pk_abc" becomes "abc".
        if (value.StartsWith("pk_")) {
            return value.Substring(3);
        }

        return value;
    }
}
