/*
 * Runs as a hosted background service that logs in to a server, keeps a SignalR hub connection
 * open and acts on messages the server pushes, either writing their payload into a spool folder or
 * starting a configured program. ExecuteAsync only starts a one-shot timer, and the timer handler
 * does the login, builds the connection with a token provider and a retry policy, wires the hub
 * handlers and connects, rescheduling itself on failure or stopping the service when the schedule
 * runs out. A server "Hello" triggers client registration, while each "Goodbye" bumps a counter
 * that the Closed handler reads to choose between a manual reconnect and stopping the service.
 * Incoming "Send" messages are routed by printer name or, failing that, by title to the configured
 * action. The access and refresh tokens are shared between the initial login and the token
 * provider that the connection calls later.
 */
using DocRelay.Client.Models.Settings;
using Extentions;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

namespace DocRelay.Client
{
	/// <summary>
	/// Hosted service that owns the single hub connection and all message handling for this client.
	/// </summary>
	public class Agent : BackgroundService
	{
		/// <summary>
		/// Sent to the server during registration and written to the log at start; it is empty when
		/// the assembly carries no version.
		/// </summary>
		private readonly string _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
		/// <summary>
		/// One-shot timer that drives the initial connect attempts; it is disposed once an attempt
		/// ends without the single-Goodbye case, or once the retry schedule is exhausted.
		/// </summary>
		private readonly System.Timers.Timer _connectRetriesTimer;
		private readonly PrintSettings _printSettings;
		/// <summary>
		/// Message handling options keyed by message title, looked up ignoring case in
		/// OnMessageReceived.
		/// </summary>
		private readonly Dictionary<string, MessageHanldingOptions> _handlers;
		private readonly ConnectionOptions _connectionOptions;

		/// <summary>
		/// Written by the initial login and by RefreshAccessToken, and read back by the refresh
		/// call, so both tokens always come from the same login or refresh response.
		/// </summary>
		private string _accessToken = string.Empty;
		private string _refreshToken = string.Empty;

		private readonly LogFile _logFile = new LogFile();
		private HubConnection _connection;
		/// <summary>
		/// Counts Goodbye messages since the last start or Hello; 1 asks the Closed handler for a
		/// manual reconnect and more than 1 makes it stop the service.
		/// </summary>
		private int _receivedGoodbye = 0;
		/// <summary>
		/// Index into the static retry schedule, post-incremented on every timer tick, so the first
		/// tick reads entry 0.
		/// </summary>
		private int connectAttempts;

		public Agent(IOptions<PrintSettings> settings, IOptions<ConnectionOptions> connectionOptions, IOptions<Dictionary<string, MessageHanldingOptions>> messageHandlingOptions)
		{
			_printSettings = settings.Value;
			_connectionOptions = connectionOptions.Value;
			_handlers = messageHandlingOptions.Value;
			_connection = null;

			_connectRetriesTimer = new System.Timers.Timer();
			// AutoReset false keeps each Start to a single tick; every reschedule sets Interval
			// and calls Start again explicitly.
			_connectRetriesTimer.AutoReset = false;
			_connectRetriesTimer.Elapsed += ConnectRetriesTimerElapsed;
		}

		/// <summary>
		/// Returns at once without awaiting anything; the connection work happens on timer threads,
		/// and the first tick fires after the timer's default interval of 100 ms.
		/// </summary>
		protected override Task ExecuteAsync(CancellationToken stoppingToken)
		{
			if (!stoppingToken.IsCancellationRequested)
			{
				// Clears any Goodbye count left over from a previous start so the first connect
				// attempt is not treated as refused.
				_receivedGoodbye = 0;
				_logFile.LogMessage(string.Empty);
				_logFile.LogMessage(string.Empty);
				_logFile.LogMessage("[{0} StartExecution]: Service Starting", DateTimeOffset.Now);
				_logFile.LogMessage("Version '{0}'", _version);
				_connectRetriesTimer.Start();
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Starts an elevated shell through the "runas" verb that runs PowerShell Stop-Service, or
		/// Restart-Service when restart is true; it returns without waiting for that process.
		/// </summary>
		private void CallStopApplication(string message, bool restart = false)
		{
			if (restart)
			{
				_logFile.LogMessage("[{0} StopExecution]: Restarting: {1}", DateTimeOffset.Now, message);
			}
			else
			{
				_logFile.LogMessage("[{0} StopExecution]: Shutting down: {1}", DateTimeOffset.Now, message);
			}

			// UseShellExecute must be true here because the "runas" verb only takes effect through
			// the shell.
			ProcessStartInfo processInfo = new ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = "/c powershell -Command \"" + (restart ? "Restart" : "Stop") + "-Service 'TORDALOR DocRelay Client'\"",
				CreateNoWindow = true,
				UseShellExecute = true,
				Verb = "runas"
			};

			Process.Start(processInfo);
		}

		/// <summary>
		/// Shutdown work runs only when the token is not already cancelled; the base StopAsync is
		/// always awaited afterwards.
		/// </summary>
		public override async Task StopAsync(CancellationToken stoppingToken)
		{
			if (!stoppingToken.IsCancellationRequested)
			{
				_logFile.LogMessage("[{0} StopExecution]: Service Stopping", DateTimeOffset.Now);
				try
				{
					// Nothing is stopped when no connection was ever built or it is already
					// disconnected.
					if (_connection is not null && _connection.State is not HubConnectionState.Disconnected)
					{
						_logFile.LogMessage("[{0} StopExecution]: disconnecting...", DateTimeOffset.Now);
						// The Closed handler is detached first, so this deliberate stop does not
						// reach OnConnectionClosed and start a second service stop or a reconnect.
						_connection.Closed -= OnConnectionClosed;
						await _connection.StopAsync(stoppingToken);
						_logFile.LogMessage("[{0} StopExecution]: disconnected successfully.", DateTimeOffset.Now);
					}
				}
				catch (Exception ex)
				{
					_logFile.LogMessage("[{0} StopExecution ERR]: {1}: {2}", DateTimeOffset.Now, ex.GetType().Name, ex.Message);
				}
				_logFile.LogMessage("[{0} StopExecution]: Service Stopped", DateTimeOffset.Now);
				_logFile.LogMessage(string.Empty);
				_logFile.LogMessage(string.Empty);
			}
			await base.StopAsync(stoppingToken);
		}

		/// <summary>
		/// Timer tick for one initial connect attempt: login, build the connection, connect, then
		/// either reschedule the timer or dispose it.
		/// </summary>
		private void ConnectRetriesTimerElapsed(object? sender, ElapsedEventArgs e)
		{
			// Only this instance's retry timer is allowed to drive a connect attempt.
			if (sender != _connectRetriesTimer)
			{
				throw new InvalidOperationException("timed action was called by unexpected sender!");
			}

			_connectRetriesTimer.Stop();
			_connectRetriesTimer.AutoReset = false;

			// Example: the third tick passes 2 and gets 12 seconds, which is used only if this
			// attempt fails; after 125 ticks null is returned and the else branch stops the
			// service.
			if (ReconnectionPolicy.NextRetryDelay(connectAttempts++) is TimeSpan retryDelay)
			{
				try
				{
					_logFile.LogMessage("[{0} InitialConnect]: Logging in...", DateTimeOffset.Now);
					// Full login with the configured credentials; a null response is turned into
					// an exception and handled like any other connect failure below.
					var authResponse = AuthHelper.LoginAsync(_connectionOptions.ServerUri, _connectionOptions.Company, _connectionOptions.Username, _connectionOptions.Password).RunSync().ThrowIfNull();
					_logFile.LogMessage("[{0} InitialConnect]: Logged in: {1}", DateTimeOffset.Now, authResponse.APIUri);

					_accessToken = authResponse.AccessToken;
					_refreshToken = authResponse.RefreshToken;

					// The hub endpoint lives under the API address returned by the login, not
					// under the configured ServerUri.
					var hubUrl = $"{authResponse.APIUri}/api/RelayHub";
					var builder = new HubConnectionBuilder()
						.WithUrl(hubUrl, httpOptions =>
						{
							// The connection calls RefreshAccessToken whenever it needs a token,
							// so later connects and reconnects get a refreshed token rather than
							// the one from this login.
							httpOptions.AccessTokenProvider = RefreshAccessToken;
						})
						.WithAutomaticReconnect(new ReconnectionPolicy(_logFile, _connectionOptions.DetailedLog));

					// Every attempt builds a new connection and replaces the field, so the
					// handlers below are attached to the new object each time.
					_connection = builder.Build();

					_connection.Closed += OnConnectionClosed;
					_connection.Reconnecting += OnConnectionLost;
					_connection.On("Hello", OnHello);
					_connection.On<string>("Goodbye", OnGoodbye); // Server refused connection!
					_connection.On<Message, bool>("Send", OnMessageReceived);
					_connection.On<HealthCheckRepsonse>("GetHealth", OnGetHealth);

					_logFile.LogMessage("[{0} InitialConnect]: Connecting...", DateTimeOffset.Now);
					// A Goodbye from the server during start is handled by OnGoodbye, which raises
					// _receivedGoodbye and stops the connection before the state is checked below.
					_connection.StartAsync().RunSync();
					Task.Delay(10).Wait();
					_logFile.LogMessage("[{0} InitialConnect]: {1}", DateTimeOffset.Now, _connection.State);

					// Only a refused connection, meaning not connected with exactly one Goodbye,
					// is retried here, after a fixed 10 seconds; every other outcome disposes the
					// timer and leaves reconnection to the retry policy and the Closed handler.
					if (_connection.State is not HubConnectionState.Connected && _receivedGoodbye == 1)
					{
						_connectRetriesTimer.Interval = TimeSpan.FromSeconds(10).TotalMilliseconds;
						_connectRetriesTimer.Start();
					}
					else
					{
						_connectRetriesTimer.Dispose();
					}
				}
				catch (Exception error)
				{
					// When the failure arrives wrapped in an AggregateException, the inner
					// exception's type and message are logged instead of the wrapper's.
					if (error is AggregateException aggregateEx && aggregateEx.InnerException is not null)
					{
						_logFile.LogMessage("[{0} InitialConnect ERR]: connection failed: {1}: {2}", DateTimeOffset.Now, aggregateEx.InnerException.GetType().Name, aggregateEx.InnerException.Message);
					}
					else
					{
						_logFile.LogMessage("[{0} InitialConnect ERR]: connection failed: {1}: {2}", DateTimeOffset.Now, error.GetType().Name, error.Message);
					}

					// A failed attempt waits the delay chosen for this attempt's index; for
					// example, the first failure (index 0) retries after 1 ms and the second
					// (index 1) after 6 seconds.
					_connectRetriesTimer.Interval = retryDelay.TotalMilliseconds;
					_connectRetriesTimer.Start();
				}
			}
			else
			{
				// Reached on the 126th tick, when the schedule has no entries left.
				_logFile.LogMessage("[{0} InitialConnect RETRIES EXEEDED]: all reconnection attempts faild", DateTimeOffset.Now);
				_connectRetriesTimer.Dispose();

				CallStopApplication("all connection attempts failed on inital connect");
			}
		}

		/// <summary>
		/// Supplies delays both for the initial connect timer, through the static overload, and for
		/// the hub's automatic reconnect, through the interface overload.
		/// </summary>
		internal class ReconnectionPolicy : IRetryPolicy
		{
			private LogFile _logFile;
			private bool _detailedLogs;

			public ReconnectionPolicy(LogFile log, bool detailedLog)
			{
				_logFile = log;
				_detailedLogs = detailedLog;
			}

			/// <summary>
			/// Maps a retry count to a wait: 0 gives 1 ms, 1 to 4 give 6 seconds per count (4 gives
			/// 24 s), 5 to 6 give 30 s, 7 to 9 give 1 minute, 10 to 19 give 5 minutes, 20 to 42
			/// give 1 hour and 43 to 124 give 2 hours; anything from 125 up gives null, meaning no
			/// more retries.
			/// </summary>
			public static TimeSpan? NextRetryDelay(long previousRetriesCount)
			{
				switch (previousRetriesCount)
				{
					case 0:
						return TimeSpan.FromMilliseconds(1);

					// Cases are checked in order, so each "count <" guard only sees counts that
					// the guards above did not take.
					case var count when count < 5:
						return TimeSpan.FromSeconds(6 * count);
					case var count when count < 7:
						return TimeSpan.FromSeconds(30);
					case var count when count < 10:
						return TimeSpan.FromMinutes(1);

					case var count when count < 20:
						return TimeSpan.FromMinutes(5);
					case var count when count < 43:
						return TimeSpan.FromHours(1);

					case var count when count < 125:
						return TimeSpan.FromHours(2);
					default:
						return null;
				}
			}

			/// <summary>
			/// Called by the hub client after a lost connection; it builds an ordinal label for the
			/// log and reuses the static schedule, and a null result ends automatic reconnecting.
			/// </summary>
			public TimeSpan? NextRetryDelay(RetryContext retryContext)
			{
				var attempt = (retryContext.PreviousRetryCount + 1).ToString();
				// Attempts ending in 11 to 19 within each hundred always take "th"; for example,
				// attempt 11 gives "11th" and attempt 112 gives "112th".
				if ((retryContext.PreviousRetryCount + 1) % 100 < 20 && (retryContext.PreviousRetryCount + 1) % 100 > 10)
				{
					attempt += "th";
				}
				else
				{
					// Otherwise the last digit picks the suffix; for example, attempt 22 gives
					// "22nd" and attempt 23 gives "23rd".
					attempt += ((retryContext.PreviousRetryCount + 1) % 10) switch
					{
						1 => "st",
						2 => "nd",
						3 => "rd",
						_ => "th"
					};
				}

				// With no retry reason the policy returns null at once, so no reconnect is
				// attempted.
				var retryDelay = retryContext.RetryReason is null ? default(TimeSpan?) : NextRetryDelay(retryContext.PreviousRetryCount);
				if (retryDelay is not null)
				{
					if(_detailedLogs)
					{
						_logFile.LogMessage("[{0} Reconnecting]: Client will be making the {1} reconnection attempt in {2} seconds...", DateTimeOffset.Now, attempt, retryDelay.Value.TotalSeconds);
					}
					else if(retryContext.PreviousRetryCount >= 5)
					{
						// Without detailed logging, only retries from the sixth on are logged,
						// which keeps short outages quiet.
						_logFile.LogMessage("[{0} Reconnecting]: Client has made {1} unsuccesfull reconnection attempts. Total elapsed time since connection lost: {2}. ErrorMessage: {3}", DateTimeOffset.Now, retryContext.PreviousRetryCount, retryContext.ElapsedTime, retryContext.RetryReason.Message);
					}
				}
				else
				{
					if(_detailedLogs)
					{
						_logFile.LogMessage("[{0} Reconnecting]: no more retries left.", DateTimeOffset.Now);
					}
				}

				return retryDelay;
			}
		}

		/// <summary>
		/// Token provider for the hub connection: it tries a refresh with the stored token pair,
		/// falls back to a full login when the refresh throws AuthError, and returns null when
		/// either path fails.
		/// </summary>
		private async Task<string?> RefreshAccessToken()
		{
			if (_connectionOptions.DetailedLog)
			{
				_logFile.LogMessage("[{0} AccessTokenProvider] refreshing token...", DateTimeOffset.Now);
			}

			try
			{
				// On success both tokens are replaced, so the next refresh uses the newly issued
				// pair.
				var auth = await AuthHelper.RefreshAsync(_connectionOptions.ServerUri, _connectionOptions.Company, _accessToken, _refreshToken);
				_accessToken = auth.AccessToken;
				_refreshToken = auth.RefreshToken;
				return auth.AccessToken;
			}
			catch (AuthError)
			{
				// The stored pair is cleared before the login so that a failed login does not
				// leave the rejected tokens behind for the next refresh.
				_accessToken = string.Empty;
				_refreshToken = string.Empty;

				try
				{
					if (_connectionOptions.DetailedLog)
					{
						_logFile.LogMessage("[{0} AccessTokenProvider] refresh failed. Logging in...", DateTimeOffset.Now);
					}

					var auth = await AuthHelper.LoginAsync(_connectionOptions.ServerUri, _connectionOptions.Company, _connectionOptions.Username, _connectionOptions.Password);
					_accessToken = auth.AccessToken;
					_refreshToken = auth.RefreshToken;
					return auth.AccessToken;
				}
				catch
				{
					if (_connectionOptions.DetailedLog)
					{
						_logFile.LogMessage("[{0} AccessTokenProvider ERR] login failed.", DateTimeOffset.Now);
					}

					// A null token is returned instead of throwing; what the connection does with
					// it is left to the hub client.
					return null;
				}
			}
			catch
			{
				if (_connectionOptions.DetailedLog)
				{
					_logFile.LogMessage("[{0} AccessTokenProvider ERR] refresh failed.", DateTimeOffset.Now);
				}

				return null;
			}
		}

		/// <summary>
		/// Reconnecting handler; it only logs, and the retry policy decides the delays.
		/// </summary>
		private Task OnConnectionLost(Exception? exception)
		{
			if (exception is not null)
			{
				_logFile.LogMessage("[{0} ConnectioLost]: {1}", DateTimeOffset.Now, exception.Message);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Closed handler, called once automatic reconnects give up or the server ends the
		/// connection; an error stops the service, and a clean close is handled according to the
		/// Goodbye count.
		/// </summary>
		private Task OnConnectionClosed(Exception? exception)
		{
			if (exception is not null)
			{
				_logFile.LogMessage("[{0} ConnectionClosed ERR]: {1}", DateTimeOffset.Now, exception.Message);
				// Any error close stops the service without restarting it, whatever the Goodbye
				// count.
				CallStopApplication("connection to the server was closed with an error");
			}
			else
			{
				// A clean close with no Goodbye is neither logged nor acted on.
				if (_receivedGoodbye > 0)
				{
					_logFile.LogMessage("[{0} ConnectionClosed]: server closed the connection.", DateTimeOffset.Now);
				}

				if (_receivedGoodbye == 1)
				{
					//try manual reconnect...
					try
					{
						_logFile.LogMessage("[{0} ConnectionClosed]: restarting connection in 30 seconds...", DateTimeOffset.Now);
						// Blocks this handler for 30 seconds and then restarts the same connection
						// object; if that start throws, the service is stopped.
						Task.Delay(TimeSpan.FromSeconds(30)).Wait();
						_connection.StartAsync().Wait();
					}
					catch
					{
						CallStopApplication("manual reconnect failed.");
					}

				}

				// A second Goodbye without a Hello between them means the server refused again, so
				// the service is stopped instead of retrying.
				if (_receivedGoodbye > 1)
				{
					//let the client be closed...
					CallStopApplication("connection to the server was intetionally closed.");
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Counts the refusal and stops the connection; the stop then raises Closed, whose handler
		/// reads the updated count.
		/// </summary>
		private Task OnGoodbye(string message)
		{
			_logFile.LogMessage("[{0} Goodbye]: Server refused the connection: {1}", DateTimeOffset.Now, message);
			// Increment before the stop so that OnConnectionClosed sees this Goodbye.
			_receivedGoodbye++;
			_connection.StopAsync().Wait();
			return Task.CompletedTask;
		}

		private async Task OnHello()
		{
			var welcomeTimestamp = DateTimeOffset.Now;
			_logFile.LogMessage("[{0} Hello]: Server accepted the connection.", welcomeTimestamp);
			_receivedGoodbye = 0; // if we have received this... we are allowed to make another connect attempt!

			// Register refuses unless the state is Connected, so this loop waits up to 2 seconds
			// after the Hello for the connection to reach that state.
			while(_connection?.State is not HubConnectionState.Connected && DateTimeOffset.Now < welcomeTimestamp.AddSeconds(2)){}

			// A failed registration restarts the whole service rather than just reconnecting.
			if (await Register())
			{
				_logFile.LogMessage("ready to receive messages from server", DateTimeOffset.Now);
			}
			else
			{
				CallStopApplication("Could not complete client registration.", true);
			}
		}

		/// <summary>
		/// Registers the client version and then the configured printer names; the result is the
		/// server's answer to the printer registration, and any exception yields false.
		/// </summary>
		private async Task<bool> Register()
		{
			// Refuses while a Goodbye is pending or the connection is missing or not connected.
			if (_receivedGoodbye > 0 || _connection is null || _connection.State is not HubConnectionState.Connected)
			{
				_logFile.LogMessage("[{0} Register]: client registration cancelled: connection has not been properly established.", DateTimeOffset.Now);
				return false;
			}

			bool registrationOk = false;
			try
			{
				// The version is sent first; its response is not examined, and only the printer
				// registration below decides the result.
				var registrationResponse = await _connection.InvokeAsync<RegistrationResponse>("Register", new RegistrationRequest
				{
					ClientVersion = _version
				});

				// Sends every configured printer name, enabled or not.
				registrationOk = await _connection.InvokeAsync<bool>("RegisterPriortyLables", _printSettings.Printers.Select(p => p.Name));
				if (registrationOk)
				{
					_logFile.LogMessage("[{0} Register]: client registraion completed sucesfully.", DateTimeOffset.Now);
				}
				else
				{
					_logFile.LogMessage("[{0} Register]: client registraion completed: Server refused.", DateTimeOffset.Now);
				}
			}
			catch (Exception ex)
			{
				registrationOk = false;
				_logFile.LogMessage("[{0} Register ERR]: client registraion failed: {1}", DateTimeOffset.Now, ex.Message);
			}

			return registrationOk;
		}

		/// <summary>
		/// Always reports healthy; it only shows that the client received and answered the call.
		/// </summary>
		private HealthCheckRepsonse OnGetHealth()
		{
			_logFile.LogMessage("[{0} HealthCheck]: Received GetHealth message from server.", DateTimeOffset.Now);
			return new HealthCheckRepsonse
			{
				Healthy = true
			};
		}

		/// <summary>
		/// Routes a pushed message: a printer name selects a print action, otherwise the title
		/// selects a message handler; the bool returned goes back to the server as the result of
		/// "Send".
		/// </summary>
		private async Task<bool> OnMessageReceived(Message message)
		{
			_logFile.LogMessage("[{0} MessageReceived]: incoming message received!", DateTimeOffset.Now);

			// Printer wins over title; a message carrying both is only ever treated as a print
			// job.
			if (!string.IsNullOrEmpty(message.Printer))
			{
				// if the message specifies a printer -> message type is of print job!
				if (_printSettings.Printers.SingleOrDefault(p => p.Name.Equals(message.Printer, StringComparison.OrdinalIgnoreCase)) is PrintSettings.PrinterOptions printerOptions && printerOptions.Enabled)
				{
					// A printer that is configured but not enabled falls to the else branch, the
					// same as an unknown one; two printers whose names differ only by case make
					// SingleOrDefault throw.
					return await HandlePrintMessage(printerOptions, message);
				}
				else
				{
					_logFile.LogMessage("[{0} MessageReceived]: printer '{1}' is not configured.", DateTimeOffset.Now, message.Printer);
					return false;
				}
			}
			else if (!string.IsNullOrEmpty(message.Title))
			{
				// if the message has no specified printer: we interprit it as a regular message... matching title!
				if (_handlers.SingleOrDefault(h => h.Key.Equals(message.Title, StringComparison.OrdinalIgnoreCase)).Value is MessageHanldingOptions handlerOptions && handlerOptions.Enabled)
				{
					// When no key matches, SingleOrDefault returns a default pair whose Value is
					// null, so the pattern fails and the message is reported as having no handler.
					return await HandleMessage(handlerOptions, message);
				}
				else
				{
					_logFile.LogMessage("[{0} MessageReceived]: no handler is configured for '{1}' message.", DateTimeOffset.Now, message.Title);
					return false;
				}
			}
			else
			{
				_logFile.LogMessage("[{0} MessageReceived]: could not match incoming message to any configured handler.", DateTimeOffset.Now, message.Title);
				return false;
			}
		}

		/// <summary>
		/// The full path of a file in the spool folder; a name that leads out of the folder is refused.
		/// </summary>
		private string SpoolFilePath(string fileName)
		{
			// Resolved to an absolute path so the prefix check below compares full paths.
			var spoolPath = Path.GetFullPath(_printSettings.SpoolPath);
			// Relative names are combined with the spool folder and ".." segments collapsed; for
			// example, with spool C:\spool, "a.txt" becomes C:\spool\a.txt and "..\x.txt" becomes
			// C:\x.txt.
			var filePath = Path.GetFullPath(fileName, spoolPath);
			// A separator is required after the folder, so the folder itself and sibling folders
			// such as C:\spool2 are refused; the comparison is ordinal, so the prefix must match
			// character for character.
			if (!filePath.StartsWith(Path.TrimEndingDirectorySeparator(spoolPath) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
			{
				throw new IOException($"'{fileName}' is outside the spool folder.");
			}
			return filePath;
		}

		/// <summary>
		/// Runs the configured action for a titled message: SaveFile takes precedence over
		/// RunCommand, and true means the action completed without an exception.
		/// </summary>
		private async Task<bool> HandleMessage(MessageHanldingOptions handlerOptions, Message message)
		{
			// Timestamp shaped as year, month and day, a "T", then hours, minutes, seconds and
			// milliseconds; shared by every file written for this message.
			var timestamp = DateTime.Now.ToString("yyyyMMddTHHmmss.fff");

			// When SaveFile is set, RunCommand on the same handler is never used.
			if (handlerOptions.SaveFile is not null)
			{
				try
				{
					if (!Directory.Exists(_printSettings.SpoolPath))
					{
						Directory.CreateDirectory(_printSettings.SpoolPath);
					}

					// With attached files, one file is written per entry and RawData is ignored;
					// without them, RawData becomes the single file.
					if (message.Files?.Any() == true)
					{
						for (int i = 0; i < message.Files.Length; i++)
						{
							string fileData = message.Files[i];
							// The name pattern is rebuilt from the configured FileName for every
							// file, so the per-index placeholders resolve separately for each one;
							// {{Title}} and {{TimeStamp}} are matched case-sensitively.
							var fileNamePattern = handlerOptions.SaveFile.FileName.Replace("{{Title}}", message.Title).Replace("{{TimeStamp}}", timestamp);

							foreach (var kvp in message.DataFields)
							{
								// Plain {{Key}} placeholders are replaced first, ignoring case,
								// with the whole value.
								fileNamePattern = fileNamePattern.Replace("{{" + kvp.Key + "}}", kvp.Value, StringComparison.OrdinalIgnoreCase);
								if (fileNamePattern.Contains("{{" + kvp.Key + "[i]}}", StringComparison.OrdinalIgnoreCase))
								{
									// {{Key[i]}} takes the pipe-separated segment at this file's
									// index; for example, with Order set to "A|B" and pattern
									// "{{Order[i]}}.pdf", file 1 is named "B.pdf".
									fileNamePattern = fileNamePattern.Replace("{{" + kvp.Key + "[i]}}", kvp.Value.Split('|')[i], StringComparison.OrdinalIgnoreCase);
								}
								// {{Key[n]}} with a literal index takes segment n for every file;
								// an index past the last segment throws, which the outer catch
								// turns into false after any earlier files have already been
								// written.
								Regex.Matches(fileNamePattern, "{{" + kvp.Key + "\\[(?<index>\\d+)\\]}}", RegexOptions.IgnoreCase).ForEach(match =>
								{
									fileNamePattern = fileNamePattern.Replace(match.Value, kvp.Value.Split('|')[int.Parse(match.Groups["index"].Value)], StringComparison.OrdinalIgnoreCase);
								});
							}
							_logFile.LogMessage("[{0} HandleMessage]: save file ({1}): '{2}'.", DateTimeOffset.Now, i, fileNamePattern);

							// The data fields are saved as JSON beside the file with its extension
							// changed to .json; this is written first, so a payload file whose
							// name already ends in .json overwrites it.
							if (handlerOptions.SaveFile.SaveMetaData)
							{
								var jsonString = JsonConvert.SerializeObject(message.DataFields);
								await File.WriteAllTextAsync(SpoolFilePath(Path.ChangeExtension(fileNamePattern, ".json")), jsonString);
							}

							if (handlerOptions.SaveFile.ConvertFromB64)
							{
								// Base64 payloads are decoded and written as bytes; invalid Base64
								// throws and the handler returns false.
								await File.WriteAllBytesAsync(SpoolFilePath(fileNamePattern), Convert.FromBase64String(fileData));
							}
							else
							{
								await File.WriteAllTextAsync(SpoolFilePath(fileNamePattern), fileData);
							}
						}
					}
					else
					{
						// Single-file naming supports only {{Title}}, {{TimeStamp}} and plain
						// field placeholders, not the indexed forms.
						string fileName = handlerOptions.SaveFile.FileName;

						fileName = fileName.Replace("{{Title}}", message.Title);
						fileName = fileName.Replace("{{TimeStamp}}", timestamp);
						foreach (var kvp in message.DataFields)
						{
							fileName = fileName.Replace("{{" + kvp.Key + "}}", kvp.Value, StringComparison.OrdinalIgnoreCase);
						}

						_logFile.LogMessage("[{0} HandleMessage]: save to file: '{1}'.", DateTimeOffset.Now, fileName);

						if (handlerOptions.SaveFile.SaveMetaData)
						{
							var jsonString = JsonConvert.SerializeObject(message.DataFields);
							await File.WriteAllTextAsync(SpoolFilePath(Path.ChangeExtension(fileName, ".json")), jsonString);
						}

						if (handlerOptions.SaveFile.ConvertFromB64)
						{
							await File.WriteAllBytesAsync(SpoolFilePath(fileName), Convert.FromBase64String(message.RawData));
						}
						else
						{
							await File.WriteAllTextAsync(SpoolFilePath(fileName), message.RawData);
						}
					}
					// True only after every write has succeeded; any exception above skips this
					// and returns false.
					return true;
				}
				catch (Exception ex)
				{
					_logFile.LogMessage("[{0} HandleMessage ERR]: failed to save file: {1}", DateTimeOffset.Now, ex.Message);
					return false;
				}
			}
			else if (handlerOptions.RunCommand is not null)
			{
				try
				{
					using Process cmd = new Process();
					// The program to run comes only from configuration; the message only supplies
					// argument text.
					cmd.StartInfo.FileName = handlerOptions.RunCommand.CommandExe;
					var commandArgs = handlerOptions.RunCommand.CommandArgs ?? string.Empty;

					// Title and field values are escaped and wrapped in double quotes so each one
					// stays a single argument; the timestamp needs no quotes because it contains
					// no spaces.
					commandArgs = commandArgs.Replace("{{Title}}", "\"" + CommandArgsHelper.EscapeQuotes(message.Title) + "\"");
					commandArgs = commandArgs.Replace("{{TimeStamp}}", timestamp);
					foreach (var kvp in message.DataFields)
					{
						commandArgs = commandArgs.Replace("{{" + kvp.Key + "}}", "\"" + CommandArgsHelper.EscapeQuotes(kvp.Value) + "\"", StringComparison.OrdinalIgnoreCase);
					}
					cmd.StartInfo.Arguments = commandArgs;

					_logFile.LogMessage("[{0} HandleMessage]: running command: {1} {2}", DateTimeOffset.Now, cmd.StartInfo.FileName, cmd.StartInfo.Arguments);
					cmd.Start();

					// CommandWait null or negative returns without waiting, 0 waits until the
					// program exits, and a positive value waits up to that many milliseconds; the
					// exit code never affects the result.
					if (handlerOptions.RunCommand.CommandWait is int waitTime && waitTime >= 0)
					{
						if (waitTime == 0)
						{
							cmd.WaitForExit();
						}
						else
						{
							cmd.WaitForExit(handlerOptions.RunCommand.CommandWait.Value);
						}
					}
					// Disposing the Process object on return releases the handle but leaves a
					// still-running program running.
					return true;
				}
				catch (Exception ex)
				{
					_logFile.LogMessage("[{0} HandleMessage ERR]: failed to execute command: {1}", DateTimeOffset.Now, ex.Message);
					return false;
				}
			}
			else
			{
				_logFile.LogMessage("[{0} HandleMessage]: no action is configured for '{1}' message handler.", DateTimeOffset.Now, message.Title);
			}
			return false;
		}

		/// <summary>
		/// Carries out the configured action for an enabled printer: save the payload to the spool
		/// folder or run a command, with the same placeholder rules as HandleMessage but
		/// case-sensitive matching.
		/// </summary>
		private async Task<bool> HandlePrintMessage(PrintSettings.PrinterOptions printerOptions, Message printMessage)
		{
			var timestamp = DateTime.Now.ToString("yyyyMMddTHHmmss.fff");
			switch (printerOptions.Action)
			{
				case PrintSettings.PrinterOptions.ActionType.None:
					_logFile.LogMessage("[{0} PrintMessage]: no action defiend for printer '{1}'.", DateTimeOffset.Now, printMessage.Printer);
					return false;
				case PrintSettings.PrinterOptions.ActionType.SaveToSpool:
					// Default name when the printer has no FileName pattern; for example, printer
					// "P1" and title "Label" give "P1_Label_<timestamp>.json".
					string fileName = printMessage.Printer + "_" + printMessage.Title + "_" + timestamp + ".json";

					// A configured pattern replaces the default completely, and its placeholders
					// are matched case-sensitively.
					if (!string.IsNullOrEmpty(printerOptions.FileName))
					{
						fileName = printerOptions.FileName;

						fileName = fileName.Replace("{{Printer}}", printMessage.Printer);
						fileName = fileName.Replace("{{Title}}", printMessage.Title);
						fileName = fileName.Replace("{{Copies}}", printMessage.Copies.ToString());
						fileName = fileName.Replace("{{TimeStamp}}", timestamp);

						foreach (var kvp in printMessage.DataFields)
						{
							fileName = fileName.Replace("{{" + kvp.Key + "}}", kvp.Value);
						}
					}

					// The directory is created from the configured path as written; SpoolFilePath
					// then resolves the file name against its full form.
					if (!Directory.Exists(_printSettings.SpoolPath))
					{
						Directory.CreateDirectory(_printSettings.SpoolPath);
					}

					_logFile.LogMessage("[{0} PrintMessage]: save to file: '{1}'.", DateTimeOffset.Now, fileName);
					try
					{
						if (printerOptions.ConvertFromB64)
						{
							// Every name goes through SpoolFilePath, so a pattern or field value
							// that leads out of the spool folder throws and the result is false.
							await File.WriteAllBytesAsync(SpoolFilePath(fileName), Convert.FromBase64String(printMessage.RawData));
						}
						else
						{
							await File.WriteAllTextAsync(SpoolFilePath(fileName), printMessage.RawData);
						}
						return true;
					}
					catch (Exception ex)
					{
						_logFile.LogMessage("[{0} PrintMessage ERR]: failed to save file: {1}", DateTimeOffset.Now, ex.Message);
						return false;
					}
				case PrintSettings.PrinterOptions.ActionType.RunCommand:
					try
					{
						using Process cmd = new Process();
						cmd.StartInfo.FileName = printerOptions.CommandExe;
						// StringBuilder.Replace changes the builder in place, which is why the
						// loop below can ignore its return value; a null title becomes an empty
						// quoted argument.
						var commandArgs = new StringBuilder(printerOptions.CommandArgs ?? string.Empty)
							.Replace("{{Printer}}", "\"" + CommandArgsHelper.EscapeQuotes(printMessage.Printer) + "\"")
							.Replace("{{Title}}", "\"" + CommandArgsHelper.EscapeQuotes(printMessage.Title ?? string.Empty) + "\"")
							.Replace("{{Copies}}", printMessage.Copies.ToString())
							.Replace("{{TimeStamp}}", timestamp);
						foreach (var kvp in printMessage.DataFields)
						{
							commandArgs.Replace("{{" + kvp.Key + "}}", "\"" + CommandArgsHelper.EscapeQuotes(kvp.Value) + "\"");
						}
						cmd.StartInfo.Arguments = commandArgs.ToString();

						_logFile.LogMessage("[{0} PrintMessage]: running command: {1} {2}", DateTimeOffset.Now, cmd.StartInfo.FileName, cmd.StartInfo.Arguments);
						cmd.Start();

						// Same waiting rule as HandleMessage: null or negative returns at once, 0
						// waits for exit, and a positive value is a timeout in milliseconds.
						if (printerOptions.CommandWait is int waitTime && waitTime >= 0)
						{
							if (waitTime == 0)
							{
								//wait until the process exits
								cmd.WaitForExit();
							}
							else
							{
								//wait for a set amount of time!
								cmd.WaitForExit(printerOptions.CommandWait.Value);
							}
						}
						// True once the program has started, whatever its exit code.
						return true;
					}
					catch (Exception ex)
					{
						_logFile.LogMessage("[{0} PrintMessage ERR]: failed to execute command: {1}", DateTimeOffset.Now, ex.Message);
						return false;
					}
				default:
					_logFile.LogMessage("[{0} PrintMessage ERR]: Unknown action type '{1}'", DateTimeOffset.Now, printerOptions.Action);
					return false;
			}
		}
	}
}
