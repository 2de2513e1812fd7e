/*
 * Reads and changes the link between this desktop's credential and a Builder account email over
 * HTTP, and turns the server's answer into UI text. Each public operation goes through Call, which
 * adds a 15-second overall deadline and one retry, then calls the request delegate: either a
 * caller-supplied transport or Request. Request sends to the current Velvimex access point and
 * maps HTTP and network failures to BuilderAccountLinkError codes. Parse then checks the JSON
 * reply into a BuilderAccountState, and BuilderAccountPresentation derives headings, messages and
 * visibility flags from that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Immutable result of one call. When built by Parse, State is "unassigned", "pending" or "linked",
/// Email is lower-cased and normalized or null, and Name is null or at most 100 characters with no
/// line breaks or NUL.
/// </summary>
sealed class BuilderAccountState {
	public readonly string State;
	public readonly string Email;
	public readonly string Name;
	public BuilderAccountState(string state, string email, string name = null) {
		State = state;
		Email = email;
		Name = name;
	}
}

/// <summary>
/// Maps a state to display settings. For example, "pending" gives Linked false, ShowEmail true,
/// ShowAction true and Action "Cancel pending link". "unassigned" gives the same Action text, but
/// ShowAction is false, so that text stays hidden.
/// </summary>
sealed class BuilderAccountPresentation {
	public readonly bool Linked;
	public readonly bool ShowEmail;
	public readonly bool ShowAction;
	public readonly string Heading;
	public readonly string Message;
	public readonly string Action;
	public BuilderAccountPresentation(BuilderAccountState state) {
		Linked = state.State == "linked";
		ShowEmail = !Linked;
		ShowAction = Linked || state.State == "pending";
		Heading = Linked ? "Connected account" : "Connect your Builder account (optional)";
		// A linked account shows its email, falls back to its name, and shows "Connected" when the
		// server sent neither.
		Message = Linked
			? (state.Email ?? state.Name ?? "Connected")
			: (state.State == "pending"
				? "Saved. Sign in to Builder with this email to finish connecting."
				: "Optional. You can leave this blank and connect later.");
		Action = Linked ? "Unlink" : "Cancel pending link";
	}
}

/// <summary>
/// Carries a machine-readable Code next to the user message. Retryable is set only by HttpError for
/// 502/503/504 and by Request for network failures or timeouts without a response; Call uses it to
/// decide whether to try again once.
/// </summary>
sealed class BuilderAccountLinkError : IOException {
	public readonly string Code;
	public readonly bool Retryable;
	public BuilderAccountLinkError(string code, bool retryable = false)
		: base(MessageFor(code)) {
		Code = code;
		Retryable = retryable;
	}
	/// <summary>
	/// Any code not listed here, such as "account-link-unavailable", gets the generic save-failed
	/// message.
	/// </summary>
	public static string MessageFor(string code) {
		if (code == "physical-input-required")
			return "Use the physical keyboard or mouse at this PC to change the email link.";
		if (code == "invalid-email") return "Enter a valid email address.";
		if (code == "account-link-revoked")
			return "This desktop connection needs administrator review.";
		if (code == "account-link-rate-limited")
			return "Too many attempts. Wait a moment, then choose Connect again.";
		if (code == "account-link-timeout") return "The email link request timed out. Try again.";
		if (code == "account-link-network") return "The email link could not reach Builder. Try again.";
		if (code == "account-link-invalid-response")
			return "Builder returned an invalid email link response. Try again later.";
		return "Builder could not save the email link. Try again.";
	}
}

sealed class BuilderAccountLink {
	/// <summary>
	/// One limit for three things: the serialized request body, the response body in bytes, and the
	/// JSON length given to the deserializer.
	/// </summary>
	const int MaximumBytes = 1024;
	/// <summary>
	/// Used both as the overall budget for a Call, including its retry, and as the per-request
	/// connect and read/write timeouts in Request.
	/// </summary>
	const int TimeoutMilliseconds = 15000;
	readonly string token;
	/// <summary>
	/// Takes the HTTP method, an optional JSON body and a cancellation token, and returns the
	/// deserialized reply. Tests can inject a transport; otherwise Request is used.
	/// </summary>
	readonly Func<string, Dictionary<string, object>, CancellationToken, Dictionary<string, object>>
		request;
	public BuilderAccountLink(string credential,
		Func<string, Dictionary<string, object>, CancellationToken,
			Dictionary<string, object>> transport = null) {
		token = credential;
		request = transport ?? Request;
	}
	public static string NormalizeEmail(string value) {
		string email = (value ?? "").Trim();
		if (email.Length == 0 || email.Length > 254)
			throw new BuilderAccountLinkError("invalid-email");
		foreach (char c in email)
			if (char.IsControl(c) || char.IsWhiteSpace(c))
				throw new BuilderAccountLinkError("invalid-email");
		try {
			System.Net.Mail.MailAddress address = new System.Net.Mail.MailAddress(email);
			if (!string.Equals(address.Address, email,
				StringComparison.OrdinalIgnoreCase) || address.Host.IndexOf('.') < 0)
				throw new FormatException();
		} catch (FormatException) {
			throw new BuilderAccountLinkError("invalid-email");
		}
		return email.ToLowerInvariant();
	}
	public BuilderAccountState Read(CancellationToken cancel) {
		return Call("GET", null, cancel);
	}
	/// <summary>
	/// The body is built once, so Call's retry resends the same consent_id. Each new Connect call
	/// creates a fresh one.
	/// </summary>
	public BuilderAccountState Connect(string email, bool physicalConsent, CancellationToken cancel) {
		if (!physicalConsent) throw new BuilderAccountLinkError("physical-input-required");
		Dictionary<string, object> body = new Dictionary<string, object> {
			{ "email", NormalizeEmail(email) },
			{ "consent_id", Guid.NewGuid().ToString("D") }
		};
		return Call("POST", body, cancel);
	}
	/// <summary>
	/// CancelPending and Unlink both send DELETE. They differ only in that Unlink adds an "unlink":
	/// true body.
	/// </summary>
	public BuilderAccountState CancelPending(bool physicalConsent, CancellationToken cancel) {
		if (!physicalConsent) throw new BuilderAccountLinkError("physical-input-required");
		return Call("DELETE", null, cancel);
	}
	public BuilderAccountState Unlink(bool physicalConsent, CancellationToken cancel) {
		if (!physicalConsent) throw new BuilderAccountLinkError("physical-input-required");
		return Call("DELETE", new Dictionary<string, object> { { "unlink", true } }, cancel);
	}
	/// <summary>
	/// The reply must have ok == true as a real bool, a string state from the three allowed values
	/// and an "email" key whose value is null or a string. "name" is optional. Any violation
	/// becomes "account-link-invalid-response".
	/// </summary>
	public static BuilderAccountState Parse(Dictionary<string, object> value) {
		object okValue, stateValue, emailValue;
		if (value == null
			|| !value.TryGetValue("ok", out okValue) || !(okValue is bool) || !(bool)okValue
			|| !value.TryGetValue("state", out stateValue)
			|| !(stateValue is string)
			|| !value.TryGetValue("email", out emailValue)
			|| (emailValue != null && !(emailValue is string)))
			throw new BuilderAccountLinkError("account-link-invalid-response");
		string state = (string)stateValue;
		if (state != "unassigned" && state != "pending" && state != "linked")
			throw new BuilderAccountLinkError("account-link-invalid-response");
		string email = null;
		if (emailValue != null) {
			// A bad email from the server is reported as an invalid response, not as
			// "invalid-email", so the message does not blame the user's input.
			try { email = NormalizeEmail((string)emailValue); }
			catch (BuilderAccountLinkError) {
				throw new BuilderAccountLinkError("account-link-invalid-response");
			}
		}
		object nameValue;
		string name = null;
		if (value.TryGetValue("name", out nameValue) && nameValue != null) {
			name = nameValue as string;
			if (name == null || name.Length > 100 || name.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
				throw new BuilderAccountLinkError("account-link-invalid-response");
		}
		return new BuilderAccountState(state, email, name);
	}
	/// <summary>
	/// Links the caller's token with a 15-second timer and allows at most two attempts.
	/// Cancellation by the caller surfaces as OperationCanceledException. When only the timer
	/// fires, the result is "account-link-timeout".
	/// </summary>
	BuilderAccountState Call(string method, Dictionary<string, object> body,
		CancellationToken cancel) {
		using (CancellationTokenSource linked =
			CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
			linked.CancelAfter(TimeoutMilliseconds);
			int attempts = 0;
			while (true) {
				try {
					linked.Token.ThrowIfCancellationRequested();
					return Parse(request(method, body, linked.Token));
				} catch (BuilderAccountLinkError error) {
					// The linked token may have fired during the request. If the caller cancelled,
					// their cancellation is rethrown; otherwise the deadline passed, and that is
					// reported as a timeout, not as the inner error.
					if (linked.IsCancellationRequested) {
						cancel.ThrowIfCancellationRequested();
						throw new BuilderAccountLinkError("account-link-timeout");
					}
					// Worked case: the first attempt gets a 503, which is retryable with attempts
					// at 0, so the loop waits 200 ms, sets attempts to 1 and tries again. A second
					// 503 is rethrown.
					if (!error.Retryable || attempts != 0) throw;
					// WaitOne returns true when the linked token fires during the 200 ms pause.
					// Then the retry is abandoned with the same caller-versus-deadline split.
					if (linked.Token.WaitHandle.WaitOne(200)) {
						cancel.ThrowIfCancellationRequested();
						throw new BuilderAccountLinkError("account-link-timeout");
					}
				} catch (OperationCanceledException) {
					if (cancel.IsCancellationRequested) throw;
					throw new BuilderAccountLinkError("account-link-timeout");
				} catch (Exception) {
					throw new BuilderAccountLinkError("account-link-unavailable");
				}
				++attempts;
			}
		}
	}
	/// <summary>
	/// 400/422 mean the server refused the email, and 401/403 mean the credential is no longer
	/// accepted. Other statuses are "unavailable" and are retryable only for the gateway codes 502,
	/// 503 and 504.
	/// </summary>
	static BuilderAccountLinkError HttpError(int status) {
		if (status == 400 || status == 422)
			return new BuilderAccountLinkError("invalid-email");
		if (status == 401 || status == 403)
			return new BuilderAccountLinkError("account-link-revoked");
		if (status == 429)
			return new BuilderAccountLinkError("account-link-rate-limited");
		return new BuilderAccountLinkError("account-link-unavailable",
			status == 502 || status == 503 || status == 504);
	}
	Dictionary<string, object> Request(string method, Dictionary<string, object> body,
		CancellationToken cancel) {
		cancel.ThrowIfCancellationRequested();
		// The access point is read once per request. The same instance supplies the URL and proxy
		// and is the one reported by Failed below.
		Velvimex.AccessPoint access = Velvimex.AccessPoints.Current;
		cancel.ThrowIfCancellationRequested();
		HttpWebRequest web = (HttpWebRequest)WebRequest.Create(
			access.Url + "/remote/builder-account");
		web.Proxy = access.Proxy;
		web.Method = method;
		// Redirects are not followed, so a redirect response ends in the error handling below.
		web.AllowAutoRedirect = false;
		web.Timeout = TimeoutMilliseconds;
		web.ReadWriteTimeout = TimeoutMilliseconds;
		web.Headers["Authorization"] = "Bearer " + token;
		web.UserAgent = "IXVONIA-Builder/3.4.16";
		// Aborting on cancellation interrupts a blocked request-stream write or GetResponse, which
		// then throws a WebException.
		using (CancellationTokenRegistration abort = cancel.Register(web.Abort)) {
		if (body != null) {
			byte[] payload = Encoding.UTF8.GetBytes(
				new JavaScriptSerializer().Serialize(body));
			try {
				// Oversized bodies are reported as "invalid-email", because the email is the only
				// variable-length field that Connect sends.
				if (payload.Length > MaximumBytes)
					throw new BuilderAccountLinkError("invalid-email");
				web.ContentType = "application/json";
				web.ContentLength = payload.Length;
				using (Stream stream = web.GetRequestStream())
					stream.Write(payload, 0, payload.Length);
			} finally { Array.Clear(payload, 0, payload.Length); }
		}
		try {
			using (HttpWebResponse response = (HttpWebResponse)web.GetResponse()) {
				// Any status other than 200 that arrives without an exception is still treated as
				// an error.
				if (response.StatusCode != HttpStatusCode.OK)
					throw HttpError((int)response.StatusCode);
				// ContentLength is -1 when the header is absent. That passes this check, and the
				// read loop enforces the cap.
				if (response.ContentLength > MaximumBytes)
					throw new BuilderAccountLinkError("account-link-invalid-response");
				using (Stream stream = response.GetResponseStream())
				using (MemoryStream bytes = new MemoryStream()) {
					byte[] buffer = new byte[1024];
					int read;
					// Example: 1000 bytes buffered plus a further 100-byte read gives 1100 > 1024,
					// so the reply is refused before it is stored.
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
						cancel.ThrowIfCancellationRequested();
						if (bytes.Length + read > MaximumBytes)
							throw new BuilderAccountLinkError("account-link-invalid-response");
						bytes.Write(buffer, 0, read);
					}
					try {
						return new JavaScriptSerializer { MaxJsonLength = MaximumBytes }
							.Deserialize<Dictionary<string, object>>(
							Encoding.UTF8.GetString(bytes.ToArray()));
					} catch (Exception) {
						throw new BuilderAccountLinkError("account-link-invalid-response");
					}
				}
			}
		} catch (WebException error) {
			// An abort caused by the caller's token turns into OperationCanceledException here,
			// not into a network error.
			cancel.ThrowIfCancellationRequested();
			HttpWebResponse response = error.Response as HttpWebResponse;
			if (response != null) {
				int status = (int)response.StatusCode;
				response.Dispose();
				// Only gateway statuses mark the access point as failed. Client errors such as 401
				// do not.
				if (status == 502 || status == 503 || status == 504)
					Velvimex.AccessPoints.Failed(access);
				throw HttpError(status);
			}
			// With no HTTP response, both the connection failure and the timeout mark the access
			// point failed and are retryable.
			Velvimex.AccessPoints.Failed(access);
			throw new BuilderAccountLinkError(error.Status == WebExceptionStatus.Timeout
				? "account-link-timeout" : "account-link-network", true);
		}
		}
	}
}
