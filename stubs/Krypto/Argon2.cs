// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: Argon2 (RFC 9106), die Arbeit erledigt BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Wellavik.Global.Krypto;

/// <summary>Die Varianten von Argon2 nach RFC 9106.</summary>
public enum Argon2Typ
{
    /// <summary>Argon2d: datenabhängiger Speicherzugriff.</summary>
    Argon2d,

    /// <summary>Argon2i: datenunabhängiger Speicherzugriff.</summary>
    Argon2i,

    /// <summary>Argon2id: die Mischform aus beiden.</summary>
    Argon2id,
}

/// <summary>Die Schlüsselableitung Argon2 nach RFC 9106 in der Version 0x13.</summary>
public static class Argon2
{
    /// <summary>
    /// Berechnet Argon2 der Variante <paramref name="typ"/> über <paramref name="kennwort"/> und
    /// <paramref name="salz"/>; <paramref name="geheimnis"/> (K) und <paramref name="zusatz"/> (X)
    /// gehen nur ein, wenn sie nicht leer sind. <paramref name="speicherKiB"/> ist der Speicherbedarf
    /// in KiB, <paramref name="durchgaenge"/> die Zahl der Durchgänge, <paramref name="parallelitaet"/>
    /// die Zahl der Bahnen; die Länge von <paramref name="ausgabe"/> bestimmt die Länge des Ergebnisses.
    /// </summary>
    public static void Berechne(Argon2Typ typ, ReadOnlySpan<byte> kennwort, ReadOnlySpan<byte> salz,
        ReadOnlySpan<byte> geheimnis, ReadOnlySpan<byte> zusatz, int speicherKiB, int durchgaenge,
        int parallelitaet, Span<byte> ausgabe)
    {
        int variante = typ switch
        {
            Argon2Typ.Argon2d => Argon2Parameters.Argon2d,
            Argon2Typ.Argon2i => Argon2Parameters.Argon2i,
            Argon2Typ.Argon2id => Argon2Parameters.Argon2id,
            _ => throw new ArgumentOutOfRangeException(nameof(typ), typ, "Unbekannte Argon2-Variante."),
        };

        byte[] kennwortKopie = kennwort.ToArray();
        byte[] geheimnisKopie = geheimnis.ToArray();
        byte[] ergebnis = new byte[ausgabe.Length];
        var bauer = new Argon2Parameters.Builder(variante)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salz.ToArray())
            .WithIterations(durchgaenge)
            .WithMemoryAsKB(speicherKiB)
            .WithParallelism(parallelitaet);
        if (!geheimnis.IsEmpty)
        {
            bauer.WithSecret(geheimnisKopie);
        }

        if (!zusatz.IsEmpty)
        {
            bauer.WithAdditional(zusatz.ToArray());
        }

        Argon2Parameters parameter = bauer.Build();
        try
        {
            var erzeuger = new Argon2BytesGenerator();
            erzeuger.Init(parameter);
            erzeuger.GenerateBytes(kennwortKopie, ergebnis);
            ergebnis.CopyTo(ausgabe);
        }
        finally
        {
            parameter.Clear();
            bauer.Clear();
            CryptographicOperations.ZeroMemory(kennwortKopie);
            CryptographicOperations.ZeroMemory(geheimnisKopie);
            CryptographicOperations.ZeroMemory(ergebnis);
        }
    }
}
