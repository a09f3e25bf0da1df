using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Motor.DBus;

/// <summary>Der Bus hat eine Anfrage mit einer Fehlerantwort beantwortet. Der gemeldete
/// Fehlername steht in <see cref="Name"/>.</summary>
internal sealed class DBusFehlerException : RemoteException
{
	/// <summary>Eine Fehlerantwort mit ihrem Fehlernamen und ihrer Meldung.</summary>
	public DBusFehlerException(string name, string meldung)
		: base(meldung.Length > 0 ? $"{name}: {meldung}" : name)
	{
		Name = name;
	}

	/// <summary>
	/// Holds the error name from the bus reply.
	/// </summary>
	public string Name { get; }
}
