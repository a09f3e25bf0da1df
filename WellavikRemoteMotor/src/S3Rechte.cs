using Wellavik.Remote.S3;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Die ACL als Matrix: der Besitzer und die beiden festen Gruppen von S3 gegen die Rechte.
/// </summary>
public static class S3Rechte
{
    /// <summary>Die beiden festen Gruppen von S3.</summary>
    public const string Alle = "http://acs.amazonaws.com/groups/global/AllUsers";
    /// <summary>
    /// Rows 1 and 2 of the matrix belong to these groups; see Zeile.
    /// </summary>
    public const string Authentifizierte = "http://acs.amazonaws.com/groups/global/AuthenticatedUsers";

    /// <summary>Die Rechte; die Reihenfolge zählt für die Matrix.</summary>
    public static IReadOnlyList<string> Spalten { get; } =
    [
        "READ", "WRITE", "READ_ACP", "WRITE_ACP", "FULL_CONTROL"
    ];

    /// <summary>Welche Häkchen zu einer ACL gehören: Besitzer, die beiden Gruppen, Rechte.</summary>
    public static bool[,] Matrix(string besitzer, IEnumerable<S3Berechtigung> berechtigungen)
    {
        ArgumentNullException.ThrowIfNull(berechtigungen);
        // The row count of 3 and the row order must match Zeile and the recipient array in
        // Berechtigungen.
        var matrix = new bool[3, Spalten.Count];
        foreach (var berechtigung in berechtigungen)
        {
            var zeile = Zeile(besitzer, berechtigung.Empfaenger);
            var spalte = Spalten.IndexOf(berechtigung.Recht);
            // Grants for other accounts or unknown rights have no cell and are skipped; duplicates
            // just set the same cell again.
            if (zeile >= 0 && spalte >= 0) matrix[zeile, spalte] = true;
        }
        return matrix;
    }

    /// <summary>
    /// Die ACL, die die Matrix wiedergibt; was nicht in die Matrix gehört, steht unverändert dahinter.
    /// </summary>
    public static IReadOnlyList<S3Berechtigung> Berechtigungen(string besitzer,
        IEnumerable<S3Berechtigung> bisher, bool[,] matrix)
    {
        ArgumentNullException.ThrowIfNull(bisher);
        ArgumentNullException.ThrowIfNull(matrix);
        // The array order must match the row numbers from Zeile: owner 0, authenticated users 1,
        // all users 2.
        var empfaenger = new[] { besitzer, Authentifizierte, Alle };
        var liste = new List<S3Berechtigung>();
        for (var z = 0; z < 3; z++)
            for (var s = 0; s < Spalten.Count; s++)
                if (matrix[z, s]) liste.Add(new S3Berechtigung(empfaenger[z], Spalten[s]));
        // Rechte an anderen Konten bleiben, wie sie waren.
        liste.AddRange(bisher.Where(b => Zeile(besitzer, b.Empfaenger) < 0));
        return liste;
    }

    /// <summary>Die Rechte an anderen Konten; zum Zeigen, nicht zum Zurückspeisen.</summary>
    public static IReadOnlyList<S3Berechtigung> Andere(string besitzer,
        IEnumerable<S3Berechtigung> berechtigungen)
        => [.. berechtigungen.Where(b => Zeile(besitzer, b.Empfaenger) < 0)];

    /// <summary>
    /// The owner is checked first, so if the owner equals a group URI, row 0 wins.
    /// </summary>
    private static int Zeile(string besitzer, string empfaenger)
        => empfaenger == besitzer ? 0
            : empfaenger == Authentifizierte ? 1
            : empfaenger == Alle ? 2
            : -1;

    /// <summary>
    /// This is a private helper because IReadOnlyList has no IndexOf; it compares ordinally and
    /// returns -1 when the value is not found.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<string> liste, string wert)
    {
        for (var i = 0; i < liste.Count; i++)
            if (liste[i] == wert) return i;
        return -1;
    }
}
