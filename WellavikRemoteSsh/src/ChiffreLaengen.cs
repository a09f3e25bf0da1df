namespace Wellavik.Remote.Ssh;

/// <summary>Was eine Paketchiffre samt MAC an Schlüsselstoff und Rahmen braucht.</summary>
/// <param name="Schluessel">Länge des Chiffrenschlüssels.</param>
/// <param name="Iv">Länge des Initialisierungsvektors.</param>
/// <param name="Mac">Länge des MAC-Schlüssels.</param>
/// <param name="Tag">Länge des Prüfwerts hinter jedem Paket.</param>
/// <param name="Block">Blockgröße, auf die ein Paket aufgefüllt wird.</param>
/// <param name="LaengeAusserhalb">Ob die Paketlänge außerhalb der Verschlüsselung bzw. des MACs steht (AEAD, <c>-etm</c>).</param>
public readonly record struct ChiffreLaengen(int Schluessel, int Iv, int Mac, int Tag, int Block, bool LaengeAusserhalb);
