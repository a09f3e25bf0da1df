using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Motor.DBus;

/// <summary>Der Bus hat eine Anfrage mit einer Fehlerantwort beantwortet. Der gemeldete
/// Fehlername steht in <see cref="Name"/>.</summary>
internal sealed class DBusFehlerException : RemoteException
{
	/// <summary>
	/// Holds the error name from the bus reply.
	/// </summary>
	public string Name { get; }
}
