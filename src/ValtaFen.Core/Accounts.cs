/*
 * Manages sign-in and the credentials for signed-in requests. Load restores a saved device
 * credential and any unfinished browser login from the protected store. Begin and Exchange run a
 * PKCE-style login: Begin saves the state and verifier, and Exchange redeems the callback code for
 * a Device, saves it and creates a new AccountScope. Access and Send hand out access tokens for
 * that scope, refreshing them under a one-permit semaphore. Logout and Forget clear local
 * credentials and end the scope. The AccountScope instance acts as the session generation: Verify
 * compares references, so a scope that has been replaced fails with cancellation.
 */
using System.Net.Http;
using System.Text.Json;

namespace ValtaFen.Core;

// Owns login transactions and authenticated Gateway sessions.
public sealed class Accounts(Gateway gateway, Uri webOrigin, IProtectedStore vault) {
	private Gateway gateway = gateway;
	private Uri webOrigin = webOrigin;
	private IProtectedStore vault = vault;
	/// <summary>
	/// Credential whose access token Access returns; Save replaces it, and Logout and Forget clear
	/// it.
	/// </summary>
	private StoredDevice? current;
	/// <summary>
	/// Login transaction awaiting its browser callback; it is kept in the vault under "pending" so
	/// it survives a restart.
	/// </summary>
	private PendingLogin? pending;
	/// <summary>
	/// Source for the in-flight Begin or Exchange request; while it is set, Exchange refuses to
	/// run, and CancelLogin aborts it.
	/// </summary>
	private CancellationTokenSource? login;
	/// <summary>
	/// One permit, so a second caller waits for any refresh in progress and then finds the
	/// already-updated credential.
	/// </summary>
	private readonly SemaphoreSlim refreshGate = new(1);

	public AccountScope? Scope { get; private set; }

	public bool LoginPending => login != null || pending != null;

	public bool SigningOut { get; private set; }

	public event Action? Changed;

	public void Load() {
		StoredDevice? stored = vault.Read<StoredDevice>("device");
		pending = vault.Read<PendingLogin>("pending");
		// Discards an expired pending login; a null pending compares as false and is left alone.
		if (pending?.Expires <= DateTimeOffset.UtcNow) CancelLogin();
		// A saved credential is accepted only for the same gateway origin and only if it passes
		// ValidDevice; otherwise it stays unused.
		if (stored != null && stored.Origin == gateway.Origin.AbsoluteUri && ValidDevice(stored.Device)) {
			current = stored;
			Scope = new AccountScope(stored.Device);
			// Exchange refuses to run while a scope exists, so a pending login is useless once
			// signed in.
			if (pending != null) CancelLogin();
		}
	}

	public async Task<Uri> Begin(string provider, string email) {
		if (Scope != null || SigningOut) throw new UserError("Sign out before switching accounts.");
		// Aborts any earlier attempt so only one transaction is outstanding.
		CancelLogin();
		using CancellationTokenSource operation = new(TimeSpan.FromSeconds(45));
		// The finally block clears this only if it is still ours, because CancelLogin or a newer
		// Begin may have replaced it.
		login = operation;
		try {
			string state = Links.RandomToken(), verifier = Links.RandomToken();
			Guid installation = vault.Read<Guid>("installation");
			// If the stored value reads as Guid.Empty, a new installation ID is generated and
			// stored, so later logins reuse it.
			if (installation == Guid.Empty) {
				installation = Guid.NewGuid();
				vault.Write("installation", installation);
			}
			// Expiry is taken before the request, so the 10-minute window starts when sign-in
			// begins.
			DateTimeOffset expiry = DateTimeOffset.UtcNow.AddMinutes(10);
			LoginStart start = await gateway.Send<LoginStart>("/v1/auth/desktop/start", new {
				codeChallenge = Links.Challenge(verifier),
				state,
				installationId = installation,
				redirectURI = "com.valtafen.desktop:/auth/callback",
				provider = provider == "google" ? provider : null,
				email = ValidEmail(email) ? email : null
			}, ct: operation.Token);
			operation.Token.ThrowIfCancellationRequested();
			// A cancel, an empty transaction, or a sign-in or sign-out during the await discards
			// the result as a cancellation.
			if (start.Transaction == Guid.Empty || Scope != null || SigningOut) throw new OperationCanceledException();
			Uri browser = Links.Login(start.BrowserURL, webOrigin, start.Transaction);
			pending = new PendingLogin(start.Transaction, installation, state, verifier, expiry);
			vault.Write("pending", pending);
			return browser;
		} finally { if (login == operation) login = null; }
	}

	private static bool ValidEmail(string? email) {
		return email is { Length: > 0 and <= 254 } && System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$",
			System.Text.RegularExpressions.RegexOptions.CultureInvariant);
	}

	// Abandon browser/local completion without invalidating an existing signed-out recovery.
	public void CancelLogin() {
		login?.Cancel();
		login = null;
		pending = null;
		vault.Delete("pending");
	}

	// Redeem a callback only for the transaction that opened it.
	public async Task Exchange(AppLink link) {
		// Captured so that, after the await, a replaced or cancelled transaction is detected by
		// reference comparison.
		PendingLogin? attempt = pending;
		if (attempt == null || login != null || Scope != null || SigningOut)
			throw new UserError("Start sign-in from ValtaFen.");
		// A null result means the callback did not match the saved state or arrived after expiry.
		string? code = Links.CallbackCode(link, attempt.State, attempt.Expires, DateTimeOffset.UtcNow);
		if (code == null) throw new UserError("The sign-in link is invalid or expired. Start again in ValtaFen.");
		using CancellationTokenSource operation = new(TimeSpan.FromSeconds(45));
		login = operation;
		try {
			var device = await gateway.Send<Device>("/v1/auth/desktop/exchange", new {
				transaction = attempt.Transaction,
				installationId = attempt.Installation,
				state = attempt.State,
				codeVerifier = attempt.Verifier,
				code,
				redirectURI = "com.valtafen.desktop:/auth/callback"
			}, ct: operation.Token);
			operation.Token.ThrowIfCancellationRequested();
			if (!ReferenceEquals(pending, attempt) || Scope != null || SigningOut)
				throw new OperationCanceledException();
			// The transaction is consumed before Save; if Save rejects the device, Scope stays
			// null and sign-in must start again.
			vault.Delete("pending");
			pending = null;
			Save(device);
			Scope = new AccountScope(device);
			Changed?.Invoke();
		} finally { if (login == operation) login = null; }
	}

	private static bool ValidDevice(Device device) {
		// Both IDs must be GUIDs, the access token 11 to 8192 characters, the refresh token
		// exactly 43 characters, and ExpiresIn 1 to 3600 seconds.
		return Guid.TryParse(device.UserID, out _) && Guid.TryParse(device.DeviceID, out _)
			&& device.AccessToken is { Length: > 10 and <= 8192 }
			&& device.RefreshToken is { Length: 43 }
			&& device.ExpiresIn is > 0 and <= 3600;
	}

	private void Save(Device device) {
		if (!ValidDevice(device)) throw new UserError("The account credentials could not be verified.");
		// ExpiresIn becomes an absolute time here; for example, 3600 means one hour from now.
		StoredDevice stored = new(device, gateway.Origin.AbsoluteUri, DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn));
		vault.Write("device", stored);
		current = stored;
	}

	// Return the active account scope.
	public AccountScope Require() => Scope ?? throw new UserError("Sign in to use cloud processing.");

	// Confirm that the scope belongs to the active generation.
	public void Verify(AccountScope scope) {
		// Logout and Forget set Scope to null and End the old scope, so anyone still holding it
		// fails here.
		if (!ReferenceEquals(Scope, scope) || scope.Token.IsCancellationRequested)
			throw new OperationCanceledException();
	}

	// Return a valid, serialized, generation-checked access token.
	public async Task<string> Access(AccountScope scope, CancellationToken ct) {
		Verify(scope);
		await refreshGate.WaitAsync(ct);
		try {
			// Checked again because the scope may have ended while this call waited for the gate.
			Verify(scope);
			StoredDevice stored = current ?? throw new OperationCanceledException();
			// The token is reused while more than 30 seconds remain; one expiring in 20 seconds
			// triggers a refresh.
			if (stored.Expires > DateTimeOffset.UtcNow.AddSeconds(30)) return stored.Device.AccessToken;
			// The refresh is bound to the scope, not to ct, so only the end of the scope aborts it
			// midway.
			var device = await gateway.Send<Device>("/v1/auth/refresh", new { refreshToken = stored.Device.RefreshToken }, ct: scope.Token);
			Verify(scope);
			if (device.UserID != scope.UserID || device.DeviceID != scope.DeviceID)
				throw new UserError("The refreshed account could not be verified.");
			Save(device);
			// Checked after Save, so the new credentials are kept even if the caller gave up.
			ct.ThrowIfCancellationRequested();
			return device.AccessToken;
		} finally { refreshGate.Release(); }
	}

	// Send an authenticated account request through lifecycle-aware refresh handling.
	public async Task<T> Send<T>(AccountScope scope, string path, object? body = null, HttpMethod? verb = null,
		CancellationToken ct = default) {
		using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(scope.Token, ct);
		string token = await Access(scope, linked.Token);
		Verify(scope);
		T result = await gateway.Send<T>(path, body, token, linked.Token, verb);
		Verify(scope);
		linked.Token.ThrowIfCancellationRequested();
		return result;
	}

	// Sign out remotely with a short deadline, then always forget local credentials.
	public async Task<bool> Logout() {
		// A repeated call while signing out returns false at once.
		if (SigningOut) return false;
		SigningOut = true;
		try {
			CancelLogin();
			// Local state is cleared and listeners notified before any network call, so local
			// sign-out happens even offline.
			vault.Delete("device");
			StoredDevice? stored = current;
			current = null;
			AccountScope? scope = Scope;
			Scope = null;
			scope?.End();
			Changed?.Invoke();
			// Without a saved credential there is nothing to revoke remotely.
			if (stored == null) return true;
			using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(6));
			try {
				string token = stored.Device.AccessToken;
				if (stored.Expires <= DateTimeOffset.UtcNow) {
					// An expired access token is refreshed first; if the identity differs, the
					// result is false and no logout request is sent.
					var device = await gateway.Send<Device>("/v1/auth/refresh",
						new { refreshToken = stored.Device.RefreshToken }, ct: deadline.Token);
					if (device.UserID != stored.Device.UserID || device.DeviceID != stored.Device.DeviceID) return false;
					token = device.AccessToken;
				}
				// The refresh and the logout share one 6-second deadline; the listed failures
				// return false, and other exceptions propagate.
				await gateway.Send<object>("/v1/auth/logout", new { }, token, deadline.Token);
				return true;
			} catch (Exception error) when (error is UserError or HttpRequestException
				or OperationCanceledException or JsonException)
				{ return false; }
		} finally { SigningOut = false; Changed?.Invoke(); }
	}

	// Delete local credentials for a revoked or expired session generation.
	public void Forget(AccountScope scope) {
		// Verifying first keeps a stale scope from wiping a newer session.
		Verify(scope);
		vault.Delete("device");
		current = null;
		Scope = null;
		scope.End();
		Changed?.Invoke();
	}

	private record LoginStart(Guid Transaction, string BrowserURL);
}
