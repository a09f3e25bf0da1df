/*
 * Names the directions of a transfer: upload, download and Entfernt.
 */
namespace Wellavik.Remote.Motor;

public enum Richtung { Hochladen, Herunterladen, Entfernt }
