/*
 * Parses version strings into immutable values and orders them. TryParse cuts off build metadata,
 * splits the pre-release off at the first hyphen, and requires exactly three all-digit numbers
 * that fit in int. CompareTo orders by major, minor and patch, then ranks a release above its
 * pre-releases. When both sides carry a pre-release, it hands them to ComparePreRelease. ToString
 * prints the version back without build metadata.
 */
using System.Linq;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Parses and compares <c>X.Y.Z[-preRelease][+build]</c> versions using
/// SemVer 2.0.0 precedence (the build metadata is ignored for ordering).
/// </summary>
internal sealed class SemanticVersion : IComparable<SemanticVersion>
{
    private SemanticVersion(int major, int minor, int patch, string? preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? PreRelease { get; }

    public static bool TryParse(string text, out SemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        text = text.Trim();

        // Build metadata is cut first and never validated, so "1.2.3-rc.1+b.5" continues as
        // "1.2.3-rc.1".
        int plus = text.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0)
            text = text.Substring(0, plus);

        string? pre = null;
        int dash = text.IndexOf('-', StringComparison.Ordinal);
        if (dash >= 0)
        {
            pre = text.Substring(dash + 1);
            text = text.Substring(0, dash);
            // Each dot-separated identifier must be non-empty ASCII letters or digits: "rc.1"
            // passes, while "rc..1" fails, and so does "rc-1" because of its hyphen.
            if (pre.Length == 0 || pre.Split('.').Any(part => part.Length == 0
                || !part.All(char.IsAsciiLetterOrDigit)))
                return false;
        }

        string[] nums = text.Split('.');
        // "1.2" or "1.2.x" is rejected here; int.TryParse then rejects numbers too large for int.
        if (nums.Length != 3 || nums.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit)))
            return false;
        if (!int.TryParse(nums[0], out int major)
            || !int.TryParse(nums[1], out int minor)
            || !int.TryParse(nums[2], out int patch))
            return false;

        version = new SemanticVersion(major, minor, patch, pre);
        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        // Any version sorts after null.
        if (other == null)
            return 1;

        int c = Major.CompareTo(other.Major);
        if (c != 0)
            return c;
        c = Minor.CompareTo(other.Minor);
        if (c != 0)
            return c;
        c = Patch.CompareTo(other.Patch);
        if (c != 0)
            return c;

        // A release outranks any of its pre-releases.
        if (PreRelease == null)
            return other.PreRelease == null ? 0 : 1;
        if (other.PreRelease == null)
            return -1;

        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    private static int ComparePreRelease(string left, string right)
    {
        string[] l = left.Split('.');
        string[] r = right.Split('.');
        // Identifiers are compared pairwise until the shorter list runs out.
        for (int i = 0; i < Math.Min(l.Length, r.Length); i++)
        {
            bool ln = l[i].All(char.IsAsciiDigit);
            bool rn = r[i].All(char.IsAsciiDigit);
            int c;
            if (ln && rn)
            {
                // Numeric identifiers are compared by digit count after stripping leading zeros,
                // then ordinally, so arbitrarily long numbers never overflow; "2" against "10" is
                // 1 digit against 2, so "2" ranks lower.
                c = l[i].TrimStart('0').Length.CompareTo(r[i].TrimStart('0').Length);
                if (c == 0)
                    c = string.CompareOrdinal(l[i].TrimStart('0'), r[i].TrimStart('0'));
            }
            else if (ln)
            {
                c = -1; // numeric identifiers rank below alphanumeric ones
            }
            else if (rn)
            {
                c = 1;
            }
            else
            {
                // Ordinal comparison: "alpha" ranks below "beta", and uppercase sorts before
                // lowercase.
                c = string.CompareOrdinal(l[i], r[i]);
            }
            if (c != 0)
                return Math.Sign(c);
        }

        // When all shared identifiers are equal, the longer list ranks higher, so "alpha" ranks
        // below "alpha.1".
        return l.Length.CompareTo(r.Length);
    }

    /// <summary>
    /// Build metadata was dropped during parsing, so a version parsed from "1.2.3+b" prints as
    /// "1.2.3".
    /// </summary>
    public override string ToString() =>
        Major + "." + Minor + "." + Patch + (PreRelease == null ? "" : "-" + PreRelease);
}
