// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: die Prüfung der Pufferlängen, die alle Verfahren hier teilen.
namespace Wellavik.Global.Krypto;

internal static class Laengen
{
    /// <summary>Wirft eine <see cref="ArgumentException"/>, wenn <paramref name="laenge"/> nicht <paramref name="soll"/> ist.</summary>
    public static void Pruefe(int laenge, int soll, string name)
    {
        if (laenge != soll)
        {
            throw new ArgumentException($"Erwartet werden {soll} Bytes, nicht {laenge}.", name);
        }
    }
}
