namespace Wellavik.Remote.Gemeinsam;

/// <summary>
/// Ersatz für die Lizenzprüfung des Herstellers, die nicht Teil dieses Produkts ist. Eine Lizenz
/// ist hier nicht zu haben; deshalb verweigert dieser Ersatz jedes Merkmal, immer. Kein Schlüssel,
/// keine Einstellung, Variable oder Zeit lässt ihn durch.
/// </summary>
public static class RemoteLizenz
{
    /// <summary>Verlangt eine Lizenz für das Merkmal; ohne Lizenz eine <see cref="RemoteException"/>.</summary>
    public static void Verlange(string merkmal) =>
        throw new RemoteException($"Für das Merkmal „{merkmal}“ liegt keine Lizenz vor.");
}
