/*
 * Serves the web endpoints behind the older setup page, which build a client deployment file from
 * form fields, save it and hand it back as an XML download. Get returns the current deployment
 * file converted to the settings model. CheckUser tests a domain account against the directory.
 * Post collects the form into a new deployment file, passes it to SaveSetupSettingsJsonAsync, then
 * serializes the saved result as an attachment. SaveSetupSettingsJsonAsync fills passwords the
 * form left unchanged from the stored file and commits only when the caller lacks the
 * ModifyNotAllowed right; that right also makes CheckUser return true without checking.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
	using System;
	using System.Collections.Generic;
	using System.DirectoryServices.AccountManagement;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
	using Oblatix.ManicTime.Server.Security;
	using Oblatix.ManicTime.Shared;
	using Oblatix.ManicTime.Shared.AppSettings;
	using Oblatix.ManicTime.Shared.Helpers;
	using Oblatix.ManicTime.Shared.Http;
	using Oblatix.ManicTime.Shared.Logging;
	using Oblatix.ManicTime.Shared.UserSettings.Dto;
	using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
	using Oblatix.ManicTime.Shared.Xml;
	using JetBrains.Annotations;
	using Microsoft.AspNetCore.Authorization;
	using Microsoft.AspNetCore.Mvc;

	[Route("ui-api/setup-obsolete")]
	[PublicAPI]
	public class SetupObsoleteController : Controller
	{
		/// <summary>
		/// Every action asserts the CreateSetup operation through this before doing any work.
		/// </summary>
		private readonly IAuthorizer _authorizer;
		/// <summary>
		/// Gives snapshots of the stored deployment file to read, and a global-scope updater to
		/// write it.
		/// </summary>
		private readonly GlobalAppSettings _globalAppSettings;

		public SetupObsoleteController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings)
		{
			this._authorizer = authorizer;
			this._globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Returns null when no deployment file has been stored yet; otherwise the file is
		/// converted after StripPasswords(true), unlike the other calls here, which pass false.
		/// </summary>
		[Authorize]
		[HttpGet("")]
		public async Task<object> Get(CancellationToken cancellationToken)
		{
			await this._authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

			var appSettings = this._globalAppSettings.GetSnapshot().GetDeploymentFile();
			if (appSettings == null)
			{
				return null;
			}
			appSettings.StripPasswords(true);
			var settings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(appSettings);
			return settings;
		}

		[Authorize]
		[HttpGet("checkUser")]
		public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
		{
			await this._authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

			// A caller with the ModifyNotAllowed right gets true with no directory lookup;
			// SaveSetupSettingsJsonAsync also skips the commit for that right.
			if (await this._authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
			{
				return true;
			}

			try
			{
				if (String.IsNullOrEmpty(clientUsername))
				{
					return false;
				}

				var creds = clientUsername.Split('\\');

				if (creds.Length != 2)
				{
					return false;
				}

				// When the client password is not being changed, the password stored in the server
				// section of the current file is checked instead of the submitted one.
				if (!updateClientPassword)
				{
					var deploymentFile = this._globalAppSettings.GetSnapshot().GetDeploymentFile();
					deploymentFile.StripPasswords(false);
					clientPassword = deploymentFile?.Server?.Password;
				}

				// The first part picks the domain to contact and the second is the account
				// checked; any exception, such as an unreachable domain, is logged and reported as
				// false.
				using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, creds[0]))
				{
					return ctx.ValidateCredentials(creds[1], clientPassword);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return false;
			}
		}

		[Authorize]
		[HttpPost("")]
		public async Task<object> Post(
			string licenseType,
			string licenseName,
			string licenseKey,
			string serverUrl,
			bool publishTagTimeline,
			bool publishTagTimelineLegacy,
			bool publishComputerUsageTimeline,
			bool publishApplicationsTimeline,
			bool publishDocumentsTimeline,
			bool publishScreenshots,
			string loadTagsFromServerOption,
			string publishInterval,
			bool hideIcon,
			string password,
			bool allowUserSettingsEdit,
			bool allowUserOffTheRecord,
			string dataFolderOption,
			string dataFolder,
			bool checkForNewVersion,
			int awayWhenInactiveFor,
			bool showAwayView,
			bool enableScreenshots,
			bool trackPrivateBrowsing,
			bool trackingScheduleEnabled,
			string[] trackingScheduleWeekdays,
			string trackingScheduleFrom,
			string trackingScheduleTo,
			string applicationTracking,
			string applicationsList,
			string webSiteTracking,
			string webSitesList,
			string logOnAs,
			string clientUsername,
			string clientPassword,
			bool updateClientPassword,
			bool updatePassword)
		{
			await this._authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

			var settings = new ManicTimeSettings();
			var newDeploymentFile = new JsonDeploymentFile();

			// A data folder is written only for the "custom" option with a non-empty path;
			// otherwise Paths keeps its default.
			if (dataFolderOption == "custom")
			{
				if (!string.IsNullOrEmpty(dataFolder))
				{
					newDeploymentFile.Paths = new PathsSettings
					{
						DataDir = dataFolder
					};
				}
			}

			if (hideIcon)
			{
				newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
			}

			// A blank or whitespace-only password leaves Database unset, which
			// SaveSetupSettingsJsonAsync reads as "no database password".
			if (!string.IsNullOrEmpty(password?.Trim()))
			{
				newDeploymentFile.Database = new DatabaseSettings
				{
					Password = password.Trim()
				};
			}

			newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;

			// "license" needs both name and key non-empty and stores them on two lines, name then
			// key; any other license type leaves License untouched.
			switch (licenseType)
			{
				case "license":
					if (!string.IsNullOrEmpty(licenseKey?.Trim()))
					{
						if (!string.IsNullOrEmpty(licenseName?.Trim()))
						{
							newDeploymentFile.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
						}
					}
					break;

				case "trial":
					newDeploymentFile.Licensing.License = "trial";
					break;
			}

			settings.Upgrade = new ManicTimeSettingsUpgrade
			{
				Check = checkForNewVersion
			};
			// The version check flag goes into the deployment file, which is what gets saved and
			// returned.
			newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

			// Publishing settings exist only when a server URL is given; without one every
			// publish, tag and log-on field is ignored.
			if (!string.IsNullOrEmpty(serverUrl?.Trim()))
			{
				var server = new SettingsServer
				{
					Url = serverUrl.Trim()
				};

				List<SettingsServerTimelineDto> timelines = new List<SettingsServerTimelineDto>();
				if (publishTagTimeline)
				{
					// A tag timeline gets Home "server" unless the legacy option is chosen, which
					// leaves Home null like the other timelines.
					timelines.Add(new SettingsServerTimelineDto
					{
						Home = publishTagTimelineLegacy ? null : "server",
						SchemaName = "ManicTime/Tags"
					});
				}
				if (publishComputerUsageTimeline)
				{
					timelines.Add(new SettingsServerTimelineDto
					{
						Home = null,
						SchemaName = "ManicTime/ComputerUsage"
					});
				}
				if (publishApplicationsTimeline)
				{
					timelines.Add(new SettingsServerTimelineDto
					{
						Home = null,
						SchemaName = "ManicTime/Applications"
					});
				}
				if (publishDocumentsTimeline)
				{
					timelines.Add(new SettingsServerTimelineDto
					{
						Home = null,
						SchemaName = "ManicTime/Documents"
					});
				}

				server.Timelines = timelines.ToArray();

				server.PublishScreenshots = publishScreenshots;

				// A non-numeric interval leaves SyncInterval at its default instead of failing the
				// request.
				if (int.TryParse(publishInterval, out var parsedPublishInterval))
				{
					server.SyncInterval = parsedPublishInterval;
				}

				// "skip" leaves ApproveTagsType unset; any other value goes through the mapper.
				if (loadTagsFromServerOption != "skip")
				{
					server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
				}

				// Credentials are kept only for "custom" with a non-empty user name; the name is
				// trimmed but the password is kept as typed.
				if (logOnAs == "custom")
				{
					if (!string.IsNullOrEmpty(clientUsername?.Trim()))
					{
						server.Username = clientUsername.Trim();
						server.Password = clientPassword;
					}
				}

				newDeploymentFile.Server = server;
			}

			newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;

			newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;

			newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

			// The away notification can only be on while the tray icon is shown.
			newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;

			this.ParseJsonTrackingSchedule(newDeploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

			newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

			this.ParseJsonTrackingLists(newDeploymentFile, applicationTracking, applicationsList, webSiteTracking, webSitesList);

			// The file saved here may have its passwords swapped for stored ones, so the download
			// is built from this return value.
			var savedNewDeploymentFile = await this.SaveSetupSettingsJsonAsync(newDeploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

			var saved = JsonDeploymentFile.CreateManicTimeSettingsFromJson(savedNewDeploymentFile);

			// The settings are serialized to XML, encoded as UTF-8 and returned as a stream the
			// browser saves as ManicTimeSettings.xml.
			var ms = new MemoryStream(new UTF8Encoding(true).GetBytes(new MemoryXmlSerializer<ManicTimeSettings>().Serialize(saved, false, true, true)));
			this.Response.ContentType = MediaTypes.ApplicationXml;
			this.Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");

			return ms;
		}
		
		private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
		{
			var currentAppSettings = this._globalAppSettings.GetSnapshot().GetDeploymentFile();

			if (currentAppSettings != null)
				currentAppSettings.StripPasswords(false);

			// Keeping the client password copies the stored one, but only if a user name was sent;
			// with no user name the password is cleared.
			if (!updateClientPassword)
			{
				if (newDeploymentFile.Server != null)
				{
					newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null : currentAppSettings?.Server?.Password;
				}
			}

			// Keeping the database password only replaces a non-empty submitted value: blank input
			// left Database null, so no password is written.
			if (!updatePassword)
			{
				if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
				{
					newDeploymentFile.Database.Password = currentAppSettings?.Database?.Password;
				}
			}

			// Runs after both substitutions so it sees the final password values.
			newDeploymentFile.MergePasswords();

			// Callers with the ModifyNotAllowed right get the built file back without anything
			// being stored.
			var isAuthorized = await this._authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);
			if (!isAuthorized)
			{
				// The updater is disposed once the commit finishes, whether or not it succeeds.
				using (var appConfig = await this._globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
				{
					appConfig.SetDeploymentFile(newDeploymentFile);

					await appConfig.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			}

			return newDeploymentFile;
		}

		private string[] SplitTrackingList(string list)
		{
			// Null stays null so an omitted list is left unset rather than saved as empty.
			if (list == null)
			{
				return null;
			}
			else
			{
				// Each line is trimmed and empty lines dropped, so "a.exe\n\n b.exe " becomes
				// ["a.exe", "b.exe"].
				return list.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
			}
		}

		private void ParseJsonTrackingSchedule(JsonDeploymentFile settings, bool enabled, string[] weekDays, string from, string to)
		{
			// A disabled schedule or one with no days leaves Schedule unset.
			if (!enabled || weekDays == null)
				return;

			// Both times must parse; a missing or malformed value throws and fails the whole Post.
			TimeSpan trackFrom = TimeSpan.Parse(from);
			TimeSpan trackTo = TimeSpan.Parse(to);

			settings.Tracking.Schedule = new TrackingScheduleDto();
			// Each weekday string must be an integer, and each day gets the same single window
			// written as hh:mm, so "8:30" to "17:00" becomes "08:30"–"17:00".
			settings.Tracking.Schedule.Days = weekDays.Select(r => new Day(int.Parse(r), new[] { new TrackingEnabledDto(@$"{trackFrom:hh\:mm}", @$"{trackTo:hh\:mm}") })).ToArray();
		}

		private void ParseJsonTrackingLists(JsonDeploymentFile settings, string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList)
		{
			// Tracking everything on both sides needs no lists, so TrackingLists stays unset.
			if (applicationTracking == "all" && webSiteTracking == "all")
			{
				return;
			}

			settings.Tracking.TrackingLists = new TrackingListsDto()
			{
				IncludeChildProcesses = false
			};

			// "only" fills the allow list and "except" the block list; any other value, including
			// "all", leaves that side empty.
			if (applicationTracking == "only")
			{
				settings.Tracking.TrackingLists.ProcessWhitelist = this.SplitTrackingList(applicationsList);
			}
			else if (applicationTracking == "except")
			{
				settings.Tracking.TrackingLists.ProcessBlacklist = this.SplitTrackingList(applicationsList);
			}

			if (webSiteTracking == "only")
			{
				settings.Tracking.TrackingLists.WebsiteWhitelist = this.SplitTrackingList(webSitesList);
			}
			else if (webSiteTracking == "except")
			{
				settings.Tracking.TrackingLists.WebsiteBlacklist = this.SplitTrackingList(webSitesList);
			}
		}
	}
}
