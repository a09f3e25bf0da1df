/*
 * Buffers incoming channel data in a ring array that starts at the smaller of the cap and 64 KiB
 * and grows up to the cap given to the constructor; more buffered data than the cap is treated as
 * the peer's protocol error. Schreibe appends data and wakes any pending readers, and Beende marks
 * the end and can record an error. LiesAsync drains what is buffered, reports the count through
 * Verbraucht, and otherwise waits on a TaskCompletionSource shared with the writers. One lock
 * guards all state, and waiters are completed only after it is released.
 */
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Eingangspuffer eines Kanals: ein Ringpuffer, der bei Bedarf bis zum Deckel
/// wächst. Der Deckel ist das Fenster, das wir zugesagt haben: schiebt die
/// Gegenstelle mehr, als sie darf, ist das ihr Protokollfehler.
/// </summary>
internal sealed class KanalPuffer
{
	private readonly int _deckel;
	private readonly object _sperre = new();

	private byte[] _ring;
	private int _anfang;
	private int _laenge;
	private bool _ende;
	private Exception? _fehler;
	private TaskCompletionSource? _warter;

	public KanalPuffer(int deckel)
	{
		_deckel = deckel;
		_ring = new byte[Math.Min(deckel, 64 * 1024)];
	}

	/// <summary>Meldet gelesene Bytes, damit das Fenster berichtigt werden kann.</summary>
	public Action<int>? Verbraucht { get; set; }

	public int Gepuffert
	{
		get { lock (_sperre) return _laenge; }
	}

	public void Schreibe(ReadOnlySpan<byte> daten)
	{
		TaskCompletionSource? wecke;
		lock (_sperre)
		{
			if (_ende)
				throw new ProtokollException("Kanaldaten nach EOF.");
			if (_laenge + daten.Length > _deckel)
				throw new ProtokollException(
					"Die Gegenstelle hat mehr Daten geschickt, als das Kanalfenster erlaubt.");

			if (_laenge + daten.Length > _ring.Length)
			{
				// Doubles the array but takes at least what is needed, never more than the cap: a
				// 64 KiB ring holding 60 KiB plus 10 KiB new gives max(128, 70) = 128 KiB, then
				// the cap. Kopiere lays the old bytes out from index 0, which is why _anfang is
				// reset.
				byte[] groesser = new byte[Math.Min(_deckel, Math.Max(_ring.Length * 2, _laenge + daten.Length))];
				Kopiere(groesser);
				_anfang = 0;
				_ring = groesser;
			}
			// Writing wraps at the array end: ring 16, _anfang 12, _laenge 3 gives stelle 15 and
			// teil 1, and the remaining bytes go to the start of the array.
			int stelle = (_anfang + _laenge) % _ring.Length;
			int teil = Math.Min(daten.Length, _ring.Length - stelle);
			daten.Slice(0, teil).CopyTo(_ring.AsSpan(stelle));
			daten.Slice(teil).CopyTo(_ring);
			_laenge += daten.Length;

			wecke = _warter;
			_warter = null;
		}
		wecke?.TrySetResult();
	}

	public void Beende(Exception? fehler = null)
	{
		TaskCompletionSource? wecke;
		lock (_sperre)
		{
			_ende = true;
			// Only the first error is kept; later calls still set the end flag.
			_fehler ??= fehler;
			wecke = _warter;
			_warter = null;
		}
		wecke?.TrySetResult();
	}

	public async ValueTask<int> LiesAsync(Memory<byte> ziel, CancellationToken abbruch)
	{
		if (ziel.IsEmpty)
			return 0;
		while (true)
		{
			Task warten;
			int gelesen = 0;
			lock (_sperre)
			{
				if (_laenge > 0)
				{
					int menge = Math.Min(ziel.Length, _laenge);
					int teil = Math.Min(menge, _ring.Length - _anfang);
					_ring.AsSpan(_anfang, teil).CopyTo(ziel.Span);
					// Copies the wrapped part from the array start; when nothing wraps, menge -
					// teil is zero.
					_ring.AsSpan(0, menge - teil).CopyTo(ziel.Span[teil..]);
					_anfang = (_anfang + menge) % _ring.Length;
					_laenge -= menge;
					// An empty buffer restarts at index 0, so later reads and writes wrap less
					// often.
					if (_laenge == 0)
						_anfang = 0;
					gelesen = menge;
				}
				else if (_ende)
				{
					if (_fehler != null)
						throw new SshGetrenntException(
							"Der Kanal wurde wegen eines Fehlers beendet.", _fehler);
					return 0;
				}
				// All readers waiting at the same time share this one task.
				if (gelesen == 0 && _warter == null)
					_warter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
				warten = _warter?.Task ?? Task.CompletedTask;
			}
			if (gelesen > 0)
			{
				Verbraucht?.Invoke(gelesen);
				return gelesen;
			}
			// Cancelling only stops this wait and leaves the buffered data unchanged; the loop
			// checks again because another reader may already have taken the data.
			await warten.WaitAsync(abbruch).ConfigureAwait(false);
		}
	}

	private void Kopiere(byte[] ziel)
	{
		int teil = Math.Min(_laenge, _ring.Length - _anfang);
		_ring.AsSpan(_anfang, teil).CopyTo(ziel);
		_ring.AsSpan(0, _laenge - teil).CopyTo(ziel.AsSpan(teil));
	}
}
