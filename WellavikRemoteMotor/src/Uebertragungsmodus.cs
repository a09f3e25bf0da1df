namespace Wellavik.Remote.Motor;

/// <summary>
/// The default value is Binaer, the zero member.
/// </summary>
public enum Uebertragungsmodus { Binaer, Text, Automatisch }
/// <summary>Was geschieht, wenn am Ziel schon eine Datei mit demselben Namen liegt.</summary>
public enum Konfliktregel { Ueberschreiben, NurNeuere, WennVerschieden, Fortsetzen, Ueberspringen, Umbenennen, Fragen }
