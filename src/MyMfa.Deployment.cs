/*
 * Reads a machine policy from the 64-bit registry view, validates it into a tenant id, a service
 * type and a list of HTTPS broker origins, and uses it either for a one-shot console status check
 * or as a Windows service. The service's timer rereads the policy every minute and tries to enroll
 * the machine with the brokers, writing an event log entry only when the resulting status string
 * changes. Enrollment keeps a persistent machine RSA key per tenant and host name, proves
 * possession of it to each broker through a signed challenge, and reports pending approval once
 * two distinct brokers accept. The status command prints a broker health probe and the newest
 * matching event log entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MyMfa.Deployment {
	public sealed class Configuration {
		public string TenantId;
		public string ServiceType;
		public Uri[] Brokers;

		/// <summary>
		/// Returns null when the policy key is absent but throws FormatException for any present,
		/// malformed value, so callers can tell "not configured" from "invalid". The tenant must be
		/// 1 to 128 letters, digits, '-', '_' or '.', and the service type must be exactly "rdp".
		/// </summary>
		public static Configuration Read() {
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Policies\PrineRex\MyMFA")) {
				if (key == null)
					return null;
				string tenant = key.GetValue("TenantId") as string;
				string endpoints = key.GetValue("BrokerEndpoints") as string;
				string service = key.GetValue("ServiceType") as string;
				if (string.IsNullOrWhiteSpace(tenant) || tenant.Length > 128 || string.IsNullOrWhiteSpace(endpoints) || service != "rdp")
					throw new FormatException();
				foreach (char c in tenant)
					if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
						throw new FormatException();
				string[] values = endpoints.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				if (values.Length < 1 || values.Length > 10)
					throw new FormatException();
				Uri[] parsed = new Uri[values.Length];
				for (int i = 0; i < values.Length; i++) {
					Uri uri;
					// Each entry must be a bare HTTPS origin with no user info, query or fragment
					// and path "/", so relative paths such as "api/health" later resolve directly
					// under the host root.
					if (!Uri.TryCreate(values[i].Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
						throw new FormatException();
					parsed[i] = uri;
				}
				return new Configuration { TenantId = tenant, ServiceType = service, Brokers = parsed };
			}
		}
	}

	public sealed class Agent : ServiceBase {
		private Timer timer;
		/// <summary>
		/// Holds 0 or 1 and is swapped with Interlocked, so a timer callback that overlaps a
		/// running one skips instead of enrolling twice.
		/// </summary>
		private int busy;
		/// <summary>
		/// The last status written to the event log; comparing against it suppresses repeated
		/// identical entries.
		/// </summary>
		private string last;

		public Agent() {
			ServiceName = "MyMfaDeployment";
			AutoLog = false;
		}

		/// <summary>
		/// Any exception while reading the policy maps to "InvalidPolicy". A broker counts as
		/// reachable only on a direct 200 from its health path, since redirects are not followed
		/// and errors are swallowed; for example, two of three answering gives
		/// "ReachableBrokers=2/3".
		/// </summary>
		public static string Probe() {
			Configuration cfg;
			try {
				cfg = Configuration.Read();
			} catch {
				return "InvalidPolicy";
			}
			if (cfg == null)
				return "NotConfigured";
			int reachable = 0;
			foreach (Uri endpoint in cfg.Brokers) {
				try {
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(endpoint, "api/health"));
					request.Proxy = null;
					request.AllowAutoRedirect = false;
					request.Timeout = 3000;
					request.ReadWriteTimeout = 3000;
					request.Method = "GET";
					using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
						if (response.StatusCode == HttpStatusCode.OK)
							reachable++;
				} catch (WebException ex) {
					// Closing the error response releases its connection before the next broker is
					// tried.
					if (ex.Response != null)
						ex.Response.Close();
				} catch (System.Security.SecurityException) {
				}
			}
			return "DeploymentPreview;Protection=Inactive;ReachableBrokers=" + reachable + "/" + cfg.Brokers.Length;
		}

		private void Tick(object state) {
			// A tick that finds the flag set returns before the try, so only the tick that set the
			// flag resets it in the finally.
			if (Interlocked.Exchange(ref busy, 1) != 0)
				return;
			try {
				try {
					Configuration cfg = Configuration.Read();
					// Register absorbs per-broker network and parsing failures itself, so
					// exceptions reaching the catch below come from local work such as the policy
					// read, key store or identity checks.
					string status = cfg == null ? "NotConfigured" : Enrollment.Register(cfg);
					if (status != last) {
						System.Diagnostics.EventLog.WriteEntry("MyMFA Deployment", status, System.Diagnostics.EventLogEntryType.Information, 1000);
						last = status;
					}
				} catch {
					// Writing to the event log can itself throw, so the error path is wrapped to
					// keep the timer callback from faulting.
					try {
						if (last != "Registration=LocalConfigurationOrKeyError;Protection=Inactive") {
							System.Diagnostics.EventLog.WriteEntry("MyMFA Deployment", "Registration=LocalConfigurationOrKeyError;Protection=Inactive", System.Diagnostics.EventLogEntryType.Error, 1000);
							last = "Registration=LocalConfigurationOrKeyError;Protection=Inactive";
						}
					} catch { }
				}
			} finally {
				Interlocked.Exchange(ref busy, 0);
			}
		}

		protected override void OnStart(string[] args) {
			// The first tick runs immediately, then every 60 seconds.
			timer = new Timer(Tick, null, 0, 60000);
		}

		protected override void OnStop() {
			if (timer != null) {
				timer.Dispose();
				timer = null;
			}
		}

		public static int Main(string[] args) {
			// Sets TLS 1.2 process-wide before any request is made, for both the status command
			// and the service.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;			
			// With the single argument "status" the program acts as a console tool: it prints the
			// probe, then scans at most the newest 500 Application log entries backwards for the
			// latest one with this source and event id 1000. Any other arguments exit with code 2.
			if (args.Length == 1 && args[0] == "status") {
				Console.WriteLine(Probe());
				try {
					using (var log = new System.Diagnostics.EventLog("Application"))
						for (int i = log.Entries.Count - 1; i >= Math.Max(0, log.Entries.Count - 500); i--)
							if (log.Entries[i].Source == "MyMFA Deployment" && log.Entries[i].InstanceId == 1000) {
								Console.WriteLine("LastServiceUpdateUtc=" + log.Entries[i].TimeGenerated.ToUniversalTime().ToString("o") + ";" + log.Entries[i].Message.Trim());
								break;
							}
				} catch { Console.WriteLine("ServiceStatus=Unavailable"); }
				return 0;
			}
			if (args.Length != 0)
				return 2;
			ServiceBase.Run(new Agent());
			return 0;
		}
	}

	static class Enrollment {
		private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };

		/// <summary>
		/// Posts the body as JSON to the path resolved against the origin, with no proxy and no
		/// redirects; non-success statuses surface as WebException from GetResponse. The reply is
		/// read into a buffer one char larger than MaxJsonLength, and filling it means the reply
		/// exceeded the limit, so InvalidDataException is thrown instead of parsing truncated JSON.
		/// </summary>
		private static Dictionary<string, object> Post(Uri origin, string path, object body) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
			request.Proxy = null;
			request.AllowAutoRedirect = false;
			request.Method = "POST";
			request.ContentType = "application/json";
			request.Timeout = 5000;
			request.ReadWriteTimeout = 5000;
			byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(body));
			request.ContentLength = payload.Length;
			using (Stream stream = request.GetRequestStream())
				stream.Write(payload, 0, payload.Length);
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			using (Stream stream = response.GetResponseStream())
			using (StreamReader reader = new StreamReader(stream)) {
				char[] buffer = new char[Json.MaxJsonLength + 1];
				int count = 0;
				int read;
				while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0)
					count += read;
				if (count >= buffer.Length)
					throw new InvalidDataException();
				return Json.Deserialize<Dictionary<string, object>>(new string(buffer, 0, count));
			}
		}

		public static string Register(Configuration cfg) {
			// Enrollment proceeds only under the well-known LocalService SID S-1-5-19.
			if (System.Security.Principal.WindowsIdentity.GetCurrent().User.Value != "S-1-5-19")
				return "Registration=ServiceIdentityRequired";
			System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
			string fqdn = (properties.HostName + "." + properties.DomainName).ToLowerInvariant();
			if (string.IsNullOrWhiteSpace(properties.DomainName))
				return "Registration=FqdnUnavailable";
			string container;
			using (SHA256 digest = SHA256.Create())
				container = "MyMFA.Server." + BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(cfg.TenantId + "\n" + fqdn))).Replace("-", "");
			CspParameters csp = new CspParameters(24) { KeyContainerName = container, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseNonExportableKey };
			// An existing key in the named machine-store container is loaded; otherwise a new
			// 2048-bit non-exportable key is created, and PersistKeyInCsp keeps it for later runs.
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, csp)) {
				rsa.PersistKeyInCsp = true;
				RSAParameters p = rsa.ExportParameters(false);
				string modulus = Convert.ToBase64String(p.Modulus), exponent = Convert.ToBase64String(p.Exponent);
				var body = new { tenantId = cfg.TenantId, fqdn = fqdn, serviceType = cfg.ServiceType, publicKey = new { algorithm = "RSA", modulus = modulus, exponent = exponent }, agentVersion = "0.2.0" };
				// The statement binds tenant, fqdn, service type and public key; its lowercase
				// SHA-256 hex is the registration id the broker must echo back.
				string statement = "mymfa-server-enrollment-v1\n" + cfg.TenantId + "\n" + fqdn + "\n" + cfg.ServiceType + "\n" + modulus + "\n" + exponent;
				string id;
				using (SHA256 digest = SHA256.Create()) id = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(statement))).Replace("-", "").ToLowerInvariant();
				HashSet<string> verified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				bool pending = false;
				foreach (Uri endpoint in cfg.Brokers) {
					try {
						// Brokers are keyed by scheme, host and port, so two policy entries for
						// the same origin are verified once.
						string norm = endpoint.GetLeftPart(UriPartial.Authority).TrimEnd('/');
						if (verified.Contains(norm))
							continue;
						var challengeReply = Post(endpoint, "v2/servers/enrollment/challenge", body);
						// The broker must name itself as the origin it was reached at, or it is
						// skipped.
						if (Convert.ToString(challengeReply["broker"]).TrimEnd('/') != norm)
							continue;
						string challenge = Convert.ToString(challengeReply["challenge"]);
						// Thirty-two bytes encode to exactly 44 base64 characters, so any other
						// length or decoded size skips this broker.
						if (challenge.Length != 44 || Convert.FromBase64String(challenge).Length != 32)
							continue;
						// The signature covers the statement plus "\n" plus the broker's
						// challenge, hashed with SHA-256.
						byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(statement + "\n" + challenge), CryptoConfig.MapNameToOID("SHA256"));
						var proof = new { enrollment = body, challenge = challenge, signature = Convert.ToBase64String(signature) };
						var enrollmentReply = Post(endpoint, "v2/servers/enrollment", proof);
						string rid = Convert.ToString(enrollmentReply["id"]), state = Convert.ToString(enrollmentReply["state"]);
						// A mismatch in any echoed field or an unknown state ends the whole run
						// rather than skipping just this broker.
						if (rid != id || Convert.ToString(enrollmentReply["broker"]).TrimEnd('/') != norm || Convert.ToInt32(enrollmentReply["requiredProofs"]) != 2 || Convert.ToString(enrollmentReply["tenantId"]) != cfg.TenantId || Convert.ToString(enrollmentReply["fqdn"]) != fqdn || (state != "pending-approval" && state != "awaiting-broker-proof"))
							return "Registration=UnexpectedResponse;Protection=Inactive";
						verified.Add(norm);
						// Pending reflects only the latest accepted reply; for example, a first
						// broker answering awaiting-broker-proof and a second answering
						// pending-approval with proofCount 2 give two verified brokers and return
						// PendingApproval.
						pending = state == "pending-approval" && Convert.ToInt32(enrollmentReply["proofCount"]) >= 2;
						if (verified.Count >= 2 && pending)
							return "Registration=PendingApproval;VerifiedBrokers=" + verified.Count + ";RequiredBrokers=2;Protection=Inactive;RegistrationId=" + rid;
					} catch (Exception ex) {
						// Network, parsing and missing-field errors skip only this broker; any
						// other exception escapes to the caller, which logs a local error. A
						// broker's error reply is closed here so its connection is not held.
						if (ex is WebException && ((WebException)ex).Response != null)
							((WebException)ex).Response.Close();
						if (ex is WebException || ex is IOException || ex is ArgumentException || ex is FormatException || ex is KeyNotFoundException || ex is InvalidOperationException)
							continue;
						throw;
					}
				}
				// Reached when fewer than two brokers were verified or the latest accepted reply
				// was not pending approval with at least two proofs.
				return "Registration=AwaitingBrokerProof;VerifiedBrokers=" + verified.Count + ";RequiredBrokers=2;Protection=Inactive";
			}
		}
	}
}
